using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.TimeProviders;

namespace Plugins.CustomTitle;

/// <summary>
/// Retrieves the most recently used files from the Jump List recent files.
/// </summary>
public class JumpListRecentFileRetriever
{
   private readonly TimeSpan _jumpListMaxAge;
   private readonly TimeSpan _jumpListStaleAge;
   private readonly string[] _filesToIgnore;
   private readonly Dictionary<string, RecentFileRecord> _jumpListsDataCache;
   private readonly LruCache<int, string> _jumpListIdCache;
   private bool _isEnabled = false;

   /// <summary>
   /// Enables or disables the Jump List recent file retriever.
   /// </summary>
   public bool IsEnabled
   {
      get => _isEnabled;
      private set => _isEnabled = value;
   }

   /// <summary>
   /// Enables or disables the Jump List recent file retriever with the specified value.
   /// </summary>
   /// <param name="enabled">Whether to enable or disable the retriever.</param>
   public void SetIsEnabled(bool enabled) => IsEnabled = enabled;

   /// <summary>
   /// Finds the recent file behind a document group name taken from a window title, e.g. the full
   /// path "C:\Docs\report.docx" for "report.docx", in the Jump Lists of recently used files.
   /// </summary>
   /// <param name="documentGroupName">Document group name that a title rule produced.</param>
   /// <param name="processId">Id of the process whose window showed the title.</param>
   /// <returns>
   /// Item1 (RecentFilePath) is the recent file path, or null when none matches. Item2 (MayCache) tells whether the answer
   /// may be cached: a fresh match may, and so may a miss (the caller counts misses and caches
   /// its fallback once they pass its limit). A match last used longer ago than the stale age may
   /// be an older file of the same name whose Jump List has not been updated yet, so it is
   /// returned but not cached, and the next call looks again.
   /// </returns>
   public (string RecentFilePath, bool MayCache) GetRecentFilePathDocument(string documentGroupName, int processId)
   {
       if (!IsEnabled || string.IsNullOrWhiteSpace(documentGroupName))
           return (null, false);

       try
       {
           lock (_jumpListsDataCache)
           {
               // The Jump List that answered for this process last time is searched first; only a
               // miss there, or an unknown process, reads every Jump List.
               var cachedJumpList = GetCachedJumpList(processId);
               var result = cachedJumpList is null
                   ? GetAppRecentFile(documentGroupName)
                   : GetAppRecentFile(cachedJumpList, documentGroupName);

               if (result.RecentFilePath is null)
                   return (null, true);

               var isFresh = result.LastUsedUtc is { } lastUsedUtc
                             && lastUsedUtc >= DateTime.UtcNow.Subtract(_jumpListStaleAge);
               if (!isFresh)
                   return (result.RecentFilePath, false);

               if (result.JumpListName is not null)
                   _jumpListIdCache.Set(processId, result.JumpListName);
               return (result.RecentFilePath, true);
           }
       }
       catch (Exception e)
       {
           // No readable Jump List folder (as on a machine without one) counts as a miss, so the
           // caller's retry limit still bounds how often it is tried.
           ApplicationLog.WriteInfo("Failed to read Jump Lists for {0} due to: {1}", documentGroupName, e.Message);
           return (null, true);
       }
   }
   
   /// <summary>
   /// Retrieves a recent file from all cached Jump Lists whose path contains the specified document group name.
   /// </summary>
   /// <param name="documentGroupName">Document group name to search for.</param>
   /// <returns>The Jump List name and recent file path that match or null, and the timestamp of the last use of the recent file or null.</returns>
   private (string JumpListName, string RecentFilePath, DateTime? LastUsedUtc) GetAppRecentFile(string documentGroupName)
   {
       RefreshCache();

       return FindAppRecentFile(documentGroupName, [.. _jumpListsDataCache.Values]);
   }

   /// <summary>
   /// Retrieves a recent file from the specified Jump List whose path contains the specified document group name,
   /// falling back to all cached Jump Lists when nothing matches.
   /// </summary>
   /// <param name="jumpListData">Jump List data to search for.</param>
   /// <param name="documentGroupName">Document group name to search for.</param>
   /// <returns>The Jump List name and recent file path that match or null, and the timestamp of the last use of the recent file or null.</returns>
   private (string JumpListName, string RecentFilePath, DateTime? LastUsedUtc) GetAppRecentFile(RecentFileRecord jumpListData, string documentGroupName)
   {
       // Only the given list's file is re-read here, and its refreshed record is searched, so a
       // hit avoids scanning the whole AutomaticDestinations folder.
       RefreshCache(jumpListData);

       var entrySearchResult = FindAppRecentFile(documentGroupName, _jumpListsDataCache.GetValueOrDefault(jumpListData.Name, jumpListData));
       // On a miss, every list is refreshed and searched, because the document may now be recorded
       // in a different Jump List.
       if (entrySearchResult.RecentFilePath is null)
           return GetAppRecentFile(documentGroupName);

       return entrySearchResult;
   }

