using System.IO;
using System.Runtime.InteropServices;

namespace Mural.Core;

/// <summary>The real Windows desktop wall, over the same COM interface Windows' own picture menu uses.</summary>
public sealed class RealDesktop : IDesktop
{
    /// <summary>The key under which Windows keeps its desktop background settings.</summary>
    public const string WallpapersKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers";

    /// <summary>The key where Spotlight takes its turn, when it is on.</summary>
    public const string SpotlightKey = @"Software\Microsoft\Windows\CurrentVersion\DesktopSpotlight\Settings";

    /// <summary>Throw a real error for a failed call.</summary>
    private static void Check(int hr, string what)
    {
        if (hr < 0)
        {
            // A negative HRESULT is a failure; zero and other non-negative codes pass, so callers
            // that test "!= 0" are stricter than this.
            throw new COMException($"Windows refused to {what} (0x{hr:X8}).", hr);
        }
    }

    public IReadOnlyList<Display> Displays()
    {
        // Each call gets its own COM object and releases it in finally, so no instance outlives
        // one operation.
        var monitors = Native.DesktopWallpaper();
        try
        {
            Check(monitors.GetMonitorDevicePathCount(out var count), "list the monitors");
            var bounds = new List<(string path, Native.RECT rect)>();
            for (uint i = 0; i < count; i++)
            {
                // A monitor whose path or rectangle cannot be read is dropped rather than failing
                // the whole list.
                if (monitors.GetMonitorDevicePathAt(i, out var path) != 0
                    || string.IsNullOrEmpty(path))
                {
                    continue;
                }

                if (monitors.GetMonitorRECT(path, out var rect) != 0)
                {
                    continue;
                }

                // A detached or inactive monitor reports an empty or inverted rectangle; zero
                // width or height would give a useless display and a division by zero later.
                if (rect.R <= rect.L || rect.B <= rect.T)
                {
                    continue;                                   // an honest "no area" — want nothing from it
                }

                bounds.Add((path, rect));
            }

            // Identities are computed in enumeration order, so n from the Select below indexes
            // keys for the same monitor after sorting.
            var keys = bounds.Select(b => Identity(b.path)).ToList();
            var found = new List<Display>();
            var number = 0;
            // Sorted left to right, then top to bottom, so "Display 1" is the leftmost; number
            // counts them in that order starting at 1.
            foreach (var (monitor, n) in bounds.Select((b, n) => (b, n))
                         .OrderBy(x => x.b.rect.L).ThenBy(x => x.b.rect.T))
            {
                number++;
                var rect = monitor.rect;
                // Going by the rectangle rather than the device path gives the HMONITOR the DPI
                // and primary-flag calls need.
                var hmon = Native.MonitorFromRect(ref rect, Native.MONITOR_DEFAULTTONEAREST);
                var dpi = 96u;
                try
                {
                    _ = Native.GetDpiForMonitor(hmon, Native.MDT_EFFECTIVE_DPI, out dpi, out _);
                }
                catch
                {
                    // Older Windows has no per-monitor DPI; 96 is Windows' own answer then.
                }

                var info = new Native.MONITORINFO { Size = Marshal.SizeOf<Native.MONITORINFO>() };
                // Flag bit 1 is MONITORINFOF_PRIMARY.
                var primary = Native.GetMonitorInfoW(hmon, ref info) && (info.Flags & 1) != 0;

                // Two identical panels with no serial or name share an identity, so each falls
                // back to its own lowercased device path to stay distinct.
                var key = keys.Count(k => k == keys[n]) > 1 ? monitor.path.ToLowerInvariant() : keys[n];
                var model = Model(monitor.path);
                var name = $"Display {number}" + (model.Length > 0 ? " · " + model : "")
                         + $" · {rect.R - rect.L} × {rect.B - rect.T}";
                found.Add(new Display(monitor.path, key, name,
                    new PxRect(rect.L, rect.T, rect.R - rect.L, rect.B - rect.T),
                    (int)(dpi == 0 ? 96u : dpi), primary, number));
            }

            return found;
        }
        finally
        {
            Marshal.ReleaseComObject(monitors);
        }
    }

    /// <summary>The parts of a monitor's device path, so what identifies it is not buried in it.</summary>
    private static string[] Parts(string id) => id.Split('#');

