using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarDayViewLoader
{
    /// <summary>The events of the days startDay to endDay, from the first day's shifted start to the last day's shifted end.</summary>
    public static Activity[] LoadCalendarDay(Office365CalendarService office365CalendarService, Office365Credentials credentials,
        Timeline timeline, ITimelineEntityFactory timelineEntityFactory, IPE passwordProtection, GlobalAppSettings globalAppSettings, int startDay, int endDay)
    {
        var dayStartShift = (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift();
        return LoadCalendarDay(office365CalendarService, credentials, timeline, timelineEntityFactory, passwordProtection, globalAppSettings,
            startDay.AsStartDateTime(dayStartShift), endDay.AsEndDateTime(dayStartShift));
    }

    /// <summary>
    /// The events from..to of the timeline; a timeline that holds an access token first puts its
    /// stored sign-in into the shared credentials, as the wizard does.
    /// </summary>
    public static Activity[] LoadCalendarDay(Office365CalendarService office365CalendarService, Office365Credentials credentials,
        Timeline timeline, ITimelineEntityFactory timelineEntityFactory, IPE passwordProtection, GlobalAppSettings globalAppSettings, DateTime from, DateTime to)
    {
        var calendarTimeline = (ExchangeCalendarTimeline)timeline;
        if (calendarTimeline.AccessToken != null)
            credentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);

        return ExchangeCalendarImporter.GetEvents(calendarTimeline,
            () => timelineEntityFactory.Create<Group>(timeline),
            () => timelineEntityFactory.Create<Activity>(timeline),
            from, to, office365CalendarService, passwordProtection.Decrypt,
            (TimeSpan)globalAppSettings.GetSnapshot().GetDayStartShift());
    }
}
