/*
 * Finds the full path of a recently used document by reading the Windows per-application jump-list
 * files (*.automaticDestinations-ms) in the user's roaming AppData Recent folder. Parsed lists are
 * kept in a dictionary keyed by file name and are reparsed only when a file's write time moves
 * forward. An LRU cache maps a process id to the jump-list id that last answered for it, so later
 * lookups for that process read that one file first. All reads run under one lock, and
 * SetIsEnabled(true) is the only path that registers the code-page encodings.
 */
using System.IO;
using System.Text;
using JumpList;
using JumpList.Automatic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.TimeProviders;

namespace Plugins.CustomTitle;

public class JumpListRecentFileRetriever
{
    /// <summary>
    /// Cutoff span of 7 days, measured back from Clock.System.DateTimeToday(): files written before
    /// it are neither listed nor kept in the dictionary.
    /// </summary>
    private readonly TimeSpan _averageComputerRuntimeOfInterest;
    /// <summary>
    /// A match whose entry was last modified more than this span (7 hours) ago is reported as no
    /// result.
    /// </summary>
    private readonly TimeSpan _maxAgeOfRecentCacheEntry;
    /// <summary>
    /// Jump-list file names, without extension, that are skipped when the folder is listed; a file
    /// reached through the process cache bypasses this filter.
    /// </summary>
    private readonly string[] _appGuidsToIgnore;
    /// <summary>
    /// Parsed jump lists keyed by file name without extension, each stored with the file write time
    /// it was loaded at.
    /// </summary>
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _automaticDestinations;
    /// <summary>
    /// Process id mapped to the jump-list id of that process's last accepted match.
    /// </summary>
    private readonly LruCache<int, string> _recentFileCache;
    private readonly object _readLockObject;
    private bool _init;

    public bool IsEnabled { get; private set; }

    /// <summary>
    /// Enabling runs the one-time initialisation; disabling only clears the flag and leaves the
    /// encodings registered.
    /// </summary>
    public void SetIsEnabled(bool enabled)
    {
        IsEnabled = enabled;
        if (enabled)
        {
            EnsureInit();
        }
    }



    /// <summary>
    /// The full path of the newest jump-list entry whose file is the named document, looked up
    /// first in the jump list that served this process before. IsResolved is false when the jump
    /// lists could not be read at all.
    /// </summary>
    public (string? File, bool IsResolved) GetRecentFilePathDocument(string documentName, int processId)
    {
        // The lock guards the shared dictionary and LRU cache across concurrent calls. Any failure
        // while listing, reading or parsing files is logged and returned as IsResolved false
        // rather than thrown.
        lock (_readLockObject)
        {
            try
            {
                var cachedAutomaticDestination = TryGetCachedAutomaticDestination(processId);
                var mostRecent = cachedAutomaticDestination is null
                    ? GetForAppId(documentName)
                    : GetForAppIdUsingRetainedItems(cachedAutomaticDestination, documentName);
                // An entry older than the maximum age was not made by the window now in focus.
                if (mostRecent.Title is null || mostRecent.Timestamp < DateTimeOffset.Now - _maxAgeOfRecentCacheEntry)
                {
                    return (null, true);
                }

                // Title holds the jump-list id, not a window title, so the next call for this
                // process starts from the same jump list.
                _recentFileCache.Set(processId, mostRecent.Title);
                return (mostRecent.Document, true);
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
                return (null, false);
            }
        }
    }

    /// <summary>
    /// Rescans the folder, then searches every loaded list; the parameter receives the document
    /// name.
    /// </summary>
    private (string? Title, string? Document, DateTimeOffset? Timestamp) GetForAppId(string appId)
    {
        AddNewAutomaticDestinationsToDictionaryAndRemoveOldOnes();
        return GetMostRecentFromAutoDestList(appId, [.. _automaticDestinations.Values]);
    }

