/*
 * Turns a window title into a document group and document name, using tab-separated regex rules
 * read from a local rules file and a common rules file. GetDocument holds one lock while it works.
 * It first tries a recent-document cache, then walks the rules for the process and builds the
 * group from the title, then the name. When enabled, it asks the jump-list retriever for a recent
 * file path and may cache the result. Rules load lazily, and the first read of the local path
 * starts a watcher. The watcher's Changed handler clears the rules and cache under the same lock,
 * so the next GetDocument reloads both files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DoNoCache, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Shared by GetDocument, Dispose and the watcher's Changed handler, so rules, cache and
        /// watcher are never changed by two threads at once.
        /// </summary>
        private readonly object _threadLock = new object();
        private readonly string _commonRulesDir;
        private readonly string _localRulesDir;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly RecentFileCache _recentFileCache;
        private CustomTitleFileWatcher _customTitleFileWatcher;

        private string _localRulesFilePath;
        private string _commonRulesFilePath;

        private string LocalRulesFilePath
        {
            get
            {
                // The field must be assigned before StartFileWatching runs, because that method
                // reads this property again; the non-null field stops the recursion there.
                if (_localRulesFilePath == null)
                {
                    _localRulesFilePath = GetLocalRulesFilePath();
                    StartFileWatching();
                }
                return _localRulesFilePath;
            }
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(_commonRulesDir, "self-serve-plugins\\CustomTitle\\Rules.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(_localRulesDir, "CustomTitleRules.txt");
        }

        private string CommonRulesFilePath
        {
            // Only the local file is watched, so edits to the common file take effect only after
            // the local watcher fires and clears the rules.
            get { return _commonRulesFilePath ?? (_commonRulesFilePath = GetCommonRulesFilePath()); }
        }

        /// <summary>
        /// One parsed rule line. Null patterns or replacements mean the column was missing or
        /// blank.
        /// </summary>
        private class Rule
        {
            public string ProcessName { get; set; }

            public string GroupPattern { get; set; }

            public string DocumentPattern { get; set; }

            public string GroupReplacement { get; set; }

            public string DocumentReplacement { get; set; }
        }

        /// <summary>
        /// Null means the rules must be read from disk on the next access to Rules.
        /// </summary>
        private Rule[] _rules;

        private Rule[] Rules
        {
            get
            {
                // Rule defines no equality, so Union keeps every rule from both files, local rules
                // first; that order decides which matching rule is tried first.
                return _rules ?? (_rules = LoadFileRules(LocalRulesFilePath).Union(LoadFileRules(CommonRulesFilePath)).ToArray());
            }
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir,
            JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            _commonRulesDir = commonRulesDir;
            _localRulesDir = localRulesDir;
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _recentFileCache = new RecentFileCache();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_threadLock)
            {
                // A cached document for this application is returned before any rule is evaluated.
                if (Rules != null)
                {
                    var doc = _recentFileCache.GetOrClearFromCache(application);
                    if (doc != null)
                        return doc;
                    // Rules are tried in order, and the first one that produces a non-empty group
                    // wins; process names are compared without regard to case.
                    foreach (var rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        string docGroupName = "", docName = "";
                        if (rule.GroupReplacement != null)
                        {
                            string resultDocGroup;
                            // With a replacement, the group is the whole title with matches
                            // rewritten, e.g. "a.txt - Editor" with pattern "(.*) - Editor" and
                            // "$1" gives "a.txt".
                            if (!TryReplaceFirstMatch(application.WindowTitle, rule.GroupPattern, rule.GroupReplacement, out resultDocGroup))
                            {
                                continue; // GroupReplacement did not match, try the next rule
                            }
                            else
                            {
                                docGroupName = resultDocGroup;
                            }
                        }
                        else
                        {
                            // Without a replacement, the group is the first capture group whose
                            // trimmed text is non-empty. A pattern with no groups has Groups.Count
                            // of 1, leaves the group empty, and so makes this rule fall through.
                            var titleMatch = Regex.Match(application.WindowTitle, rule.GroupPattern);
                            if (titleMatch.Success && titleMatch.Groups.Count >= 2)
                            {
                                // we need to get the first group with non-empty title
                                for (int i = 1; i < titleMatch.Groups.Count; i++)
                                {
                                    docGroupName = titleMatch.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(docGroupName))
                                        break;
                                }
                            }
                        }

                        // When the rule has no document pattern, the document name falls back to
                        // the group name.
                        if (rule.DocumentPattern != null)
                        {
                            if (rule.DocumentReplacement != null)
                            {
                                string resultDocName;
                                if (!TryReplaceFirstMatch(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out resultDocName))
                                {
                                    continue; // DocumentReplacement did not match, try the next rule
                                }
                                else
                                {
                                    docName = resultDocName;
                                }
                            }
                            else
                            {
                                var titleMatch = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                                if (titleMatch.Success && titleMatch.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < titleMatch.Groups.Count; i++)
                                    {
                                        docName = titleMatch.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(docName))
                                            break;
                                    }
                                }
                            }

                        }
                        else
                            docName = docGroupName;

                        // An empty group, from no match or only blank captures, skips this rule
                        // and moves on to the next one.
                        if (!string.IsNullOrEmpty(docGroupName))
                        {
                            if (_jumpListRecentFileRetriever.IsEnabled)
                            {
                                var recentFile =
                                    _jumpListRecentFileRetriever.GetRecentFilePathDocument(docGroupName,
                                        application.ProcessId.Value);
                                doc = new DocumentInfo
                                              {
                                                  DocumentGroupName = docGroupName,
                                                  DocumentName = recentFile.Item1 ?? docName,
                                                  DocumentType = "file"
                                              };
                                if (recentFile.Item2)
                                {
                                    // A missing path is returned uncached so the jump list is
                                    // asked again next time, until CheckJumpListFileRetryExceeded
                                    // reports the retries are used up; then it is cached as is.
                                    if (recentFile.Item1 == null && !_recentFileCache.CheckJumpListFileRetryExceeded(true))
                                        return doc;
                                    _recentFileCache.Cache(application, doc);
                                }
                            }
                            else
                            {
                                doc = new DocumentInfo
                                          {
                                              DocumentGroupName = docGroupName,
                                              DocumentName = docName,
                                              DocumentType = "file"
                                          };
                                _recentFileCache.Cache(application, doc);
                            }

                            return doc;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Regex.Replace rewrites every match through Match.Result, so $1-style references expand
        /// and unmatched text stays in result. The counter only reports whether any match happened.
        /// </summary>
        private bool TryReplaceFirstMatch(string input, string pattern, string replacement, out string result)
        {
            int matchCount = 0;
            result = Regex.Replace(input, pattern, m =>
            {
                matchCount++;
                return m.Result(replacement);
            });

            return matchCount > 0;
        }

        public void Dispose()
        {
            // Locked so disposal cannot interleave with GetDocument starting a watcher.
            lock (_threadLock)
            {
                Cleanup();
            }
        }

        void StartFileWatching()
        {
            try
            {
                // Detaches any earlier watcher first, so a restart never leaves two handlers
                // attached.
                Cleanup();
                _customTitleFileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                _customTitleFileWatcher.Changed += FileWatcher_OnChanged;
                _customTitleFileWatcher.Start();
            }
            catch (Exception ex)
            {
                // A failure to create or start the watcher is only logged, and rules stay loaded
                // but unwatched.
                ApplicationLog.WriteError(ex);
            }
        }

        void Cleanup()
        {
            // Does nothing when no watcher exists, so repeated calls are harmless.
            if (_customTitleFileWatcher != null)
            {
                _customTitleFileWatcher.Changed -= FileWatcher_OnChanged;
                _customTitleFileWatcher.Stop();
                _customTitleFileWatcher = null;
            }
        }

        private void FileWatcher_OnChanged(object sender, EventArgs eventArgs)
        {
            lock (_threadLock)
            {
                // Clears the rules; the file is read again on the next GetDocument, inside the
                // same lock. The cached document was resolved with the old rules, so it goes too.
                _rules = null;
                _recentFileCache.Clear();
            }
        }

        /// <summary>
        /// Column layout by tab: 0 process, 1 group pattern, 4 document pattern, 6 document
        /// replacement, 7 group replacement. A missing file leaves result empty and yields zero
        /// rules.
        /// </summary>
        private static Rule[] LoadFileRules(string fileName)
        {
            var result = "";
            try
            {
                Finkit.ManicTime.Shared.Helpers.IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(fileName))
                    {
                        result = File.ReadAllText(fileName, Encoding.UTF8);
                    }
                });

                // Lines starting with "#" are skipped, and so are lines whose first tab is at
                // position 0 or absent. Any kept line therefore splits into at least two parts, so
                // t[1] is always present.
                return result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                             .Where(l => !l.StartsWith("#") && l.IndexOfAny(new[] { '\t' }) > 0)
                             .Select(l =>
                                     {
                                         var t = l.Split('\t');
                                         return new Rule
                                                    {
                                                        ProcessName = t[0].Trim(),
                                                        GroupPattern = t[1].Trim(),
                                                        DocumentPattern = GetTrimmedPart(t, 4),
                                                        GroupReplacement = GetTrimmedPart(t, 7),
                                                        DocumentReplacement = GetTrimmedPart(t, 6),
                                                    };
                                     }).ToArray();
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged and yields an empty rule set, so GetDocument
                // keeps working.
                ApplicationLog.WriteError(ex);
            }

            return new Rule[0];
        }

        internal static string GetTrimmedPart(string[] t, int index)
        {
            // Example: a line with five columns has no index 6, so the document replacement
            // becomes null.
            if (t.Length <= index)
                return null;

            var v = t[index]?.Trim();
            // Whitespace-only columns trim to empty and count as absent.
            if (v != null && !string.IsNullOrEmpty(v))
                return v;

            return null;
        }
    }
}