    private static string Model(string id)
    {
        var parts = Parts(id);
        // Device paths split on '#' carry the model in the second field; with two or fewer fields
        // there is no model.
        var model = parts.Length > 2 ? parts[1] : "";
        // A "Default_" model is Windows' generic monitor, not a real name, so it is left out of
        // the label.
        return model.StartsWith("Default_", StringComparison.OrdinalIgnoreCase) ? "" : model;
    }

    /// <summary>
    /// What a monitor is, beyond the route it is plugged into — read from the panel itself, so a
    /// missing monitor comes back as the same one on the other route. It is what a scene and an
    /// "only" are written against, and it outlives a port swap where the path does not.
    /// </summary>
    private static string Identity(string id)
    {
        var parts = Parts(id);
        if (parts.Length > 2)
        {
            try
            {
                using var view = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Enum\DISPLAY\" + parts[1] + @"\" + parts[2]
                    + @"\Device Parameters");
                if (view?.GetValue("EDID") is byte[] edid && edid.Length >= 128)
                {
                    // The four bytes at offset 12 of the EDID are the panel's serial number, read
                    // little-endian.
                    var serial = BitConverter.ToUInt32(edid, 12);
                    // The panel's own text descriptor, when there is one — the serial number
                    // alone is not always set.
                    var name = "";
                    // The four 18-byte descriptor blocks start at 54, 72, 90 and 108; the last
                    // matching one wins.
                    for (var d = 54; d <= 108; d += 18)
                    {
                        // Tag 0xFF in byte 3 after two zero bytes marks the serial-number text
                        // descriptor; its text is 13 bytes from offset 5.
                        if (edid[d] == 0 && edid[d + 1] == 0 && edid[d + 3] == 0xff)
                        {
                            name = System.Text.Encoding.ASCII.GetString(edid, d + 5, 13)
                                .Trim('\n', '\r', ' ', '\0');
                        }
                    }

                    // With neither serial nor text the identity would match every panel of that
                    // model, so the path is used instead.
                    if (serial != 0 || name.Length > 0)
                    {
                        return $"{parts[1]}:{serial:x8}:{name}".ToLowerInvariant();
                    }
                }
            }
            catch
            {
                // Can't read the panel — the route already names it, which is what we have.
            }
        }

