using System.IO;

namespace Mural.Core;

/// <summary>
/// Chooses the pictures, prepares them and puts them on the desktop, by the schedule and when
/// asked. Runs on App's engine thread only, so nothing here is locked.
/// </summary>
public sealed class Engine
{
    readonly IDesktop _desktop;
    readonly ISurroundings _around;
    readonly IClock _clock;

    /// <summary>Pictures prepared ahead in CacheDir, by display key, with the signature they were made for.</summary>
    readonly Dictionary<string, (long PicId, string Signature, string File)> _ahead = new();

    /// <summary>How far Previous has walked back on each display; any other change starts again.</summary>
    readonly Dictionary<string, int> _back = new();

    /// <summary>The last refusal from Windows, until a picture goes up again.</summary>
    string? _refused;
    DateOnly _trimmed;

    public Engine(Db db, IDesktop desktop, ISurroundings surroundings, IClock clock)
    {
        Db = db;
        _desktop = desktop;
        _around = surroundings;
        _clock = clock;
        Library = new Library(db);
    }

    public Db Db { get; }
    public Library Library { get; }
    public Settings Cfg => Db.Settings;

    /// <summary>The live licence check, asked each time rather than kept.</summary>
    public Func<bool> Allowed { get; set; } = () => true;

    /// <summary>A short message on screen after something the user did.</summary>
    public Action<string>? Say { get; set; }

    /// <summary>Shows a file in Explorer.</summary>
    public Action<string>? Reveal { get; set; }

    /// <summary>Anything the window shows has changed.</summary>
    public event Action? Changed;

    /// <summary>A picture went up on a display, as the prepared file.</summary>
    public event Action<Display, Pic, string>? Shown;

    public bool Running { get; private set; }

    /// <summary>The layout as it was last read.</summary>
    public IReadOnlyList<Display> Displays { get; private set; } = Array.Empty<Display>();

    public bool HasOriginal => Db.GetState("original") != null;

    /// <summary>What Mural has on that display now, or null.</summary>
    public Core.Shown? ShownOn(string key) => Db.GetState("shown:" + key) is { } s ? Json.From<Core.Shown>(s) : null;

    // ---- what happens by itself ---------------------------------------------------

    public void Apply()
    {
        Running = Allowed();
        // Stopping leaves the desktop as it is; only the folder watch ends.
        if (!Running) Library.Watch(false);
        Changed?.Invoke();
    }

    public void LayoutChanged()
    {
        var before = Displays;
        Displays = _desktop.Displays();
        if (Running && !Cfg.Paused)
        {
            // One picture across several displays has to be made again for the new layout.
            if (Cfg.Multi != "each" && before.Count > 0 && !before.SequenceEqual(Displays)) Redraw(force: true);
            FillEmpty();
        }
        Changed?.Invoke();
    }

    public void SignedIn()
    {
        if (Running && !Cfg.Paused && Cfg.AtSignIn) Change(Displays, "sign-in");
    }

    public void Unlocked()
    {
        if (Running && !Cfg.Paused && Cfg.AtUnlock) Change(Displays, "unlock");
    }

    /// <summary>The heartbeat: after any change, and whenever NextDue comes.</summary>
    public void Pump()
    {
        if (Running && !Cfg.Paused && Displays.Count > 0)
        {
            var now = _clock.Now;
            FillEmpty();
            // Holding puts off what is timed; it happens once the hold has passed.
            if (Holding() == null)
            {
                if (long.TryParse(Db.GetState("showing"), out var showing) && showing != Db.Collection(ActiveCollection(now)).Id)
                    Change(Displays, "collection");
                else if (Timed(now).Due is { Count: > 0 } due)
                    Change(due, Cfg.Trigger == "daily" ? "daily" : "timer");
            }
            if (_trimmed != DateOnly.FromDateTime(now))
            {
                Db.TrimHistory(now);
                _trimmed = DateOnly.FromDateTime(now);
            }
        }
        Changed?.Invoke();
    }

    /// <summary>Settings were saved: pics, choose the pictures again; look, re-draw what no longer matches.</summary>
    public void SettingsChanged(bool pics, bool look)
    {
        if (Running && pics && !Cfg.Paused) Change(Displays, "next");
        else if (Running && look) Redraw(force: false);
        Pump();
    }

