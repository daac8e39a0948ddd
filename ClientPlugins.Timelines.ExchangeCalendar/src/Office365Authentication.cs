/*
 * Signs the user in to Microsoft accounts through MSAL and hands the token and serialized cache to
 * the shared credentials object. A silent refresh loads the stored cache into a field and feeds it
 * to a new client through the before-access hook. It then asks for a token for the first cached
 * account, and the after-access hook copies any changed cache back into the field. When MSAL
 * requires user interaction, or the caller asks for it, interactive sign-in runs instead. Other
 * errors are only logged, leaving the credentials unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using ManicTime;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials _office365Credentials;
        private byte[] SerializedTokenCacheGlobal;

        private const string TokenCacheFormatName = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _office365Credentials = globalCredentials;
        }

        public async Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            IPublicClientApplication pca = PublicClientApplicationBuilder
                                            .Create(AuthenticationConstants.ClientId)
                                            .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                                            .WithRedirectUri(AuthenticationConstants.ReplyUri)
                                            .Build();

            // Only the after hook is attached here, so this client starts with an empty cache and
            // the field receives the cache written by this sign-in.
            pca.UserTokenCache.SetAfterAccess(AfterAccessNotification);

            AuthenticationResult authenticationResult = await pca
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync(cancellationToken);
           
            // If the cache did not change, the field still holds the value loaded at the start of
            // a refresh.
            _office365Credentials.SetGlobalCredentials(authenticationResult, SerializedTokenCacheGlobal, TokenCacheFormatName);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
        {
            try
            {
                // Loaded before the branch so both paths start from the currently stored cache.
                SerializedTokenCacheGlobal = _office365Credentials.SerializedTokenCache;

                if (shouldAuthenticate)
                {
                    await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                    return;
                }

                // No authority is set here, unlike in interactive sign-in, so the builder's
                // default authority applies.
                IPublicClientApplication pca = PublicClientApplicationBuilder
                                                .Create(AuthenticationConstants.ClientId)
                                                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                                                .Build();

                pca.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);

                IEnumerable<IAccount> accounts = await pca.GetAccountsAsync().ConfigureAwait(false);

                // Attached only after the accounts are read, so loading the cache does not itself
                // overwrite the field.
                pca.UserTokenCache.SetAfterAccess(AfterAccessNotification);

                // With no cached account, FirstOrDefault gives null and MSAL throws
                // MsalUiRequiredException, which leads to interactive sign-in.
                AuthenticationResult authenticationResult = await pca
                    .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync();

                _office365Credentials.SetGlobalCredentials(authenticationResult, SerializedTokenCacheGlobal, TokenCacheFormatName);
            }
            catch (MsalUiRequiredException)
            {
                // Exceptions from this retry are not caught by the handler below and reach the
                // caller.
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (SerializedTokenCacheGlobal != null)
            {
                try
                {
                    // Merges into the client's cache instead of clearing it first.
                    args.TokenCache.DeserializeMsalV3(SerializedTokenCacheGlobal, shouldClearExistingCache: false);
                }
                catch (Exception e) {
                    ApplicationLog.WriteError(e);
                    try
                    {
                        // Falls back to the older ADAL format. If that also fails, the cache stays
                        // empty and the silent request then needs interaction.
                        args.TokenCache.DeserializeAdalV3(SerializedTokenCacheGlobal);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                    }
                }
            }
        }

        private void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // Re-serializes only when MSAL reports a change, so unchanged reads keep the previous
            // bytes.
            if (args.HasStateChanged)
            {
                SerializedTokenCacheGlobal = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
