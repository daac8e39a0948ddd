/*
 * Works out which document Bluebeam Revu has open by pulling a name out of its window title with
 * two regex patterns, then looking that name up in the product version's recent-files list to get
 * a folder and file name. The recent-files file sits under the roaming application data folder for
 * each product major version. It is parsed into records and cached per version together with its
 * last write time, so it is reread only when it changes. GetDocumentInfo runs this path and turns
 * any exception into a logged null result.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using static Plugins.BluebeamRevu.BluebeamRevuConstants;

namespace Plugins.BluebeamRevu;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.SaveInCache)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
    /// <summary>
    /// Last write time of each version's recent-files file when it was parsed; compared on each
    /// call to decide whether to parse again.
    /// </summary>
    private readonly Dictionary<int, DateTime> _lastRecentFilesWriteTimesUtc = [];
    /// <summary>
    /// Per major version, recent files keyed by file name without extension; an empty dictionary
    /// means the file was missing or unreadable.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentRecord>> _recentFilesByProductMajorPart = [];

    /// <summary>
    /// Matches either executable name without regard to case; a null process name counts as no
    /// match.
    /// </summary>
    protected override bool CheckForProcess(ApplicationInfo application) =>
        application.ProcessName?.IsAnyOfIgnoringCase(ExecutableNamePattern, LegacyExecutableName) ?? false;

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        // Without a major version there is no folder to read recent files from.
        if (application.ProductMajorPart is null)
        {
            return null;
        }

        try
        {
            var documentName = GetDocumentNameFromWindowTitle(application.WindowTitle);
            if (documentName is null)
            {
                return null;
            }

            // Must run before the lookup so that the cache holds an entry for this version.
            UpdateRecentFilesForProductIfNeeded(application.ProductMajorPart.Value);
            var recentFilesByName = _recentFilesByProductMajorPart.GetValueOrDefault(application.ProductMajorPart.Value);
            // Keys are file names without extension, and trailing dots are trimmed first, so a
            // title name "plan." looks up the key "plan".
            var recentFile = recentFilesByName?.GetValueOrDefault(documentName.TrimEnd('.'));
            if (recentFile is null)
            {
                ApplicationLog.WriteInfo($"No recent files found for document '{documentName}'.");
                return null;
            }

            return GetDocumentInfo(recentFile);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
            return null;
        }
    }

    private static string? GetDocumentNameFromWindowTitle(string? windowTitle)
    {
        if (string.IsNullOrEmpty(windowTitle))
        {
            return null;
        }

        // The grouped pattern is tried first, and the other pattern only when the first gives no
        // name.
        var documentName = GetDocumentName(WindowTitleGroupRegex, windowTitle);
        if (documentName is null)
        {
            documentName = GetDocumentName(WindowTitleNoGroupRegex, windowTitle);
        }

        return documentName;
    }

    private static string? GetDocumentName(string pattern, string windowTitle)
    {
        Match match;
        try
        {
            // An invalid pattern throws here; it is logged and treated as no name.
            match = Regex.Match(windowTitle, pattern);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
            return null;
        }

        if (!match.Success && match.Groups.Count < 2)
        {
            return null;
        }

        // Skips group 0, the whole match, and returns the first capture group's trimmed text; with
        // no capture groups the result is null.
        return match.Groups.Cast<Group>()
            .Skip(1)
            .Select(group => group.ToString().Trim())
            .FirstOrDefault();
    }

    private void UpdateRecentFilesForProductIfNeeded(int productMajorPart)
    {
        var recentFilesFile = new FileInfo(GetRecentFilesPath(productMajorPart));
        // The missing file is logged only the first time for each version, and an empty dictionary
        // is cached so later calls return quietly.
        if (!recentFilesFile.Exists)
        {
            if (!_recentFilesByProductMajorPart.ContainsKey(productMajorPart))
            {
                ApplicationLog.WriteError($"Recent files file '{recentFilesFile.FullName}' was not found when processing Bluebeam Revu.");
                _recentFilesByProductMajorPart.Add(productMajorPart, ReadOnlyDictionary<string, DocumentRecord>.Empty);
            }

            return;
        }

        // Skips parsing when the version is cached and the write time is unchanged; for a version
        // with no stored time, the default DateTime differs and forces a parse.
        if (_recentFilesByProductMajorPart.GetValueOrDefault(productMajorPart) is not null
            && recentFilesFile.LastWriteTimeUtc == _lastRecentFilesWriteTimesUtc.GetValueOrDefault(productMajorPart))
        {
            return;
        }

        // Entries sharing a name (case-sensitive) are reduced to the one with the latest
        // LastWriteUtc, so "plan.pdf" in two folders resolves to the more recent one.
        _recentFilesByProductMajorPart[productMajorPart] = ReadRecentFiles(recentFilesFile)
            .Select(recent => new KeyValuePair<string, DocumentRecord>(Path.GetFileNameWithoutExtension(recent.FileName), recent))
            .GroupBy(keyValuePair => keyValuePair.Key)
            .Select(group => group.OrderByDescending(keyValuePair => keyValuePair.Value.LastWriteUtc).First())
            .ToDictionary(keyValuePair => keyValuePair.Key, keyValuePair => keyValuePair.Value);
        // Stored even when reading failed and gave an empty list, so a broken file is not read
        // again until its write time changes.
        _lastRecentFilesWriteTimesUtc[productMajorPart] = recentFilesFile.LastWriteTimeUtc;
    }

    private DocumentRecord[] ReadRecentFiles(FileInfo recentFilesFile)
    {
        try
        {
            using var inputStream = recentFilesFile.OpenRead();
            using var binaryReader = new BinaryReader(inputStream, Encoding.UTF8);
            // Any error while opening or parsing is logged and gives an empty list.
            return DocumentReader.ReadDocumentList(binaryReader);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError($"Could not read recent files from '{recentFilesFile.FullName}'.", exception);
            return [];
        }
    }

    /// <summary>
    /// The group name is the bare file name; the document name joins it with its folder.
    /// </summary>
    private static DocumentInfo GetDocumentInfo(DocumentRecord recentFileInfo) => new()
        {
            DocumentGroupName = recentFileInfo.FileName,
            DocumentName = Path.Combine(recentFileInfo.Folder, recentFileInfo.FileName),
            DocumentType = "Bluebeam Revu"
        };

    private static string GetRecentFilesPath(int productMajorPart)
    {
        var pathToAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // For major version 20 this gives <ApplicationData>\Bluebeam Software\Revu\20\ followed by
        // the recent-files file name.
        return Path.Combine(Path.Combine(pathToAppData, $"Bluebeam Software\\Revu\\{productMajorPart}"), RecentFilesFileName);
    }
}
