using System.IO;

namespace Mural.Core;

/// <summary>
/// One picture in the library.
/// </summary>
/// <remarks>
/// Banned pictures stay in the database rather than being deleted – the
/// file exists on disk and would be added straight back by the next scan
/// otherwise.
/// </remarks>
public sealed class Pic
{
	public long   Id;
	public string Path = "";
	/// <summary>
	/// 0 marks a single picture. CheckSingles and Members rely on that.
	/// </summary>
	public long   FolderId;              // 0 for a single picture added directly
	public int    W, H;
	public long   Bytes;
	/// <summary>
	/// Compared with the file's last-write ticks together with Bytes. If either differs, the
	/// picture is measured again.
	/// </summary>
	public long   Modified;              // ticks, to spot a replaced file
	public bool   Favourite;
	public bool   Banned;
	public bool   Missing;               // gone from disk
	public bool   Bad;                   // could not be read
	public double FocusX = 0.5;          // where to keep when cutting to a zone
	public double FocusY = 0.5;

	/// <summary>Tags, separated by commas.</summary>
	public string Tags = "";

	public string Name   => System.IO.Path.GetFileName(Path);
	public string Folder => System.IO.Path.GetDirectoryName(Path) ?? "";

	/// <summary>
	/// A picture that is banned, missing, or could not be read is never offered to a collection.
	/// </summary>
	public bool Usable => !Banned && !Missing && !Bad;

	/// <summary>
	/// Square-on pictures count as landscape here. Use Square to tell them apart.
	/// </summary>
	public bool Landscape => W >= H;

	/// <summary>Roughly square is neither and shows the same either way up.</summary>
	public bool Square => Math.Abs(W - H) <= Math.Max(W, H) * 0.05;

	/// <summary>
	/// Empty entries are dropped and spaces trimmed, so "a, ,b" gives a and b.
	/// </summary>
	public IEnumerable<string> TagList =>
		Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

/// <summary>A folder the library reads from.</summary>
public sealed class SourceFolder
{
	public long   Id;
	public string Path      = "";
	public bool   Recursive = true;       // subfolders too
}

/// <summary>
/// A named group of pictures and folders.
/// <para>
/// Not every folder everywhere is of interest all the time – collections let
/// the user pick a few rather than jumping between all of them.
/// </para>
/// </summary>
public sealed class Collection
{
	public long           Id   { get; set; }
	public string         Name { get; set; } = "";
	/// <summary>
	/// Ignored when AllFolders is set.
	/// </summary>
	public List<long>     Folders { get; set; } = new();
	/// <summary>
	/// Picture ids taken in on their own, whatever their folder.
	/// </summary>
	public List<long>     Picks   { get; set; } = new();
	public bool           AllFolders { get; set; }
	public bool           OnlyFavourites { get; set; }

	/// <summary>
	/// Restrictions on what may be shown from this collection.
	/// <para>
	/// The pictures stay in the library either way – someone may only have
	/// turned the filter on to try it out, and should not find a screenful
	/// of photographs quietly gone.
	/// </para>
	/// </summary>
	public bool SkipSmall { get; set; }
	/// <summary>
	/// Compares a picture's orientation with its screen's. Roughly square pictures are never
	/// skipped.
	/// </summary>
	public bool SkipWrongShape { get; set; }

	/// <summary>Lines of patterns – *.svg, *thumb* – a file name must not match.</summary>
	public string SkipPattern { get; set; } = "";
}

/// <summary>
/// The knobs, for one monitor.
/// <para>
/// Kept per monitor because a wide strip and a portrait panel do not suit
/// the same treatment, and asking somebody to set those up twice is the
/// difference between using a feature and not using it.
/// </para>
/// </summary>
public sealed class Look
{
	public string Fit        { get; set; } = "fill";    // fill, fit, span
	public string Border     { get; set; } = "#000000";
	public bool   BlurBorder { get; set; }

	/// <summary>
	/// Changes whenever any of the three settings does, so rendering that depends on them can be
	/// redone when it differs.
	/// </summary>
	public string Signature => $"{Fit}|{Border}|{BlurBorder}";
}

/// <summary>Everything the user can change.</summary>
public sealed class Settings
{
	public bool   Paused        { get; set; }

