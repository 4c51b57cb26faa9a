/*
 * A wizard page that lets the user pick calendar folders from Outlook and creates a timeline that
 * imports their events, or edits an existing one. OnViewLoaded lists the folders and, when State
 * holds an edited timeline, restores its checked calendars, title, interval and category setting.
 * When the user moves on, CanMoveToNextPage runs SaveWizard on the UI dispatcher. SaveWizard
 * builds the checked calendar list, fills a new or existing timeline and adds or updates it in the
 * shared wizard state. The page is both the only page and the last.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using System.ComponentModel;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel :
    WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings _globalAppSettings;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Interval in seconds, kept as text for the input field and parsed only when saving.
    /// </summary>
    private string? _updateInterval;
    private string? _title;
    private List<OutlookCalendarModelItem>? _calendars;
    private bool _connectionStatusVisible;
    private Exception? _error;
    private bool _useCategories;

    public string? UpdateInterval
    {
        get => _updateInterval;
        set
        {
            if (_updateInterval == value)
                return;

            _updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    public string? Title
    {
        get => _title;
        set
        {
            if (_title == value)
                return;

            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public List<OutlookCalendarModelItem>? OutlookCalendars
    {
        get => _calendars;
        set
        {
            if (_calendars == value)
                return;

            _calendars = value;
            OnPropertyChanged(nameof(OutlookCalendars));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value)
                return;

            _connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    public Exception? Error
    {
        get => _error;
        set
        {
            if (_error == value)
                return;

            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    /// <summary>
    /// True only for two or more folders. Being computed, it gets no notice from the
    /// OutlookCalendars setter, so OnViewLoaded raises one itself after filling the list.
    /// </summary>
    public bool MultipleCalendars => OutlookCalendars is { Count: > 1 };

    public bool UseCategories
    {
        get => _useCategories;
        set
        {
            if (_useCategories == value)
                return;

            _useCategories = value;
            OnPropertyChanged(nameof(UseCategories));
        }
    }

    /// <summary>
    /// Defaults for a new timeline are a localized title, a 300 second (five minute) interval, and
    /// categories turned on.
    /// </summary>
    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
        ITimelineEntityFactory timelineEntityFactory, Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings,
        TimeProvider timeProvider)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
        _timeProvider = timeProvider;
        Name = Translation.Current["outlookCalendar"];
        Title = Translation.Current["outlookCalendar"];
        UpdateInterval = "300";
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        try
        {
            // If listing folders throws, the error is shown and the wizard closes with Cancel. The
            // return skips the later steps, which assume OutlookCalendars is set.
            var calendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
            OutlookCalendars = calendarFolders
                .Select(x => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = x
                })
                .ToList();
        }
        catch (Exception e)
        {
            ViewHelper.ShowError(WindowHost, e);
            OnCloseRequested(MessageButtons.Cancel);
            return;
        }

        // If only one calendar is present then select it.
        if (OutlookCalendars.Count == 1)
        {
            OutlookCalendars[0]
                .IsChecked =
                true;
        }

        if (State.EditedTimeline != null)
        {
            // Checks each listed folder whose Id matches a stored OutlookCalendarId. A stored
            // calendar with no listed folder stays unchecked, so saving drops it.
            OutlookCalendars.Where(t =>
                    ((OutlookCalendarTimeline) State.EditedTimeline)
                    .OutlookCalendars
                    .Any(d => d.OutlookCalendarId == t.OutlookCalendarFolder.Id))
                .Each(d =>
                    d.IsChecked =
                        true);

            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current["outlookCalendar"]
                : State.EditedTimeline.DisplayName;

            // The stored TimeSpan goes back into the field as whole seconds; a 5 minute interval
            // gives "300".
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds
                .ToString();

            UseCategories = ((OutlookCalendarTimeline) State.EditedTimeline).UseCategories;
        }

        OnPropertyChanged(nameof(MultipleCalendars));
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // The body runs on the UI thread because it sets bound properties. Task.Run only makes the
        // call awaitable, and Dispatcher.Invoke holds the pool thread until that work ends.
        return Task.Run(() => 
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Empty or non-integer text such as "5m" is reset to "300" before saving, so
                // int.Parse in SaveWizard does not fail on it.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    UpdateInterval = "300";

                if (!SaveWizard())
                {
                    // Shown on any failed save, including the case where no calendar is checked.
                    ConnectionStatusVisible = true;
                    return false;
                }

                return true;
            }));
    }

    /// <summary>
    /// A calendar already stored on the edited timeline keeps its colour. Any other calendar gets
    /// the fixed default built from RGB 86, 76, 255. If two stored entries share an id,
    /// SingleOrDefault throws and SaveWizard's catch turns that into Error.
    /// </summary>
    private int GetOutlookCalendarColor(string id)
    {
        if (State.EditedTimeline != null)
        {
            var fileTimeline = ((OutlookCalendarTimeline) State.EditedTimeline);

            var calendar = fileTimeline.OutlookCalendars.SingleOrDefault(d => d.OutlookCalendarId == id);

            if (calendar != null)
                return calendar.Color;
        }

        return ColorHelper.RgbValuesToColor(86, 76, 255);
    }

    private bool SaveWizard()
    {
        try
        {
            // The list is set here because OnViewLoaded closes the wizard when listing folders
            // fails.
            var selectedOutlookCalendars = OutlookCalendars!
                .Where(d => d.IsChecked)
                .Select(d => new OutlookCalendar
                {
                    Name = d.OutlookCalendarFolder.Name,
                    OutlookCalendarId = d.OutlookCalendarFolder.Id,
                    Color = GetOutlookCalendarColor(d.OutlookCalendarFolder.Id)
                })
                .ToList();

            // With nothing checked the page refuses to advance, and Error is left unchanged.
            if (!selectedOutlookCalendars.Any())
            {
                return false;
            }
            
            var timeline = State.EditedTimeline == null
                ? (OutlookCalendarTimeline) _timelineFactory
                    .Create(OutlookCalendarTimeline.SourceName, OutlookCalendarTimeline.SourceName)
                : ((OutlookCalendarTimeline) State.EditedTimeline);

            if (State.EditedTimeline == null)
                timeline.SourceTypeName = OutlookCalendarTimeline.SourceName;
            // This fallback title uses a different translation key than the constructor's default.
            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["outlookCalendarClientPlugin"] : Title;
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));
            timeline.SourceAddress = "";
            timeline.UseCategories = UseCategories;
            
            // Only for a new timeline, events from today to tomorrow are read once, with the
            // day-start shift from app settings. Any failure lands in the catch, sets Error and
            // keeps the wizard on this page.
            if (State.EditedTimeline == null)
            {
                DateTime today = _timeProvider.GetLocalDateTimeToday();

                OutlookCalendarImporter.GetEvents(selectedOutlookCalendars,
                    timeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline), today, today.AddDays(1), _globalAppSettings.GetSnapshot()
                        .GetDayStartShift());
            }

            // Replaces the stored list with the checked calendars, so unchecking a calendar
            // removes it from the timeline.
            timeline.OutlookCalendars = selectedOutlookCalendars;

            // New timelines are added to the wizard state and edited ones are updated in place.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }
        catch (Exception e)
        {
            Error = e;
            return false;
        }
    }

    /// <summary>
    /// Returns null because no page follows this one.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState>? GetNextPage() => null;

    public override bool IsLastPage => true;
}
