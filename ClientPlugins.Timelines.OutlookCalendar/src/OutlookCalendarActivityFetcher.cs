/*
 * Supplies Outlook calendar events as timeline activities, importing one day at a time from
 * endDate back to startDate, with each day's events yielded latest end time first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher : IActivityFetcher
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;

	private readonly GlobalAppSettings _settings;

	public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_settings = globalAppSettings;
	}

	public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
	{
		// Throws InvalidCastException if the timeline is any other kind.
		OutlookCalendarTimeline outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
		// Read once per enumeration, so every day in the range uses the same day start shift.
		DayStartShift dayStartShift = _settings.GetSnapshot(throwExceptionIfDefaultsNotRegistered: false).GetDayStartShift();
		// Runs lazily: each day is imported only when the caller reaches it, and a startDate above
		// endDate yields nothing.
		for (int day = endDate; day >= startDate; day--)
		{
			// Factories are passed so the importer creates groups and activities bound to this
			// timeline.
			Activity[] events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), day.AsStartDateTime((TimeSpan)dayStartShift), day.AsEndDateTime((TimeSpan)dayStartShift), (TimeSpan)dayStartShift);
			foreach (Activity item in events.OrderByDescending(a => a.EndTime))
			{
				yield return item;
			}
		}
	}
}