    /// <summary>The next timed change or time-of-day slot; null when nothing is due.</summary>
    public DateTime? NextDue
    {
        get
        {
            if (!Running || Cfg.Paused) return null;
            var now = _clock.Now;
            var due = Timed(now).Next;
            if (Cfg.Source == "timeofday" && NextSlot(now) is var slot && (due == null || slot < due)) due = slot;
            if (due == null) return null;
            // Holding, or a change that could not be made: look again in a minute.
            return Holding() != null || due <= now ? now.AddMinutes(1) : due;
        }
    }

    /// <summary>Why nothing timed happens now, or null.</summary>
    string? Holding()
        => Cfg.HoldFullScreen && _around.FullScreen ? "a full-screen app is in front"
            : Cfg.HoldBattery && _around.OnBattery ? "the PC is on battery"
            : Cfg.HoldRemote && _around.RemoteSession ? "this is a Remote Desktop session"
            : null;

    /// <summary>The displays whose timed change has come, and when the next one comes.</summary>
    (List<Display> Due, DateTime? Next) Timed(DateTime now)
    {
        var up = Displays.Select(d => (d, s: ShownOn(d.Key))).Where(x => x.s != null)
            .Select(x => (x.d, at: DateTimeOffset.FromUnixTimeSeconds(x.s!.At).LocalDateTime)).ToList();
        if (up.Count == 0) return ([], null);

        // Staggered, one display changes every interval / n: the one up longest.
        if (Cfg.Trigger == "timer" && Cfg.Stagger && Cfg.Multi == "each" && up.Count > 1)
        {
            var next = up.Max(x => x.at).AddMinutes((double)Cfg.IntervalMinutes / up.Count);
            return (next <= now ? [up.MinBy(x => x.at).d] : [], next);
        }

        var dues = up.Select(x => (x.d, due: Cfg.Trigger switch
        {
            "timer" => x.at.AddMinutes(Cfg.IntervalMinutes),
            "daily" => Daily(x.at),
            _ => (DateTime?)null,
        })).Where(x => x.due != null).ToList();
        return (dues.Where(x => x.due <= now).Select(x => x.d).ToList(), dues.Min(x => x.due));
    }

    /// <summary>The first DailyAt after a change, so a PC that was off then changes when next on.</summary>
    DateTime? Daily(DateTime after)
    {
        if (!Text.TryTime(Cfg.DailyAt, out var at)) return null;
        var day = after.Date + at;
        return day > after ? day : day.AddDays(1);
    }

    DateTime NextSlot(DateTime now)
    {
        var today = DateOnly.FromDateTime(now);
        return SlotStarts(today).Select(t => now.Date + t)
            .Concat(SlotStarts(today.AddDays(1)).Select(t => now.Date.AddDays(1) + t))
            .Where(t => t > now).DefaultIfEmpty(now.Date.AddDays(1)).Min();
    }

    /// <summary>The collection the schedule asks for now; 0 in a slot or theme means the usual one.</summary>
    public long ActiveCollection(DateTime now)
    {
        long Usual(long id) => id == 0 ? Cfg.Collection : id;
        switch (Cfg.Source)
        {
            case "timeofday":
            {
                // The slot that started last at or before now; before the first, yesterday's last.
                var starts = SlotStarts(DateOnly.FromDateTime(now));
                var slots = Enumerable.Range(0, starts.Length);
                var started = slots.Where(i => starts[i] <= now.TimeOfDay).ToList();
                var slot = (started.Count > 0 ? started : slots).MaxBy(i => starts[i]);
                return Usual(Cfg.SlotCollections[slot]);
            }
            case "theme":
                return Usual(_around.Light(Cfg.ThemeSource) ? Cfg.LightCollection : Cfg.DarkCollection);
            default:
                return Cfg.Collection;
        }
    }

    /// <summary>
    /// When morning, day, evening and night start on that date: the fixed times, or by the sun —
    /// sunrise, two hours later, an hour before sunset and an hour after it.
    /// </summary>
    public TimeSpan[] SlotStarts(DateOnly date)
    {
        var fixedTimes = Cfg.SlotTimes.Select(t => Text.TryTime(t, out var at) ? at : TimeSpan.Zero).ToArray();
        if (!Cfg.UseSun || Sun.Local(date, Cfg.Latitude, Cfg.Longitude) is not { } sun) return fixedTimes;
        var day = date.ToDateTime(TimeOnly.MinValue);
        return [sun.Rise - day, sun.Rise.AddHours(2) - day, sun.Set.AddHours(-1) - day, sun.Set.AddHours(1) - day];
    }

