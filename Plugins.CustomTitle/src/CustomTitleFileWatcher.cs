/*
 * Raises Changed when one file at a given path is created, deleted, renamed or written, or when
 * its directory is renamed to or from that file's directory. Two FileSystemWatcher instances cover
 * the parent of the file's directory and its subdirectories: one filtered to the file name, one
 * seeing every rename. Start builds them after tearing down any earlier pair, and Stop disposes
 * them. A shared lock keeps file events from being reported after Stop has cleared the file
 * watcher.
 */
using System;
using System.IO;

using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object _lockObj;

        private readonly string _path;
        private readonly string _fileNameWithExtension;
        private readonly string _directory;
        private readonly string _isolatedDirectory;

        private FileSystemWatcher _jumpListAutomaticDestinationWatcher;
        private FileSystemWatcher _jumpListIsolatedDirectoryWatcher;

        public event EventHandler Changed;

        public CustomTitleFileWatcher(string path)
        {
            _lockObj = new object();
            // A no-op handler lets FireChanged invoke Changed without a null check, even when
            // nothing has subscribed.
            Changed = (_, _) => { };

            _path = path;

            // For a path such as C:\a\b\c.x this gives c.x, C:\a\b and C:\a, so the watched root
            // sits one level above the file's directory and renames of that directory can be seen.
            _fileNameWithExtension = Path.GetFileName(path);
            _directory = Path.GetDirectoryName(path);
            _isolatedDirectory = Path.GetDirectoryName(_directory);
        }

        public void Start()
        {
            lock (_lockObj)
            {
                try
                {
                    // Stopping first disposes watchers from an earlier Start, so calling Start
                    // twice does not leave duplicate watchers raising events.
                    Stop();

                    _jumpListAutomaticDestinationWatcher = new FileSystemWatcher(_isolatedDirectory, _fileNameWithExtension);
                    _jumpListAutomaticDestinationWatcher.IncludeSubdirectories = true;
                    _jumpListAutomaticDestinationWatcher.Created += FileOnChanged;
                    _jumpListAutomaticDestinationWatcher.Deleted += FileOnChanged;
                    _jumpListAutomaticDestinationWatcher.Renamed += FileOnChanged;
                    _jumpListAutomaticDestinationWatcher.Changed += FileOnChanged;
                    _jumpListAutomaticDestinationWatcher.EnableRaisingEvents = true;

                    _jumpListIsolatedDirectoryWatcher = new FileSystemWatcher(_isolatedDirectory);
                    _jumpListIsolatedDirectoryWatcher.IncludeSubdirectories = true;
                    _jumpListIsolatedDirectoryWatcher.Renamed += DirectoryOnRenamed;
                    _jumpListIsolatedDirectoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex) { ApplicationLog.WriteError(ex); }
            }
        }

        public void Stop()
        {
            lock (_lockObj)
            {
                if (_jumpListAutomaticDestinationWatcher != null)
                {
                    _jumpListAutomaticDestinationWatcher.EnableRaisingEvents = false;

                    _jumpListAutomaticDestinationWatcher.Created -= FileOnChanged;
                    _jumpListAutomaticDestinationWatcher.Deleted -= FileOnChanged;
                    _jumpListAutomaticDestinationWatcher.Renamed -= FileOnChanged;
                    _jumpListAutomaticDestinationWatcher.Changed -= FileOnChanged;
                    
                    _jumpListAutomaticDestinationWatcher.Dispose();
                    _jumpListAutomaticDestinationWatcher = null;
                }

                if (_jumpListIsolatedDirectoryWatcher != null)
                {
                    _jumpListIsolatedDirectoryWatcher.EnableRaisingEvents = false;

                    _jumpListIsolatedDirectoryWatcher.Renamed -= DirectoryOnRenamed;

                    _jumpListIsolatedDirectoryWatcher.Dispose();
                    _jumpListIsolatedDirectoryWatcher = null;
                }
            }
        }

        private void FileOnChanged(object sender, FileSystemEventArgs e)
        {
            lock (_lockObj)
            {
                // A null watcher means Stop has run, so events still arriving are dropped.
                if (_jumpListAutomaticDestinationWatcher != null)
                {
                    // The name filter matches the file in any subdirectory, so the full path is
                    // compared with the single watched file.
                    if (String.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                        FireChanged();
                }
            }
        }

        private void DirectoryOnRenamed(object sender, RenamedEventArgs e)
        {
            // Fires when the file's directory is renamed away and the file exists under the new
            // name, when another directory is renamed into that name and holds the file, or when
            // the file itself is renamed away.
            if (String.Compare(e.OldFullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileNameWithExtension)))
                FireChanged();
            else if (String.Compare(e.FullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileNameWithExtension)))
                FireChanged();
            else if (String.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
                FireChanged();
        }

        private void FireChanged()
        {
            Changed(this, EventArgs.Empty);
        }
    }
}
