/*
 * Wires the Exchange calendar source into the host when the plugin class is constructed. The
 * constructor receives its registries, the day view loader, the add-timeline view model factory
 * and the activity fetcher by injection, and hands each one to the matching registry. The timeline
 * type is registered first and then captured by the timeline factory, so that order must hold. No
 * state is kept after construction.
 */
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Client.Extensions;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// Registration keys for the source and the timeline type. Changing only one of them splits
/// registrations that are now found under a single string.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// Looked up by the name lambda each time the name is read, so the name follows the current
    /// translation.
    /// </summary>
    private const string NAME_TRANSLATION_KEY = "ManicTime.Plugin.ExchangeCalendar.Name";

    /// <summary>
    /// Registers the timeline type, its factories, the source type, the fetcher, the add wizard and
    /// the day view loader. The timeline and fetcher are keyed by the timeline type name; the
    /// wizard and loader are keyed by the source type name. Both names currently share one value.
    /// </summary>
    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
    )
    {
        // WithAllowMultipleInstances(true) lets more than one timeline of this type exist at once.
        var calendarTimelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(NAME_TRANSLATION_KEY))
            .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(calendarTimelineType);

        // Each new timeline's default display name comes from its timeline type, so it shows the
        // translated name registered above.
        timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(calendarTimelineType, "ExchangeCalendarTimeline", "ExchangeCalendarTimeline", timeline => timeline.TimelineType.GetDefaultDisplayName()));

        // Each entity on this timeline is a SingleGroupActivity.
        timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

        // The name and description are also lambdas, so they are translated when read rather than
        // at registration.
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendarLoaderPlugin.Name"), 7)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path(Office365CalendarConstants.CalendarIconPath)
            .WithGetDescription(() => translator.GetTranslation("ManicTime.TimelineSource.ExchangeCalendar.Description"))
        );

        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
    }
}
