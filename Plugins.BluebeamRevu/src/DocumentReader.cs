using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
    public static DocumentEntry[] ReadEntries(BinaryReader reader)
    {
        _ = reader.ReadInt64();

        //////
        // Count of how many document records are in following structure
        var recordCount = reader.ReadUInt32();
        _ = reader.ReadUInt32();
        //////

        return Enumerable.Range(1, (int)recordCount)
            .Select(_ =>
            {
                // Each record starts with an Int64 and a bool that are discarded; skipping either
                // misaligns every later field.
                reader.ReadInt64();
                reader.ReadBoolean();
                return ReadDocument(reader);
            })
            .ToArray();
    }

    /// <summary>
    /// Reads a DocumentEntry from the binary reader.
    /// </summary>
    /// <param name="reader">Binary reader positioned at start of a record.</param>
    /// <returns>A DocumentEntry instance.</returns>
    private static DocumentEntry ReadDocument(BinaryReader reader)
    {
        var directory = reader.ReadString();
        var filename = reader.ReadString();
        var logDate = new DateTime(reader.ReadInt64());
        var sequence = reader.ReadInt32();
        var title = reader.ReadString();
        var tag = reader.ReadString().Trim();

        return new DocumentEntry(directory, filename, logDate, sequence, title, tag);
    }
}
