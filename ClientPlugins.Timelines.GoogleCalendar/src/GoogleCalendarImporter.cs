/*
 * Fetches events for the given calendars over a time range and turns them into activities for a
 * timeline. Each returned calendar gets one group built from its colour, title and id. Its events
 * are filtered to those overlapping the range, and each kept event becomes an activity in that
 * group. All-day events skip the filter and span the whole range, while timed events are clipped
 * to it. The caller supplies the group and activity factories, and the importer only fills in
 * their fields.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    using System;
    using System.Linq;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.DayStartShifting;
    using Finkit.ManicTime.Shared.Reporting.ActivityReport;
    using Finkit.ManicTime.Shared.Time;

    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, System.DateTime from, System.DateTime to)
        {
            // Result blocks the calling thread until the fetch finishes. The factories run only
            // while ToArray enumerates the query: once per calendar and once per kept event.
            return this.googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(calendar =>
                {
                    Group group = createGroup();
                    group.Color = calendar.Color;
                    group.DisplayName = calendar.Title;
                    // The display key reuses the title, so two calendars with the same title get
                    // the same key.
                    group.DisplayKey = group.DisplayName;
                    // The shift is read from a fresh settings snapshot for each calendar and is
                    // used only by the overlap test.
                    DayStartShift dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
                    group.SourceId = calendar.Id;
                    return calendar.CalendarEvents.Where(calendarEvent =>
                    {
                        if (!calendarEvent.IsAllDay)
                        {
                            var eventStartTime = calendarEvent.StartTime;
                            // A timed event is kept if it overlaps the range: it starts before the
                            // shifted end of the range and ends after its shifted start.
                            if (DateTimeHelper.FromUnshiftedDateTime(eventStartTime.DateTime) >= to.AsStartDate(dayStartShift))
                            {
                                // Both boundaries are exclusive. An event starting exactly at the
                                // shifted end is dropped, and so is one ending exactly at the
                                // shifted start.
                                return false;
                            }

                            var eventEndTime = calendarEvent.EndTime;
                            return DateTimeHelper.FromUnshiftedDateTime(eventEndTime.DateTime) > from.AsStartDate(dayStartShift);
                        }

                        // All-day events are kept without any date check.
                        return true;
                    }).Select(calendarEvent =>
                    {
                        var activity = createActivity();
                        // Joins the group id and event id, so group 5 with event abc gives
                        // "5:abc".
                        activity.SourceId = $"{group.GroupId}:{calendarEvent.Id}";
                        // A non-empty location is added in parentheses: summary Standup with
                        // location Room 4 gives "Standup (Room 4)", while a null or empty location
                        // leaves "Standup".
                        activity.DisplayName = calendarEvent.Summary + ($"{(string.IsNullOrEmpty(calendarEvent.Location) ? "" : " (")}{calendarEvent.Location}{(string.IsNullOrEmpty(calendarEvent.Location) ? "" : ")")}");
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);
                        activity.Group = group;
                        if (calendarEvent.IsAllDay)
                        {
                            // The activity covers the whole requested range and is marked active,
                            // whatever the event's own dates are.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = true;
                        }
                        else
                        {
                            // Clipping uses the unshifted range: with from at 09:00 and an event
                            // from 08:00 to 10:00, the activity runs from 09:00 to 10:00.
                            activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                            activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                        }

                        return activity;
                    });
                })
                .ToArray();
        }
    }
}
