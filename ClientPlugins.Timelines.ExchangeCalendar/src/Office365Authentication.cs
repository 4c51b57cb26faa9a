/*
 * Gets tokens for the Graph calendar scopes through an MSAL public client, either interactively or
 * silently from a saved token cache, and passes the result and the serialized cache to the shared
 * Office365Credentials. The field _serializedTokenCache carries state between steps: it is loaded
 * from the credentials, fed into MSAL's cache before access, replaced after access if the cache
 * changed, and then handed back. When MSAL reports that UI is required, the silent path falls back
 * to interactive sign-in.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        // Format of the serialized token cache
        private const string MsalV3CacheFormatPrefix = "MsalV3";
        
        private readonly Office365Credentials _globalCredentials;
        private byte[] _serializedTokenCache;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            IPublicClientApplication app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            app.UserTokenCache.SetAfterAccess(TokenCacheNotificationReceived);

            AuthenticationResult authenticationResult = await app.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

            _globalCredentials.SetGlobalCredentials(authenticationResult, _serializedTokenCache, MsalV3CacheFormatPrefix);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            // Loaded first so that if the cache does not change, the earlier bytes are passed on
            // unchanged.
            _serializedTokenCache = _globalCredentials.SerializedTokenCache;
            
            try
            {
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);

                    return;
                }

                var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                // Restores the saved cache into the new app's empty cache, so GetAccountsAsync can
                // find an account that signed in earlier.
                app.UserTokenCache.SetBeforeAccess(TokenCacheNotificationAccess);

                var accounts = await app.GetAccountsAsync().ConfigureAwait(false);

                // Set after accounts are read, so only the silent token call can replace the
                // serialized cache.
                app.UserTokenCache.SetAfterAccess(TokenCacheNotificationReceived);

                // If the cache holds no account, FirstOrDefault gives null. MSAL then throws
                // MsalUiRequiredException, which leads to the interactive path below.
                AuthenticationResult authenticationResult = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault()).ExecuteAsync();

                _globalCredentials.SetGlobalCredentials(authenticationResult, _serializedTokenCache, MsalV3CacheFormatPrefix);
            }
            catch (Exception e)
            {
                // Only UI-required errors fall back to sign-in. Other errors are logged and
                // swallowed, so the credentials stay as they were.
                if (e is MsalUiRequiredException)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);

                    return;
                }

                ApplicationLog.WriteError(e);
            }
        }

        private void TokenCacheNotificationReceived(TokenCacheNotificationArgs args)
        {
            // if the cache did not change, we do not have to serialize the cache and write it to our location
            if (!args.HasStateChanged) return;
            _serializedTokenCache = args.TokenCache.SerializeMsalV3();
        }

        private void TokenCacheNotificationAccess(TokenCacheNotificationArgs args)
        {
            // Null means nothing was saved, so the cache stays empty.
            if (_serializedTokenCache == null) return;

            try
            {
                // Merges the saved data into the cache without clearing entries it already holds.
                args.TokenCache.DeserializeMsalV3(_serializedTokenCache, shouldClearExistingCache: false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);

                try
                {
                    // If the bytes are not in MSAL v3 format, tries the ADAL v3 format. Each
                    // failure is logged, and the cache is left as it is.
                    args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
                }
                catch (Exception x)
                {
                    ApplicationLog.WriteError(x);
                }
            }
        }
    }
}
