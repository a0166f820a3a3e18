/*
 * Loads Outlook calendar events for the day view. BeginLoad queues one background work item that
 * walks the requested timelines in turn and asks OutlookCalendarImporter.GetEvents for each
 * timeline's calendars between the two local times. The result's groups and activities are made
 * through the injected entity factory and tied to that timeline, and the day start shift is read
 * from a fresh settings snapshot for every timeline. A failure on one timeline is logged and
 * reported for that timeline alone, with a null result and the exception, and the loop carries on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader : IDayViewLoader
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;

	private readonly GlobalAppSettings _settings;

	public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_settings = globalAppSettings;
	}

	public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
	{
		// Runs on a worker thread, so onLoadComplete is called off the caller's thread.
		ThreadHelper.QueueUserWorkItem(delegate
		{
			try
			{
				foreach (Timeline timeline in timelinesWithTimestamps.Keys)
				{
					try
					{
						// Throws for a timeline of any other type, and the catch below reports
						// that as this timeline's failure.
						OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
						// Each timeline reports its own result as soon as it is loaded, so
						// onLoadComplete runs once per timeline rather than once for the whole
						// set.
						onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), fromLocalTime, toLocalTime, (TimeSpan)_settings.GetSnapshot(throwExceptionIfDefaultsNotRegistered: false).GetDayStartShift()), new Folder[0], null)), null);
					}
					catch (Exception ex)
					{
						ApplicationLog.WriteError(ex);
						onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ => (DayViewLoadResult)null), ex);
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				// Reached by failures that the per-timeline catch does not handle, including one
				// thrown from inside that catch; every key then gets a null result with the same
				// exception.
				onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, _ => (DayViewLoadResult)null), ex);
			}
		});
	}
}
