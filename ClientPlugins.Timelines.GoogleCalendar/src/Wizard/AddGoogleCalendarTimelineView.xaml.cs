/*
 * Code-behind for a XAML view control; its only job is building the markup-defined layout when
 * constructed.
 */
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>
/// Interaction logic for AddGoogleCalendarTimelineView.xaml
/// </summary>
public partial class AddGoogleCalendarTimelineView : ViewControl
{
    /// <summary>
    /// InitializeComponent creates the elements declared in the paired XAML; without it the view
    /// shows nothing.
    /// </summary>
    public AddGoogleCalendarTimelineView() => this.InitializeComponent();
}
