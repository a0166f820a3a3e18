/*
 * Loads calendar events for the day view in the background. BeginLoad queues one work item that
 * goes through the requested timelines in turn and imports each one's events between the given
 * local times. It reports each timeline on its own through onLoadComplete, so the callback runs
 * once per timeline on a worker thread, not on the caller's thread. Each result carries an empty
 * folder list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and all loading and every callback happen on the queued
            // thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // These factories bind each created group and activity to the current
                        // timeline.
                        Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(timeline);
                        Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(timeline);

                        try
                        {
                            // ToDictionary runs the selector at once, so import or cast failures
                            // surface inside this try and are reported for this timeline only.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a =>
                            {
                                var gtimeline = (GoogleCalendarTimeline)a;
                                return new DayViewLoadResult(googleCalendarImporter.GetEvents(gtimeline.TimelineKey, createGroup, createActivity, gtimeline.CalendarsToShow, fromLocalTime, toLocalTime), new Folder[] { }, null);
                            }), null);
                        }
                        catch (Exception ex)
                        {
                            // The failing timeline is reported with a null result and the
                            // exception, and the loop goes on to the remaining timelines.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Handles exceptions that escape the per-timeline handler. Every requested
                    // timeline is then reported with a null result, including ones already
                    // delivered.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });
        }
    }
}
