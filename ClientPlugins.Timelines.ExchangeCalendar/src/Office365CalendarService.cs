/*
 * Wraps calendar reads so that each one first checks the session and may renew the sign-in. Both
 * public reads call ValidateOrAuthenticateCurrentSession before they read
 * globalCredentials.AccessToken, so the token passed to dataAccessApi is read only after any
 * renewal. When a renewal happens and a timeline is given, SaveStateToTimeline copies the
 * credential fields onto that timeline and saves it through timelinesMessageClient.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Reads calendar data with the shared credentials, renewing the sign-in first whenever it
    /// is within two minutes of expiry.
    /// </summary>
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials globalCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly DataAccessApi dataAccessApi;

        public Office365CalendarService(
            Office365Credentials globalCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi)
        {
            this.globalCredentials = globalCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
        }

        public async Task<ManicTime.Office365Calendar.Models.CalendarItem[]> GetCalendarItems(
            DateTime from,
            DateTime to,
            ExchangeCalendarTimeline timeline = null)
        {
            // This must finish before the next line reads AccessToken; the reverse order could
            // send an expired token.
            await ValidateOrAuthenticateCurrentSession(timeline).ConfigureAwait(false);
            return await dataAccessApi.GetCalendarItems(globalCredentials.AccessToken, from, to).ConfigureAwait(false);
        }

        public async Task<ManicTime.Office365Calendar.Models.Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await ValidateOrAuthenticateCurrentSession(timeline).ConfigureAwait(false);
            return await dataAccessApi.GetCalendarTimeZoneSetting(globalCredentials.AccessToken).ConfigureAwait(false);
        }

        private async Task ValidateOrAuthenticateCurrentSession(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
        {
            // The two-minute margin renews tokens that are about to expire: for example,
            // ValidUntilUtc 10:01 with the time now 10:00 gives 10:01 < 10:02, so the token is
            // renewed.
            if (globalCredentials.ValidUntilUtc < DateTime.UtcNow + TimeSpan.FromMinutes(2))
            {
                // With no token cache there is nothing to refresh from, so a full authentication
                // runs instead of a silent refresh.
                if (globalCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // Credentials are written to a timeline only after a renewal; callers passing null
                // keep the new credentials only in globalCredentials.
                if (timeline != null)
                {
                    SaveStateToTimeline(timeline);
                }
            }
        }

        private void SaveStateToTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globalCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globalCredentials.ValidUntilUtc);
            // Each element is cast to int, so the timeline stores the cache as an int array.
            timeline.SerializedTokenCache = globalCredentials.SerializedTokenCache.Select(value => (int)value).ToArray();
            timeline.SerializedTokenCacheFormat = globalCredentials.SerializedTokenCacheFormat;
            // The call blocks on .Result, and the timestamp the save returns is written back onto
            // the timeline.
            timeline.Timestamp = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
        }
    }
}