    /// <summary>
    /// Reloads only the cached list, and only if its file changed, then searches it alone. When
    /// nothing matches there, it falls back to the full search, which rescans the whole folder.
    /// </summary>
    private (string? Title, string? Document, DateTimeOffset? Timestamp) GetForAppIdUsingRetainedItems(
        AutomaticDestinationWithTimestamp adwt,
        string appId
    )
    {
        AddNewAutomaticDestinationsToDictionaryAndRemoveOldOnes(adwt);
        var automaticDestinations = new[] { adwt };
        var title = GetMostRecentFromAutoDestList(appId, automaticDestinations);
        if (title.Title is null)
        {
            return GetForAppId(appId);
        }
        return title;
    }

    /// <summary>
    /// Null when the process has no live cache entry or its jump list has since been dropped from
    /// the dictionary.
    /// </summary>
    private AutomaticDestinationWithTimestamp? TryGetCachedAutomaticDestination(int processId)
    {
        var key = _recentFileCache.GetValueOrDefault(processId);
        if (key is null)
        {
            return null;
        }
        return _automaticDestinations.GetValueOrDefault(key);
    }

    /// <summary>
    /// Keeps entries whose path contains the name (culture-sensitive), drops any path that makes
    /// Path.GetFileName throw, and sorts newest first. The first whose file name passes
    /// IsDirectChildFile wins, so for "notes.txt" the path "C:\docs\notes.txt" matches while
    /// "C:\notes.txt.bak" does not. The tuple holds the list's id, the full path and the entry
    /// time.
    /// </summary>
    static (string? Title, string? Document, DateTimeOffset? Timestamp) GetMostRecentFromAutoDestList(string? appId, params AutomaticDestinationWithTimestamp[] adtds)
    {
        var query = adtds
            .SelectMany(adtd => adtd.AutomaticDestination.DestListEntries.Select(e => new
            {
                Entry = e,
                AppId = adtd.AutomaticDestination.AppId.AppId,
            }))
            .Where(x => x.Entry.Path.Contains(appId!, StringComparison.CurrentCulture))
            .Select(x =>
            {
                try
                {
                    return new
                    {
                        x.Entry.Path,
                        FileName = Path.GetFileName(x.Entry.Path),
                        x.Entry.LastModified,
                        x.AppId,
                    };
                }
                catch (Exception)
                {
                    return null;
                }
            })
            .Where(x => x is not null)
            .OrderByDescending(x => x!.LastModified)
            .ToArray();
        var mostRecent = query.FirstOrDefault(x => IsDirectChildFile(x!.FileName, appId));
        return (mostRecent?.AppId, mostRecent?.Path, mostRecent?.LastModified);
    }


    /// <summary>
    /// Parses a candidate file only when it is missing from the dictionary or was written after its
    /// stored timestamp. It then removes every stored list whose timestamp falls before the 7-day
    /// cutoff.
    /// </summary>
    void AddNewAutomaticDestinationsToDictionaryAndRemoveOldOnes(AutomaticDestinationWithTimestamp? includedAutomaticDestination = null)
    {
        var currentDirectoryPaths = GetCurrentAutomaticDestinationPaths(includedAutomaticDestination?.AutomaticDestination.SourceFile);
        foreach (var fileInfo in currentDirectoryPaths)
        {
            var storedAdtdf = _automaticDestinations.GetValueOrDefault(fileInfo.AppId);
            if (storedAdtdf is not null && fileInfo.LastWriteTime <= storedAdtdf.Timestamp)
                continue;

            var adtdf = JumpList.JumpList.LoadAutoJumplist(fileInfo.FilePath);
            _automaticDestinations[fileInfo.AppId] = new(adtdf, fileInfo.LastWriteTime);
        }
        // Discard Old
        var toRemove = _automaticDestinations.Values.Where(x => IsTooFarInThePast(x)).Select(x => x.AutomaticDestination.AppId.AppId).ToArray();
        foreach (var myKey in toRemove)
            _ = _automaticDestinations.Remove(myKey);
    }

