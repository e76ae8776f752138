/*
 * Watches a single file and raises Changed when it is modified, created, deleted or renamed, or
 * when its folder is renamed away or back. Start builds two recursive FileSystemWatchers rooted
 * one level above the file's folder. One is filtered by file name for content events; the other is
 * unfiltered and reports renames only. Start calls Stop first, so a restart replaces the watchers.
 * Setup, teardown and content events run under syncRoot, but OnRenamed does not.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle {
	public class CustomTitleFileWatcher {
		readonly object syncRoot = new object ();
		FileSystemWatcher fileWatcher;
		FileSystemWatcher directoryWatcher;
		readonly string filePath;
		readonly string fileName;
		readonly string directory;
		readonly string parentDirectory;

		/// <summary>
		/// Starting with an empty delegate lets OnChanged invoke Changed without a null check when
		/// nothing is subscribed.
		/// </summary>
		public event EventHandler Changed = delegate { };

		public CustomTitleFileWatcher (string path)
		{
			filePath = path;
			fileName = Path.GetFileName (path);
			directory = Path.GetDirectoryName (path);
			parentDirectory = Path.GetDirectoryName (directory);
		}
		public void Start ()
		{
			lock (syncRoot) {
				try {
					Stop ();
					fileWatcher = new FileSystemWatcher (parentDirectory, fileName);
					fileWatcher.IncludeSubdirectories = true;
					fileWatcher.Changed += new FileSystemEventHandler (OnFileChanged);
					fileWatcher.Created += new FileSystemEventHandler (OnFileChanged);
					fileWatcher.Deleted += new FileSystemEventHandler (OnFileChanged);
					fileWatcher.Renamed += new RenamedEventHandler (OnRenamed);
					fileWatcher.EnableRaisingEvents = true;
					directoryWatcher = new FileSystemWatcher (parentDirectory);
					directoryWatcher.IncludeSubdirectories = true;
					directoryWatcher.Renamed += new RenamedEventHandler (OnRenamed);
					directoryWatcher.EnableRaisingEvents = true;
				} catch (Exception ex) {
					ApplicationLog.WriteError (ex);
				}
			}
		}
		public void Stop ()
		{
			lock (syncRoot) {
				if (fileWatcher != null) {
					fileWatcher.EnableRaisingEvents = false;
					// Fresh delegate instances still unsubscribe, because delegates compare equal
					// by target and method.
					fileWatcher.Changed -= new FileSystemEventHandler (OnFileChanged);
					fileWatcher.Created -= new FileSystemEventHandler (OnFileChanged);
					fileWatcher.Deleted -= new FileSystemEventHandler (OnFileChanged);
					fileWatcher.Renamed -= new RenamedEventHandler (OnRenamed);
					fileWatcher.Dispose ();
					fileWatcher = null;
				}
				if (directoryWatcher != null) {
					directoryWatcher.EnableRaisingEvents = false;
					directoryWatcher.Renamed -= new RenamedEventHandler (OnRenamed);
					directoryWatcher.Dispose ();
					directoryWatcher = null;
				}
			}
		}
		void OnFileChanged (object sender, FileSystemEventArgs e)
		{
			lock (syncRoot) {
				// The name filter also matches files with the same name in other subfolders, so
				// the full path is compared. The null check drops events that arrive after Stop.
				if (fileWatcher != null && string.Compare (e.FullPath, filePath, StringComparison.OrdinalIgnoreCase) == 0)
					OnChanged ();
			}
		}
		void OnRenamed (object sender, RenamedEventArgs e)
		{
			// Renames are checked against both old and new paths: the folder being renamed away,
			// the folder being renamed back, the file itself being renamed away, or another file
			// being renamed onto it, as editors save. A folder rename only counts when the file
			// exists under the new path.
			bool fileInNewLocation = File.Exists (Path.Combine (e.FullPath, fileName));
			// Both watchers see renames, so one rename of the file can raise Changed twice.
			if ((string.Compare (e.OldFullPath, directory, StringComparison.OrdinalIgnoreCase) == 0 && fileInNewLocation)
				|| (string.Compare (e.FullPath, directory, StringComparison.OrdinalIgnoreCase) == 0 && fileInNewLocation)
				|| string.Compare (e.OldFullPath, filePath, StringComparison.OrdinalIgnoreCase) == 0
				|| string.Compare (e.FullPath, filePath, StringComparison.OrdinalIgnoreCase) == 0)
				OnChanged ();
		}
		void OnChanged ()
		{
			// Runs on the watcher's callback thread, and for content events it runs while syncRoot
			// is held.
			Changed (this, EventArgs.Empty);
		}
	}
}