	/// <summary>The collection currently shown – 0 is the library itself.</summary>
	public long   Collection    { get; set; }

	public bool   UseSun        { get; set; }
	public double Latitude      { get; set; }
	public double Longitude     { get; set; }
	public long   LightCollection { get; set; }
	public long   DarkCollection  { get; set; }

	/// <summary>Offset each monitor's rotation so they do not all change together.</summary>
	public bool   Stagger       { get; set; } = false;

	public bool   AtSignIn      { get; set; }
	public bool   AtUnlock      { get; set; }
	public bool   HoldBattery   { get; set; }
	public bool   HoldRemote    { get; set; }

	/// <summary>0–90 – the desktop picture dimmed behind the slideshow.</summary>
	public int    Dim           { get; set; }

	/// <summary>Tint colour, as #RRGGBB, and how strongly to apply it (0–100).</summary>
	public string Tint          { get; set; } = "#000000";
	public int    TintStrength  { get; set; }

	/// <summary>Blur the picture behind the slideshow, for days when the desktop shows through.</summary>
	public int    Blur          { get; set; }

	public bool LockScreen { get; set; }

	/// <summary>Moves forward, backward, and handles favourite, ban and pause.</summary>
	public Dictionary<string, string> Hotkeys { get; set; } = new()
	{
		["next"]       = "Ctrl+Alt+Shift+N",
		["previous"]   = "Ctrl+Alt+Shift+B",
		["favourite"]  = "Ctrl+Alt+Shift+F",
		["ban"]        = "Ctrl+Alt+Shift+X",
		["pause"]      = "Ctrl+Alt+Shift+P",
		["show"]       = "Ctrl+Alt+Shift+O",
	};

	public string HotkeyScope { get; set; } = "all";

	/// <summary>Fallback for a monitor given nothing of its own.</summary>
	public Look DefaultLook { get; set; } = new();

	/// <summary>
	/// How each monitor may be given different treatment.
	/// <para>
	/// The keys are the ones Windows reports for a monitor. On two identical
	/// panels they are all but the same - which is a limitation everybody
	/// else has too, and not worth pretending otherwise about.
	/// </para>
	/// </summary>
	public Dictionary<string, Look> Looks { get; set; } = new();

	/// <summary>
	/// A monitor with no entry of its own uses DefaultLook itself, the same shared instance, not a
	/// copy.
	/// </summary>
	public Look LookFor(Display d) =>
		Looks.TryGetValue(d.Key, out var l) ? l : DefaultLook;

	/// <summary>
	/// Changes whenever the dim, tint or blur settings do.
	/// </summary>
	public string EffectSignature => $"{Dim}|{Tint}|{TintStrength}|{Blur}";

	public int FavouriteWeight { get; set; } = 1;

	public bool HoldFullScreen { get; set; } = true;

	public string Theme  { get; set; } = "system";   // system, dark, light

	public bool   ShowMessages { get; set; } = true;

	public string Source { get; set; } = "fixed";

	/// <summary>The collection for each time of day.</summary>
	public long[] SlotCollections { get; set; } = new long[4];

	/// <summary>Times of day the slots begin, as hh:mm, in order.</summary>
	public string[] SlotTimes { get; set; } =
		{ "06:00", "10:00", "17:00", "21:00" };

	public string City { get; set; } = "";

	public string ThemeSource { get; set; } = "system";

	/// <summary>How to manage each monitor.</summary>
	public string Multi { get; set; } = "each";     // each, same, span

	public bool SpanByScale { get; set; } = true;

	/// <summary>timer, daily, or change</summary>
	public string   Trigger         { get; set; } = "timer";
	public int      IntervalMinutes { get; set; } = 30;
	public string   DailyAt         { get; set; } = "09:00";
	public string   Order           { get; set; } = "shuffle";   // shuffle, sequential, oldest, newest
}

/// <summary>
/// Shown rotation – what has been up recently, so a small collection does not
/// start repeating itself after the next change.
/// </summary>
public sealed class Shown
{
	public long   PicId   { get; set; }       // 0 for a picture that was removed since
	public string Path    { get; set; } = ""; // remembered in case it comes back
	public string File    { get; set; } = "";
	public string Signature { get; set; } = "";
	public long   At      { get; set; }       // unix seconds
}
