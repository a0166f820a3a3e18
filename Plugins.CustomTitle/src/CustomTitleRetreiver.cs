/*
 * Maps a window's process name and title to a document group name and a document name, using
 * tab-separated rules read from a local and a common rules file. The rules are parsed lazily into
 * one cached array, with local rules first, the first time GetDocument needs them. That first read
 * also starts a watcher on the local file, and its change event discards the array so the next
 * lookup reparses both files. GetDocument first checks a per-application cache, then tries each
 * rule for the process in order, and may ask the jump-list retriever for a file name. Lookups,
 * cache resets and disposal all take the same lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Never, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// One parsed rule line. Columns are read by position: 0 process name, 1 title pattern, 2
        /// name pattern, 3 group name template and 5 name template.
        /// </summary>
        private class RuleEntry
        {
            public string? ProcessName { get; set; }
            public string? TitlePattern { get; set; }
            public string? NamePattern { get; set; }
            public string? GroupNameTemplate { get; set; }
            public string? NameTemplate { get; set; }
        }

        /// <summary>
        /// Returns no rules when the file is absent, because content then stays empty. Any
        /// exception while reading or parsing is logged and yields an empty array, so a bad file
        /// drops only its own rules and the other file still loads.
        /// </summary>
        private static RuleEntry[] RuleContentsOf(string filePath)
        {
            try
            {
                string content = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                    {
                        content = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });

                // Keeps lines that do not start with "#" and that contain a tab after the first
                // character. Every kept line therefore splits into at least two clauses, so
                // clauses[0] and clauses[1] always exist.
                return content
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(i => !i.StartsWith("#") && i.IndexOfAny(new[] { '\t' }) > 0)
                    .Select(i =>
                    {
                        string[] clauses = i.Split(new[] { '\t' }, StringSplitOptions.None);

                        return new RuleEntry
                        {
                            ProcessName = clauses[0].Trim(),
                            TitlePattern = clauses[1].Trim(),
                            GroupNameTemplate = GetRuleField(clauses, 3),
                            NamePattern = GetRuleField(clauses, 2),
                            NameTemplate = GetRuleField(clauses, 5),
                        };
                    }
                    ).ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new RuleEntry[0];
            }
        }

        /// <summary>
        /// Returns null both for a column past the end of the line and for a column that is empty
        /// or whitespace after trimming. Callers then treat such a column as absent, so
        /// "proc\tpat\t\tgroup" has no name pattern.
        /// </summary>
        internal static string? GetRuleField(string[] clauses, int index)
        {
            if (clauses.Length <= index)
            {
                return null;
            }

            string? value = clauses[index]?.Trim();
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
            return null;
        }

        private readonly string commonRulesDir;
        private string? commonRulesFilePath;

        public string GetCommonRulesFilePath() => Path.Combine(commonRulesDir, "CustomTitleRules.txt");

        private readonly string localRulesDir;
        private string? localRulesFilePath;

        public string GetLocalRulesFilePath() => Path.Combine(localRulesDir, "CustomTitleRules.txt");

        /// <summary>
        /// Assigns the path before starting the watch, because StartDirectoryWatch reads this
        /// property again. Without that order the getter would recurse into itself.
        /// </summary>
        private string LocalRulesFilePath
        {
            get
            {
                if (localRulesFilePath == null)
                {
                    localRulesFilePath = GetLocalRulesFilePath();
                    StartDirectoryWatch();
                }
                return localRulesFilePath;
            }
        }

        private string CommonRulesFilePath
        {
            get
            {
                if (commonRulesFilePath == null)
                {
                    commonRulesFilePath = GetCommonRulesFilePath();
                }

                return commonRulesFilePath;
            }
        }

        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        private readonly RecentFileCache recentFileCache;
        private CustomTitleFileWatcher? customTitleFileWatcher;
        private RuleEntry[]? definitionsCached;

        /// <summary>
        /// Union compares RuleEntry by reference, so identical lines from both files are both kept.
        /// Order is preserved, so local rules are tried before common ones.
        /// </summary>
        private RuleEntry[] Definitions
        {
            get
            {
                if (definitionsCached == null)
                {
                    definitionsCached = RuleContentsOf(LocalRulesFilePath).Union(RuleContentsOf(CommonRulesFilePath)).ToArray();
                }
                return definitionsCached;
            }
        }

        private readonly object _lock = new object();
        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.recentFileCache = new RecentFileCache();
            this.localRulesDir = localRulesDir;
            this.commonRulesDir = commonRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        public DocumentInfo? GetDocument(ApplicationInfo application)
        {
            lock (_lock)
            {
                // A cached result for this application short-circuits all rule matching.
                if (Definitions != null)
                {
                    DocumentInfo? d = recentFileCache.GetOrClearFromCache(application);
                    if (d != null)
                    {
                        return d;
                    }

                    // Process names are compared case-insensitively. Rules are tried in file
                    // order, and the first rule that yields a non-empty group name returns.
                    foreach (RuleEntry r in Definitions.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string documentGroupName = "";
                        string documentName = "";

                        if (r.GroupNameTemplate != null)
                        {
                            string s;
                            // With a template, the whole title is rewritten through Regex.Replace.
                            // A title that does not match makes the rule be skipped.
                            if (!MatchWithCSharpExpressions(application.WindowTitle, r.TitlePattern, r.GroupNameTemplate, out s))
                            {
                                continue;
                            }

                            documentGroupName = s;
                        }
                        else
                        {
                            // Without a template, the group name is the first capture group that
                            // is non-empty after trimming. For example, pattern "(\[.*\])?\s*(.*)
                            // - Notepad" on "a.txt - Notepad" leaves group 1 empty and takes
                            // "a.txt" from group 2. A pattern with no capture group or no match
                            // leaves the name "", and the rule falls through. An invalid pattern
                            // makes Regex throw, and nothing here catches it.
                            Match m = Regex.Match(application.WindowTitle, r.TitlePattern);
                            if (m.Success && m.Groups.Count >= 2)
                            {
                                for (int i = 1; i < m.Groups.Count; i++)
                                {
                                    documentGroupName = m.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentGroupName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }

                        // The name follows the same two paths as the group name. If the name
                        // pattern is present but does not match without a template, the name stays
                        // "" while the rule can still return.
                        if (r.NamePattern != null)
                        {
                            if (r.NameTemplate != null)
                            {
                                string s;
                                if (!MatchWithCSharpExpressions(application.WindowTitle, r.NamePattern, r.NameTemplate, out s))
                                {
                                    continue;
                                }

                                documentName = s;
                            }
                            else
                            {
                                Match m = Regex.Match(application.WindowTitle, r.NamePattern);
                                if (m.Success && m.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < m.Groups.Count; i++)
                                    {
                                        documentName = m.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(documentName))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With no name pattern, the document name repeats the group name.
                            documentName = documentGroupName;
                        }

                        if (!string.IsNullOrEmpty(documentGroupName))
                        {
                            // The group name and the process id are passed to the jump-list
                            // retriever. A name it returns replaces the title-derived name.
                            if (jumpListRecentFileRetriever.IsEnabled)
                            {
                                (string? retrievedDocumentName, bool isRetryExceeded) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId.Value);

                                DocumentInfo documentInfo = new DocumentInfo()
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = retrievedDocumentName ?? documentName,
                                    DocumentType = "NonApplicationLevelTracking"
                                };
                                // The result is cached only after the retriever reports its
                                // retries as exceeded, and then only if it found a name or
                                // recentFileCache.CheckJumpListFileRetryExceeded(true) agrees.
                                // Otherwise the next call asks the retriever again.
                                if (isRetryExceeded)
                                {
                                    if (retrievedDocumentName != null || recentFileCache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        recentFileCache.Cache(application, documentInfo);
                                    }
                                }
                                return documentInfo;
                                
                            }
                            else
                            {
                                DocumentInfo documentInfo = new DocumentInfo()
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = documentName,
                                    DocumentType = "NonApplicationLevelTracking"
                                };

                                // Without jump lists, every successful match is cached for the
                                // application.
                                recentFileCache.Cache(application, documentInfo);
                                return documentInfo;
                            }
                        }
                    }
                }
            }

            // Reached when no rule for the process produced a non-empty group name.
            return null;
        }

        /// <summary>
        /// Every match of the pattern in the title is replaced with the template expanded by Match.Result,
        /// and the rest of the title is kept. For example, title "a.txt - Notepad", pattern "(.*) -
        /// Notepad" and template "$1" give "a.txt". The method returns false when nothing matched,
        /// and then value is the unchanged title.
        /// </summary>
        private bool MatchWithCSharpExpressions(string title, string? pattern, string? template, out string value)
        {
            // The lambda increments matchCount once per replaced match, which tells "no match"
            // apart from a replacement that happens to equal the title.
            int matchCount = 0;
            value = Regex.Replace(title, pattern, m =>
            {
                matchCount += 1;
                return m.Result(template);
            });

            return matchCount > 0;
        }

        public void Dispose()
        {
            // Takes the same lock as GetDocument, because a lookup can start the watcher through
            // LocalRulesFilePath.
            lock (_lock)
            {
                StopWatch();
            }
        }

        /// <summary>
        /// Stopping any existing watcher first keeps at most one subscribed. If creation fails, the
        /// error is logged and the cached rules are never cleared for the life of this instance.
        /// </summary>
        private void StartDirectoryWatch()
        {
            try
            {
                StopWatch();
                customTitleFileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                customTitleFileWatcher.Changed += FileWatcher_Changed;

                customTitleFileWatcher.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        private void StopWatch()
        {
            if (customTitleFileWatcher != null)
            {
                customTitleFileWatcher.Stop();
                // Unsubscribing keeps a stopped watcher from clearing the cache later. Setting the
                // field to null makes repeated calls do nothing.
                customTitleFileWatcher.Changed -= FileWatcher_Changed;
                customTitleFileWatcher = null;
            }
        }

        void FileWatcher_Changed(object? sender, EventArgs e)
        {
            lock (_lock)
            {
                // Clearing only the field defers the reread to the next GetDocument, which reloads
                // both the local and the common file.
                this.definitionsCached = null;
            }
        }
    }
}
