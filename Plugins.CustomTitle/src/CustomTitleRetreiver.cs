/*
 * Works out a document group and document name for a tracked application by matching its process
 * name and window title against tab-separated rules read from a local and a common rules file.
 * Rules load lazily on the first GetDocument call, and reading the local path also starts a file
 * watcher whose change event clears the loaded rules, so the next call rereads both files. Each
 * lookup checks a RecentFileCache first and stores new results there. When the jump-list retriever
 * is enabled, a resolved recent file path replaces the document name. One lock covers rule
 * loading, lookups, change handling and disposal.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.IO;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(CallOrder = 11, DocumentCacheOption = DocumentCacheOption.SessionLocal)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Both rule files use the same file name and differ only by directory, which is fixed in
        /// the constructor.
        /// </summary>
        public string GetCommonRulesFilePath()
        {
            return Path.Combine(_commonRulesDirectory, "!CustomTitle.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(_localRulesDirectory, "!CustomTitle.txt");
        }

        private readonly string _commonRulesDirectory;
        private readonly string _localRulesDirectory;
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly RecentFileCache _recentFileCache;
        private readonly object _lock = new object();

        /// <summary>
        /// Watches only the local rules file; a change to the common file does not trigger a
        /// reload.
        /// </summary>
        private CustomTitleFileWatcher? _currentWatcher;

        /// <summary>
        /// Null means the path has not been computed yet; for the local path, null also means no
        /// watcher has been started.
        /// </summary>
        private string? _localRulesPath;
        private string? _commonRulesPath;

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            _commonRulesDirectory = commonRulesDir;
            _localRulesDirectory = localRulesDir;
            _recentFileCache = new RecentFileCache();
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        }

        private string _LocalRulesPath
        {
            get
            {
                if (_localRulesPath == null)
                {
                    // The field is assigned before LoadFile runs because LoadFile reads
                    // _LocalRulesPath again; the non-null field stops that read from calling
                    // LoadFile a second time.
                    _localRulesPath = GetLocalRulesFilePath();
                    LoadFile();
                }
                return _localRulesPath;
            }
        }

        private string _CommonRulesPath
        {
            get
            {
                return _commonRulesPath ??= GetCommonRulesFilePath();
            }
        }

        /// <summary>
        /// Set back to null by CurrentWatcherFileChanged so the next access rereads both files.
        /// </summary>
        private CustomTitleRule[]? _Rules;

        private CustomTitleRule[] _LoadedRules
        {
            get
            {
                // Local rules come before common rules, so a local rule for the same process is
                // tried first. CustomTitleRule does not override equality, so Union keeps every
                // rule.
                return _Rules ??= LoadFiles(_LocalRulesPath).Union(LoadFiles(_CommonRulesPath)).ToArray();
            }
        }

        public DocumentInfo? GetDocument(ApplicationInfo application)
        {
            lock (_lock)
            {
                if (_LoadedRules != null)
                {
                    // Cache first!
                    DocumentInfo? cachedDocument = _recentFileCache.GetOrClearFromCache(application);
                    if (cachedDocument != null)
                    {
                        return cachedDocument;
                    }

                    // Rules are tried in file order for a case-insensitive process-name match, and
                    // the first rule that yields a non-empty group name produces the result.
                    foreach (CustomTitleRule rule in _LoadedRules.Where(l => string.Equals(application.ProcessName, l.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        string documentGroupName = "";
                        string documentGroupRuleKey;
                        // With a replacement, the group name is the whole title after
                        // substitution. For example, pattern "^(.*) - Editor$" with "$1" turns
                        // "a.txt - Editor" into "a.txt"; no match skips the rule.
                        if (rule.TitleReplacement != null)
                        {
                            if (!TryApplyRegex(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out documentGroupRuleKey)) continue;
                            documentGroupName = documentGroupRuleKey;
                        }
                        else
                        {
                            // Without a replacement, the first capture group that is non-empty
                            // after trimming is used. A pattern with no capture groups leaves the
                            // name empty, so the rule is passed over.
                            var documentGroupMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                            if (documentGroupMatch.Success && documentGroupMatch.Groups.Count >= 2) { for(int i = 1; i < documentGroupMatch.Groups.Count; i++) { documentGroupName = documentGroupMatch.Groups[i].ToString().Trim(); if(!string.IsNullOrEmpty(documentGroupName)) break; } }
                        }

                        string documentName = "";
                        string documentNameRuleKey;
                        // A rule without a document pattern reports the group name as the document
                        // name.
                        if (rule.DocumentPattern == null)
                        {
                            documentName = documentGroupName;
                        }
                        else
                        {
                            if (rule.DocumentReplacement != null)
                            {
                                // A document replacement that finds no match rejects the whole
                                // rule, even when the title part matched.
                                if (!TryApplyRegex(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out documentNameRuleKey))
                                    continue;
                                documentName = documentNameRuleKey;
                            }
                            else
                            {
                                var documentNameMatch = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                                if (documentNameMatch.Success && documentNameMatch.Groups.Count >= 2) { for (int i = 1; i < documentNameMatch.Groups.Count; i++) { documentName = documentNameMatch.Groups[i].ToString().Trim(); if (!string.IsNullOrEmpty(documentName)) break; } }
                            }
                        }

                        // An empty group name falls through to the next rule, and null is returned
                        // if no rule produces one.
                        if (!string.IsNullOrEmpty(documentGroupName))
                        {
                            if (_jumpListRecentFileRetriever.IsEnabled)
                            {
                                var (jumpListFile, isJumpListResolved) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId!.Value);

                                var documentInfo = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = jumpListFile ?? documentName,
                                    DocumentType = "File"
                                };

                                // An unresolved lookup is returned without caching, so the next
                                // call asks the jump list again. A resolved lookup with no file is
                                // cached only once the cache's retry check returns true.
                                if (isJumpListResolved)
                                {
                                    if (jumpListFile != null || _recentFileCache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        // Store the Jumplist result in the cache, so we don't have to recompute everything
                                        _recentFileCache.Cache(application, documentInfo);
                                    }
                                }

                                return documentInfo;
                            }
                            else
                            {
                                // With the jump list disabled, every match is cached as soon as it
                                // is found.
                                var documentInfo = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = documentName,
                                    DocumentType = "File"
                                };

                                _recentFileCache.Cache(application, documentInfo);
                                return documentInfo;
                            }

                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The evaluator counts matches while m.Result expands references such as $1 against each
        /// match. Text outside the matches is kept unchanged. The method returns false only when
        /// the pattern matched nothing.
        /// </summary>
        private bool TryApplyRegex(string text, string regex, string regexReplacement, out string replacedString)
        {
            var replacementCount = 0;

            replacedString = Regex.Replace(text, regex, m =>
            {
                replacementCount += 1;
                return m.Result(regexReplacement);
            });

            return replacementCount > 0;
        }

        public void Dispose()
        {
            // The lock keeps disposal from interleaving with LoadFile or with the change handler
            // running on the watcher's thread.
            lock (_lock)
            {
                DisposeWatcher();
            }
        }

        private void LoadFile()
        {
            try
            {
                // Dispose previous watcher
                DisposeWatcher();

                _currentWatcher = new CustomTitleFileWatcher(_LocalRulesPath);
                _currentWatcher.Changed += CurrentWatcherFileChanged;
                _currentWatcher.Start();
            }
            catch (Exception exception)
            {
                // A failure to start the watcher is only logged; the rules still load but will not
                // reload when the file changes.
                ApplicationLog.WriteError(exception);
            }
        }

        private void DisposeWatcher()
        {
            if (_currentWatcher != null)
            {
                _currentWatcher.Stop();
                _currentWatcher.Changed -= CurrentWatcherFileChanged;
                _currentWatcher = null;
            }
        }

        /// <summary>
        /// Only the rules are cleared; the path and watcher stay in place, so no new watcher is
        /// created on the reload.
        /// </summary>
        private void CurrentWatcherFileChanged(object sender, EventArgs e)
        {
            lock (_lock)
            {
                // On watcher changed, empty the cached rules
                _Rules = null;
            }
        }


        /// <summary>
        /// A missing file leaves content empty and yields no rules. Any exception while reading or
        /// parsing is logged and gives an empty array for that file only.
        /// </summary>
        private static CustomTitleRule[] LoadFiles(string filePath)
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
                // A line starting with "#" is a comment. A rule line needs a tab after at least
                // one character. The columns are process, title pattern, an unread column, title
                // replacement, document pattern and document replacement.
                return content
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => !l.StartsWith("#") && l.IndexOfAny(new char[] { '\t' }) > 0)
                    .Select(l =>
                    {
                        var splitted = l.Split('\t');

                        return new CustomTitleRule
                        {
                            ProcessName = splitted[0].Trim(),
                            TitlePattern = splitted[1].Trim(),
                            DocumentPattern = GetTrimmedPart(splitted, 4),
                            TitleReplacement = GetTrimmedPart(splitted, 3),
                            DocumentReplacement = GetTrimmedPart(splitted, 5)
                        };
                    })
                    .ToArray();
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
                return new CustomTitleRule[0];
            }
        }

        /// <summary>
        /// A missing column or a blank one returns null, so the caller treats it as absent. For
        /// example, "proc\tpat" split at index 3 returns null.
        /// </summary>
        internal static string? GetTrimmedPart(string[] splitted, int index)
        {
            if (splitted.Length <= index)
                return null;

            var result = splitted[index]?.Trim();
            return string.IsNullOrEmpty(result) ? null : result;
        }

        private class CustomTitleRule
        {
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            public string? DocumentPattern { get; set; }
            public string? TitleReplacement { get; set; }
            public string? DocumentReplacement { get; set; }
        }
    }
}
