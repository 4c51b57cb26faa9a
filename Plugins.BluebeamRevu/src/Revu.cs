namespace Plugins.BluebeamRevu;

/// <summary>
/// What identifies Bluebeam Revu: its executables, its window titles and its recent-files data.
/// </summary>
internal static class Revu
{
    public const string ExecutableName = "Revu";

    public const string eXtremeExecutableName = "RevuX";

    /// <summary>
    /// "Bluebeam Revu x64 - Plan A.pdf" or "Revu 21 - Plan A.pdf*": group 1 is "Plan A". A title
    /// that shows a signed-in account after the product name is left to the other pattern.
    /// </summary>
    public const string NoAccountInWindowTitleRegexKeyword = @"^(?:Bluebeam )?Revu(?: [^-]+)? - (?![^\s@]+@[^\s@]+ - )(.+?)(?:\.\w+)?\*?$";

    /// <summary>"Bluebeam Revu x64 - ann@example.com - Plan A.pdf": group 1 is "Plan A".</summary>
    public const string AccountInWindowTitleRegexKeyword = @"^(?:Bluebeam )?Revu(?: [^-]+)? - [^\s@]+@[^\s@]+ - (.+?)(?:\.\w+)?\*?$";

    public const string TrackedDocumentType = "pdf";

    /// <summary>The recent-files data file, in DocumentReader's layout.</summary>
    public const string PidDataFileName = "RecentFiles.dat";
}
