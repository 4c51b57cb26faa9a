using System.Diagnostics;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

/// <summary>
/// The custom-title plug-in joined as the host joins it. Every test uses its own process names,
/// because the common rules file beside the assembly is shared by tests that may run in parallel.
/// </summary>
public class CustomTitleTests
{
    private const string JumpListSettingKey = "21729"; // StringTable placeholder
    private const string CompanionFileName = "21790"; // StringTable placeholder

    private static string LocalRulesPath(string dataDir) =>
        Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "CustomTitleRules.txt");

    /// <summary>
    /// Every line, the last too, ends with a newline, so the file text can be compared exactly with
    /// what the plug-in leaves.
    /// </summary>
    private static string Rules(params string[] lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;

    private static void WriteFile(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// beforeStart runs before the plug-in starts, with the settings and the data folder of the
    /// host.
    /// </summary>
    private static TestHost Host(Action<Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings, string> beforeStart = null) =>
        new(beforeStart, typeof(CustomTitlePlugin).Assembly);

    /// <summary>A host whose local rules file holds the given rule lines before the plug-in starts.</summary>
    private static TestHost HostWithLocalRules(params string[] lines) =>
        Host((_, dataDir) => WriteFile(LocalRulesPath(dataDir), Rules(lines)));

    /// <summary>
    /// Process id 4242 is the one the jump-list test asks the retriever about.
    /// </summary>
    private static DocumentInfo Resolve(TestHost host, string process, string title) =>
        host.Get<IEnumerable<IDocumentRetreiver>>().Single().GetDocument(new ApplicationInfo
        {
            ProcessName = process,
            WindowTitle = title,
            ProcessId = 4242,
            WindowHandle = new IntPtr(17)
        });

    private static void AssertDocument(DocumentInfo doc, string group, string name)
    {
        Assert.NotNull(doc);
        Assert.Equal(group, doc.DocumentGroupName);
        Assert.Equal(name, doc.DocumentName);
        Assert.Equal("file", doc.DocumentType);
    }

    [Fact]
    public void LocalRuleGroupPatternGivesGroupAndDocument()
    {
        using var host = HostWithLocalRules("ct-group\t^(.+) - Editor$");

        // With no document pattern, the document equals the group: "notes.txt - Editor" gives
        // "notes.txt" for both.
        AssertDocument(Resolve(host, "ct-group", "notes.txt - Editor"), "notes.txt", "notes.txt");
        Assert.Null(Resolve(host, "CT-GROUP", "Editor"));
        Assert.Null(Resolve(host, "ct-nobody", "notes.txt - Editor"));
    }

    [Fact]
    public void LocalRuleDocumentPatternAndReplacementColumns()
    {
        // Columns are tab-separated; empty columns keep the later ones in place.
        using var host = HostWithLocalRules(
            // columns: 0 process, 1 group pattern, 4 document pattern
            "ct-doc\t\\[(\\w+)\\]\t\t\t(\\w+\\.txt)",
            // 6 document replacement, 7 group replacement
            "ct-repl\t^(\\w+)-(\\w+)$\t\t\t^(\\w+)-(\\w+)$\t\t$2/$1\tG:$1");

        // The group pattern takes "Alpha" out of "[Alpha]"; the document pattern takes
        // "notes.txt".
        AssertDocument(Resolve(host, "ct-doc", "[Alpha] notes.txt - Editor"), "Alpha", "notes.txt");
        // The process name matches regardless of case. "alpha-beta" gives group "G:alpha" and
        // document "beta/alpha" from the replacements.
        AssertDocument(Resolve(host, "CT-Repl", "alpha-beta"), "G:alpha", "beta/alpha");
        // "alpha beta" fails both anchored patterns, so there is no document.
        Assert.Null(Resolve(host, "ct-repl", "alpha beta"));
    }

    [Fact]
    public void FirstRuleThatYieldsAGroupWins()
    {
        using var host = HostWithLocalRules(
            "ct-order\t^nomatch (.+)$",                  // no match
            "ct-order\t^(Z*)",                           // matches with an empty group
            "ct-order\t^nomatch$\t\t\t\t\t\tnever",        // group replacement that does not match
            "ct-order\t^(.+) \\| (.+)$",                  // first non-empty group
            "ct-order\t^(.+)$");

        // The second rule matches with an empty group and the third's replacement does not match,
        // so both are passed over; the fourth gives "a.txt".
        AssertDocument(Resolve(host, "ct-order", "a.txt | second"), "a.txt", "a.txt");
        // Only the last rule matches "plain title".
        AssertDocument(Resolve(host, "ct-order", "plain title"), "plain title", "plain title");
    }

    [Fact]
    public void CommonRuleAppliesAfterLocalRules()
    {
        var assemblyDir = Path.GetDirectoryName(typeof(CustomTitlePlugin).Assembly.Location)!;
        // The common file is shared by every test, so its earlier text is kept and put back in
        // finally.
        var commonFile = Path.Combine(assemblyDir, "self-serve-plugins\\CustomTitle\\Rules.txt");
        var earlier = File.Exists(commonFile) ? File.ReadAllText(commonFile) : null;
        WriteFile(commonFile, Rules("ct-common\t^(.+) - Common$", "ct-both\t^(.+) - Both$"));
        try
        {
            using var host = HostWithLocalRules("ct-both\t^(.+) - Both$\t\t\t\t\t\tlocal:$1");
            Assert.Equal(commonFile, host.Get<CustomTitleRetreiver>().GetCommonRulesFilePath());

            AssertDocument(Resolve(host, "ct-common", "plan.doc - Common"), "plan.doc", "plan.doc");
            // Both files have a ct-both rule; the local one wins, so local rules are tried before
            // common ones.
            AssertDocument(Resolve(host, "ct-both", "plan.doc - Both"), "local:plan.doc", "local:plan.doc");
        }
        finally
        {
            if (earlier == null)
                File.Delete(commonFile);
            else
                File.WriteAllText(commonFile, earlier);
        }
    }

    [Fact]
    public void EditingTheLocalRulesFileChangesTheNextAnswer()
    {
        using var host = HostWithLocalRules("ct-edit\t^(.+) - Editor$");
        AssertDocument(Resolve(host, "ct-edit", "a.txt - Editor"), "a.txt", "a.txt");

        // The rewritten file is read again only some time after the write, so the test polls every
        // 50 ms for up to 5 seconds.
        File.WriteAllText(LocalRulesPath(host.DataDir), Rules("ct-edit\t^(.+) - Editor$\t\t\t\t\t\tedited:$1"));

        var watch = Stopwatch.StartNew();
        var doc = Resolve(host, "ct-edit", "a.txt - Editor");
        while (doc?.DocumentGroupName != "edited:a.txt" && watch.Elapsed < TimeSpan.FromSeconds(5))
        {
            Thread.Sleep(50);
            doc = Resolve(host, "ct-edit", "a.txt - Editor");
        }
        AssertDocument(doc, "edited:a.txt", "edited:a.txt");
    }

    [Fact]
    public void StartWritesTheBuiltInRulesFileWhenMissing()
    {
        using var host = Host();

        // The built-in text starts with "#" comment lines and holds no rule, so nothing resolves.
        Assert.Equal(Resource.LocalizedText, File.ReadAllText(LocalRulesPath(host.DataDir)));
        Assert.StartsWith("#", Resource.LocalizedText);
        Assert.Null(Resolve(host, "notepad", "notes.txt - Notepad")); // comments only, no rules
    }

    [Fact]
    public void StartLeavesAnExistingRulesFile()
    {
        var rules = Rules("ct-keep\t^(.+)$");
        using var host = HostWithLocalRules("ct-keep\t^(.+)$");

        // The existing file is left as written, not replaced by the built-in text.
        Assert.Equal(rules, File.ReadAllText(LocalRulesPath(host.DataDir)));
        AssertDocument(Resolve(host, "ct-keep", "kept"), "kept", "kept");
    }

    /// <summary>Starts a host with the given companion and local files; null means no file.</summary>
    private static TestHost HostWithCompanion(string companion, string local) => Host((_, dataDir) =>
    {
        WriteFile(Path.Combine(dataDir, CompanionFileName), companion);
        if (local != null)
            WriteFile(LocalRulesPath(dataDir), local);
    });

    [Fact]
    public void CompanionWithTheBuiltInTextIsDeleted()
    {
        // A companion holding only the built-in text is deleted; the local file gets the built-in
        // text.
        using var host = HostWithCompanion(Resource.LocalizedText, null);

        Assert.False(File.Exists(Path.Combine(host.DataDir, CompanionFileName)));
        Assert.Equal(Resource.LocalizedText, File.ReadAllText(LocalRulesPath(host.DataDir)));
    }

    [Fact]
    public void CompanionIsMovedInOverTheBuiltInText()
    {
        var companion = Rules("ct-moved\t^(.+) - Moved$");
        // While the local file still holds the built-in text, the companion replaces it and is
        // deleted.
        using var host = HostWithCompanion(companion, Resource.LocalizedText);

        Assert.False(File.Exists(Path.Combine(host.DataDir, CompanionFileName)));
        Assert.Equal(companion, File.ReadAllText(LocalRulesPath(host.DataDir)));
        AssertDocument(Resolve(host, "ct-moved", "x.txt - Moved"), "x.txt", "x.txt");
    }

    [Fact]
    public void CompanionIsLeftWhenTheLocalFileWasEdited()
    {
        var companion = Rules("ct-left\t^(.+) - Companion$");
        var local = Rules("ct-left\t^(.+) - Local$");
        // An edited local file keeps both files as they are, and the companion's rules are not
        // used.
        using var host = HostWithCompanion(companion, local);

        Assert.Equal(companion, File.ReadAllText(Path.Combine(host.DataDir, CompanionFileName)));
        Assert.Equal(local, File.ReadAllText(LocalRulesPath(host.DataDir)));
        Assert.Null(Resolve(host, "ct-left", "x.txt - Companion"));
    }

    [Fact]
    public void JumpListSettingSwitchesTheRetrieverAtStartAndOnChange()
    {
        using (var off = Host())
            Assert.False(off.Get<JumpListRecentFileRetriever>().IsEnabled);

        // Set before start, the setting enables the retriever at start; set later, it switches it
        // at once.
        using var host = Host((settings, _) => settings.Set(JumpListSettingKey, true));
        var retriever = host.Get<JumpListRecentFileRetriever>();
        Assert.True(retriever.IsEnabled);

        host.Settings.Set(JumpListSettingKey, false);
        Assert.False(retriever.IsEnabled);
    }

    [Fact]
    public void WithJumpListsOnAMissFallsBackToTheRuleDocument()
    {
        using var host = Host((settings, dataDir) =>
        {
            settings.Set(JumpListSettingKey, true);
            WriteFile(LocalRulesPath(dataDir), Rules("ct-jump\t^(.+) - Editor$"));
        });
        // A name no recent file can have, so every jump-list lookup misses.
        const string name = "ct-3f9c1e-no-such-recent-file.txt";

        // Past the retry limit the fallback is cached; every answer is the same.
        for (var i = 0; i <= RecentFileCache.MaxJumpListFileRetries + 1; i++)
            AssertDocument(Resolve(host, "ct-jump", name + " - Editor"), name, name);
        Assert.Equal((null, true), host.Get<JumpListRecentFileRetriever>().GetRecentFilePathDocument(name, 4242));
    }

    [Fact]
    public void RecentFileCacheKeepsOneWindowAndCountsMisses()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "p", ProcessId = 1, WindowHandle = new IntPtr(2), WindowTitle = "t" };
        var doc = new DocumentInfo { DocumentGroupName = "g" };

        Assert.Null(cache.GetOrClearFromCache(window));
        cache.Cache(window, doc);
        Assert.Same(doc, cache.GetOrClearFromCache(window));
        // The process name is compared regardless of case.
        Assert.Same(doc, cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "P", ProcessId = 1, WindowHandle = new IntPtr(2), WindowTitle = "t" }));
        // A different title misses, and clears the entry.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "p", ProcessId = 1, WindowHandle = new IntPtr(2), WindowTitle = "other" }));
        Assert.Null(cache.GetOrClearFromCache(window)); // the entry no longer fitted and was cleared

        // Up to MaxJumpListFileRetries misses do not exceed the limit.
        for (var i = 0; i < RecentFileCache.MaxJumpListFileRetries; i++)
            Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        // A call with false neither counts nor resets: the next miss exceeds the limit.
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
        Assert.True(cache.CheckJumpListFileRetryExceeded(true));
        cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "q", WindowTitle = "t" });
        Assert.False(cache.CheckJumpListFileRetryExceeded(false)); // a new window starts counting anew
    }
}
