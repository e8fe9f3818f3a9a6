/*
 * Checks how a recorded original desktop describes itself, going by its fields alone.
 */
using Mural.Core;

namespace Mural.Tests;

public class OriginalTests
{
    /// <summary>
    /// Each mark names a registry key path and a value name joined by a bar.
    /// </summary>
    const string Spotlight = "Software\\Microsoft\\Windows\\CurrentVersion\\DesktopSpotlight\\Settings|EnabledState";
    const string Background = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Wallpapers|BackgroundType";

    [Fact]
    public void Summary_describes_what_was_there()
    {
        Assert.Equal("a slideshow of /p", new Original { Slideshow = true, SlideshowFolders = ["/p"] }.Summary);
        Assert.Equal("a slideshow of 2 folders", new Original { Slideshow = true, SlideshowFolders = ["/p", "/q"] }.Summary);
        // The Spotlight mark with background type 3 takes precedence over the picture stored in
        // All.
        Assert.Equal("Windows Spotlight", new Original { All = "/w/sea.jpg", Marks = { [Spotlight] = 1, [Background] = 3 } }.Summary);
        Assert.Equal("a picture (sea.jpg)", new Original { All = "/w/sea.jpg" }.Summary);
        // Paths differing only in letter case count as one picture, so its file name is shown
        // once.
        Assert.Equal("a picture (sea.jpg)", new Original { PerMonitor = { ["1"] = "/w/sea.jpg", ["2"] = "/W/SEA.jpg" } }.Summary);
        Assert.Equal("a different picture on each monitor", new Original { PerMonitor = { ["1"] = "/w/sea.jpg", ["2"] = "/w/sky.jpg" } }.Summary);
        // A Status of 0 means a plain colour even with a picture recorded, and an Original with
        // nothing set reads the same.
        Assert.Equal("a plain colour", new Original { All = "/w/sea.jpg", Status = 0 }.Summary);
        Assert.Equal("a plain colour", new Original().Summary);
    }
}
