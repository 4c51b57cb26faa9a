/*
 * A wizard page view model for setting up a calendar source timeline. The user sets a title and an
 * update interval, signs in, and checks calendars from a loaded list. When an existing timeline is
 * being edited, OnViewLoaded fills the fields from it and starts the connection test at once;
 * otherwise the test runs from TestConnectionCommand. TestConnection refreshes the token and then
 * calls LoadCalendars, and CanMoveToNextPage calls SaveConnection, which writes the form and
 * credential values onto a new or existing timeline and adds or updates it in the wizard state.
 * The tokenSource field is shared with OnCancel so that Cancel can stop a running sign-in.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// The only page of its wizard: IsLastPage is true and GetNextPage returns null, so a
    /// successful CanMoveToNextPage finishes the wizard.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Dependencies

        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;

        #endregion

        #region Backing variables

        /// <summary>
        /// Set to true only by OnViewLoaded when editing, and never reset afterwards.
        /// RefreshTokenSilentlyAsync receives its negation, so the automatic test on load passes
        /// false, and every later manual test on that page passes false too.
        /// </summary>
        private bool testRun;

        private DelegateCommand testConnectionCommand;
        /// <summary>
        /// Holds a number of seconds as text; it is parsed only in SaveConnection.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Created fresh for each TestConnection call and set back to null in its finally block;
        /// OnCancel uses it to tell whether a sign-in is running.
        /// </summary>
        private CancellationTokenSource tokenSource;


        public DelegateCommand TestConnectionCommand
        {
            get => testConnectionCommand;
            set => testConnectionCommand = value;
        }

        public string UpdateInterval
        {
            get => updateInterval;
            // Each setter skips equal values, so PropertyChanged fires only on a real change.
            set
            {
                if (updateInterval == value)
                {
                    return;
                }

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                {
                    return;
                }

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                {
                    return;
                }

                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                // Static object.Equals handles null on either side; two exceptions compare by
                // reference unless the type overrides Equals.
                if (Equals(error, value))
                {
                    return;
                }

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                {
                    return;
                }

                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }


        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                {
                    return;
                }

                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                {
                    return;
                }

                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                // Reference comparison: assigning a new array with the same items still raises
                // PropertyChanged.
                if (calendarList == value)
                {
                    return;
                }

                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        #endregion


        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365CalendarService = office365CalendarService;

            Name = Translation.Current[Msg.AccountSetupWizard_Name_ExchangeCalendar];
            Title = Translation.Current[Msg.AccountSetupWizard_Name_ExchangeCalendar];
            // The default interval is 60 seconds.
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;

            // The field is already false, so the guarded setter raises no notification here.
            IsAuthSuccess = false;

            TestConnectionCommand =
                new DelegateCommand(TestConnection) { CanExecute = true };

            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }


        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                // An empty or null display name falls back to the default new-timeline name.
                Title = !String.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? State.EditedTimeline.DisplayName
                    : Translation.Current[Msg.NewSourceTimelineDefaultName];
                // The cast throws InvalidCastException if the edited timeline is of another type.
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // Seconds are written in invariant culture. For example, a 90-second interval
                // gives "90". A fractional value such as "90.5" would later fail Int32.TryParse in
                // CanMoveToNextPage and be reset to "60".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);

                // Stored credentials are loaded into the shared credentials object only when the
                // timeline has an access token.
                if (timeline.AccessToken != null)
                {
                    credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                }

                testRun = true;
                // TestConnection is async void and returns at its first await. The command is
                // therefore disabled while the test is still running. On failure, the catch block
                // enables it again; on success it stays disabled.
                TestConnection();
                TestConnectionCommand.CanExecute = false;
            }
        }


        private async void TestConnection()
        {
            // Clears the results of any earlier attempt before a new one starts.
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;

            try
            {
                try
                {
                    IsRefreshing = true;

                    ShowCancelButton = true;
                    tokenSource = new CancellationTokenSource();
                    // ConfigureAwait(false) means the rest of the method may run off the UI
                    // thread. For that reason the command's CanExecute is set through the
                    // dispatcher below.
                    await authentication.RefreshTokenSilentlyAsync(!testRun, tokenSource.Token).ConfigureAwait(false);
                    await LoadCalendars().ConfigureAwait(false);

                    // Reached only when both the sign-in and the calendar load have completed
                    // without throwing.
                    IsAuthSuccess = true;
                }
                catch (Exception e)
                {
                    // Any exception from the sign-in or the loading step ends here. It is shown
                    // through Error and the connection status, logged, and the calendar list is
                    // hidden.
                    Error = e;
                    ConnectionStatusVisible = true;
                    IsAuthSuccess = false;
                    ApplicationLog.WriteError(e);
                    CalendarListVisible = false;
                    Application.Current.Dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);
                }
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Setting tokenSource to null leaves OnCancel to the base behavior once no sign-in
                // is running.
                tokenSource = null;
            }
        }


        private async Task LoadCalendars()
        {
            // For a new timeline EditedTimeline is null and the cast yields null, which the check
            // below handles.
            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
            CalendarList = await office365CalendarService.GetCalendarViewModelItems();

            // Only calendars whose ids were saved earlier are checked; the rest keep the IsChecked
            // value the service returned.
            if (timeline != null && timeline.SelectedCalendars != null)
            {
                EnumerableHelper.Each(CalendarList,
                    d =>
                    {
                        if (timeline.SelectedCalendars.Contains(d.Id))
                        {
                            d.IsChecked = true;
                        }
                    });
            }

            // The list is shown only after a load has succeeded.
            CalendarListVisible = true;
        }


        private int GetTimelineColor()
        {
            // An edited timeline keeps its stored color; a new one gets the fixed RGB default
            // below.
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }

            return ColorHelper.RgbValuesToColor(0x30, 0x65, 0x90);
        }


        /// <summary>
        /// Returns true after adding or updating the timeline. Returns false when no calendar is
        /// checked or when any step throws; in the throwing case Error is set.
        /// </summary>
        private bool SaveConnection()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)timelineFactory.Create(SourceTimelineType.ExchangeCalendar, SourceTimelineType.ExchangeCalendar);
                    timeline.SourceTypeName = SourceTimelineType.ExchangeCalendar;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = !String.IsNullOrEmpty(Title) ? Title : Translation.Current[Msg.NewSourceTimelineDefaultName];
                // An empty interval becomes 120 seconds, and "60" becomes 60 seconds. A
                // non-numeric value makes Int32.Parse throw, which the catch below handles.
                // Through CanMoveToNextPage the text has already been reset to "60" if it was
                // empty or invalid.
                timeline.UpdateInterval = TimeSpan.FromSeconds(String.IsNullOrEmpty(UpdateInterval) ? 120 : Int32.Parse(UpdateInterval));

                timeline.Color = GetTimelineColor();
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("LegacyOption2", out _);
                ((ConcurrentDictionary<string, object>)timeline.Properties).TryRemove("LegacyOption1", out _);
                // Copies whatever values the shared credentials object currently holds, whether
                // from OnViewLoaded or from the latest sign-in.
                timeline.AccessToken = credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;
                if (credentials.SerializedTokenCache != null)
                {
                    // Each element of the token cache is cast to int for storage.
                    timeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }

                timeline.SourceAddress = "";

                var selectedCals = CalendarList.Where(d => d.IsChecked).ToArray();
                if (selectedCals.Any())
                {
                    NoCalendarsSelectedMessageVisible = false;
                    timeline.SelectedCalendars = selectedCals.Select(d => d.Id).ToArray();
                }
                else
                {
                    // When editing, the fields set above stay on the edited object even though
                    // this path returns before UpdateTimeline is called.
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[Msg.Exchange_NoCalendarsSelectedWarningMessage], Translation.Current[Msg.Common_Message], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                // A new timeline is added to the state; an edited one is passed to UpdateTimeline.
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
                IsAuthSuccess = false;
                Error = e;
            }

            return false;
        }


        public override Task<bool> CanMoveToNextPage()
        {
            // The work runs on the UI thread through the dispatcher, because SaveConnection may
            // show a message box and changes bound properties.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // An empty or non-integer value such as "abc" is replaced with "60" before saving.
                if (String.IsNullOrEmpty(UpdateInterval) || !Int32.TryParse(UpdateInterval, out _))
                {
                    UpdateInterval = "60";
                }

                if (SaveConnection())
                {
                    return true;
                }

                // The connection error panel is shown only when the failure was not the
                // no-calendars case, which already has its own message.
                ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                return false;
            }));
        }


        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }


        public override bool IsLastPage => true;


        /// <summary>
        /// While a sign-in is in progress, Cancel stops it and closes the wizard. With no token
        /// source, the base behavior closes the wizard.
        /// </summary>
        protected override void OnCancel()
        {
            if (tokenSource != null)
            {
                // Cancelling signals the token passed to RefreshTokenSilentlyAsync. The field
                // itself is cleared later by TestConnection's finally block.
                tokenSource.Cancel();
                tokenSource.Dispose();
                // Closes with a Cancel result directly rather than through base.OnCancel.
                OnCloseRequested(MessageButtons.Cancel);
            }
            else
            {
                base.OnCancel();
            }
        }
    }
}
