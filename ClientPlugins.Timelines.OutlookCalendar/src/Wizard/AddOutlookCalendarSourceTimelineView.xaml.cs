/*
 * Code-behind for the add-timeline wizard view; the constructor only loads its XAML-defined
 * content.
 */
using Finkit.ManicTime.Client.Main.Views;

using System.Windows.Controls;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public partial class AddOutlookCalendarSourceTimelineView : ViewControl
{
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}