   /// <summary>
   /// Returns the cached Jump List whose name is stored under the specified key.
   /// </summary>
   /// <param name="key">Key of the Jump List name in the id cache.</param>
   /// <returns>The cached Jump List data or null.</returns>
   private RecentFileRecord? GetCachedJumpList(int key)
   {
       // This is a two-step lookup. The result is null when the key has dropped out of the id
       // cache, or when the name is still there but its list has since expired from the data
       // cache.
       var jumpListName = _jumpListIdCache.GetValueOrDefault(key);
       if (jumpListName is null)
           return null;

       return _jumpListsDataCache.GetValueOrDefault(jumpListName);
   }

   /// <summary>
   /// Searches the specified Jump Lists for the most recently used file whose path contains the specified document group name
   /// and whose file name matches it.
   /// </summary>
   /// <param name="documentGroupName">Document group name to search for.</param>
   /// <param name="jumpListsData">Collection of <see cref="RecentFileRecord"/> to search for.</param>
   /// <returns>The Jump List name and recent file path that match or null, and the timestamp of the last use of the recent file or null.</returns>
   private (string JumpListName, string RecentFilePath, DateTime? LastUsedUtc) FindAppRecentFile(string documentGroupName, params RecentFileRecord[] jumpListsData)
   {
       // Entries are filtered by a cheap substring test first, then sorted newest first, so the
       // first entry whose file name passes IsMatchingPath is the most recently used match across
       // every list searched.
       var matchingEntry = jumpListsData
           .SelectMany(l =>
               l.Entries
                   .Select(e => new { JumpListEntry = e, l.Name })
           )
           .Where(x => x.JumpListEntry.Path.Contains(documentGroupName, StringComparison.OrdinalIgnoreCase))
           .Select(x =>
           {
               // A path that Path.GetFileName rejects drops only that entry instead of failing the
               // whole search.
               try
               {
                   var path = x.JumpListEntry.Path!;
                   return new
                   {
                       RecentFileFullName = path,
                       RecentFileName = Path.GetFileName(path),
                       LastUsedUtc = x.JumpListEntry.LastUsedUtc,
                       JumpListName = x.Name
                   };
               }
               catch (Exception)
               {
                   return null;
               }
           })
           .Where(x => x != null)
           .OrderByDescending(x => x!.LastUsedUtc)
           .ToArray()
           .FirstOrDefault(x => IsMatchingPath(x!.RecentFileName, documentGroupName));

       // All three values are null when nothing matches, which is what the list-specific overload
       // checks to decide on its fallback.
       return (matchingEntry?.JumpListName, matchingEntry?.RecentFileFullName, matchingEntry?.LastUsedUtc);
   }

   /// <summary>
   /// Refreshes the Jump List cache by updating the <see cref="_jumpListsDataCache"/> collection and when Jump List data is specified,
   /// it will update only that Jump List.
   /// </summary>
   /// <param name="jumpListData">Optional. Jump List whose file should be updated.</param>
   private void RefreshCache(RecentFileRecord? jumpListData = null)
   {
       var jumpListFilesToRefresh = GetJumpListFilesToRefresh(jumpListData?.FilePath);
       foreach (var jumpListFileToRefresh in jumpListFilesToRefresh)
       {
           // The cache is keyed by the file name without its extension, as produced by
           // FileCandidate.Create.
           var cachedJumpListData = _jumpListsDataCache.GetValueOrDefault(jumpListFileToRefresh.FileName);
           if (cachedJumpListData is not null)
           {
               // A list is re-read only when its file is strictly newer than the cached copy, so
               // unchanged files cost only a timestamp check.
               if (jumpListFileToRefresh.LastWriteTime <= cachedJumpListData.LastModified)
                   continue;
           }             

           // A file that fails to read is still cached, with no entries and its write time, so it
           // is not read again until the file changes.
           _jumpListsDataCache[jumpListFileToRefresh.FileName] = new RecentFileRecord(jumpListFileToRefresh.FileName, jumpListFileToRefresh.FilePath, ReadJumpListEntries(jumpListFileToRefresh.FilePath), jumpListFileToRefresh.LastWriteTime);
       }

       // Expiry runs after the refresh so that lists which were just re-read are judged by their
       // new write time.
       var cachedJumpListsToDelete = _jumpListsDataCache
           .Values
           .Where(ShouldExpireJumpList)
           .Select(l => l.Name)
           .ToArray();

       // Names are collected into an array first because the dictionary cannot be modified while
       // it is being enumerated.
       foreach (var oldJumpListName in cachedJumpListsToDelete)
           _jumpListsDataCache.Remove(oldJumpListName);
   }