        return id.ToLowerInvariant();
    }

    public void Set(Display display, string file)
    {
        var monitors = Native.DesktopWallpaper();
        try
        {
            // Fit it as it was made — fitting is done here, where the monitor's size is known.
            if (monitors.GetPosition(out var position) != 0 || position != 4)
            {
                Check(monitors.SetPosition(4), "set the fit");
            }

            Check(monitors.SetWallpaper(display.Id, file), "set the picture");
        }
        finally
        {
            Marshal.ReleaseComObject(monitors);
        }
    }

    public string Current(Display display)
    {
        var monitors = Native.DesktopWallpaper();
        try
        {
            // Any failure, including a COM exception, reads as "nothing showing" rather than an
            // error.
            return monitors.GetWallpaper(display.Id, out var picture) == 0 ? picture ?? "" : "";
        }
        catch
        {
            return "";
        }
        finally
        {
            Marshal.ReleaseComObject(monitors);
        }
    }

    public Original Capture()
    {
        // Every read below is best-effort: a failed getter leaves that field at its default
        // instead of aborting the capture.
        var o = new Original { Taken = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
        var monitors = Native.DesktopWallpaper();
        try
        {
            if (monitors.GetPosition(out var position) == 0)
            {
                o.Position = position;
            }

            if (monitors.GetBackgroundColor(out var colour) == 0)
            {
                o.Colour = colour;
            }

            if (monitors.GetStatus(out var status) == 0)
            {
                o.Status = status;
            }

            // A null monitor asks for the one picture shared by all monitors; it is empty or fails
            // when they differ.
            if (monitors.GetWallpaper(null, out var all) == 0)
            {
                o.All = all ?? "";
            }

            if (monitors.GetMonitorDevicePathCount(out var count) == 0)
            {
                for (uint i = 0; i < count; i++)
                {
                    if (monitors.GetMonitorDevicePathAt(i, out var path) != 0 || string.IsNullOrEmpty(path))
                    {
                        continue;
                    }

                    if (monitors.GetWallpaper(path, out var wallpaper) == 0)
                    {
                        o.PerMonitor[path] = wallpaper ?? "";
                    }
                }
            }

            // Status bit 2 marks a running slideshow.
            o.Slideshow = (o.Status & 2) != 0;
            if (monitors.GetSlideshowOptions(out var options, out var tick) == 0)
            {
                o.SlideshowOptions = options;
                o.SlideshowTick = tick;
            }

            if (o.Slideshow)
            {
                if (monitors.GetSlideshow(out var folderSet) == 0 && folderSet != null)
                {
                    folderSet.GetCount(out var folders);
                    for (uint f = 0; f < folders; f++)
                    {
                        if (folderSet.GetItemAt(f, out var folder) == 0
                            && folder.GetDisplayName(0x80058000u, out var path) == 0)
                        {
                            o.SlideshowFolders.Add(path);
                        }
                    }
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(monitors);
        }

        // Remember what we turned off, so Restore can turn it back on.
        foreach (var (key, name) in MarkNames)
        {
            try
            {
                using var view = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key);
                if (view?.GetValue(name) is int value)
                {
                    o.Marks[key + "|" + name] = value;
                }
            }
            catch
            {
                // Nothing to remember — a machine with no Spotlight has no such key.
            }
        }

        // Windows keeps the pictures it was shown, and its own menu fills its "Recent
        // backgrounds" row straight from them. Keep them, so Restore can hand the row back.
        try
        {
            using var history = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(WallpapersKey);
            // Only slots 0 to 4 are read; a missing key ends the loop at once.
            for (var i = 0; i < 5 && history != null; i++)
            {
                if (history.GetValue("BackgroundHistoryPath" + i) is string path)
                {
                    o.Recent["BackgroundHistoryPath" + i] = path;
                }
            }
        }
        catch
        {
            // Nothing to remember — the row comes back empty, which is what we found.
        }

        return o;
    }

    /// <summary>The states we turned off, and where to turn each back on.</summary>
    private static readonly (string key, string name)[] MarkNames =
    {
        (WallpapersKey, "BackgroundType"),
        (SpotlightKey, "EnabledState"),
    };

    public void Restore(Original original)
    {
        var monitors = Native.DesktopWallpaper();
        try
        {
            // The colour goes first so it shows behind any picture set next.
            Check(monitors.SetBackgroundColor(original.Colour), "set the background colour");
            // A slideshow whose folders could not be recorded falls through to the picture branch
            // below.
            if (original.Slideshow && original.SlideshowFolders.Count > 0)
            {
                // It was running its own slideshow, so start that again rather than
                // collapse it to one picture.
                var folders = new List<nint>();
                try
                {
                    foreach (var folder in original.SlideshowFolders)
                    {
                        if (Native.SHParseDisplayName(folder, 0, out var pidl, 0, out _) == 0)
                        {
                            // Each PIDL is owned here and freed in finally, whether or not the
                            // shell item array is built.
                            folders.Add(pidl);
                        }
                    }

                    if (folders.Count > 0
                        && Native.SHCreateShellItemArrayFromIDLists((uint)folders.Count,
                            folders.ToArray(), out var items) == 0)
                    {
                        Check(monitors.SetSlideshow(items), "set the slideshow");
                        monitors.SetSlideshowOptions(original.SlideshowOptions, original.SlideshowTick);
                    }
                }
                finally
                {
                    foreach (var pidl in folders)
                    {
                        Native.CoTaskMemFree(pidl);
                    }
                }
            }
            else
            {
                // What we found: one picture for all monitors when they all showed the same,
                // otherwise each monitor with its own picture.
                var same = original.PerMonitor.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() <= 1;
                var everyone = original.All != "" ? original.All
                    : original.PerMonitor.Values.FirstOrDefault(v => v != "") ?? "";
                if (same && everyone != "")
                {
                    Check(monitors.SetWallpaper(null, everyone), "set the picture");
                }
                else
                {
                    foreach (var (path, file) in original.PerMonitor)
                    {
                        if (file != "")
                        {
                            // Per-monitor failures are ignored, so one unplugged monitor does not
                            // stop the others being restored.
                            monitors.SetWallpaper(path, file);
                        }
                    }
                }
            }

            // The fit goes last, after the pictures are set.
            Check(monitors.SetPosition(original.Position), "set the fit");
            // Status bit 1 clear means the background was off, so it is switched off again after
            // being set.
            if ((original.Status & 1) == 0)
            {
                monitors.Enable(false);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(monitors);
        }

        // Turn back on what we turned off.
        foreach (var (key, value) in original.Marks)
        {
            try
            {
                // Mark keys were stored as "key|name"; the key paths hold no '|', so the split
                // yields exactly two parts.
                var parts = key.Split('|');
                using var write = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(parts[0]);
                // Each mark is written in its own try, so one failing value still lets the rest
                // and the recent row be restored.
                write.SetValue(parts[1], value, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                Log.Write("Restore mark: " + ex.Message);
            }
        }

        // Then the row of recent backgrounds.
        try
        {
            if (original.Recent.Count > 0)
            {
                using var history = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(WallpapersKey);
                foreach (var (name, path) in original.Recent)
                {
                    history.SetValue(name, path, Microsoft.Win32.RegistryValueKind.String);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("Restore recent backgrounds: " + ex.Message);
        }
    }
}

/// <summary>The fake desktop, for the tests. It takes what it is given and hands it back.</summary>
public sealed class SimDesktop : IDesktop
{
    public List<Display> Layout = new();
    public readonly Dictionary<string, string> Showing = new(StringComparer.OrdinalIgnoreCase);
    public readonly List<(string monitor, string file, int w, int h)> Calls = new();
    public Original Before = new() { All = @"C:\original\before.jpg", Position = 3, Colour = 0x336699 };
    public Original? Restored;
    public bool Fail;

    /// <summary>
    /// Mirrors the real ordering and renumbers from 1, so tests see the same indexes the real
    /// desktop gives.
    /// </summary>
    public IReadOnlyList<Display> Displays()
        => Layout.OrderBy(d => d.Bounds.L).ThenBy(d => d.Bounds.T)
            .Select((d, i) => d with { Index = i + 1 }).ToList();

    public void Set(Display display, string file)
    {
        if (Fail)
        {
            throw new InvalidOperationException("The simulated desktop was told to fail.");
        }

        if (!File.Exists(file))
        {
            throw new FileNotFoundException("The prepared picture is not there.", file);
        }

        Showing[display.Id] = file;
        Calls.Add((display.Id, file, display.W, display.H));
    }

    public string Current(Display display)
        => Showing.TryGetValue(display.Id, out var file) ? file : "";

    public Original Capture() => Before;

    public void Restore(Original original)
    {
        Restored = original;
        Showing.Clear();
    }

    /// <summary>A monitor in a machine's map, with its size, position and character.</summary>
    public static Display Monitor(string key, int l, int t, int w, int h, int dpi = 96,
        bool primary = false)
        => new("\\\\?\\SIM#" + key, key, $"{key} · {w} × {h}", new PxRect(l, t, w, h), dpi, primary, 0);

    /// <summary>
    /// A machine's monitors, one per line — <c>key, left, top, width, height, dpi</c>. The
    /// first is the primary. With none given, a single 1920 × 1080 monitor.
    /// </summary>
    public static SimDesktop Parse(string text)
    {
        var desktop = new SimDesktop();
        // Lines may be separated by newlines or semicolons; blank lines and lines starting with
        // '#' are skipped, and lines with fewer than five fields are ignored.
        foreach (var line in text.Split('\n', ';').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')))
        {
            var fields = line.Split(',').Select(x => x.Trim()).ToArray();
            if (fields.Length >= 5)
            {
                desktop.Layout.Add(Monitor(
                    fields[0], int.Parse(fields[1]), int.Parse(fields[2]),
                    int.Parse(fields[3]), int.Parse(fields[4]),
                    fields.Length > 5 ? int.Parse(fields[5]) : 96,
                    primary: desktop.Layout.Count == 0));
            }
        }

        if (desktop.Layout.Count == 0)
        {
            desktop.Layout.Add(Monitor("SIM1", 0, 0, 1920, 1080, primary: true));
        }

        return desktop;
    }
}
