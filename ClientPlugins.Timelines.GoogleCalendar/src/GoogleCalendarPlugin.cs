/*
 * Plug-in entry class that wires the calendar services into the host's registries when it is
 * constructed, and it holds no state. Each registration is keyed by either the timeline type name
 * or the source type name, and these two names currently hold the same string.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Shared.Plugins;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Client.Extensions;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
    using ClientPlugins.Timelines.GoogleCalendar.Wizard;

    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// The fetcher is keyed by the timeline name, while the wizard and day view loader are
        /// keyed by the source name, so changing one constant alone would put them under different
        /// keys.
        /// </summary>
        public const string SourceTypeName = @"ManicTime/GoogleCalendar";
        public const string TimelineTypeName = @"ManicTime/GoogleCalendar";
        private const string DisplayName = @"ManicTime.Plugin.GoogleCalendar.Name";

        /// <summary>
        /// Registers the timeline type, its factories, the source type, the fetcher, the add wizard
        /// and the day view loader, as the Exchange calendar plug-in does.
        /// </summary>
        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // The display name is passed as a delegate, so the translation is looked up when it is
            // needed rather than once here. Multiple instances of this type are allowed.
            var calendarTimelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(DisplayName))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(calendarTimelineType);

            // Each call builds a new timeline whose default display name comes from the type
            // registered above.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
                () => new GoogleCalendarTimeline(calendarTimelineType, "GoogleCalendarTimeline", "GoogleCalendarTimeline", timeline => timeline.TimelineType.GetDefaultDisplayName()));

            // Items on these timelines are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(SourceTypeName, () => translator.GetTranslation(DisplayName), 8)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        }
    }
}
