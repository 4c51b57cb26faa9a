using System.Globalization;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The Office 365 sign-in shared by every Exchange timeline: the access token, until when it
    /// is valid, and the MSAL token cache it can be renewed from.
    /// </summary>
    public class Office365Credentials
    {
        public string AccessToken { get; private set; }
        public DateTime ValidUntilUtc { get; private set; }
        public byte[] SerializedTokenCache { get; private set; }
        public string SerializedTokenCacheFormat { get; private set; }

        public void SetGlobalCredentials(AuthenticationResult authenticationResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            AccessToken = authenticationResult.AccessToken;
            ValidUntilUtc = authenticationResult.ExpiresOn.UtcDateTime;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        /// <summary>Takes back what the wizard stored on the timeline: ISO 8601 text and the cache as int[].</summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            AccessToken = timeline.AccessToken;
            ValidUntilUtc = DateTime.Parse(timeline.ValidUntilUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            SerializedTokenCache = timeline.SerializedTokenCache?.Select(b => (byte)b).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
