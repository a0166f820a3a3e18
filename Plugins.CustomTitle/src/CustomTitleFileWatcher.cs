/*
 * Watches a single file path and raises Changed when that file is created, deleted, changed or
 * renamed, or when a folder rename moves the file into or out of place. Start builds two
 * FileSystemWatchers rooted at the grandparent directory with subdirectories included, and Stop
 * unhooks and disposes them. Start calls Stop first, so calling it again rebuilds the watchers
 * instead of leaking them. A shared lock guards Start, Stop and the file-event handler. Failures
 * while setting up the watchers are logged, not thrown.
 */
using System;
using System.IO;
using System.Threading;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object @lock;
        private readonly string path;
        private FileSystemWatcher watcher;
        private FileSystemWatcher directoryWatcher;
        private readonly string fileName;
        private readonly string directoryName;
        private readonly string parentDirectory;

        public event EventHandler Changed;

        public CustomTitleFileWatcher(string path)
        {
            @lock = new object();
            // An empty subscriber keeps Changed non-null, so CallChanged can invoke it without a
            // null check.
            Changed += delegate { };
            this.path = path;
            this.parentDirectory = Path.GetDirectoryName(path);
            // For a path like C:\a\b\t.txt, parentDirectory is C:\a\b and directoryName is C:\a.
            this.directoryName = Path.GetDirectoryName(parentDirectory);
            this.fileName = Path.GetFileName(path);
        }

        public void Start()
        {
            lock (@lock)
            {
                try
                {
                    Stop();
                    // The filter matches only by file name, so a file with the same name in any
                    // other subfolder also fires. The handler's full-path comparison filters those
                    // out.
                    watcher = new FileSystemWatcher(directoryName, fileName);
                    watcher.IncludeSubdirectories = true;
                    watcher.Created += CallChangedIfPathEquals;
                    watcher.Deleted += CallChangedIfPathEquals;
                    watcher.Changed += CallChangedIfPathEquals;
                    watcher.Renamed += CallChangedIfPathEquals;
                    watcher.EnableRaisingEvents = true;

                    // Has no filter, so it sees renames of any folder below the grandparent,
                    // including the parent folder itself.
                    directoryWatcher = new FileSystemWatcher(directoryName);
                    directoryWatcher.IncludeSubdirectories = true;
                    directoryWatcher.Renamed += CallChangedIfPathOfRenamedDirectoryEquals;
                    directoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (@lock)
            {
                if (watcher != null)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Created -= CallChangedIfPathEquals;
                    watcher.Deleted -= CallChangedIfPathEquals;
                    watcher.Changed -= CallChangedIfPathEquals;
                    watcher.Renamed -= CallChangedIfPathEquals;
                    watcher.Dispose();
                    watcher = null;
                }
                if (directoryWatcher != null)
                {
                    directoryWatcher.EnableRaisingEvents = false;
                    directoryWatcher.Renamed -= CallChangedIfPathOfRenamedDirectoryEquals;
                    directoryWatcher.Dispose();
                    directoryWatcher = null;
                }
            }
        }

        private void CallChangedIfPathEquals(object sender, FileSystemEventArgs e)
        {
            lock (@lock)
            {
                // An event delivered after Stop has cleared the watcher is dropped here.
                if (watcher != null)
                {
                    if (string.Compare(e.FullPath, path, StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        CallChanged();
                    }
                }
            }
        }

        private void CallChangedIfPathOfRenamedDirectoryEquals(object sender, RenamedEventArgs e)
        {
            // renamed parent directory 
            if (string.Compare(e.OldFullPath, parentDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                File.Exists(Path.Combine(e.FullPath, fileName)))
            {
                CallChanged();
                return;
            }
            // directory renamed to parent directory
            if (string.Compare(e.FullPath, parentDirectory, StringComparison.InvariantCultureIgnoreCase) == 0 &&
                File.Exists(Path.Combine(e.FullPath, fileName)))
            {
                CallChanged();
                return;
            }
            // Catches a rename of the watched file itself, since the folder watcher also reports
            // file renames.
            if (string.Compare(e.OldFullPath, path, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                CallChanged();
                return;
            }
        }

        private void CallChanged()
        {
            // Runs synchronously on the watcher's callback thread. For file events, this happens
            // while the lock is still held.
            Changed(this, EventArgs.Empty);
        }
    }
}
