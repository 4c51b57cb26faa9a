using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

/// <summary>
/// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
/// </summary>
public partial class AddExchangeCalendarSourceTimelineView : ViewControl
{
    /// <summary>
    /// Builds the XAML-defined controls, which are null until this runs.
    /// </summary>
    public AddExchangeCalendarSourceTimelineView() => this.InitializeComponent();
}