   /// <summary>
   /// Returns the list of Jump List files to refresh based on the provided <paramref name="jumpListFilePath"/>.
   /// </summary>
   /// <param name="jumpListFilePath">Optional. Path to the Jump List file to refresh.</param>
   /// <returns>Custom model containing each Jump List file name and path, and its last modified time.</returns>
   private FileCandidate[] GetJumpListFilesToRefresh(string? jumpListFilePath)
   {
       if (jumpListFilePath is null)
       {
           return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent\AutomaticDestinations"))
               .GetFiles(@"*.automaticDestinations-ms")
               .Select(f => FileCandidate.Create(f.FullName, f.LastWriteTime))
               .Where(ShouldRefreshJumpList)
               .ToArray();
       }

       // For a file that no longer exists, FileInfo reports a very early write time. Such a file
       // is never newer than its cached copy, and the expiry step then removes that copy.
       return new[] { FileCandidate.Create(jumpListFilePath, new FileInfo(jumpListFilePath).LastWriteTime) };
   }

   /// <summary>
   /// Checks if a Jump List passed to it should be refreshed.
   /// </summary>
   /// <param name="jumpList">Jump List data to check.</param>
   /// <returns>Whether the Jump List should be refreshed.</returns>
   private bool ShouldRefreshJumpList(FileCandidate jumpList)
   {
       // With the seven-day maximum age, a file written eight days before today is skipped. A file
       // written yesterday is read unless its name is in the ignore list.
       return jumpList.LastWriteTime > Clock.System.DateTimeToday().Subtract(_jumpListMaxAge)
           && !_filesToIgnore.Contains(Path.GetFileName(jumpList.FilePath));
   }

   /// <summary>
   /// Checks if a cached Jump List should be expired.
   /// </summary>
   /// <param name="jumpList">Cached Jump List data to check.</param>
   /// <returns>Whether the cached Jump List should be expired.</returns>
   private bool ShouldExpireJumpList(RecentFileRecord jumpList)
   {
       // This uses the same cutoff as ShouldRefreshJumpList, so a cached list is dropped once its
       // file would no longer be picked up by a full scan.
       return jumpList.LastModified < Clock.System.DateTimeToday().Subtract(_jumpListMaxAge);
   }

    /// <summary>
    /// Checks whether the file name starts with the document group name and is either equal to it
    /// or continues with a single separator.
    /// </summary>
    /// <param name="fileName">File name that is checked.</param>
    /// <param name="documentGroupName">Document group name to check for at the start of the file name.</param>
    /// <returns>Whether the file name matches the document group name.</returns>
    internal static bool IsMatchingPath(string? fileName, string documentGroupName)
    {
        // A documentGroupName "report" matches the file names "report" and "report\x", but not
        // "reports" or "report\a\b".
        if (string.IsNullOrEmpty(fileName)) return false;
        if (!fileName.StartsWith(documentGroupName, StringComparison.OrdinalIgnoreCase)) return false;

        var remainingFileName = fileName.Substring(documentGroupName.Length);
        // The remainder must be either empty or start with its only backslash, so at most one
        // extra path segment may follow documentGroupName.
        if (remainingFileName.StartsWith(@"\") && remainingFileName.LastIndexOf('\\') == remainingFileName.IndexOf('\\') ||
            remainingFileName == string.Empty)
            return true;

        return false;
    }

    /// <summary>
    /// Reads the Jump List entries from the Jump List file at the specified path.
    /// </summary>
    /// <param name="jumpListFilePath">Path to the Jump List file.</param>
    /// <returns>JumpList entries in the file.</returns>
    private static JumpListEntry[] ReadJumpListEntries(string jumpListFilePath)
    {
        try
        {
            return JumpListReader.Read(jumpListFilePath);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteInfo("Failed to read Jump List file {0} due to: {1}", jumpListFilePath, e.Message);
            return [];
        }
    }

    /// <summary>
    /// Creates the retriever with its default ages, ignored Jump List files and empty caches.
    /// </summary>
    public JumpListRecentFileRetriever()
    {
        // Seven days is the age window used both to pick up Jump List files and to expire cached
        // ones.
        _jumpListMaxAge = TimeSpan.FromDays(7);
        _jumpListStaleAge = TimeSpan.FromHours(7);
        _filesToIgnore =
        [
            "0be397a837201c98.automaticDestinations-ms"
            ,"0be38ff686dd15ba.automaticDestinations-ms"
        ];
        _jumpListsDataCache = new();
        // This holds up to 20 ids, each mapped to a Jump List name for an hour.
        _jumpListIdCache = new(20, TimeSpan.FromHours(1));
    }

    private record RecentFileRecord(string Name, string FilePath, JumpListEntry[] Entries, DateTime LastModified);

    internal class FileCandidate
    {
        public string FilePath { get; }
        public string FileName { get; }
        public DateTime LastWriteTime { get; }

        public FileCandidate(string filePath, string fileName, DateTime lastWriteTime)
        {
            FilePath = filePath;
            FileName = fileName;
            LastWriteTime = lastWriteTime;
        }

        public static FileCandidate Create(string jumpListFilePath, DateTime lastWriteTime)
        {
            // The extension is dropped, so FileName holds only the base name that
            // RecentFileRecord.Name and the cache keys use.
            var name = Path.GetFileNameWithoutExtension(jumpListFilePath);
            return new FileCandidate(jumpListFilePath, name, lastWriteTime);
        }
    }
}
