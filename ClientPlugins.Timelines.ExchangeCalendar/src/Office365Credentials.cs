using Microsoft.Identity.Client;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Holds authentication information that can be used by each user after finishing
    /// interactive authentication.
    /// </summary>
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }
        internal string AccessToken { get; private set; }
        internal string Email { get; private set; }
        internal byte[] SerializedTokenCache { get; private set; }
        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// SerializedTokenCacheFormat is left null by this constructor.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            Email = email;
            AccessToken = accessToken;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        /// <summary>
        /// Sets the credentials from the result of an authentication.
        /// </summary>
        /// <param name="authResult">Authentication result. Its ExpiresOn is converted to universal time, its AccessToken and Account.Username are stored.</param>
        /// <param name="serializedTokenCache">Contains a token cache in binary format.</param>
        /// <param name="serializedTokenCacheFormat">Format of the serialized token cache.</param>
        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted to universal time so that ValidUntilUtc matches its name; the
            // instant it represents stays the same.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            Email = authResult.Account.Username;
            AccessToken = authResult.AccessToken;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>
        /// Sets the Global credentials object using the UserTimelineOptions
        /// This is necessary to read the credentials from the serialized file
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // Text that isn't a recognizable date makes Parse throw FormatException, which the
                // catch below turns into MinValue. A null string makes it throw
                // ArgumentNullException, which is not caught here.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (System.FormatException)
            {
                // MinValue lies before any real time, so a token with an unreadable expiry reads
                // as already expired.
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            
            // Email is not set here, so it keeps whatever value it had before.
            AccessToken = timeline.AccessToken;
            // Each element is narrowed to a byte with an unchecked cast, so values above 255 keep
            // only their low eight bits; for example 300 becomes 44.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a=>(byte)a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
