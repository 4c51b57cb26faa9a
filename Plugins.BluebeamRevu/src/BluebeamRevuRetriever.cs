/*
 * Resolves the document open in a Bluebeam Revu window to a full file path. GetDocumentInfo
 * extracts a name from the window title with up to two regex patterns, then looks it up in a
 * per-process map built from a binary data file under the user's application data folder. The map
 * and that file's last write time are cached per process id in two dictionaries, and the file is
 * only parsed again when its write time changes. UpdateRecentFilesForProcess must run before the
 * map is read, because it creates or refreshes the entry that the lookup uses.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.BluebeamRevu;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ApplicationLevel)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{

    // key - pid, value - last modified time
    readonly Dictionary<int, DateTime> modificationTimes = new();

    // key - pid, value - map of file name (without extension) to document info
    readonly Dictionary<int, IReadOnlyDictionary<string, DocumentEntry>> recentFilesMap = new();

    /// <inheritdoc />
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        if (application.ProcessName is null)
        {
            return false;
        }

        // Matches either executable name case-insensitively.
        return application.ProcessName.IsAnyOfIgnoringCase(new string[] { Revu.ExecutableName, Revu.eXtremeExecutableName });
    }

    /// <inheritdoc />
    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        // The data file path is built from the pid, so without one nothing can be looked up.
        if (!application.ProcessId.HasValue)
        {
            return null;
        }

        try
        {
            var title = ExtractDocumentName(application.WindowTitle);
            if (title is null)
            {
                return null;
            }

            // Must run before the map is read, since it creates or refreshes the entry for this
            // pid.
            UpdateRecentFilesForProcess(application.ProcessId.Value);

            var fileMap = recentFilesMap.GetValueOrDefault(application.ProcessId.Value);
            // Trailing asterisks are stripped, so "Plan*" looks up "Plan". Map keys have no
            // extension, so a title that still carries an extension will not match.
            var theFile = fileMap?.GetValueOrDefault(title.TrimEnd('*'));
            if (theFile is null)
            {
                ApplicationLog.WriteInfo("Failed to retrieve details for " + title + " from Bluebeam Revu. Falling back to tracking by window title only.");
                return null;
            }

            return BuildDocumentInfo(theFile);
        }
        catch (Exception ex)
        {
            // Any failure, including data-file I/O, is logged and treated as "no details", the
            // same as a missing entry.
            ApplicationLog.WriteError(ex);
        }
        return null;
    }

    private string? ExtractDocumentName(string? windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }

        // The no-account pattern is tried first. The account pattern runs only if the first yields
        // null, not if it yields an empty capture.
        return TrackDocumentRegex(Revu.NoAccountInWindowTitleRegexKeyword, windowTitle)
            ?? TrackDocumentRegex(Revu.AccountInWindowTitleRegexKeyword, windowTitle);
    }

    /// <summary>
    /// Updates the recent files map for the specified process if the underlying file has changed since our last read.
    /// </summary>
    /// <param name="processPid">The process ID of the Bluebeam Revu instance.</param>
    private void UpdateRecentFilesForProcess(int processPid)
    {
        var file = new FileInfo(GetSaveDataPathForProcess(processPid));
        if (!file.Exists)
        {
            // When the file is missing, only the first lookup for this pid logs and stores an
            // empty map. Once the file appears, its write time differs from the default stored
            // time, so it gets parsed.
            if (!this.recentFilesMap.ContainsKey(processPid))
            {
                ApplicationLog.WriteError("Data file " + file.FullName + " does not exist.");
                this.recentFilesMap.Add(processPid, ReadOnlyDictionary<string, DocumentEntry>.Empty);
            }
            return;
        }

        // A pid with no stored time compares against default(DateTime), so this check only skips
        // parsing after a real read.
        if (this.recentFilesMap.GetValueOrDefault(processPid) is not null && file.LastWriteTimeUtc == this.modificationTimes.GetValueOrDefault(processPid))
        {
            return;
        }

        // Entries sharing a name without extension collapse to the newest by LastWriteUtc. For
        // example, "Plan.pdf" in folder A at 09:00 and in folder B at 10:00 both key "Plan", and B
        // wins. Grouping is case-sensitive.
        this.recentFilesMap[processPid] = ReadRecentFiles(file)
            .Select(x => new
            {
                WithoutExtensionName = Path.GetFileNameWithoutExtension(x.FileName),
                Info = x
            })
            .GroupBy(x => x.WithoutExtensionName)
            .Select(x => x.OrderByDescending(y => y.Info.LastWriteUtc).First())
            .ToDictionary(x => x.WithoutExtensionName, x => x.Info);

        // A failed read also lands here with an empty map, so an unreadable file is not retried
        // until its write time changes.
        this.modificationTimes[processPid] = file.LastWriteTimeUtc;
    }

    /// <summary>
    /// Reads the recent file entries from the specified file.
    /// </summary>
    /// <param name="file">The file containing recent file entries.</param>
    /// <returns>List of recent file entries.</returns>
    private DocumentEntry[] ReadRecentFiles(FileInfo file)
    {
        try
        {
            using FileStream stream = file.OpenRead();
            // BinaryReader.ReadString expects length-prefixed strings, decoded here as UTF-8.
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            return DocumentReader.ReadEntries(reader);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError($"Failed to read recent files from {file.FullName}: ", ex);
            // An empty result becomes an empty map, so every lookup for this pid falls back to
            // title-only tracking.
            return Array.Empty<DocumentEntry>();
        }
    }

    private DocumentInfo BuildDocumentInfo(DocumentEntry doc)
    {
        // The group name is the bare file name, while the document name is the folder joined with
        // it.
        return new DocumentInfo
        {
            DocumentGroupName = doc.FileName,
            DocumentName = Path.Combine(doc.Folder, doc.FileName),
            DocumentType = Revu.TrackedDocumentType,
        };
    }

    /// <summary>
    /// Returns a path to the data file for the specified process.
    /// </summary>
    /// <param name="processPid">The process ID of the Bluebeam Revu instance.</param>
    /// <returns>A path to the data file.</returns>
    private string GetSaveDataPathForProcess(int processPid)
    {
        var directory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Produces the application data folder, then "Bluebeam Software/<pid>", then the data file
        // name. The mixed separator is accepted by Windows path APIs.
        return Path.Combine(Path.Combine(directory, $"Bluebeam Software/{processPid}"), Revu.PidDataFileName);
    }

    #region Find Document Regex

    private static string? TrackDocumentRegex(string regex, string windowTitle)
    {
        Match match;
        try
        {
            // An invalid pattern throws, which is logged and treated as no match.
            match = Regex.Match(windowTitle, regex);
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return null;
        }

        // At least one capture group is required, because group 0 is the whole match.
        if (!match.Success || match.Groups.Count < 2)
        {
            return null;
        }

        // Returns the trimmed text of the first capture group. An unmatched group yields an empty
        // string rather than null.
        return match.Groups.Cast<Group>()
            .Skip(1)
            .Select(x => x.ToString().Trim())
            .FirstOrDefault();
    }
    #endregion
}
