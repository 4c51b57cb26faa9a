using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>A calendar in the wizard's list, checked when the timeline shows it.</summary>
    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
        public Color CalendarColor { get; set; }
    }
}
