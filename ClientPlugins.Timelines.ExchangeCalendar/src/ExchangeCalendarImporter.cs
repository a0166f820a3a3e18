/*
 * Turns calendar entries into timeline activities for a day range. Entries come either through an
 * Exchange login and password stored in the timeline properties or through an Office 365 access
 * token. The public GetEvents picks the source, fetches one extra day on each side, and passes the
 * items to one of two private overloads. Both overloads build one shared Outlook group, skip items
 * outside the range, and map the remaining items to activities with a composed name.
 */
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System.Collections.Concurrent;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    /// <summary>
    /// Login and password take precedence over the access token. If only the password property
    /// exists, control falls through to the token check, and with neither source it throws. The
    /// Office 365 calls block on Result, so this method waits synchronously for both requests.
    /// </summary>
    public static Activity[] GetEvents(
        ExchangeCalendarTimeline timeline,
        Func<Group> getNewGroup,
        Func<Activity> getNewActivity,
        DateTime from,
        DateTime to,
        Office365CalendarService office365CalendarService,
        Func<string, string> decryptPassword,
        TimeSpan dayStartShift)
    {
        if (timeline.Properties.TryGetValue("ExchangePassword", out var password))
        {
            if (timeline.Properties.TryGetValue("ExchangeLogin", out var login))
            {
                // The window is widened by a day on each side so items crossing the range edges
                // are still returned; the overloads then filter and trim them to the range.
                var exchangeCalendarItems = ExchangeCalendarService.GetCalendarItems(
                    (string)login,
                    decryptPassword((string)password),
                    from.AddDays(-1),
                    to.AddDays(1)
                );

                return GetEvents(getNewActivity, getNewGroup, exchangeCalendarItems.ToArray(), from, to, dayStartShift);
            }
        }

        if (timeline.AccessToken != null)
        {
            var calendarItems = office365CalendarService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;

            var timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;

            return GetEvents(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift, timezoneSetting);
        }

        throw new Exception("Please authenticate to use calendar plugin");
    }

    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItem[] items,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZone timeZone)
    {
        // One group is created per call and assigned to every activity, so all returned activities
        // share its color and source id.
        var activityGroup = getNewGroup();
        activityGroup.Color = ColorHelper.RgbValuesToColor(90, 163, 51);
        activityGroup.SourceId = "Outlook";
        activityGroup.DisplayName = "Outlook";
        activityGroup.DisplayKey = activityGroup.DisplayName;
        var activities = new List<Activity>();
        // Throws if the timezone id in the Office 365 setting is not a known system timezone id.
        var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
        for (int i = 0; i < items.Length; i++)
        {
            var item = items[i];
            if (item.IsAllDay)
            {
                // An all-day item is kept only when its start exactly equals the shifted range
                // start, so all-day items from the adjacent days of the widened fetch are dropped.
                if (from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                    continue;
            }

            var itemTimes = CalendarItemService.GetTimes(item, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
            if (!item.IsAllDay)
            {
                // For timed items a null result from GetTimes means the item lies outside the
                // shifted range; for all-day items the result is ignored and from and to are used
                // below.
                if (itemTimes == null)
                    continue;
            }

            var activity = getNewActivity();
            activity.SourceId = item.Id;
            // Example: subject Standup, location Room 4 and categories Blue and Red give "Standup
            // (Room 4) [Blue, Red]". An empty location or category list adds nothing.
            activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" ({item.Location.DisplayName})") +
                ((item.Categories != null && item.Categories.Count > 0) ? $" [{string.Join(", ", item.Categories)}]" : "");
            activity.Group = activityGroup;
            var details = item.Subject;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(details);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(details);

            if (item.IsAllDay)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                // All-day items cover the whole requested range and are marked inactive.
                activity.IsActive = false;
            }
            else
            {
                activity.StartTime = itemTimes.StartTime;
                activity.EndTime = itemTimes.EndTime;
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }

    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItemType[] items,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        var activityGroup = getNewGroup();
        activityGroup.Color = ColorHelper.RgbValuesToColor(90, 163, 51);
        activityGroup.SourceId = "Outlook";
        activityGroup.DisplayName = "Outlook";
        activityGroup.DisplayKey = activityGroup.DisplayName;
        var activities = new List<Activity>();

        for (int i = 0; i < items.Length; i++)
        {
            var item = items[i];
            if (item.IsAllDayEvent)
            {
                // Unlike the Office 365 overload, the item start is converted to local time before
                // it is compared with the shifted range start.
                if (from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
                    continue;
            }
            // Timed items of the widened fetch that lie outside from..to are dropped, as the clamp
            // below would turn them into activities that end before they start.
            else if (item.End.ToLocalTime() <= from || item.Start.ToLocalTime() >= to)
                continue;

            var activity = getNewActivity();
            activity.SourceId = item.ItemId.Id;
            activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location) ? "" : $" ({item.Location})") +
                ((item.Categories == null || item.Categories.Length == 0) ? "" : $" [{string.Join(", ", item.Categories)}]");
            activity.Group = activityGroup;
            var details = item.Subject;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(details);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(details);

            if (item.IsAllDayEvent)
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            else
            {
                // Timed items are clamped to the unshifted range: an item from 08:30 to 10:00 with
                // from at 09:00 becomes 09:00 to 10:00.
                activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
            }

            activities.Add(activity);
        }

        return activities.ToArray();
    }
}