    /// <summary>
    /// Given a source path, returns just that file with its current write time and applies no age
    /// or ignore filter. Otherwise it lists the AutomaticDestinations folder and keeps the files
    /// that pass IsRecentAndNotIgnored.
    /// </summary>
    RecentFileInfo[] GetCurrentAutomaticDestinationPaths(string? includedAutomaticDestinationSourcePath = null)
    {
        if (includedAutomaticDestinationSourcePath is not null)
        {
            var fi = new FileInfo(includedAutomaticDestinationSourcePath);
            var fiwt = RecentFileInfo.FromFile(includedAutomaticDestinationSourcePath, fi.LastWriteTime);
            return [fiwt];
        }
        var fileInfos = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Recent\\AutomaticDestinations")).GetFiles("*.automaticDestinations-ms")
            .Select(x => RecentFileInfo.FromFile(x.FullName, x.LastWriteTime))
            .Where(x => IsRecentAndNotIgnored(x))
            .ToArray();
        return fileInfos;
    }

    /// <summary>
    /// Registers the code-page provider once per instance so that Encoding.GetEncoding can resolve
    /// legacy code pages. The flag is checked under the same lock the lookups use.
    /// </summary>
    void EnsureInit()
    {
        lock (_readLockObject)
        {
            if (_init)
            {
                return;
            }
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _init = true;
        }
    }


    public JumpListRecentFileRetriever()
    {
        _averageComputerRuntimeOfInterest = TimeSpan.FromDays(7);
        _maxAgeOfRecentCacheEntry = TimeSpan.FromHours(7);
        _appGuidsToIgnore = ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}", "{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}"];
        _automaticDestinations = new();
        // Holds up to 2048 process entries, each with a one-hour lifetime.
        _recentFileCache = new LruCache<int, string>(maxItems: 2048, timeToLive: TimeSpan.FromHours(1), purgeOldestAtItemCount: null, keyHashFunction: null, ttlItemSubtractionFromAccessTime: null, autoPurgeTimer: false);
        _readLockObject = new Object();
    }

    /// <returns><see langword="true"/> on match</returns>
    internal static bool IsDirectChildFile(string? windowTitle, string? filePath)
    {
        // True when the title equals the path, or extends it by exactly one backslash-led segment.
        // With path "C:\a", "C:\a\b.txt" matches, but "C:\a\b\c.txt" and "C:\ab" do not; an empty
        // title never matches.
        if (string.IsNullOrEmpty(windowTitle))
            return false;

        if (!windowTitle.StartsWith(filePath!, StringComparison.CurrentCulture))
            return false;

        var postFix = windowTitle[filePath!.Length..];
        if (postFix.StartsWith("\\"))
            return postFix.LastIndexOf('\\') == postFix.IndexOf('\\');
        return postFix == string.Empty;
    }

    bool IsTooFarInThePast(AutomaticDestinationWithTimestamp automaticDestination)
    {
        return automaticDestination.Timestamp < Clock.System.DateTimeToday().Subtract(_averageComputerRuntimeOfInterest);
    }

    /// <summary>
    /// A file qualifies only if it was written strictly after the cutoff and its name is not in the
    /// ignore list.
    /// </summary>
    bool IsRecentAndNotIgnored(RecentFileInfo fiwt)
    {
        return fiwt.LastWriteTime > Clock.System.DateTimeToday().Subtract(_averageComputerRuntimeOfInterest) && _appGuidsToIgnore.Contains(fiwt.AppId) == false;
    }

    /// <summary>
    /// Immutable snapshot of one jump-list file: its path, its id and its write time.
    /// </summary>
    internal class RecentFileInfo
    {
        private readonly string _filePath;
        private readonly string _appId;
        private readonly DateTime _lastWriteTime;

        public string FilePath
        {
            get { return _filePath; }
        }

        public string AppId
        {
            get { return _appId; }
        }

        public DateTime LastWriteTime
        {
            get { return _lastWriteTime; }
        }

        public RecentFileInfo(string filePath, string appId, DateTime lastWriteTime)
        {
            _filePath = filePath;
            _appId = appId;
            _lastWriteTime = lastWriteTime;
        }

        public static RecentFileInfo FromFile(string fullName, DateTime lastWriteTime)
        {
            // The jump-list id is the file name with the .automaticDestinations-ms extension
            // removed.
            var guid = Path.GetFileNameWithoutExtension(fullName);
            return new RecentFileInfo(fullName, guid, lastWriteTime);
        }
    }
}
