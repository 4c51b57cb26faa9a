/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into timeline
 * activities and groups. GetEvents attaches to a running Outlook or starts one, builds groups from
 * the session's categories, then for each requested calendar narrows its items with a restriction
 * query, checks each item's times again, and emits one activity per match clipped to the range.
 * GetAllCalendarFolders walks the folder tree through RecurseFolders and lists folders with
 * slash-joined names and entry ids. Every Outlook call goes through reflection, and each COM
 * object obtained is released with Marshal.ReleaseComObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System.Collections;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns activities for items overlapping from..to across the given calendars. Each
        /// item's group is either its first Outlook category (useCategories) or one group per
        /// distinct subject, ignoring case. Group and activity instances come from the supplied
        /// factories. An empty calendar list yields an empty array, but Outlook is still attached
        /// and its categories are still read.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars,
            bool useCategories,
            Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            #region Set up system variables

            const string progId = "Outlook.Application";

            object objOutlook = null;

            try
            {
                try
                {
                    try
                    {
                        // Get the Outlook process instance to see if Outlook is open already
                        objOutlook = MarshalEx.GetActiveObject(progId);
                    }
                    catch (FileNotFoundException ex)
                    {
                        // Only a FileNotFoundException whose message contains this marker is
                        // logged and retried once; any other is rethrown. A second failure of the
                        // same kind also escapes, since only COMException is caught below.
                        if (!ex.Message.Contains("rm_m")) throw;

                        ApplicationLog.WriteError(ex);
                        //Try again
                        objOutlook = MarshalEx.GetActiveObject(progId);
                    }
                }
                catch (COMException ex)
                {
                    ApplicationLog.WriteError(ex);
                    // A COMException from either lookup is taken to mean there is no usable
                    // running instance, so a new Outlook is started from the ProgID.
                    objOutlook = Activator.CreateInstance(Type.GetTypeFromProgID(progId));
                }

                // Get a reference to the CalendarFolder object
                object mapiSession = InvokeMember(objOutlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                object mapiFolders = InvokeMember(objOutlook, "folders", BindingFlags.GetProperty, null);

                var activities = new List<Activity>();

                // Holds the category groups and, later, the default group of whichever calendar is
                // being read; it is shared by all calendars in the loop below.
                var outlookGroups = new OutlookGroups();

                //Add Outlook Group list to Group Strip panel
                try
                {
                    // A COMException here is swallowed, and any groups added before it stay. A
                    // color outside 0 to 25 makes MapOutlookColorToColor throw
                    // ArgumentOutOfRangeException, which is not caught and ends the whole import.
                    var categories = (IEnumerable)InvokeMember(mapiSession, "Categories", BindingFlags.GetProperty, null);
                    
                    foreach (var category in categories)
                    {
                        Group g = getNewGroup();
                        g.DisplayName = InvokeMember(category, "Name", BindingFlags.GetProperty, null).ToString();
                        g.DisplayKey = g.DisplayName;
                        g.Color = OutlookGroups.MapOutlookColorToColor((int) InvokeMember(category, "Color", BindingFlags.GetProperty, null));
                        // The category name serves as display name, key and source id, and
                        // OutlookGroups.GetGroup matches an item's first category against that
                        // name.
                        g.SourceId = g.DisplayName;
                        
                        outlookGroups.Add(g);
                    }
                    Marshal.ReleaseComObject(categories);
                    
                }
                catch (COMException)
                {
                    //It seems to not have any categories (Outlook 2010 throws), no need to do anything special
                }

                // Coarse filter: {0} receives to and {1} receives from. Recurring items and
                // several start/end combinations pass it regardless of the range, so the loop
                // below still checks each item's actual times.
                const string restrictionFormat = "@SQL=" +
                                           "(\"urn:schemas:calendar:dtstart\" <= '{0}') AND ( " + // to
                                           "(\"urn:schemas:calendar:dtend\" >= '{1}') OR " + // from
                                           "(\"urn:schemas:calendar:dtstart\" >= '{1}') OR " + 
                                           "(\"urn:http://schemas.microsoft.com/mapi/proptag/0x810D0040\">='{1}') OR" + 
                                           "(\"urn:schemas:calendar:recurring\"=true))";
                string restrictionString = string.Format(restrictionFormat, to.ToString("yyyy-MM-dd HH:mm:ss"), from.ToString("yyyy-MM-dd HH:mm:ss"));

                #endregion

                #region Get Calendar Items

                foreach (OutlookCalendar calendarToImport in outlookCalendars)
                {
                    // A null id reads the session's default folder of kind 9. Any other id is
                    // passed to Item on the folder collection taken from objOutlook.
                    object mapiFolder = calendarToImport.OutlookCalendarId == null ? 
                        InvokeMember(mapiSession, "GetDefaultFolder", BindingFlags.InvokeMethod, 9) :
                        InvokeMember(mapiFolders, "Item", BindingFlags.InvokeMethod, calendarToImport.OutlookCalendarId);
                   
                    var aiCalendarItems = InvokeMember(mapiFolder, "Items", BindingFlags.InvokeMethod, null);

                    // sort calendar items
                    InvokeMember(aiCalendarItems, "Sort", BindingFlags.InvokeMethod, "Start", false);
                    // The sort by Start is applied, and IncludeRecurrences is set, before Restrict
                    // builds the collection the loop walks.
                    InvokeMember(aiCalendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);

                    var defaultGroup = getNewGroup();
                    defaultGroup.DisplayName = calendarToImport.Name;
                    defaultGroup.Color = calendarToImport.Color;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.SourceId = calendarToImport.OutlookCalendarId;
                    // Replaces the previous calendar's default group in outlookGroups. Items whose
                    // category matches nothing therefore land in the calendar currently being
                    // read.
                    outlookGroups.SetDefaultGroup(defaultGroup);

                    object myEvents = InvokeMember(aiCalendarItems, "Restrict", BindingFlags.InvokeMethod, restrictionString);

                    object anEvent = InvokeMember(myEvents, "GetFirst", BindingFlags.InvokeMethod, null);
                    // Created per calendar, so the same subject in two calendars gives two
                    // distinct group objects.
                    var groupFromCache = new Dictionary<string, Group>();
                    while (anEvent != null)
                    {
                        // Example: for a range of 09:00 to 17:00, a timed item from 08:00 to 10:00
                        // passes (08:00 <= 17:00 and 10:00 >= 09:00) and is clipped below to 09:00
                        // to 10:00. A zero-length item at 12:00 is skipped because its start is
                        // not before its end.
                        var startEvent = (DateTime)InvokeMember(anEvent, "Start", BindingFlags.GetProperty, null);
                        var endEvent = (DateTime)InvokeMember(anEvent, "End", BindingFlags.GetProperty, null);
                        var allDayEvent = (bool)InvokeMember(anEvent, "AllDayEvent", BindingFlags.GetProperty, null);

                        // A timed event is kept if it overlaps the range and has a positive
                        // length. An all-day event is kept if it starts on or before the range's
                        // shifted start day and ends after it.
                        if (!(!allDayEvent && startEvent <= to && endEvent >= from && startEvent < endEvent) &&
                            !(allDayEvent && Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(startEvent) <= from.AsStartDate(dayStartShift)
                                          && Finkit.ManicTime.Common.DateTimeHelper.FromUnshiftedDateTime(endEvent) > from.AsStartDate(dayStartShift)))
                        {
                            Marshal.ReleaseComObject(anEvent);
                            anEvent = InvokeMember(myEvents, "GetNext", BindingFlags.InvokeMethod, null);
                            continue;
                        }

                        // ToString is called directly on each value, so a null from any of these
                        // properties throws NullReferenceException and ends the import.
                        var incSubject = InvokeMember(anEvent, "Subject", BindingFlags.GetProperty, null).ToString();
                        var incCategories = InvokeMember(anEvent, "Categories", BindingFlags.GetProperty, null).ToString();
                        var incLocation = InvokeMember(anEvent, "Location", BindingFlags.GetProperty, null).ToString();
                        var incBody = InvokeMember(anEvent, "Body", BindingFlags.GetProperty, null).ToString();
                        var incOptionalAttendees = InvokeMember(anEvent, "OptionalAttendees", BindingFlags.GetProperty, null).ToString();
                        var incRequiredAttendees = InvokeMember(anEvent, "RequiredAttendees", BindingFlags.GetProperty, null).ToString();
                        
                        var aiActivity = getNewActivity();

                        aiActivity.SourceId = incOptionalAttendees;

                        // Example: subject Standup and location Room 4 give "Standup (Room 4)"; an
                        // empty location leaves just the subject.
                        aiActivity.DisplayName = incSubject + (!string.IsNullOrEmpty(incLocation) ? " (" + incLocation + ")" : "" );

                        if (useCategories)
                        {
                            //Get Group to use in current Event
                            aiActivity.Group = outlookGroups.GetGroup(incCategories);
                        }
                        else
                        {
                            var groupDisplayName = incSubject;
                            // Keyed by the lower-cased subject, so Standup and STANDUP share one
                            // group, named after whichever spelling came first.
                            if (!groupFromCache.ContainsKey(groupDisplayName.ToLower())) //Missing group, generate one
                            {
                                var tempGroup = getNewGroup();
                                tempGroup.DisplayName = groupDisplayName;
                                tempGroup.DisplayKey = tempGroup.DisplayName;
                                tempGroup.Color = RandomColorGenerator.GetRandomColor(groupDisplayName);
                                tempGroup.SourceId = groupDisplayName;
                                groupFromCache.Add(groupDisplayName.ToLower(), tempGroup);
                            }
                            aiActivity.Group = groupFromCache[groupDisplayName.ToLower()];
                        }

                        
                        //Get Event Description
                        //Event Organizer
                        var description = aiActivity.TooltipDescription = !string.IsNullOrEmpty(incRequiredAttendees) || !string.IsNullOrEmpty(incBody) ?
                            (!string.IsNullOrEmpty(incRequiredAttendees) ?
                                (!string.IsNullOrEmpty(incBody) ?
                                    "Organizer: " + incRequiredAttendees + Environment.NewLine + incBody
                                    : "Organizer: " + incRequiredAttendees)
                                : incBody)
                            : "";

                        aiActivity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(aiActivity.DisplayName, description);

                        //Tool Tip
                        aiActivity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(aiActivity.DisplayName, description);


                        // All-day items are stretched over the whole requested range and marked
                        // active, whatever their own times. Timed items are clipped to the range.
                        if (allDayEvent)
                        {
                            aiActivity.StartTime = from;
                            aiActivity.EndTime = to;
                            aiActivity.IsActive = true; //Set active event
                        }
                        else
                        {
                            aiActivity.StartTime = from > startEvent ? from : startEvent;
                            aiActivity.EndTime = to < endEvent ? to : endEvent;
                        }

                        activities.Add(aiActivity);

                        Marshal.ReleaseComObject(anEvent);
                        anEvent = InvokeMember(myEvents, "GetNext", BindingFlags.InvokeMethod, null);
                    }

                    Marshal.ReleaseComObject(myEvents);
                    Marshal.ReleaseComObject(aiCalendarItems);
                    Marshal.ReleaseComObject(mapiFolder);
                }

                Marshal.ReleaseComObject(mapiSession);
                Marshal.ReleaseComObject(mapiFolders);

                #endregion

                return activities.ToArray();
            }
            finally
            {
                // Runs on success and failure alike. objOutlook is null only if both attaching and
                // creating failed.
                if (objOutlook != null)
                {
                    Marshal.ReleaseComObject(objOutlook);
                }
            }
        }

        /// <summary>
        /// Lists folders for selection. Unlike GetEvents, it always creates an instance through
        /// Activator rather than attaching to a running one, and raises InvalidOperationException
        /// when the ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object objOutlook = null;

            try
            {
                // Get the Outlook process instance to see if Outlook is open already
                Type type = Type.GetTypeFromProgID("Outlook.Application");
                if (type == null)
                {
                    throw new InvalidOperationException("Microsoft Outlook is not installed");
                }
                objOutlook = Activator.CreateInstance(type);

                // Get a reference to the CalendarFolder object
                var mapiSession = objOutlook.GetType().InvokeMember("GetNamespace", BindingFlags.GetProperty,
                    null, objOutlook, new object[] { });
                var mapiFolderCollection = mapiSession.GetType().InvokeMember("folders", BindingFlags.GetProperty,
                    null, mapiSession, new object[] { });

                var rootFolders = new List<OutlookCalendarFolder>();
                // The walk starts at depth 0 with an empty parent name, so top-level folders get
                // no prefix.
                RecurseFolders(rootFolders, string.Empty, mapiFolderCollection, 0);

                Marshal.ReleaseComObject(mapiSession);
                Marshal.ReleaseComObject(mapiFolderCollection);

                return rootFolders;
            }
            finally
            {
                if (objOutlook != null)
                {
                    Marshal.ReleaseComObject(objOutlook);
                }
            }
        }

        /// <summary>
        /// Walks one folder collection with GetFirst and GetNext, adding folders whose
        /// DefaultItemType is 1 under a slash-joined path such as Mailbox/Calendar/Team. It
        /// recurses into every folder at depth 0 and 1; below that, only into folders of type 1.
        /// </summary>
        private static void RecurseFolders(List<OutlookCalendarFolder> rootFolders, string parentFullName, object mapiFolderCollection, int depth)
        {
            object mapiFolder = mapiFolderCollection.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod,
                    null, mapiFolderCollection, new object[] { });

            while (mapiFolder != null)
            {
                // A failure on one folder is logged and that folder is skipped. The finally still
                // releases it and advances, so one bad folder does not stop its siblings.
                try
                {
                    var folderType = mapiFolder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, mapiFolder, new object[] { });
                    var folderName = mapiFolder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null,
                        mapiFolder, new object[] {});
                    if ((int) folderType == 1)
                    {                        
                        var folderEntryId = mapiFolder.GetType().InvokeMember("EntryId", BindingFlags.GetProperty, null,
                            mapiFolder, new object[] {});

                        rootFolders.Add(new OutlookCalendarFolder()
                        {
                            Name = string.IsNullOrEmpty(parentFullName) ? folderName.ToString() : parentFullName + "/" + folderName,
                            Id = folderEntryId.ToString()
                        });
                    }

                    object subfolders = mapiFolder.GetType().InvokeMember("folders", BindingFlags.GetProperty,
                        null, mapiFolder, new object[] {});

                    if ((int) folderType == 1 || depth <= 1)
                    {
                        RecurseFolders(rootFolders, string.IsNullOrEmpty(parentFullName) ? folderName.ToString() : parentFullName + "/" + folderName, subfolders, depth + 1);
                    }

                    Marshal.ReleaseComObject(subfolders);
                }
                catch(Exception ex)
                {
                    //Log it and continue
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(mapiFolder);
                    mapiFolder = mapiFolderCollection.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod,
                        null, mapiFolderCollection, new object[] { });
                }
            }
        }

        /// <summary>
        /// Late-bound call on the COM object's runtime type. A caller passing a lone null gets a
        /// null param array, which Type.InvokeMember treats as no arguments.
        /// </summary>
        private static object InvokeMember(object obj, string methodName, BindingFlags flags, params object[] param)
        {
            return obj.GetType().InvokeMember(methodName, flags, null, obj, param);
        }
    }
}
