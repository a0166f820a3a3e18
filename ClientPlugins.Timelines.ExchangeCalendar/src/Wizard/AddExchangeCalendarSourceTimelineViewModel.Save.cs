using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel
{
    /// <summary>
    /// Saves the edited timeline, or a new one, with the page's values and the signed-in
    /// credentials, and adds or updates it in the wizard; false while the connection test has not
    /// succeeded.
    /// </summary>
    private bool TrySaveTimeline()
    {
        if (!IsAuthSuccess)
            return false;

        ExchangeCalendarTimeline timeline;
        if (State.EditedTimeline != null)
        {
            timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
        }
        else
        {
            timeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
            timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
            timeline.SourceAddress = "";
        }

        timeline.DisplayName = Title;
        timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
        timeline.Color = GetSelectedColor();
        timeline.AccessToken = credentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
        timeline.SerializedTokenCache = credentials.SerializedTokenCache?.Select(value => (int)value).ToArray();
        timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;

        if (State.EditedTimeline == null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);

        return true;
    }
}