    /// <summary>One short line: the tray cuts it at 63 characters.</summary>
    public string Status()
    {
        if (!Running) return "Stopped: needs a licence";
        if (Holding() is { } why) return "Holding while " + why;
        if (Cfg.Paused) return "Paused";
        var c = Db.Collection(ActiveCollection(_clock.Now));
        if (Displays.Count > 0 && Groups(Displays, c).All(g => g.Pool.Count == 0)) return "Nothing to show in " + c.Name;
        if (_refused != null) return "Windows refused the picture: " + _refused;
        return NextDue is { } due ? $"Next change at {due:HH:mm}" : "Changes when you ask";
    }

    // ---- what the user asks ------------------------------------------------------

    public void Next(string? display = null)
    {
        if (Running) Change(Targets(display), "next");
    }

    /// <summary>Walks back through a display's history, one step more each time.</summary>
    public void Previous(string? display = null)
    {
        if (!Running) return;
        // In same, and in span while one picture is across all, every display has the same history:
        // the first one's is walked. Otherwise each display walks its own, as in each.
        var own = Cfg.Multi == "each" || Cfg.Multi == "span" && !OnePicture();
        foreach (var d in own ? Targets(display) : Displays.Take(1).ToList())
        {
            var step = _back.GetValueOrDefault(d.Key);
            var earlier = Db.History(1000, monitor: d.Key).Where(r => r.How != "previous").Skip(step + 1)
                .Select((r, n) => (pic: Db.Picture(r.PicId), n)).FirstOrDefault(x => x.pic is { Usable: true });
            if (earlier.pic == null) continue;
            Put(earlier.pic, own ? [d] : Displays, !own && Cfg.Multi == "span", "previous");
            _back[d.Key] = step + 1 + earlier.n;
        }
        Changed?.Invoke();
    }

    /// <summary>That picture, whatever the collection, on that display or on all.</summary>
    public void SetNow(long picId, string? display, string how)
    {
        if (!Running || Db.Picture(picId) is not { } pic) return;
        if (Cfg.Multi == "span") Put(pic, Displays, true, how);
        else foreach (var d in Targets(display)) Put(pic, [d], false, how);
        Changed?.Invoke();
    }

    public void UseCollection(long id)
    {
        Db.Change(s => s.Collection = id);
        if (Running) Change(Displays, "collection");
    }

    public void ToggleFavourite(string key)
    {
        if (!Running || OnScreen(key) is not { } pic) return;
        Db.SetFavourite(pic.Id, !pic.Favourite);
        Say?.Invoke(pic.Favourite ? pic.Name + " is no longer a favourite" : pic.Name + " is a favourite");
        Changed?.Invoke();
    }

    public void Ban(string key)
    {
        if (!Running || OnScreen(key) is not { } pic) return;
        Db.SetBanned(pic.Id, true);
        Say?.Invoke(pic.Name + " will not be shown again");
        Banned(pic.Id);
    }

    /// <summary>A picture banned elsewhere is replaced wherever it is shown.</summary>
    public void Banned(long picId)
    {
        var showing = Displays.Where(d => ShownOn(d.Key)?.PicId == picId).ToList();
        if (Running && showing.Count > 0) Change(showing, "next");
    }

    public void ShowFile(string key)
    {
        if (Running && OnScreen(key) is { } pic) Reveal?.Invoke(pic.Path);
    }

    public void SetPaused(bool paused)
    {
        Db.Change(s => s.Paused = paused);
        Say?.Invoke(paused ? "Paused" : "Resumed");
        Pump();
    }

    /// <summary>Puts back the wallpaper from before Mural and pauses; null when there is none.</summary>
    public string? RestoreOriginal()
    {
        if (Db.GetState("original") is not { } saved) return null;
        var original = Json.From<Original>(saved);
        _desktop.Restore(original);
        Db.Change(s => s.Paused = true);
        Db.DropState("shown:");
        Changed?.Invoke();
        return original.Summary;
    }

