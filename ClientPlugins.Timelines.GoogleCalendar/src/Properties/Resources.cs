/*
 * Supplies the plug-in's resource texts and string table as fixed values: each Resources property
 * returns its own name, and Strings.Lookup returns the number it is given. Callers get the same
 * text on every machine and in every culture.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Properties;

/// <summary>The plug-in's resource strings; their text stays hidden: each answers with its own name.</summary>
public static class Resources
{
    public static string BlankSourceAddress => nameof(BlankSourceAddress);
    public static string CalendarListWithSign => nameof(CalendarListWithSign);
    public static string CalendarsNotSelected => nameof(CalendarsNotSelected);
    public static string CanMoveToNextPage => nameof(CanMoveToNextPage);
    /// <summary>
    /// GoogleCalendarService passes ClientId and ClientSecret to Google's authorization broker as
    /// the OAuth client secrets, so sign-in sends the texts "ClientId" and "ClientSecret".
    /// </summary>
    public static string ClientId => nameof(ClientId);
    public static string ClientSecret => nameof(ClientSecret);
    public static string ConnectionErrorHelpTopicWithSign => nameof(ConnectionErrorHelpTopicWithSign);
    public static string ConnectionSignedErrorMessage => nameof(ConnectionSignedErrorMessage);
    public static string ConnectionSignedSuccessMessage => nameof(ConnectionSignedSuccessMessage);
    public static string IsError => nameof(IsError);
    public static string Name => nameof(Name);
    public static string NewGoogleCalendarTimelineDefaultName => nameof(NewGoogleCalendarTimelineDefaultName);
    public static string ShowGoogleCalendarListSign => nameof(ShowGoogleCalendarListSign);
    public static string TimelineSourceTypeName => nameof(TimelineSourceTypeName);
    public static string TitleSign => nameof(TitleSign);
}

/// <summary>The plug-in's string table; its text stays hidden: each number answers with itself as text.</summary>
public static class Strings
{
    /// <summary>
    /// Lookup(42) gives "42", and Lookup(-7) gives "-7"; the invariant culture keeps the user's
    /// culture from changing the negative sign.
    /// </summary>
    public static string Lookup(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
