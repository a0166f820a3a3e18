namespace ClientPlugins.Timelines.GoogleCalendar
{
    using Oblatix.ManicTime.Plugins;
    using Oblatix.ManicTime.Shared.Plugins;
    using Oblatix.ManicTime.Plugins.Timelines;
    using Oblatix.ManicTime.Plugins.Activities;

    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Source and timeline type share one name, so both point at the same identifier.
        /// </summary>
        public const string SourceTypeName = @"ManicTime/GoogleCalendar";
        public const string TimelineTypeName = @"ManicTime/GoogleCalendar";
        /// <summary>
        /// This is a resource key, not the text the user sees.
        /// </summary>
        private const string DisplayName = @"ManicTime.Plugin.GoogleCalendar.Name";
    }
}
