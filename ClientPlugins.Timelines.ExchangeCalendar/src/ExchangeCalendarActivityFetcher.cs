/*
 * Supplies calendar activities for one timeline. Enumerate passes the injected service,
 * credentials, password protection, settings and the requested range to
 * ExchangeCalendarDayViewLoader.LoadCalendarDay, then yields the results ordered by end time. The
 * constructor only stores these dependencies, so each Enumerate call loads fresh data using the
 * same shared objects.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    /// <summary>
    /// These dependencies are kept only to be handed to LoadCalendarDay on every enumeration.
    /// </summary>
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _office365Credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _passwordProtection;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials,
        Office365CalendarService office365CalendarService,
        IPE passwordProtection,
        GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _office365Credentials = credentials;
        _office365CalendarService = office365CalendarService;
        _passwordProtection = passwordProtection;
        _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(
        Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        var schedule = ExchangeCalendarDayViewLoader.LoadCalendarDay(
            _office365CalendarService,
            _office365Credentials,
            timeline,
            _timelineEntityFactory, _passwordProtection, _globalAppSettings, startDate,
            endDate);

        // The schedule is materialized before sorting, and OrderBy is stable, so activities with
        // equal end times keep their load order. Because Enumerate is an iterator, no loading
        // happens until the caller starts enumerating.
        foreach (var activity in schedule.ToList().OrderBy(a => a.EndTime))
            yield return activity;
    }
}
