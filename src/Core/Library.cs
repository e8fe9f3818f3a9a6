using System.Collections.Concurrent;
using System.IO;

namespace Mural.Core;

/// <summary>
/// Keeps the library and the disk in step.
/// <para>
/// A library that only grows is no use – once the same thousand photos
/// come round, the slideshow stops feeling random. So pictures the user
/// has removed, moved or deleted outside the application are taken back
/// out of it rather than shuffled back in.
/// </para>
/// </summary>
public sealed class Library : IDisposable
{
	/// <summary>
	/// Recursive scans skip hidden and system files, and IgnoreInaccessible skips unreadable
	/// subfolders instead of ending the whole enumeration.
	/// </summary>
	private static readonly EnumerationOptions Deep = new()
	{
		RecurseSubdirectories = true, IgnoreInaccessible = true,
		AttributesToSkip      = FileAttributes.Hidden | FileAttributes.System,
	};

	/// <summary>
	/// Same rules as Deep, for folders that are not set to include subfolders.
	/// </summary>
	private static readonly EnumerationOptions Flat = new()
	{
		RecurseSubdirectories = false, IgnoreInaccessible = true,
		AttributesToSkip      = FileAttributes.Hidden | FileAttributes.System,
	};

	private Db                          _db;
	private readonly List<FileSystemWatcher> _watchers;
	private readonly HashSet<long>      _dirty;
	private readonly object             _gate;
	/// <summary>
	/// Created on the first file event and reused after that, so every burst goes through one
	/// timer.
	/// </summary>
	private System.Threading.Timer?     _debounce;

	/// <summary>
	/// Wait this long after the last change before rescanning – a copy can
	/// rename a file several times before it is finished writing it.
	/// </summary>
	public int SettleMs = 3000;

	public Library(Db db)
	{
		_db       = db;
		_watchers = new();
		_dirty    = new();
		_gate     = new();
	}

	/// <summary>Fires on the thread that does the work.</summary>
	public event Action? Changed;

	/// <summary>Rescans everything that may have changed, and sweeps away pictures that have gone.</summary>
	public bool Scan()
	{
		var changed = false;

		foreach (var f in _db.Folders())
			changed |= ScanFolder(f, announce: false);

		changed |= CheckSingles();

		if (changed)
			Changed?.Invoke();

		return changed;
	}

	/// <summary>
	/// Rewrites one folder's entries from what is actually on disk.
	/// <para>
	/// Only pictures that are new, or whose size or timestamp has changed,
	/// are opened to be measured again – there is no point decoding a
	/// thousand photographs to learn that none of them has been touched.
	/// </para>
	/// </summary>
	public bool ScanFolder(SourceFolder folder, bool announce = true)
	{
		var changed = false;
		// Keys compare without regard to case, like Windows paths, so a change of case alone does
		// not count as a new picture and an old one gone.
		var have    = _db.Pictures()
		                .Where(p => p.FolderId == folder.Id)
		                .ToDictionary(p => p.Path, StringComparer.OrdinalIgnoreCase);

		var seen  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		var fresh = new List<(string path, int w, int h, long bytes, long ticks, bool bad)>();

		try
		{
			// A folder that no longer exists lists nothing, so every picture still recorded for it
			// is marked missing below.
			if (Directory.Exists(folder.Path))
			{
				foreach (var file in Directory.EnumerateFiles(folder.Path, "*",
				                          folder.Recursive ? Deep : Flat))
				{
					if (!Imaging.IsPicture(file))
						continue;

					// Marked as seen before it is read, so a file that fails to stat or probe is
					// still not taken for gone.
					seen.Add(file);

					long bytes, ticks;
					try
					{
						var info = new FileInfo(file);
						bytes    = info.Length;
						ticks    = info.LastWriteTimeUtc.Ticks;
					}
					catch
					{
						continue;          // vanished between listing and stat
					}

					// A picture marked missing that turns up again is rewritten even when its size
					// and timestamp still match, so the upsert can clear the flag.
					if (have.TryGetValue(file, out var existing) &&
					    existing.Bytes == bytes && existing.Modified == ticks &&
					    !existing.Missing)
						continue;          // nothing has changed

					int w = 0, h = 0;
					var bad = false;
					// A file that cannot be decoded is still recorded, with zero size and the bad
					// flag, so it is not probed again on every scan until it changes.
					try     { (w, h) = Imaging.Probe(file); }
					catch   { bad = true; }

					fresh.Add((file, w, h, bytes, ticks, bad));
				}
			}
		}
		catch (Exception e)
		{
			Log.Write($"Scan of a folder stopped early: {e.Message}");
			// A failed listing changes nothing. Marking everything unseen as gone would empty the
			// folder over what may be a passing error.
			return false;
		}

		// Pictures that were here last time and are not here now have been
		// removed, moved or renamed out from under the application.
		var gone = have.Values.Where(p => !p.Missing && !seen.Contains(p.Path)).ToList();

		if (fresh.Count > 0 || gone.Count > 0)
		{
			// One transaction. Without it, every picture is its own fsync,
			// and a first scan of a large library takes minutes for no
			// reason at all.
			_db.Batch(() =>
			{
				foreach (var f in fresh)
					_db.UpsertPicture(f.path, folder.Id, f.w, f.h, f.bytes, f.ticks, f.bad);
				foreach (var p in gone)
					_db.SetMissing(p.Id, true);
			});

			changed = true;
		}

		if (changed && announce) Changed?.Invoke();
		return changed;
	}