    /// <summary>Empties the cache and the thumbnails, not the pictures on the desktop; the bytes freed.</summary>
    public long ClearCache()
    {
        long freed = 0;
        foreach (var dir in new[] { Paths.CacheDir, Paths.ThumbDir }.Where(Directory.Exists))
            foreach (var file in new DirectoryInfo(dir).EnumerateFiles())
            {
                try { var bytes = file.Length; file.Delete(); freed += bytes; }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        _ahead.Clear();
        return freed;
    }

    /// <summary>The command line's words; every reply but status starts "ok" or "error:".</summary>
    public string Command(string[] args)
    {
        var word = args.FirstOrDefault();
        var rest = string.Join(" ", args.Skip(1)).Trim();
        switch (word)
        {
            case "status":
                return Status();
            case "next" or "previous":
                string? key = null;
                if (rest != "")
                {
                    if (!int.TryParse(rest, out var n) || Displays.FirstOrDefault(d => d.Index == n) is not { } d)
                        return "error: there is no display " + rest;
                    key = d.Key;
                }
                if (word == "next") Next(key); else Previous(key);
                return "ok: " + word;
            case "pause":
                SetPaused(true);
                return "ok: paused";
            case "resume":
                SetPaused(false);
                return "ok: resumed";
            case "collection":
                var c = new[] { Db.All }.Concat(Db.Collections())
                    .FirstOrDefault(x => string.Equals(x.Name, rest, StringComparison.OrdinalIgnoreCase));
                if (c == null) return $"error: there is no collection called \"{rest}\"";
                UseCollection(c.Id);
                return "ok: showing " + c.Name;
            default:
                return "error: the commands are status, next [N], previous [N], pause, resume and collection NAME";
        }
    }

    // ---- choosing -----------------------------------------------------------------

    List<Display> Targets(string? display) => Displays.Where(d => display == null || d.Key == display).ToList();

    Pic? OnScreen(string key) => ShownOn(key) is { PicId: > 0 } s ? Db.Picture(s.PicId) : null;

    /// <summary>The displays with a picture from Mural all show the same one; else each is on its own, as in each.</summary>
    bool OnePicture() => Displays.Select(d => ShownOn(d.Key)?.PicId).OfType<long>().Distinct().Count() <= 1;

    /// <summary>That one picture goes on all displays: in same, and in span while it is wide enough for the whole row.</summary>
    bool Together(Pic pic) => Cfg.Multi != "each" && OnePicture()
        && (Cfg.Multi != "span" || Wide([pic], Db.Collection(ActiveCollection(_clock.Now))).Count > 0);

    /// <summary>
    /// What one change puts up: one picture across all in span (when any is wide enough), one for
    /// all in same, else one for each display asked for, each with the pictures it may show.
    /// </summary>
    IEnumerable<(List<Pic> Pool, IReadOnlyList<Display> Group, bool Span)> Groups(IReadOnlyList<Display> targets, Collection c)
    {
        if (Displays.Count == 0) yield break;
        var members = Library.Members(c);
        if (Cfg.Multi == "span" && Wide(members, c) is { Count: > 0 } wide) yield return (wide, Displays, true);
        else if (Cfg.Multi == "same")
            yield return (members.Where(p => Displays.All(d => Library.Eligible(p, c, d.W, d.H))).ToList(), Displays, false);
        else foreach (var d in targets)
            yield return (members.Where(p => Library.Eligible(p, c, d.W, d.H)).ToList(), [d], false);
    }

    /// <summary>Pictures at least as wide as the span, less a tenth, and eligible at its whole size.</summary>
    List<Pic> Wide(List<Pic> members, Collection c)
    {
        var (aspect, width) = Imaging.SpanShape(Displays, Cfg.SpanByScale);
        var height = (int)Math.Round(width / aspect);
        return members.Where(p => p.H > 0 && (double)p.W / p.H >= aspect * 0.9 && Library.Eligible(p, c, width, height)).ToList();
    }

    /// <summary>
    /// The next picture for a group: the one prepared ahead while it still fits, else by the order.
    /// Pictures on screen, and those prepared for other displays, are left out while others remain.
    /// </summary>
    Pic? Choose(List<Pic> pool, IReadOnlyList<Display> group, long collection)
    {
        var avoid = Displays.Select(d => ShownOn(d.Key)?.PicId)
            .Concat(Displays.Where(d => !group.Contains(d)).Select(d => _ahead.TryGetValue(d.Key, out var a) ? a.PicId : (long?)null))
            .OfType<long>().ToHashSet();
        if (_ahead.TryGetValue(group[0].Key, out var planned)
            && pool.FirstOrDefault(p => p.Id == planned.PicId && !avoid.Contains(p.Id)) is { } ready) return ready;

        var open = pool.Where(p => !avoid.Contains(p.Id)).ToList();
        if (open.Count == 0) open = pool;
        if (open.Count == 0) return null;
        return Cfg.Order == "sequential" ? After(open, ShownOn(group[0].Key)) : Shuffle(open, collection);
    }

    /// <summary>By folder, then name, ignoring case: the one after what is shown, round again at the end.</summary>
    static Pic After(List<Pic> open, Core.Shown? current)
    {
        var sorted = open.OrderBy(p => p.Folder, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        if (current == null) return sorted[0];
        var folder = Path.GetDirectoryName(current.Path) ?? "";
        var name = Path.GetFileName(current.Path);
        return sorted.FirstOrDefault(p =>
        {
            var by = string.Compare(p.Folder, folder, StringComparison.OrdinalIgnoreCase);
            return by > 0 || by == 0 && string.Compare(p.Name, name, StringComparison.OrdinalIgnoreCase) > 0;
        }) ?? sorted[0];
    }

    /// <summary>
    /// Every picture once (a favourite FavouriteWeight times) before any comes round again;
    /// pictures added part-way simply have not been shown in this round yet.
    /// </summary>
    Pic Shuffle(List<Pic> open, long collection)
    {
        var seen = Db.Get<List<long>>("round:" + collection).GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
        int Left(Pic p) => (p.Favourite ? Math.Max(1, Cfg.FavouriteWeight) : 1) - seen.GetValueOrDefault(p.Id);
        var left = open.Where(p => Left(p) > 0).ToList();
        if (left.Count == 0)
        {
            // The round is over: a new one starts.
            Db.Put("round:" + collection, new List<long>());
            seen.Clear();
            left = open;
        }
        var pick = Random.Shared.Next(left.Sum(Left));
        return left.First(p => (pick -= Left(p)) < 0);
    }

    void Remember(long collection, long picId)
    {
        if (Cfg.Order == "sequential") return;
        var round = Db.Get<List<long>>("round:" + collection);
        round.Add(picId);
        Db.Put("round:" + collection, round);
    }

    // ---- putting up ----------------------------------------------------------------

    /// <summary>New pictures from the active collection on these displays (on all in same and span).</summary>
    void Change(IReadOnlyList<Display> targets, string how)
    {
        var c = Db.Collection(ActiveCollection(_clock.Now));
        foreach (var (pool, group, span) in Groups(targets, c).ToList())
            while (Choose(pool, group, c.Id) is { } pic)
            {
                if (Put(pic, group, span, how)) { Remember(c.Id, pic.Id); break; }
                pool.Remove(pic);
            }
        Db.SetState("showing", c.Id.ToString());
        Changed?.Invoke();
    }

    /// <summary>Displays with nothing from Mural get a picture; in same, and in span while it is wide enough, the others' one.</summary>
    void FillEmpty()
    {
        var empty = Displays.Where(d => ShownOn(d.Key) == null).ToList();
        if (empty.Count == 0) return;
        var other = Displays.Select(d => ShownOn(d.Key)).FirstOrDefault(s => s != null);
        if (other != null && Db.Picture(other.PicId) is { } pic && Together(pic))
            Put(pic, Cfg.Multi == "span" ? Displays : empty, Cfg.Multi == "span", null);
        else Change(empty, Db.History(1).Count == 0 ? "first" : "new display");
    }

    /// <summary>Puts the pictures on screen up again where their signature has changed (all, when forced).</summary>
    void Redraw(bool force)
    {
        var stale = Displays.Select(d => (d, pic: OnScreen(d.Key)))
            .Where(x => x.pic != null && (force || ShownOn(x.d.Key)!.Signature != Signature(x.d, x.pic))).ToList();
        if (stale.Count == 0) return;
        if (!Together(stale[0].pic!)) foreach (var (d, pic) in stale) Put(pic!, [d], false, null);
        else Put(stale[0].pic!, Displays, Cfg.Multi == "span", null);
    }

    /// <summary>What a prepared picture was made with: a different one means it must be made again.</summary>
    string Signature(Display d, Pic pic)
        => $"{Cfg.LookFor(d).Signature}|{Cfg.EffectSignature}|{pic.FocusX}|{pic.FocusY}|{Cfg.Multi}"
           + (Cfg.Multi == "span" && Cfg.SpanByScale ? " by scale" : "");

    /// <summary>
    /// One picture on these displays. A null how is a re-draw: no history row, but for a display
    /// that did not show this picture before. False only when the picture cannot be read; a
    /// desktop that refuses is logged and reported by Status.
    /// </summary>
    bool Put(Pic pic, IReadOnlyList<Display> group, bool span, string? how)
    {
        // Prepared ahead and still right: handed over as it is. A span is made whole or not at all.
        var files = new Dictionary<string, string>();
        foreach (var d in group)
            if (_ahead.Remove(d.Key, out var a))
            {
                if (a.PicId == pic.Id && a.Signature == Signature(d, pic) && File.Exists(a.File)) files[d.Key] = a.File;
                else Delete(a.File);
            }
        var missing = span && files.Count < group.Count ? group : group.Where(d => !files.ContainsKey(d.Key)).ToList();
        if (missing.Count > 0)
        {
            if (Compose(pic, missing, span) is not { } frames) return false;
            foreach (var d in missing)
            {
                if (files.TryGetValue(d.Key, out var unused)) Delete(unused);
                files[d.Key] = Save(frames[d.Key], d, Paths.WallDir);
            }
        }

        if (!HasOriginal) Db.Put("original", _desktop.Capture());
        Directory.CreateDirectory(Paths.WallDir);
        foreach (var d in group)
        {
            var file = files[d.Key];
            if (!file.StartsWith(Paths.WallDir))
            {
                var moved = Path.Combine(Paths.WallDir, Path.GetFileName(file));
                File.Move(file, moved, overwrite: true);
                file = moved;
            }
            try { _desktop.Set(d, file); _refused = null; }
            catch (Exception ex)
            {
                Log.Write("Desktop: " + ex.Message);
                _refused = ex.Message;
                Delete(file);
                continue;
            }

            var before = ShownOn(d.Key);
            var row = how ?? (before?.PicId == pic.Id ? null : "new display");
            var now = _clock.Now;
            Db.Put("shown:" + d.Key, new Core.Shown
            {
                PicId = pic.Id, Path = pic.Path, File = file, Signature = Signature(d, pic),
                // A re-draw is not a change: the timer keeps counting from the last one.
                At = row == null && before != null ? before.At : new DateTimeOffset(now).ToUnixTimeSeconds(),
            });
            if (row != null) Db.AddHistory(now, d, pic, row);
            if (row is not (null or "previous")) _back.Remove(d.Key);
            // Windows caches by path, so each picture had a new name: the older ones can go.
            foreach (var old in Directory.EnumerateFiles(Paths.WallDir, Tag(d.Key) + "-*.jpg").Where(f => f != file)) Delete(old);
            Shown?.Invoke(d, pic, file);
        }
        return true;
    }

    /// <summary>Chooses each display's next picture now and prepares it, so the change only hands it over.</summary>
    public void PrepareAhead()
    {
        if (!Running || Displays.Count == 0) return;
        var c = Db.Collection(ActiveCollection(_clock.Now));
        foreach (var (pool, group, span) in Groups(Displays, c).ToList())
            while (Choose(pool, group, c.Id) is { } pic)
            {
                if (group.All(d => _ahead.TryGetValue(d.Key, out var a) && a.PicId == pic.Id && a.Signature == Signature(d, pic))) break;
                if (Compose(pic, group, span) is { } frames)
                {
                    foreach (var d in group)
                    {
                        if (_ahead.TryGetValue(d.Key, out var old)) Delete(old.File);
                        _ahead[d.Key] = (pic.Id, Signature(d, pic), Save(frames[d.Key], d, Paths.CacheDir));
                    }
                    break;
                }
                pool.Remove(pic);
            }
    }

    /// <summary>The picture made for each display, or null (and marked bad) when it cannot be read.</summary>
    Dictionary<string, byte[]>? Compose(Pic pic, IReadOnlyList<Display> group, bool span)
    {
        try { return Draw(pic, group, span); }
        catch (Exception ex)
        {
            Log.Write($"Cannot read {pic.Path}: {ex.Message}");
            Db.SetBad(pic.Id, true);
            return null;
        }
    }

    Dictionary<string, byte[]> Draw(Pic pic, IReadOnlyList<Display> group, bool span)
    {
        using var src = new Source(pic.Path);
        return span
            ? Imaging.ComposeSpan(src, group, Imaging.SpanLayout(group, Cfg.SpanByScale), pic.FocusX, pic.FocusY, Cfg)
            : group.ToDictionary(d => d.Key, d => Imaging.Compose(src, d.W, d.H, Cfg.LookFor(d), pic.FocusX, pic.FocusY, Cfg));
    }

    static string Save(byte[] px, Display d, string dir)
    {
        var file = Path.Combine(dir, $"{Tag(d.Key)}-{Guid.NewGuid():N}.jpg");
        Imaging.SaveJpeg(px, d.W, d.H, file);
        return file;
    }

    /// <summary>A display's key as the start of a file name.</summary>
    static string Tag(string key) => string.Concat(key.Where(char.IsLetterOrDigit));

    static void Delete(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
