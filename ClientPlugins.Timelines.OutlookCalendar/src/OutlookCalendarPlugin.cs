/*
 * Registers the Outlook calendar timeline with the host when the plug-in is constructed: the
 * timeline type, factories for its timelines and their activities, the source type, the activity
 * fetcher and the day-view loader. The fetcher and the timeline registrations are keyed by
 * TimelineTypeName, while the source type and the loader are keyed by SourceTypeName. The loader
 * and the fetcher arrive already built from the container.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginConstants
{
    public const string SourceTypeName = "ManicTime/OutlookCalendar";

    /// <summary>
    /// Holds the same text as SourceTypeName, so a timeline whose source name is set to its type
    /// name finds both its fetcher and its loader; changing one constant alone splits those keys.
    /// </summary>
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";
}

[Plugin]
public class OutlookCalendarPlugin
{
    private const string NAME_TRANSLATION_KEY = "ManicTime.Plugin.OutlookCalendar.Name";

    /// <summary>
    /// Registers the timeline type, its factories, the source type, the fetcher and the day view
    /// loader, as the Exchange calendar plug-in does; Outlook has no add wizard.
    /// </summary>
    public OutlookCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        OutlookCalendarDayViewLoader loader,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        var calendarTimelineType = new TimelineType(pluginContext.Spec, OutlookCalendarPluginConstants.TimelineTypeName, () => translator.GetTranslation(NAME_TRANSLATION_KEY))
            .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(calendarTimelineType);

        timelineTypeRegistry.RegisterTimelineFactory(OutlookCalendarPluginConstants.TimelineTypeName,
            () => new OutlookCalendarTimeline(calendarTimelineType, "OutlookCalendarTimeline", "OutlookCalendarTimeline", timeline => timeline.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimelineEntityFactory(OutlookCalendarPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterSourceType(
            new SourceType(OutlookCalendarPluginConstants.SourceTypeName, () => translator.GetTranslation(NAME_TRANSLATION_KEY), 9));

        sourceTypeRegistry.RegisterActivityFetcher(OutlookCalendarPluginConstants.TimelineTypeName, outlookCalendarActivityFetcher);

        sourceTypeRegistry.RegisterDayViewLoader(OutlookCalendarPluginConstants.SourceTypeName, loader);
    }
}