	/// <summary>Pictures added as single files rather than from a folder.</summary>
	private bool CheckSingles()
	{
		var changed = false;

		// Only folderless pictures are checked here. Folder pictures are handled by ScanFolder.
		foreach (var p in _db.Pictures().Where(p => p.FolderId == 0))
		{
			var gone = !File.Exists(p.Path);
			// Works both ways, so a single file that comes back is marked present again.
			if (gone != p.Missing)
			{
				_db.SetMissing(p.Id, gone);
				changed = true;
			}
		}

		return changed;
	}

	/// <summary>Adds a file someone has handed us directly.</summary>
	public long AddFile(string path)
	{
		path = Path.GetFullPath(path);

		// Returns 0 for a path that is not a picture, does not exist, or cannot be read. 0 is
		// never a real row id.
		if (!Imaging.IsPicture(path) || !File.Exists(path))
			return 0;

		// A path already in the library keeps its row and its flags, such as favourite or banned,
		// and is not probed again.
		var had = _db.Picture(path);
		if (had is not null)
			return had.Id;

		try
		{
			var (w, h)  = Imaging.Probe(path);
			var info    = new FileInfo(path);

			return _db.UpsertPicture(path, 0, w, h, info.Length,
			                        info.LastWriteTimeUtc.Ticks, false);
		}
		catch
		{
			return 0;
		}
	}

	/// <summary>
	/// What belongs in a collection right now: its folders, plus any single
	/// images it has been given – and, if it asks for them, only its favourites.
	/// </summary>
	public List<Pic> Members(Collection c)
	{
		var picks   = c.Picks.ToHashSet();
		var folders = c.Folders.ToHashSet();

		// Usable and favourite conditions apply to every branch, including the whole library when
		// the collection id is 0.
		return _db.Pictures().Where(p =>
		          p.Usable &&
		          (!c.OnlyFavourites || p.Favourite) &&
		          (c.Id == 0 ||          // the library itself
		           picks.Contains(p.Id) ||
		           (p.FolderId != 0 &&
		            (c.AllFolders || folders.Contains(p.FolderId))))).ToList();
	}

	/// <summary>
	/// Whether a picture is worth putting on the screen at all.
	/// <para>
	/// Filtering happens when the slideshow asks for a collection rather than
	/// when it is edited – the restrictions are easy to change, and reaching
	/// for one should not quietly remove pictures from a list somebody has
	/// built up.
	/// </para>
	/// </summary>
	public static bool Eligible(Pic p, Collection c, int w, int h)
	{
		// w and h are the target screen's size. A 1920x1080 picture fails on a 2560x1440 screen.
		if (c.SkipSmall && (p.W < w || p.H < h))
			return false;

		// Roughly square pictures pass either way. Others must face the same way as the screen,
		// and a square screen counts as landscape.
		if (c.SkipWrongShape && !p.Square && p.Landscape != (w >= h))
			return false;

		if (c.SkipPattern.Length > 0 && Text.MatchesAny(p.Name, c.SkipPattern))
			return false;

		return true;
	}

	// ---- watching -----------------------------------------------------------

	/// <summary>Starts or stops watching the folders for changes.</summary>
	public void Watch(bool on)
	{
		// Old watchers are always disposed first, so calling this again rebuilds the set from the
		// current folder list.
		lock (_gate)
		{
			foreach (var w in _watchers)
				w.Dispose();
			_watchers.Clear();

			if (!on) return;

			foreach (var folder in _db.Folders())
			{
				if (!Directory.Exists(folder.Path))
					continue;

				try
				{
					// Copied into a local so each handler is bound to its own folder's id.
					var id = folder.Id;

					var watcher = new FileSystemWatcher(folder.Path)
					{
						IncludeSubdirectories = folder.Recursive,
						NotifyFilter          = NotifyFilters.FileName | NotifyFilters.DirectoryName |
						                        NotifyFilters.Size     | NotifyFilters.LastWrite,
					};

					watcher.Created += (_, _) => Dirty(id);
					watcher.Deleted += (_, _) => Dirty(id);
					watcher.Changed += (_, _) => Dirty(id);
					watcher.Renamed += (_, _) => Dirty(id);
					// A watcher error means events may have been lost, so the folder is rescanned
					// rather than trusted.
					watcher.Error   += (_, _) => Dirty(id);
					watcher.EnableRaisingEvents = true;

					_watchers.Add(watcher);
				}
				catch (Exception e)
				{
					Log.Write($"Watching a folder failed: {e.Message}");
				}
			}
		}
	}

	/// <summary>
	/// Queues a folder to be rescanned.
	/// <para>
	/// The timer is started once and then only pushed back, so a burst of
	/// file events leads to a single rescan once things have settled.
	/// </para>
	/// </summary>
	private void Dirty(long folderId)
	{
		lock (_gate)
		{
			_dirty.Add(folderId);

			_debounce ??= new System.Threading.Timer(_ => Settle());
			// Each event moves the single firing SettleMs further out. Infinite period means it
			// fires once.
			_debounce.Change(SettleMs, System.Threading.Timeout.Infinite);
		}
	}

	private void Settle()
	{
		long[] ids;
		lock (_gate)
		{
			// The ids are taken and cleared under the lock, so events that arrive during the
			// rescan queue another one.
			ids = _dirty.ToArray();
			_dirty.Clear();
		}

		var changed = false;
		// An id whose folder has since been removed matches nothing and is dropped.
		foreach (var f in _db.Folders().Where(f => ids.Contains(f.Id)))
		{
			try   { changed |= ScanFolder(f, announce: false); }
			catch (Exception e) { Log.Write($"Rescan: {e.Message}"); }
		}

		if (changed)
			Changed?.Invoke();
	}

	public void Dispose()
	{
		// Watchers are stopped first so no new event restarts the timer after it is disposed.
		Watch(false);
		_debounce?.Dispose();
	}
}
