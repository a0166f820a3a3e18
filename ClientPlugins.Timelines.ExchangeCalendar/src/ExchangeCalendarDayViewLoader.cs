/*
 * Loads calendar activities for the day view in the background. BeginLoad queues a work item that
 * calls LoadCalendarDay once for each requested timeline over the same local time range, and it
 * reports every result through a single callback. The constructor stores the service, credentials
 * and settings that all of those calls share. The callback gets either a complete result map with
 * a null exception, or a map of every timeline to null together with the exception.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly Office365Credentials _office365Credentials;
    private readonly Office365CalendarService _office365CalendarService;
    private readonly IPE _passwordProtection;
    private readonly GlobalAppSettings _globalAppSettings;

    public ExchangeCalendarDayViewLoader(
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

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // BeginLoad returns at once, and onLoadComplete is invoked from the queued work item, not
        // on the caller's thread.
        ThreadHelper.QueueUserWorkItem(delegate
        {
            try
            {
                // Timelines are loaded one after another. Dictionary keys are distinct, so
                // ToDictionary never meets a duplicate key here.
                var timelines = timelinesWithTimestamps.Keys.ToList();

                var dayViewLoadResult = timelines.ToDictionary(a => a, timeline =>
                {
                    var schedule = LoadCalendarDay(
                        _office365CalendarService,
                        _office365Credentials,
                        timeline,
                        _timelineEntityFactory, _passwordProtection, _globalAppSettings, fromLocalTime,
                        toLocalTime);

                    // Each timeline's result holds its activities, an empty folder array and null
                    // as the third argument.
                    return new DayViewLoadResult(schedule.ToArray(), new Folder[] { }, null);
                });

                onLoadComplete(dayViewLoadResult, null);
            }
            catch (Exception ex)
            {
                // A failure on any timeline discards the results already built for the others. The
                // callback then receives every requested timeline mapped to null, along with the
                // exception.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
            }
        });
    }
}
