/*
 * Signs a user in through MSAL and hands the token result and the serialized token cache to
 * Office365Credentials. RefreshTokenSilentlyAsync is the entry point: it loads the stored cache
 * into _tokenCache. It then either goes straight to interactive sign-in, or builds a client whose
 * before-access callback restores that cache and tries a silent token for the first cached
 * account. Only a UI-required failure falls back to interactive sign-in. The after-access callback
 * writes changed cache bytes back into _tokenCache, which both paths pass to SetGlobalCredentials.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using System;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Finkit.ManicTime.Shared.Logging;
    using Microsoft.Identity.Client;

    public class Office365Authentication
    {
        private const string TokenCacheKey = "MsalV3";
        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Cache bytes shared between the callbacks and the save step; set from credentials,
        /// replaced after access when the cache changed.
        /// </summary>
        private byte[] _tokenCache;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            // The authority accepts both work/school and personal Microsoft accounts.
            var app = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithAuthority(
                    AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount,
                    true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Must be hooked before acquiring, so new tokens are serialized into _tokenCache
            // before SetGlobalCredentials reads it.
            app.UserTokenCache.SetAfterAccess(TokenCacheAfterAccessNotification);

            // Interactively retrieve an authentication token
            var authResult = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

            _globalCredentials.SetGlobalCredentials(authResult, _tokenCache, TokenCacheKey);
        }

        /// <summary>
        /// Tries the MSAL v3 format first, then ADAL v3; failures are logged rather than thrown, so
        /// the silent call proceeds without restored tokens.
        /// </summary>
        private void TokenCacheBeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (_tokenCache != null)
            {
                try
                {
                    // False keeps any entries already in the in-memory cache.
                    args.TokenCache.DeserializeMsalV3(_tokenCache, false);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_tokenCache);
                    }
                    catch (Exception exAdal)
                    {
                        ApplicationLog.WriteError(exAdal);
                    }
                }
            }
        }

        private void TokenCacheAfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // An unchanged access keeps the bytes loaded earlier.
            if (args.HasStateChanged)
            {
                _tokenCache = args.TokenCache.SerializeMsalV3();
            }
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded first because the before-access callback reads it, and the interactive
                // path saves it unchanged if sign-in does not alter the cache.
                _tokenCache = _globalCredentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri).Build();
                // Hooked before GetAccountsAsync so the account lookup sees the restored cache.
                app.UserTokenCache.SetBeforeAccess(TokenCacheBeforeAccessNotification);

                var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

                app.UserTokenCache.SetAfterAccess(TokenCacheAfterAccessNotification);

                // With no cached account this passes null, and MSAL then raises
                // MsalUiRequiredException, which leads to interactive sign-in below.
                var authResult = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(authResult, _tokenCache, TokenCacheKey);
            }
            catch (Exception exception)
            {
                // Only a UI-required failure triggers interactive sign-in; other errors reach the
                // caller, so no stale credentials are saved or used.
                if (exception is MsalUiRequiredException)
                {
                    // _tokenCache still holds the loaded bytes here.
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
