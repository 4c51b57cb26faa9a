/*
 * Raises Changed when one file is changed, created, renamed or deleted, or when the folder holding
 * it is renamed while the file is inside it. Two FileSystemWatchers watch the folder above the
 * file's folder, including subfolders: one filtered to the file name and one for renames of
 * folders. Start rebuilds both under the shared lock, and Stop tears them down.
 */
using System;
using System.IO;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
	private readonly object _lock;
	private readonly string _path;
	private readonly string _fileName;
	private readonly string _directoryName;
	private readonly string _baseDirectory;
	private FileSystemWatcher _fileWatcher;
	private FileSystemWatcher _directoryWatcher;

	public event EventHandler Changed;

	public CustomTitleFileWatcher(string path)
	{
		_lock = new object();
		// An empty default handler lets OnChanged invoke the event without a null check.
		Changed = (sender, e) => { };
		this._path = path;
		_fileName = Path.GetFileName(path);
		_baseDirectory = Path.GetDirectoryName(path);
		// Watching the folder above the file's folder makes renames of the file's own folder
		// visible. For example, C:\a\b\t.txt gives base C:\a\b and watched root C:\a.
		_directoryName = Path.GetDirectoryName(_baseDirectory);
	}

	public void Start()
	{
		lock (_lock)
		{
			try
			{
				// Stop runs first so a repeated Start replaces the old watchers. Its nested lock
				// is fine because Monitor locks are reentrant.
				Stop();
				_fileWatcher = new FileSystemWatcher(_directoryName, _fileName);
				// The filter matches t.txt in any subfolder, so the handler checks the full path.
				_fileWatcher.IncludeSubdirectories = true;
				_fileWatcher.EnableRaisingEvents = true;
				_fileWatcher.Changed += WatcherFileSystemEventHandler;
				_fileWatcher.Created += WatcherFileSystemEventHandler;
				_fileWatcher.Renamed += WatcherFileSystemEventHandler;
				_fileWatcher.Deleted += WatcherFileSystemEventHandler;

				_directoryWatcher = new FileSystemWatcher(_directoryName);
				_directoryWatcher.IncludeSubdirectories = true;
				_directoryWatcher.EnableRaisingEvents = true;
				_directoryWatcher.Renamed += WatcherRenamedEventHandler;
			}
			catch (Exception ex)
			{
				// On failure, for example a missing directory, the watchers may stay null or be
				// only partly built.
				Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(ex);
			}
		}
	}

	public void Stop()
	{
		lock (_lock)
		{
			if (_fileWatcher != null)
			{
				_fileWatcher.EnableRaisingEvents = false;
				_fileWatcher.Changed -= WatcherFileSystemEventHandler;
				_fileWatcher.Created -= WatcherFileSystemEventHandler;
				_fileWatcher.Renamed -= WatcherFileSystemEventHandler;
				_fileWatcher.Deleted -= WatcherFileSystemEventHandler;
				_fileWatcher.Dispose();
				_fileWatcher = null;
			}

			if (_directoryWatcher != null)
			{
				_directoryWatcher.EnableRaisingEvents = false;
				_directoryWatcher.Renamed -= WatcherRenamedEventHandler;
				_directoryWatcher.Dispose();
				_directoryWatcher = null;
			}
		}
	}

	private void WatcherFileSystemEventHandler(object sender, FileSystemEventArgs e)
	{
		bool isWatchedFile;
		lock (_lock)
		{
			// A null watcher means Stop already ran, so late events are dropped.
			isWatchedFile = _fileWatcher != null && string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0;
		}

		// Raised outside the lock: the handler takes its owner's lock, which the owner holds
		// while it stops this watcher.
		if (isWatchedFile)
		{
			OnChanged();
		}
	}

	private void WatcherRenamedEventHandler(object sender, RenamedEventArgs e)
	{
		// Fires when the base folder is renamed away or renamed into place and the file exists at
		// the new location, or when the file itself is renamed away.
		if (string.Compare(e.OldFullPath, _baseDirectory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)) || string.Compare(e.FullPath, _baseDirectory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _fileName)) || string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
		{
			OnChanged();
		}
	}

	private void OnChanged()
	{
		Changed(this, EventArgs.Empty);
	}
}
