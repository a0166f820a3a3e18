/*
 * Holds an Office 365 access token, its expiry, the account email and a serialized token cache.
 * These values come from the constructor, from a Microsoft.Identity.Client AuthenticationResult
 * plus cache bytes, or from the string fields saved on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }
        
        public Office365Credentials(
            DateTimeOffset validUntilUtc, 
            string? accessToken, 
            string? email,
            byte[]? serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            // The null-forgiving operator only silences nullable warnings, so a null argument is
            // still stored as null.
            AccessToken = accessToken!;
            SerializedTokenCache = serializedTokenCache!;
            Email = email!;
        }

        public Office365Credentials() { }

        public void SetGlobalCredentials(
            Microsoft.Identity.Client.AuthenticationResult authResult, 
            byte[] serializedTokenCache, 
            String serializedTokenCacheFormat)
        {
            // Converting to UTC gives the stored offset zero, matching the property's name.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            Email = authResult.Account.Username;
            AccessToken = authResult.AccessToken;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }
        
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // Email is not assigned here, so it keeps whatever value the instance already
                // held.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // MinValue is earlier than every other DateTimeOffset, so an unparsable stored
                // expiry compares as already past.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            AccessToken = timeline.AccessToken;
            // Each stored element is cast to byte to rebuild the cache as a byte array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
