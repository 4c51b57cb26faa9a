namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Values shared by interactive and silent sign-in; both must use the same ClientId for a
    /// cached account to be found.
    /// </summary>
    public static class AuthenticationConstants
    {
        // Replace the Client Id string with the Application Id string that was generated 
        // when you registered the application.
        public const string ClientId = "00000000-0000-0000-0000-000000000000";

        // Used if hosting a redirect page for receiving the auth code OauthRedirectFlow
        // http://localhost or https://login.microsoftonline.com/common/oauth2/nativeclient
        public const string ReplyUri = "http://localhost";

        // All available scopes are here:
        // https://docs.microsoft.com/en-us/graph/permissions-reference
        public static string[] GraphScopes =
        {
            "User.Read",
            "Calendars.Read",
            "Calendars.Read.Shared",
            "Calendars.ReadWrite"
        };
    }
}
