/*
 * Summary turns the captured wallpaper state into a short phrase. It checks, in order: a
 * slideshow, two Marks entries that together mean Windows Spotlight, and a picture when bit 1 of
 * Status is set and some path is non-empty. Otherwise it reports a plain colour.
 */
namespace Mural.Core;

/// <summary>
/// What the wallpaper was before Mural claimed it, so it can be described and put back.
/// </summary>
public sealed class Original
{
    public string All { get; set; } = "";
    public Dictionary<string, string> PerMonitor { get; set; } = new();
    public uint Colour { get; set; }
    public int Position { get; set; } = 4;
    public bool Slideshow { get; set; }
    public List<string> SlideshowFolders { get; set; } = new();
    public int SlideshowOptions { get; set; }
    public uint SlideshowTick { get; set; }
    public int Status { get; set; } = 1;
    public string Taken { get; set; } = "";
    public Dictionary<string, int> Marks { get; set; } = new();
    public Dictionary<string, string> Recent { get; set; } = new();

    public string Summary
    {
        get
        {
            if (Slideshow) return "a slideshow of " + (SlideshowFolders.Count == 1 ? SlideshowFolders[0] : $"{SlideshowFolders.Count} folders");
            if (Marks.TryGetValue("Software\\Microsoft\\Windows\\CurrentVersion\\DesktopSpotlight\\Settings|EnabledState", out var on) && on == 1
                && Marks.TryGetValue("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Wallpapers|BackgroundType", out var kind) && kind == 3) return "Windows Spotlight";
            // Empty strings count as distinct values, so PerMonitor {"a.jpg", ""} reads as a
            // different picture per monitor, while {"a.jpg", "A.JPG"} counts as one picture.
            if ((Status & 1) != 0
                && (All != "" || !PerMonitor.Values.All(v => v == "")))
                return PerMonitor.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1
                    ? "a picture (" + System.IO.Path.GetFileName(All != "" ? All : PerMonitor.Values.FirstOrDefault(v => v != "") ?? "") + ")"
                    : "a different picture on each monitor";
            return "a plain colour";
        }
    }
}
