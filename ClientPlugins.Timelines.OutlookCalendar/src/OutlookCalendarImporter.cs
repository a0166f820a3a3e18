/*
 * Reads appointments from a running or newly started Outlook through late-bound COM calls and
 * turns them into plugin activities, and separately lists Outlook's calendar folders. GetEvents
 * first builds one group per Outlook color category. For each requested calendar it then installs
 * a calendar group as the default in the shared OutlookGroups, narrows the folder's items to the
 * requested window, and clips or stretches each matching appointment into an Activity.
 * GetAllCalendarFolders starts Outlook and hands the root folder collection to
 * FillCalendarsIntoList, which walks the tree recursively. Intermediate COM objects are released
 * with Marshal.ReleaseComObject as each step finishes.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ClientPlugins.Timelines.OutlookCalendar;

public static class OutlookCalendarImporter
{
    /// <summary>
    /// Returns activities for appointments in the listed calendars that overlap from–to. Groups and
    /// activities are created through the caller's getNewGroup and getNewActivity factories and
    /// filled in here. With useCategories an appointment's group comes from its first Outlook
    /// category; otherwise it comes from its subject. dayStartShift only affects the range check
    /// for all-day events.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        // Declared outside the try so the finally can release whichever Outlook instance was
        // obtained, even if a later COM call throws.
        object objApp = null;
        try
        {
            try
            {
                try
                {
                    // First tries to attach to an Outlook that is already running. A COMException
                    // from either attach attempt falls through to starting a new instance below.
                    objApp = MarshalEx.GetActiveObject("Outlook.Application");
                }
                catch (FileNotFoundException ex)
                {
                    // Only a FileNotFoundException whose message mentions CLSIDFromProgID is
                    // retried. It is logged and the attach is tried once more; any other
                    // FileNotFoundException goes to the caller.
                    if (!ex.Message.Contains("CLSIDFromProgID"))
                        throw;

                    ApplicationLog.WriteError(ex);

                    objApp = MarshalEx.GetActiveObject("Outlook.Application");
                }
            }
            catch (COMException ex)
            {
                ApplicationLog.WriteError(ex);

                // If creating a new instance also fails, the exception leaves GetEvents after the
                // finally has run.
                objApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            }

            //Log in
            var objNameSpace = objApp.GetType().InvokeMember("GetNamespace", System.Reflection.BindingFlags.InvokeMethod, null, objApp, new object[] { "MAPI" });

            var result = new List<Activity>();

            // Shared across all calendars. It holds the category groups plus the current
            // calendar's default group, which GetGroup falls back to.
            var groups = new OutlookGroups();

            // Loading categories is best effort. A COMException keeps only the categories read so
            // far, and unmatched categories then resolve to the calendar's default group.
            try
            {
                var outlookCalendarColorCategories = (System.Collections.IEnumerable)objNameSpace.GetType().InvokeMember(
                    "Categories", System.Reflection.BindingFlags.GetProperty, null, objNameSpace, Array.Empty<object>());

                foreach (var outlookCalendarColorCategory in outlookCalendarColorCategories)
                {
                    var newGroup = getNewGroup();

                    newGroup.Color = OutlookGroups.MapOutlookColorToColor((int)outlookCalendarColorCategory.GetType().InvokeMember(
                        "Color", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarColorCategory, Array.Empty<object>()));

                    newGroup.DisplayName = outlookCalendarColorCategory.GetType().InvokeMember(
                        "Name", System.Reflection.BindingFlags.GetProperty, null, outlookCalendarColorCategory, Array.Empty<object>()).ToString();

                    newGroup.SourceId = newGroup.DisplayName;

                    newGroup.DisplayKey = newGroup.DisplayName;

                    groups.Add(newGroup);
                }

                Marshal.ReleaseComObject(outlookCalendarColorCategories);
            }
            catch (COMException) { }

            // Overlap test for Restrict: an item qualifies when it starts no later than to and
            // ends no earlier than from, so to fills {0} and from fills {1}. For example, with
            // 09:00–17:00 an 08:00–10:00 event passes. Dates use the current culture's "g"
            // pattern.
            const string restrictFilter = "[Start] <= '{0}' AND [End] >= '{1}'";

            string olAppointmentFilter = $"[MessageClass] = 'IPM.Appointment' AND {string.Format(restrictFilter, to.ToString("g"), from.ToString("g"))} AND [Application]<>14";


            foreach (var outlookCalendar in outlookCalendars)
            {
                // A calendar with no OutlookCalendarId uses the namespace's default folder;
                // otherwise the folder is looked up by its stored ID.
                var folder = outlookCalendar.OutlookCalendarId == null
                    ? objNameSpace.GetType().InvokeMember("GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, null, objNameSpace, new object[] { 9 })
                    : objNameSpace.GetType().InvokeMember("GetFolderFromId", System.Reflection.BindingFlags.InvokeMethod, null, objNameSpace, new object[] { outlookCalendar.OutlookCalendarId });

                var items = folder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.GetProperty, null, folder, null);

                var calendarGroup = getNewGroup();

                calendarGroup.Color = outlookCalendar.Color;

                calendarGroup.DisplayName = outlookCalendar.Name;

                calendarGroup.DisplayKey = calendarGroup.DisplayName;

                calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;

                // Replaces the previous calendar's default group, so appointments without a
                // matching category fall under the calendar they came from.
                groups.SetDefaultGroup(calendarGroup);

                // Sorting and IncludeRecurrences are applied to the collection before Restrict, so
                // the filtered view is built from that configured collection.
                items.GetType().InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { "[MessageClass]='IPM.olAppointment', [Start];[CreationTime]", false });
                items.GetType().InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, null, items, [true]);

                var itemsFiltered = items.GetType().InvokeMember("Restrict", System.Reflection.BindingFlags.InvokeMethod, null, items,
                    [olAppointmentFilter]);

                var outlookAppointment = itemsFiltered.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, itemsFiltered, null);

                // Created per folder, so the same subject in two calendars yields two separate
                // group objects.
                var groupsDict = new Dictionary<string, Group>();

                while (outlookAppointment != null)
                {
                    var eventStart = (DateTime)outlookAppointment.GetType().InvokeMember(OutlookCalendarAppointmentProperties.Start, System.Reflection.BindingFlags.GetProperty, null, outlookAppointment, null);
                    var eventEnd = (DateTime)outlookAppointment.GetType().InvokeMember(OutlookCalendarAppointmentProperties.End, System.Reflection.BindingFlags.GetProperty, null, outlookAppointment, null);
                    bool allDayEvent = (bool)outlookAppointment.GetType().InvokeMember(OutlookCalendarAppointmentProperties.AllDayEvent, System.Reflection.BindingFlags.GetProperty, null, outlookAppointment, null);

                    // Each item is checked again after Restrict. A timed event is dropped if it
                    // ends before from, starts after to, or has zero or negative length, such as
                    // 10:00–10:00. An all-day event is dropped only when its start, after
                    // FromUnshiftedDateTime, is later than from.AsStartDate(dayStartShift).
                    bool outOfRange = allDayEvent
                        ? eventStart.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift)
                        : eventEnd < from || eventStart > to || eventStart >= eventEnd;

                    if (!outOfRange)
                    {
                        var subject = outlookAppointment.GetType().InvokeMember(OutlookCalendarAppointmentProperties.Subject, System.Reflection.BindingFlags.GetProperty, null, outlookAppointment, null).ToString();

                        var appLocation = outlookAppointment.GetType().InvokeMember(OutlookCalendarAppointmentProperties.Location, System.Reflection.BindingFlags.GetProperty, null, outlookAppointment, null).ToString();
                        var bodyContent = outlookAppointment.GetType().InvokeMember(OutlookCalendarAppointmentProperties.Body, System.Reflection.BindingFlags.GetProperty, null, outlookAppointment, null).ToString();
                        var categories = outlookAppointment.GetType().InvokeMember(OutlookCalendarAppointmentProperties.Categories, System.Reflection.BindingFlags.GetProperty, null, outlookAppointment, null).ToString();

                        var item = getNewActivity();

                        item.SourceId = outlookAppointment.GetType().InvokeMember(OutlookCalendarAppointmentProperties.EntryId, System.Reflection.BindingFlags.GetProperty, null, outlookAppointment, null).ToString();

                        // When a location is present, the result is the subject, a space, the
                        // Reports_In resource text, a space, then the location.
                        item.DisplayName = subject + (string.IsNullOrEmpty(appLocation) ? "" : $" {InfoResources.Reports_In} {appLocation}");

                        if (useCategories)
                        {
                            item.Group = groups.GetGroup(categories);
                        }
                        else
                        {
                            //Get call name into Group field
                            if (!groupsDict.ContainsKey(subject.ToLower()))
                            {
                                // Keys are lower-cased, so "Standup" and "standup" share one
                                // group. Its name, SourceId and color come from the first spelling
                                // seen.
                                var newGroup = getNewGroup();

                                newGroup.DisplayName = subject;

                                newGroup.DisplayKey = newGroup.DisplayName;

                                newGroup.Color = RandomColorGenerator.GetRandomColor(subject);

                                newGroup.SourceId = subject;

                                groupsDict.Add(subject.ToLower(), newGroup);
                            }

                            item.Group = groupsDict[subject.ToLower()];
                        }

                        // Location and body both present give the location, a newline, then the
                        // body. Only one present gives that one; neither gives an empty string.
                        item.TooltipDescription = string.IsNullOrEmpty(appLocation) && string.IsNullOrEmpty(bodyContent)
                            ? ""
                            : (string.IsNullOrEmpty(appLocation)
                                ? bodyContent
                                : (string.IsNullOrEmpty(bodyContent)
                                    ? $"{appLocation}"
                                    : $"{appLocation}{Environment.NewLine}{bodyContent}"))
                              ;

                        // Must run before the next statement overwrites TooltipDescription,
                        // because both calls read the raw combined text.
                        item.DetailsDescription = item.DisplayName
                            .GetPluginDetailsDescription(item.TooltipDescription);

                        item.TooltipDescription = item.DisplayName
                            .GetPluginTooltipDescription(item.TooltipDescription);

                        // All-day events span the whole requested window and are marked inactive.
                        // Timed events are clipped to the window: 08:00–10:00 with from 09:00 and
                        // to 17:00 becomes 09:00–10:00.
                        if (allDayEvent)
                        {
                            item.StartTime = from;
                            item.EndTime = to;
                            item.IsActive = false;
                        }
                        else
                        {
                            item.StartTime = from > eventStart ? from : eventStart;
                            item.EndTime = to < eventEnd ? to : eventEnd;
                        }

                        result.Add(item);
                    }

                    // Each appointment is released before advancing. GetNext returns null after
                    // the last item, which ends the loop.
                    Marshal.ReleaseComObject(outlookAppointment);

                    outlookAppointment = itemsFiltered.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, itemsFiltered, null);
                }

                Marshal.ReleaseComObject(itemsFiltered);

                Marshal.ReleaseComObject(items);

                Marshal.ReleaseComObject(folder);
            }

            Marshal.ReleaseComObject(objNameSpace);

            return result.ToArray();
        }
        finally
        {
            if (objApp != null)
            {
                Marshal.ReleaseComObject(objApp);
            }
        }
    }

    /// <summary>
    /// Always creates an Outlook instance from its ProgID instead of attaching first. The walk
    /// starts at level 0 with an empty parent path.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
        dynamic objApp = null;
        try
        {
            objApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

            dynamic objNameSpace = objApp.GetNamespace("MAPI");
            dynamic mapiFolders = objNameSpace.Folders;
            var outlookCalendarFoldersList = new List<OutlookCalendarFolder>();
            FillCalendarsIntoList(outlookCalendarFoldersList, "", mapiFolders, 0);

            Marshal.ReleaseComObject(objNameSpace);
            Marshal.ReleaseComObject(mapiFolders);
            return outlookCalendarFoldersList;
        }
        finally
        {
            if (objApp != null)
            {
                Marshal.ReleaseComObject(objApp);
            }
        }
    }

    /// <summary>
    /// Adds each folder whose DefaultItemType is 1, with its path name and EntryID. It recurses
    /// into a folder when that folder is a calendar or when level is 0 or 1. For example, in Store
    /// (0) → Inbox (1) → Archive (2, not a calendar), Archive's children are never visited.
    /// </summary>
    private static void FillCalendarsIntoList(List<OutlookCalendarFolder> outlookCalendarFoldersList, string parentFolder, dynamic folders, int level)
    {
        var objMAPIFolder = folders.GetFirst();
        while (objMAPIFolder != null)
        {
            try // Allow iteration to continue even if one of the folders generates an exception
            {
                dynamic name = objMAPIFolder.Name;

                int defaultItemType = (int)objMAPIFolder.DefaultItemType;

                if (defaultItemType == 1 /*Appointment*/)
                {
                    // For example, parent "Mailbox\Calendar" and folder "Team" give
                    // "Mailbox\Calendar\Team"; top-level folders keep their bare name.
                    outlookCalendarFoldersList.Add(new OutlookCalendarFolder()
                    {
                        Name = string.IsNullOrEmpty(parentFolder) ? name.ToString() : parentFolder + "\\" + name?.ToString(),
                        Id = objMAPIFolder.EntryID.ToString()
                    });
                }

                dynamic objMAPISubFolders = objMAPIFolder.Folders;
                if (defaultItemType == 1 || level <= 1) // Need to pass subfolders
                {
                    FillCalendarsIntoList(outlookCalendarFoldersList, string.IsNullOrEmpty(parentFolder) ? name.ToString() : parentFolder + "\\" + name?.ToString(), objMAPISubFolders, level + 1);
                }
                Marshal.ReleaseComObject(objMAPISubFolders);
            }
            catch (Exception ex)
            {
                // A failing folder is logged and skipped, along with any of its subfolders not yet
                // visited.
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                Marshal.ReleaseComObject(objMAPIFolder);
                // Advancing in finally ensures the loop still moves on after a folder fails; the
                // loop ends when GetNext returns null.
                objMAPIFolder = folders.GetNext();
            }
        }
    }
}
