/*
 * Immutable value for one recent-document record decoded by DocumentReader. Every field is set
 * once in the constructor and exposed through read-only properties.
 */
using System;

internal class DocumentEntry
{
    #region Properties

    public string Folder => folder;

    public string FileName => fileName;

    /// <summary>
    /// DocumentReader builds this from raw ticks, so its Kind is Unspecified. The retriever only
    /// compares these values with each other.
    /// </summary>
    public DateTime LastWriteUtc => lastWriteUtc;

    public int Sequence => sequence;

    public string Title => title;

    public string Tag => tag;
    #endregion

    #region Fields
    private readonly string folder;
    private readonly string fileName;
    private readonly DateTime lastWriteUtc;
    private readonly int sequence;
    private readonly string title;
    private readonly string tag;
    #endregion

    public DocumentEntry(string folder, string fileName, DateTime lastWriteUtc, int sequence, string title, string tag)
    {
        this.folder = folder;
        this.fileName = fileName;
        this.lastWriteUtc = lastWriteUtc;
        this.sequence = sequence;
        this.title = title;
        this.tag = tag;
    }
}
