using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.BluebeamRevu;
using Plugins.CustomTitle;
using Plugins.FileExplorer;
using Plugins.MsProject;
using Plugins.Visio;
using Xunit;

namespace Plugins.Tests;

/// <summary>Revu documents from its recent-files data file, through the retriever the configurator registers.</summary>
public sealed class BluebeamRevuTests : IDisposable
{
    // A process id of its own keeps this test's data folder apart from a real Revu's.
    private readonly int _processId = Random.Shared.Next(100_000, 900_000);
    private readonly TestHost _host = new(typeof(BluebeamRevuRetriever).Assembly);
    /// <summary>
    /// Resolve passes the same process id, so the retriever reads the data file of this folder and
    /// never a real Revu's.
    /// </summary>
    private string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bluebeam Software/" + _processId);

    public void Dispose()
    {
        // The folder is deleted with its contents, so each test starts with no data file.
        _host.Dispose();
        if (Directory.Exists(DataFolder))
            Directory.Delete(DataFolder, true);
    }

    /// <summary>Writes the data file in DocumentReader's layout.</summary>
    private void WriteDataFile(params (string Folder, string FileName, DateTime LastWriteUtc)[] entries)
    {
        Directory.CreateDirectory(DataFolder);
        using var writer = new BinaryWriter(File.Create(Path.Combine(DataFolder, "RecentFiles.dat")));
        // Header: an 8-byte zero, the entry count, then a 4-byte zero. BinaryWriter writes strings
        // length-prefixed, as the reader expects.
        writer.Write(0L);
        writer.Write((uint)entries.Length);
        writer.Write(0u);
        foreach (var (folder, fileName, lastWriteUtc) in entries)
        {
            writer.Write(0L);
            writer.Write(false);
            writer.Write(folder);
            writer.Write(fileName);
            // The last-write ticks decide which of two entries with the same file name is the
            // newest.
            writer.Write(lastWriteUtc.Ticks);
            writer.Write(1);
            writer.Write(fileName);
            writer.Write(" tag ");
        }
    }

    private DocumentInfo Resolve(string title, string process = "Revu") =>
        _host.Plugins.Services.GetServices<IDocumentRetreiver>().Single()
            .GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = _processId });

    [Fact]
    public void RevuWindowTitleResolvesToTheDocumentOfTheDataFile()
    {
        WriteDataFile(("/plans", "Plan A.pdf", new DateTime(2026, 12, 1)));

        var document = Resolve("Bluebeam Revu x64 - Plan A.pdf");

        Assert.Equal("Plan A.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/plans", "Plan A.pdf"), document.DocumentName);
        Assert.Equal("pdf", document.DocumentType);
    }

    [Fact]
    public void UnknownTitleMissingDataFileOrOtherProcessGiveNone()
    {
        // With no data file yet, even a matching title gives no document.
        Assert.Null(Resolve("Bluebeam Revu x64 - Plan A.pdf"));

        WriteDataFile(("/plans", "Plan A.pdf", new DateTime(2026, 12, 1)));
        Assert.Null(Resolve("Bluebeam Revu x64 - Plan B.pdf"));
        Assert.Null(Resolve("Notepad"));
        Assert.Null(Resolve("Bluebeam Revu x64 - Plan A.pdf", "Acrobat"));
    }

    [Fact]
    public void TitlePatternsAccountsModifiedMarkAndNewestEntry()
    {
        WriteDataFile(("/old", "Plan A.pdf", new DateTime(2026, 1, 1)), ("/new", "Plan A.pdf", new DateTime(2026, 12, 1)));

        // A "Revu 21 -" title with a trailing modified mark "*", and a title with an account
        // segment, both give the entry from 2026-12-01 (/new), not the one from 2026-01-01 (/old).
        Assert.Equal(Path.Combine("/new", "Plan A.pdf"), Resolve("Revu 21 - Plan A.pdf*", "REVUX").DocumentName);
        Assert.Equal(Path.Combine("/new", "Plan A.pdf"), Resolve("Bluebeam Revu x64 - ann@example.com - Plan A.pdf").DocumentName);
    }

    [Fact]
    public void ChangedDataFileIsReadAgain()
    {
        WriteDataFile(("/plans", "Plan A.pdf", new DateTime(2026, 12, 1)));
        Assert.Null(Resolve("Bluebeam Revu x64 - Plan B.pdf"));

        WriteDataFile(("/plans", "Plan A.pdf", new DateTime(2026, 12, 1)), ("/plans", "Plan B.pdf", new DateTime(2026, 12, 2)));
        // The time is set a minute ahead so the rewrite is seen as a change even if both writes
        // store the same last-write time.
        File.SetLastWriteTimeUtc(Path.Combine(DataFolder, "RecentFiles.dat"), DateTime.UtcNow.AddMinutes(1));

        Assert.Equal("Plan B.pdf", Resolve("Bluebeam Revu x64 - Plan B.pdf").DocumentGroupName);
    }

    [Fact]
    public void HostJoinsTheRetrieverOfEveryDocumentTracker()
    {
        using var host = new TestHost(typeof(MsProjectRetriever).Assembly, typeof(VisioRetriever).Assembly,
            typeof(CustomTitleRetreiver).Assembly, typeof(FileExplorerRetriever).Assembly, typeof(BluebeamRevuRetriever).Assembly);

        // Retrievers come out in the order their assemblies were given to the host.
        Assert.Equal(
            [typeof(MsProjectRetriever), typeof(VisioRetriever), typeof(CustomTitleRetreiver), typeof(FileExplorerRetriever), typeof(BluebeamRevuRetriever)],
            host.Plugins.Services.GetServices<IDocumentRetreiver>().Select(r => r.GetType()));
    }
}
