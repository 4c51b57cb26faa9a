using System.Buffers.Binary;
using System.Text;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

/// <summary>The DestList stream parser on bytes built here, and the file-name match rule.</summary>
public class JumpListTests
{
    private static readonly DateTime First = new(2024, 3, 1, 8, 30, 0, DateTimeKind.Utc);
    private static readonly DateTime Second = new(2025, 11, 20, 17, 5, 9, DateTimeKind.Utc);

    /// <summary>
    /// A DestList stream: a 32-byte header whose first int is the version, then packed entries of
    /// a fixed part (112 bytes for version 1, else 128) with the last-access FILETIME at offset
    /// 100, the path's character count, the UTF-16 path and, in the newer layout, 4 more bytes.
    /// </summary>
    private static byte[] DestList(int version, params (string Path, long FileTime)[] entries)
    {
        var entryBase = version == 1 ? 112 : 128;
        var stream = new MemoryStream();
        var header = new byte[32];
        BinaryPrimitives.WriteInt32LittleEndian(header, version);
        stream.Write(header);
        foreach (var (path, fileTime) in entries)
        {
            var fixedPart = new byte[entryBase + 2];
            Array.Fill(fixedPart, (byte)0xAB, 0, 100); // other fields, ignored by the parser
            BinaryPrimitives.WriteInt64LittleEndian(fixedPart.AsSpan(100), fileTime);
            BinaryPrimitives.WriteUInt16LittleEndian(fixedPart.AsSpan(entryBase), (ushort)path.Length);
            stream.Write(fixedPart);
            stream.Write(Encoding.Unicode.GetBytes(path));
            if (version != 1)
                stream.Write(new byte[] { 1, 2, 3, 4 });
        }
        return stream.ToArray();
    }

    private static readonly (string, long)[] TwoEntries =
    [
        (@"C:\Docs\report.docx", First.ToFileTimeUtc()),
        (@"D:\Plans\plan.vsdx", Second.ToFileTimeUtc())
    ];

    [Theory]
    [InlineData(1)] // legacy layout
    [InlineData(4)] // newer layout
    public void ParsesBothLayouts(int version)
    {
        var entries = JumpListReader.ParseDestList(DestList(version, TwoEntries));

        Assert.Equal(
            [new JumpListEntry(@"C:\Docs\report.docx", First), new JumpListEntry(@"D:\Plans\plan.vsdx", Second)],
            entries);
    }

    [Fact]
    public void AnEntryCutShortEndsTheList()
    {
        var bytes = DestList(4, TwoEntries);

        // The last entry's path (or trailer) is cut: only the first entry remains.
        Assert.Single(JumpListReader.ParseDestList(bytes.AsSpan(0, bytes.Length - 3)));
        // A tail too short to hold a fixed part and a path length is ignored.
        var firstOnly = DestList(4, TwoEntries[0]);
        Assert.Single(JumpListReader.ParseDestList(firstOnly.Concat(new byte[50]).ToArray()));
    }

    [Fact]
    public void AHeaderOnlyOrShorterStreamHasNoEntries()
    {
        Assert.Empty(JumpListReader.ParseDestList(DestList(4)));
        Assert.Empty(JumpListReader.ParseDestList(new byte[31]));
    }

    [Fact]
    public void AnOutOfRangeTimeIsMinValue()
    {
        var entry = Assert.Single(JumpListReader.ParseDestList(DestList(4, (@"C:\x.txt", -1L))));
        Assert.Equal(new JumpListEntry(@"C:\x.txt", DateTime.MinValue), entry);
    }

    [Theory]
    [InlineData("REPORT.docx", "report.DOCX", true)]
    [InlineData(@"report\x", "report", true)]
    [InlineData("reports", "report", false)]
    [InlineData(@"report\a\b", "report", false)]
    [InlineData("my report", "report", false)]
    [InlineData(null, "report", false)]
    public void IsMatchingPathRules(string? fileName, string documentGroupName, bool expected)
    {
        Assert.Equal(expected, JumpListRecentFileRetriever.IsMatchingPath(fileName, documentGroupName));
    }
}
