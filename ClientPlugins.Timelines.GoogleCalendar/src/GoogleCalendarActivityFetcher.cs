/*
 * Supplies a timeline's calendar activities one day at a time, latest day first. For each day,
 * Enumerate turns the day number into a start and end time using the configured day start shift.
 * It asks GoogleCalendarImporter for the events in that window and yields them latest-ending
 * first. The injected factory builds the groups and activities bound to the timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Extensions;

namespace ClientPlugins.Timelines.GoogleCalendar {
    public class GoogleCalendarActivityFetcher : IActivityFetcher {

        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
                GoogleCalendarImporter googleCalendarImporter,
                GlobalAppSettings globalAppSettings) {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Get activities based on start/end date
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once, when enumeration begins, and applies to every day in the
            // range.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // Walks backwards from endDate to startDate inclusive, e.g. startDate 5 and endDate 7
            // give days 7, 6, 5; when startDate exceeds endDate nothing is yielded. As an
            // iterator, nothing is imported until the caller enumerates.
            for (var day = endDate; day >= startDate; day--)
            {
                // A timeline that is not a GoogleCalendarTimeline throws here, when the first item
                // is requested rather than when Enumerate is called.
                var gtimeline = (GoogleCalendarTimeline)timeline;
                // Each day's events are sorted by end time, newest first, and days are visited
                // newest first.
                foreach (var a in googleCalendarImporter.GetEvents(gtimeline.TimelineKey,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    gtimeline.CalendarsToShow,
                    WindowsDayStartShiftHelper.AsStartDateTime(day, (TimeSpan)dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(day, (TimeSpan)dayStartShift)).OrderByDescending(a => a.EndTime))
                {
                    yield return a;
                }
            }
        }

    }
}
