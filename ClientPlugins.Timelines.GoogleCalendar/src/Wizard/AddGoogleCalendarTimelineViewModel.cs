/*
 * Runs a single-page wizard step that connects a Google calendar timeline, lists the account's
 * calendars and saves the checked calendar ids into a new or edited timeline. For an edited
 * timeline, OnViewLoaded fetches the list at once with the timeline's stored key. For a new one,
 * the Authorize command first obtains a credential under a key generated per view model, then
 * fetches the list. CanMoveToNextPage builds or updates the timeline from Title and the checked
 * items. The fields userCredential, cancellationTokenSource and CalendarList carry state between
 * these steps.
 */
#nullable enable

using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;
		/// <summary>
		/// Generated once per view model and used for the credential request, the calendar list
		/// fetch and the new timeline's TimelineKey, so the credential obtained here is found again
		/// under the saved timeline's key.
		/// </summary>
		private readonly string timelineKey = Guid.NewGuid().ToString();
		private DelegateCommand authorizeCommand;
		private string title;
		private bool connectionStatusVisible;
		private Exception? error;
		private GoogleCalendarListItem[]? calendarList;
		private bool calendarListVisible;
		private string connectionErrorHelpTopic;
		private UserCredential? userCredential;
		/// <summary>
		/// Non-null only while Authorize awaits credentials; OnCancel uses that to choose between
		/// stopping authorization and the base cancel behavior.
		/// </summary>
		private CancellationTokenSource? cancellationTokenSource;

		public DelegateCommand AuthorizeCommand
		{
			get => authorizeCommand;
			private set => authorizeCommand = value;
		}

		public string? Title
		{
			get => title;
			set
			{
				if (title == value)
				{
					return;
				}

				title = value;
				OnPropertyChanged(Resources.TitleSign);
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
				OnPropertyChanged(Resources.ConnectionSignedErrorMessage);
				OnPropertyChanged(Resources.ConnectionSignedSuccessMessage);
			}
		}

		public Exception? Error
		{
			get => error;
			set
			{
				if (error == value)
				{
					return;
				}

				error = value;
				// Every change, including a reset, is handed to ViewHelper.ShowError before
				// IsError is notified.
				ViewHelper.ShowError(WindowHost, error);
				OnPropertyChanged(Resources.IsError);
			}
		}

		public GoogleCalendarListItem[]? CalendarList
		{
			get => calendarList;
			set
			{
				if (calendarList == value)
				{
					return;
				}

				calendarList = value;
				OnPropertyChanged(Resources.CalendarListWithSign);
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
				OnPropertyChanged(Resources.ShowGoogleCalendarListSign);
			}
		}

		public string? ConnectionErrorHelpTopic
		{
			get => connectionErrorHelpTopic;
			set
			{
				if (connectionErrorHelpTopic == value)
				{
					return;
				}

				connectionErrorHelpTopic = value;
				OnPropertyChanged(Resources.ConnectionErrorHelpTopicWithSign);
			}
		}

		/// <summary>
		/// True only when there is an edited timeline or a credential and no error; for example, a
		/// new timeline with a credential whose list fetch failed gives false.
		/// </summary>
		public bool ConnectionSuccessful => State.EditedTimeline is not null || userCredential is not null ? Error is null : false;

		public AddGoogleCalendarTimelineViewModel(
			ITimelineFactory timelineFactory,
			GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;

			Name = Translation.Current[Resources.Name];
			Title = Translation.Current[Resources.Name];

			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(Authorize);
			ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
		}

		/// <summary>
		/// Being async void, nothing awaits this, so fetch failures are caught here and shown
		/// through Error.
		/// </summary>
		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			if (State.EditedTimeline is not null)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
					? Translation.Current[Resources.NewGoogleCalendarTimelineDefaultName]
					: State.EditedTimeline.DisplayName;

				try
				{
					await FetchCalendarList();
				}
				catch (Exception ex)
				{
					Error = ex;
				}
			}

			// Only a new timeline can be authorized; an edited one keeps its stored key.
			AuthorizeCommand.CanExecute = State.EditedTimeline is null;
		}

		/// <summary>
		/// Async void command handler, so every failure is handled inside rather than thrown to the
		/// caller.
		/// </summary>
		private async void Authorize()
		{
			IsRefreshing = true;
			ShowCancelButton = true;
			// A retry starts with no error, so a success after a failure is shown as one.
			Error = null;

			try
			{
				// A fresh source per attempt; OnCancel stops the authorization only while this is
				// non-null, and outside one it leaves Cancel to the base behavior.
				cancellationTokenSource = new CancellationTokenSource();
				await WaitForUserCredentials(cancellationTokenSource.Token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception ex)
			{
				// Clearing the credential makes CanMoveToNextPage refuse a new timeline.
				userCredential = null;
				Error = ex;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				// Disposed and cleared, so a later OnCancel does not cancel a disposed source.
				cancellationTokenSource?.Dispose();
				cancellationTokenSource = null;
			}

			// Runs whatever the authorization outcome was; a failure here also ends up in Error.
			try
			{
				await FetchCalendarList();
			}
			catch (Exception ex)
			{
				Error = ex;
			}

			// Tells the wizard to re-evaluate whether it can move on.
			OnPropertyChanged(Resources.CanMoveToNextPage);
			ConnectionStatusVisible = true;
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// The body runs on the UI dispatcher because it sets bound properties; StartNew wraps
			// the blocking Invoke into a Task<bool>.
			return Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() =>
			{
				ConnectionStatusVisible = false;

				GoogleCalendarTimeline? timeline;

				if (State.EditedTimeline == null)
				{
					if (userCredential is null)
					{
						// A new timeline needs a credential first; it is refused without showing
						// an error.
						return false;
					}

					timeline = timelineFactory.Create(Resources.TimelineSourceTypeName, Resources.BlankSourceAddress) as GoogleCalendarTimeline;
					timeline!.SourceAddress = string.Empty;
					// Matches the key the credential and calendar list were requested under.
					timeline.TimelineKey = timelineKey;
					timeline.SourceTypeName = Resources.TimelineSourceTypeName;
				}
				else
				{
					timeline = State.EditedTimeline as GoogleCalendarTimeline;
				}

				timeline!.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[Resources.NewGoogleCalendarTimelineDefaultName] : Title;
				// Fixed refresh interval of 30 minutes for both new and edited timelines.
				timeline.UpdateInterval = TimeSpan.FromMinutes(30);

				// Without a fetched calendar list nothing is selected, which the check below rejects.
				var calendarsToShow = CalendarList?.Where(u => u.IsChecked).ToArray() ?? [];

				// With nothing checked, the page reports CalendarsNotSelected and stays open.
				if (!calendarsToShow.Any())
				{
					Error = new ArgumentException(Resources.CalendarsNotSelected);
					ConnectionStatusVisible = true;
					return false;
				}

				// Only the calendar ids are stored on the timeline.
				timeline.CalendarsToShow = calendarsToShow.Select(u => u.Id).ToArray();

				if (State.EditedTimeline == null)
				{
					State.AddTimeline(timeline);
				}
				else
				{
					State.UpdateTimeline(timeline);
				}

				return true;
			}));
		}

		/// <summary>
		/// No following page, so moving on completes the wizard.
		/// </summary>
		public override WizardModel<TimelineEditorWizardState>? GetNextPage() => null;

		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// Cancelling the token makes the pending credential request end with
			// OperationCanceledException, which Authorize swallows; the window is then closed with
			// Cancel.
			if (cancellationTokenSource is not null)
			{
				cancellationTokenSource.Cancel();
				cancellationTokenSource.Dispose();
				OnCloseRequested(MessageButtons.Cancel);
			}
			else
			{
				base.OnCancel();
			}
		}

		private async Task FetchCalendarList()
		{
			// An edited timeline is fetched under its own stored key, a new one under timelineKey.
			var timeline = State.EditedTimeline as GoogleCalendarTimeline;

			CalendarList = timeline is null
				? await googleCalendarService.GetCalendarList(timelineKey)
				: await googleCalendarService.GetCalendarList(timeline.TimelineKey);

			// Re-checks calendars saved earlier; saved ids that are absent from the fetched list
			// are ignored.
			if (timeline?.CalendarsToShow is not null)
			{
				CalendarList.Each(u =>
				{
					if (timeline.CalendarsToShow.Contains(u.Id))
					{
						u.IsChecked = true;
					}
				});
			}

			CalendarListVisible = true;
		}

		private async Task<bool> WaitForUserCredentials(CancellationToken cancellationToken)
		{
			// Stored in the field read by ConnectionSuccessful and CanMoveToNextPage.
			userCredential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);

			return userCredential != null;
		}
	}
}
