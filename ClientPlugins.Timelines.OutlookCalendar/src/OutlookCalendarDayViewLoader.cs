/*
 * Loads Outlook calendar events for a day view on a worker thread and reports through the callback
 * once per timeline, not once per batch. On success a timeline's one-entry dictionary carries its
 * events and an empty folder array. On failure the error is logged, the timeline is sent with a
 * null result and the exception, and loading moves on to the next timeline. The timestamp values
 * in the incoming dictionary are never read.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GlobalAppSettings globalAppSettings;

		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// BeginLoad returns at once, and onLoadComplete runs on the worker thread rather than
			// on the caller's thread.
			ThreadHelper.QueueUserWorkItem(delegate
			{
				try
				{
					foreach (Timeline timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							OutlookCalendarTimeline outlookCalendarsTimeline = (OutlookCalendarTimeline)timeline;

							// The callback is called inside this try, so an exception thrown by
							// onLoadComplete itself is caught and the same timeline is reported
							// again with a null result.
							onLoadComplete((new List<Timeline> { timeline })
								.ToDictionary(
									t => t,
									t =>
									{
										// Settings are snapshotted per timeline, so a change to
										// the day-start shift partway through a batch affects only
										// the timelines loaded after it.
										DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
										return new DayViewLoadResult
										(
											OutlookCalendarImporter.GetEvents
											(
												outlookCalendarsTimeline.OutlookCalendars,
												outlookCalendarsTimeline.UseCategories,
												() => timelineEntityFactory.Create<Group>(outlookCalendarsTimeline),
												() => timelineEntityFactory.Create<Activity>(outlookCalendarsTimeline),
												fromLocalTime,
												toLocalTime,
												dayStartShift
											),
											new Folder[0],
											null
										);
									}
								), null);
						}
						catch (Exception ex)
						{
							ApplicationLog.WriteError(ex);
							onLoadComplete((new List<Timeline> { timeline }).ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
						}
					}
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					// Reports every requested timeline as null, including any whose result was
					// already sent.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
				}
			});
		}
	}
}
