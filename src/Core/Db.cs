/*
 * Wraps one SQLite connection that holds folders, pictures, collections, viewing history and a
 * key/value state table, and creates the schema when opened. Every query method runs under the
 * _gate lock. Because C# locks are reentrant, Batch can hold the lock while its work calls Exec,
 * so a transaction's statements never interleave with other threads. Collections and settings are
 * stored as JSON text, while folders, pictures and history have their own columns. RemoveFolder
 * connects these parts: it reads the collections' picks, keeps or deletes the folder's pictures in
 * one transaction, then re-saves the collections that listed the folder.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace Mural.Core;

public sealed class Db : IDisposable
{
    readonly SqliteConnection _c;
    /// <summary>
    /// Guards the single connection; one thread may take it again while already holding it, as
    /// Batch does when its work calls Exec.
    /// </summary>
    readonly object _gate = new();
    /// <summary>
    /// Filled on the first read of Settings; later reads return this same object instead of
    /// re-reading the state table.
    /// </summary>
    Settings? _settings;

    public Db(string? file = null)
    {
        // The data directory must exist before SQLite can create the file there; a null file
        // argument uses Paths.DbFile.
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file ?? Paths.DbFile }.ToString());
        _c.Open();
        // WAL lets readers on other connections proceed during a write, and busy_timeout makes a
        // locked database wait up to 5000 ms before failing.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        // The schema only creates missing tables and indexes, so opening an existing database
        // keeps its rows.
        Exec(Schema);
    }
    public void Dispose() => _c.Dispose();

    private SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        // Null values become DBNull.Value so they bind as SQL NULL, which the "$x IS NULL" filters
        // in History rely on.
        foreach (var (k, v) in args) c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return c;
    }
    private void Exec(string sql, params (string, object?)[] args)
    { lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); } }
    private long Insert(string sql, params (string, object?)[] args)
    {
        // The rowid query runs in the same command while the lock is held, so no other insert on
        // this connection can change last_insert_rowid first.
        lock (_gate) { using var c = Cmd(sql + "; SELECT last_insert_rowid();", args); return (long)c.ExecuteScalar()!; }
    }
    public void Batch(System.Action work)
    {
        lock (_gate)
        {
            // BEGIN, the work and COMMIT or ROLLBACK all run while _gate is held; any exception
            // rolls the transaction back and is rethrown.
            Exec("BEGIN");
            try { work(); Exec("COMMIT"); }
            catch { Exec("ROLLBACK"); throw; }
        }
    }

    // key/value store for settings and application state
    public string? GetState(string key)
    { lock (_gate) { using var c = Cmd("SELECT value FROM state WHERE key = $k", ("$k", key)); return c.ExecuteScalar() as string; } }
    public void SetState(string key, string value)
        => Exec("INSERT INTO state (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = $v", ("$k", key), ("$v", value));
    /// <summary>
    /// Deletes every key that starts with prefix; percent signs are stripped from prefix so that
    /// only the appended one acts as a wildcard, e.g. "view." removes "view.a" and "view.b".
    /// </summary>
    public void DropState(string prefix)
        => Exec("DELETE FROM state WHERE key LIKE $p", ("$p", prefix.Replace("%", "") + "%"));
    /// <summary>
    /// A missing key yields a fresh default T rather than null.
    /// </summary>
    public T Get<T>(string key) where T : new() => GetState(key) is { } s ? Json.From<T>(s) : new T();
    public void Put<T>(string key, T value) => SetState(key, Json.To(value!));

    public Settings Settings => _settings ??= Get<Settings>("settings");
    /// <summary>
    /// Edits the cached object in place, then writes the whole object back as JSON.
    /// </summary>
    public void Change(System.Action<Settings> edit) { edit(Settings); Put("settings", Settings); }

    // ---- folders ---------------------------------------------------------------

    public List<SourceFolder> Folders()
    {
        lock (_gate)
        {
            var r = new List<SourceFolder>();
            using var c = Cmd("SELECT id, path, recursive FROM folders ORDER BY path");
            using var rd = c.ExecuteReader();
            while (rd.Read()) r.Add(new SourceFolder { Id = rd.GetInt64(0), Path = rd.GetString(1), Recursive = rd.GetInt64(2) != 0 });
            return r;
        }
    }
    public SourceFolder AddFolder(string path, bool recursive)
    {
        // Normalises the path so the same folder matches however it was typed, e.g. "C:\Pics\"
        // becomes "C:\Pics"; the case-insensitive match mirrors the column's NOCASE collation.
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var existing = Folders().FirstOrDefault(f => string.Equals(f.Path, path, System.StringComparison.OrdinalIgnoreCase));
        // A folder that is added again keeps its id and only takes the new recursive flag.
        if (existing != null) { Exec("UPDATE folders SET recursive = $r WHERE id = $i", ("$r", recursive ? 1 : 0), ("$i", existing.Id)); existing.Recursive = recursive; return existing; }
        var id = Insert("INSERT INTO folders (path, recursive) VALUES ($p, $r)", ("$p", path), ("$r", recursive ? 1 : 0));
        return new SourceFolder { Id = id, Path = path, Recursive = recursive };
    }
    // Removing a folder removes its pictures too, except those a collection picked:
    // they stay, with no folder, and the folder is what disappears.
    public void RemoveFolder(long id)
    {
        // Collections that picked this folder's pictures keep them
        var picked = Collections().SelectMany(c => c.Picks).ToHashSet();
        // Picked pictures get folder_id 0, the schema's "no folder" value; the other pictures and
        // the folder row are deleted in one transaction.
        Batch(() =>
        {
            foreach (var p in Pictures().Where(p => p.FolderId == id))
                if (picked.Contains(p.Id)) Exec("UPDATE pictures SET folder_id = 0 WHERE id = $i", ("$i", p.Id));
                else Exec("DELETE FROM pictures WHERE id = $i", ("$i", p.Id));
            Exec("DELETE FROM folders WHERE id = $i", ("$i", id));
        });
        // Remove returns true only for collections that listed this folder, so only those are
        // saved again.
        foreach (var c in Collections().Where(c => c.Folders.Remove(id))) Save(c);
    }

    // ---- pictures --------------------------------------------------------------

    private static Pic ReadPic(SqliteDataReader r)
        => new()
        {
            Id = r.GetInt64(0), Path = r.GetString(1), FolderId = r.GetInt64(2),
            W = r.GetInt32(3), H = r.GetInt32(4), Bytes = r.GetInt64(5), Modified = r.GetInt64(6),
            Favourite = r.GetInt64(7) != 0, Banned = r.GetInt64(8) != 0, Missing = r.GetInt64(9) != 0,
            Bad = r.GetInt64(10) != 0, Tags = r.GetString(11), FocusX = r.GetDouble(12), FocusY = r.GetDouble(13),
        };
    /// <summary>
    /// The column order must match the indexes that ReadPic reads.
    /// </summary>
    const string PicCols = "id, path, folder_id, w, h, bytes, modified, favourite, banned, missing, bad, tags, fx, fy";

    public List<Pic> Pictures()
    {
        lock (_gate)
        {
            var r = new List<Pic>();
            using var c = Cmd($"SELECT {PicCols} FROM pictures ORDER BY path");
            using var rd = c.ExecuteReader();
            while (rd.Read()) r.Add(ReadPic(rd));
            return r;
        }
    }
    public Pic? Picture(long id)
    {
        lock (_gate) { using var c = Cmd($"SELECT {PicCols} FROM pictures WHERE id = $i", ("$i", id)); using var rd = c.ExecuteReader(); return rd.Read() ? ReadPic(rd) : null; }
    }
    public Pic? Picture(string path)
    {
        lock (_gate) { using var c = Cmd($"SELECT {PicCols} FROM pictures WHERE path = $p", ("$p", path)); using var rd = c.ExecuteReader(); return rd.Read() ? ReadPic(rd) : null; }
    }
    public long UpsertPicture(string path, long folderId, int w, int h, long bytes, long modified, bool bad)
    {
        lock (_gate)
        {
            // For a path that is already stored, a folderId of 0 keeps the existing folder_id (a
            // picture in folder 3 stays in 3), and missing is reset to 0; favourite, banned, tags
            // and focus are left unchanged.
            Exec(@"INSERT INTO pictures (path, folder_id, w, h, bytes, modified, bad) VALUES ($p, $f, $w, $h, $b, $m, $bad)
ON CONFLICT(path) DO UPDATE SET folder_id = CASE WHEN $f = 0 THEN folder_id ELSE $f END, w = $w, h = $h, bytes = $b, modified = $m, bad = $bad, missing = 0",
                ("$p", path), ("$f", folderId), ("$w", w), ("$h", h), ("$b", bytes), ("$m", modified), ("$bad", bad ? 1 : 0));
            // Reading the id back by path works whether the row was just inserted or updated.
            using var c = Cmd("SELECT id FROM pictures WHERE path = $p", ("$p", path));
            return (long)c.ExecuteScalar()!;
        }
    }
    public void SetMissing(long id, bool missing) => Exec("UPDATE pictures SET missing = $m WHERE id = $i", ("$m", missing ? 1 : 0), ("$i", id));
    public void SetBad(long id, bool bad) => Exec("UPDATE pictures SET bad = $m WHERE id = $i", ("$m", bad ? 1 : 0), ("$i", id));
    public void SetFavourite(long id, bool on) => Exec("UPDATE pictures SET favourite = $m WHERE id = $i", ("$m", on ? 1 : 0), ("$i", id));
    public void SetBanned(long id, bool on) => Exec("UPDATE pictures SET banned = $m WHERE id = $i", ("$m", on ? 1 : 0), ("$i", id));
    /// <summary>
    /// Stores the tags trimmed and comma-separated, dropping empty entries and case-insensitive
    /// duplicates and keeping the first spelling: "a, B,,b " becomes "a, B".
    /// </summary>
    public void SetTags(long id, string tags) => Exec("UPDATE pictures SET tags = $t WHERE id = $i", ("$t", string.Join(", ", tags.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Distinct(System.StringComparer.OrdinalIgnoreCase))), ("$i", id));
    /// <summary>
    /// Clamps both coordinates to 0..1, e.g. 1.3 is stored as 1.0.
    /// </summary>
    public void SetFocus(long id, double x, double y) => Exec("UPDATE pictures SET fx = $x, fy = $y WHERE id = $i", ("$x", System.Math.Clamp(x, 0.0, 1.0)), ("$y", System.Math.Clamp(y, 0.0, 1.0)), ("$i", id));
    public void ForgetPicture(long id) => Exec("DELETE FROM pictures WHERE id = $i", ("$i", id));

    // ---- collections -----------------------------------------------------------

    public List<Collection> Collections()
    {
        lock (_gate)
        {
            var r = new List<Collection>();
            using var c = Cmd("SELECT id, json FROM collections ORDER BY id");
            using var rd = c.ExecuteReader();
            // The row id overrides any Id stored inside the JSON.
            while (rd.Read()) { var col = Json.From<Collection>(rd.GetString(1)); col.Id = rd.GetInt64(0); r.Add(col); }
            return r;
        }
    }
    /// <summary>
    /// Id 0, or an id with no stored row, gives the built-in All collection.
    /// </summary>
    public Collection Collection(long id) => (id == 0 ? null : Collections().FirstOrDefault(c => c.Id == id)) ?? All;
    /// <summary>
    /// Builds a new object on every read, so changes to one instance are not seen through another.
    /// </summary>
    public static Collection All => new() { Id = 0, Name = "All pictures", AllFolders = true };
    public void Save(Collection c)
    {
        // Id 0 marks an unsaved collection: it is inserted, and its new id is written back onto
        // the object.
        if (c.Id == 0) c.Id = Insert("INSERT INTO collections (json) VALUES ($j)", ("$j", Json.To(c)));
        else Exec("UPDATE collections SET json = $j WHERE id = $i", ("$j", Json.To(c)), ("$i", c.Id));
    }
    public void DeleteCollection(long id) => Exec("DELETE FROM collections WHERE id = $i", ("$i", id));

    // ---- history ---------------------------------------------------------------

    public long AddHistory(System.DateTime at, Display d, Pic p, string how)
        => Insert("INSERT INTO history (at, monitor, monitor_name, pic_id, path, how) VALUES ($a, $m, $n, $p, $f, $h)",
            ("$a", new System.DateTimeOffset(at).ToUnixTimeSeconds()), ("$m", d.Key), ("$n", d.Name), ("$p", p.Id), ("$f", p.Path), ("$h", how));
    /// <summary>
    /// A null filter argument binds as NULL and turns its condition off. The to bound is exclusive,
    /// search matches any part of the path, and rows come newest first by id, paged with limit and
    /// offset.
    /// </summary>
    public List<HistoryRow> History(int limit, int offset = 0, string? monitor = null, System.DateTime? from = null, System.DateTime? to = null, string? search = null)
    {
        lock (_gate)
        {
            var r = new List<HistoryRow>();
            using var c = Cmd(@"SELECT id, at, monitor, monitor_name, pic_id, path, how FROM history
WHERE ($m IS NULL OR monitor = $m) AND ($f IS NULL OR at >= $f) AND ($t IS NULL OR at < $t) AND ($s IS NULL OR path LIKE $s)
ORDER BY id DESC LIMIT $l OFFSET $o",
                ("$m", monitor), ("$f", from is { } f ? new System.DateTimeOffset(f).ToUnixTimeSeconds() : null),
                ("$t", to is { } t ? new System.DateTimeOffset(t).ToUnixTimeSeconds() : null),
                ("$s", string.IsNullOrWhiteSpace(search) ? null : "%" + search.Trim() + "%"),
                ("$l", limit), ("$o", offset));
            // Times are stored as Unix seconds and returned as local times.
            using var rd = c.ExecuteReader();
            while (rd.Read()) r.Add(new HistoryRow(rd.GetInt64(0), System.DateTimeOffset.FromUnixTimeSeconds(rd.GetInt64(1)).LocalDateTime, rd.GetString(2), rd.GetString(3), rd.GetInt64(4), rd.GetString(5), rd.GetString(6)));
            return r;
        }
    }
    public void ClearHistory() => Exec("DELETE FROM history");
    /// <summary>
    /// Deletes the rows dated more than one year before now.
    /// </summary>
    public void TrimHistory(System.DateTime now) => Exec("DELETE FROM history WHERE at < $a", ("$a", new System.DateTimeOffset(now.AddYears(-1)).ToUnixTimeSeconds()));

    /// <summary>
    /// folder_id 0 means no folder; fx and fy default to 0.5, the midpoint of the 0..1 range that
    /// SetFocus clamps to.
    /// </summary>
    const string Schema = @"
CREATE TABLE IF NOT EXISTS folders (id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL UNIQUE COLLATE NOCASE, recursive INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS pictures (
    id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL UNIQUE COLLATE NOCASE, folder_id INTEGER NOT NULL DEFAULT 0,
    w INTEGER NOT NULL DEFAULT 0, h INTEGER NOT NULL DEFAULT 0, bytes INTEGER NOT NULL DEFAULT 0, modified INTEGER NOT NULL DEFAULT 0,
    favourite INTEGER NOT NULL DEFAULT 0, banned INTEGER NOT NULL DEFAULT 0, missing INTEGER NOT NULL DEFAULT 0, bad INTEGER NOT NULL DEFAULT 0,
    tags TEXT NOT NULL DEFAULT '', fx REAL NOT NULL DEFAULT 0.5, fy REAL NOT NULL DEFAULT 0.5);
CREATE INDEX IF NOT EXISTS pictures_folder ON pictures (folder_id);
CREATE TABLE IF NOT EXISTS collections (id INTEGER PRIMARY KEY AUTOINCREMENT, json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS history (
    id INTEGER PRIMARY KEY AUTOINCREMENT, at INTEGER NOT NULL, monitor TEXT NOT NULL, monitor_name TEXT NOT NULL,
    pic_id INTEGER NOT NULL, path TEXT NOT NULL, how TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS history_at ON history (at);
CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);";
}
