/*
 * Forwards one file's write, create and rename events from a FileSystemWatcher through a single
 * Changed event.
 */
using System;
using System.IO;

namespace Welmelio.Common.Settings
{
    /// <summary>
    /// Watches one file in a folder and raises Changed when the file is written, created or replaced.
    /// </summary>
    public class FileAlterationMonitor : IDisposable
    {
        private FileSystemWatcher watcher;

        /// <summary>
        /// The empty default handler lets OnChanged raise Changed without a null check.
        /// </summary>
        public event FileSystemEventHandler Changed = delegate { };

        public FileAlterationMonitor(string directory, string file)
        {
            // FileSystemWatcher throws on a missing folder, so the folder is created first; an
            // existing one is kept.
            Directory.CreateDirectory(directory);
            watcher = new FileSystemWatcher(directory, file);
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size;
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            // Renamed also reports a file replaced by renaming another onto it.
            watcher.Renamed += OnChanged;
            watcher.EnableRaisingEvents = true;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            Changed(this, e);
        }

        public void Dispose()
        {
            watcher.Dispose();
        }
    }
}
