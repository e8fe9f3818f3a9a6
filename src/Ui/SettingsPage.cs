/*
 * Builds the settings page and the small UI helpers, the thumbnail loader and the on-screen
 * message used across the app. SettingsPage.Shown rebuilds the whole page from App.Data.Settings
 * each time it runs. Each control writes its change through App.Data.Change, and some then call
 * Shown again so the page reflects the new state. Slow work such as restoring the wallpaper,
 * clearing the cache or setting the lock screen runs inside App.Do. Its result is posted back
 * through a Dispatcher, because the TextBlocks it updates belong to the screen thread. Thumbs
 * makes thumbnails on disk, at most two at a time, and keeps them in memory through weak
 * references.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Mural.Core;

namespace Mural.Ui;

/// <summary>
/// Has no state between builds apart from the three note fields. Everything else is recreated on
/// each Shown.
/// </summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>
    /// Per-user Run key. A value named "Mural" there is what makes Windows start the program at
    /// sign-in.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The notes are fields rather than locals, so text written by an earlier action survives the
    /// rebuild that Shown does.
    /// </summary>
    readonly TextBlock _restoreNote = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _cacheNote = Kit.T("", 12.5, Kit.Dim);
    /// <summary>
    /// Written only by RestoreLock, which then calls Shown. Its message therefore stays visible
    /// under the rebuilt lock section.
    /// </summary>
    readonly TextBlock _lockNote = Kit.T("", 12.5, Kit.Dim, wrap: true);

    /// <summary>
    /// The action names are the keys into Settings.Hotkeys and the entries matched against
    /// App.ShortcutsRefused. The array order is the order of the rows.
    /// </summary>
    static readonly (string action, string label)[] Actions =
    {
        ("next", "Next picture"), ("previous", "Previous picture"), ("favourite", "Favourite the picture on the display the mouse is on"),
        ("ban", "Never show that picture again"), ("pause", "Pause or resume"), ("show", "Show me that picture's file"),
    };

    public override string Title => "Settings";

    /// <summary>
    /// Replaces Content wholesale on every call. It is called again after a shortcut change and
    /// after a lock-screen restore, so the checkbox states and the refused warnings always come
    /// from current data.
    /// </summary>
    public override void Shown()
    {
        // Nothing else is built when the app may not run, so the page stays empty.
        if (!App.MayRun) { Content = null; return; }

        var s = App.Data.Settings;
        // Read once per build. A warning appears or disappears only when Shown runs again after
        // App.ApplyHotkeys.
        var refused = App.ShortcutsRefused;

        // --- keyboard ---------------------------------------------------------------
        var keys = new StackPanel();
        foreach (var (action, label) in Actions)
        {
            var labelText = Kit.T(label, 13);
            labelText.Width = 360;
            var row = Kit.Row(10,
                labelText,
                Ux.ShortcutBox(s.Hotkeys.GetValueOrDefault(action, ""), text => {
                    App.Data.Change(set => set.Hotkeys[action] = text);
                    App.ApplyHotkeys();
                    // Queued rather than called directly, so the page is replaced only after the
                    // box's own key handler has returned.
                    Dispatcher.BeginInvoke(new Action(Shown)); // redraw, now with any warnings
                }));
            if (refused.Contains(action))
                row.Children.Add(Kit.T("Already taken by Windows or another program", 12, Kit.Watch));
            row.Margin = new Thickness(0, 0, 0, 8);
            keys.Children.Add(row);
        }

        // Only a stored "pointer" selects the second pill. Anything else, including an unset
        // value, shows "every display", and choosing it writes "all".
        keys.Children.Add(Kit.Row(10,
            Kit.T("Next and previous change",
                13),
            Kit.Pills(new[] { ("every display", 0), ("only the display the mouse is on", 1) },
                s.HotkeyScope == "pointer" ? 1 : 0,
                v => App.Data.Change(set => set.HotkeyScope = v == 1 ? "pointer" : "all"))));

        keys.Children.Add(Top(Ux.Note("Click a box and press the keys you want; Backspace clears it. The shortcuts work from anywhere while Mural is running."), 8));

        // --- general ----------------------------------------------------------------
        var themes = new[] { "system", "light", "dark" };
        // The autostart box reads the registry rather than the settings. It is disabled when
        // Paths.Overridden, matching SetAutostart, which does nothing then.
        var general = Kit.Stack(10,
            Enabled(Opt.Check("Start Mural when I sign in to Windows", AutostartOn(), SetAutostart), !Paths.Overridden),
            Opt.Check("Show a short message when a shortcut is used", s.ShowMessages, on => App.Data.Change(c => c.ShowMessages = on)),
            Kit.Row(10, Kit.T("Look", 13),
                Kit.Pills(new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) }, Math.Max(0, Array.IndexOf(themes, s.Theme)),
                    v => { App.Data.Change(c => c.Theme = themes[v]); Kit.ApplyTheme(themes[v]); })));

        // --- lock screen ------------------------------------------------------------
        // Only where it can work at all and not in a test run.
        UIElement lockBox = null;
        // When this is false, lockBox stays null and the Lock screen section is left out further
        // down.
        if (LockScreen.Possible && !App.Simulated)
        {
            lockBox = Kit.Stack(10,
                Opt.Check("Also put the main display's picture on the lock screen", s.LockScreen,
                    on => App.Data.Change(c => c.LockScreen = on)),
                Ux.Note("Best effort: Windows shows the picture on the lock screen from the next change on. " +
                    "Turning this on switches the lock screen from Windows Spotlight or a slideshow to a picture; " +
                    "Mural cannot switch Spotlight back on for you (Settings › Personalisation › Lock screen can)."),
                Kit.Row(10,
                    Ux.Ghost("Put back the lock screen picture from before Mural", RestoreLock),
                    _lockNote));
        }

        // --- restore ----------------------------------------------------------------
        // A restore's result (green or red) stays; the default text is written only over the default.
        if (_restoreNote.Foreground == Kit.Dim) _restoreNote.Text = App.HasOriginal
            ? "Mural remembers how your desktop was before it first changed it: the wallpaper on each monitor, the fit and the background colour."
            : "Mural has not changed your wallpaper yet, so there is nothing to put back.";
        // The restore button is disabled until something has been recorded, though the note still
        // explains why.
        var restore = Kit.Stack(10,
            _restoreNote,
            Kit.Row(0, Enabled(Ux.Ghost("Restore my original wallpaper", () => RestoreOriginal(_restoreNote)), App.HasOriginal)),
            Ux.Note("Puts back exactly what was there before Mural and pauses Mural, so it stays that way until you resume."));

        // --- cache ------------------------------------------------------------------
        var cache = Kit.Stack(10,
            Kit.T("Thumbnails and pictures prepared ahead of time. Mural keeps this small by itself; the pictures on your desktop now are kept separately and are not affected.",
                12.5, Kit.Dim, wrap: true),
            Kit.Row(12,
                Ux.Ghost("Empty the cache", () => App.Do(en => {
                    // Runs inside App.Do. The freed size is passed to the note through the
                    // Dispatcher because the TextBlock lives on the screen thread.
                    var freed = en.ClearCache();
                    Dispatcher.BeginInvoke(() => _cacheNote.Text = "Freed " + Opt.Size(freed) + ".");
                })),
                _cacheNote));

        // --- about ------------------------------------------------------------------
        var about = Kit.Stack(8,
            Kit.T("Mural shows only pictures from your own folders; this version has no online picture sources. " +
                  "The only things it ever contacts are the Mintmark store, to check the licence and to look for a new version. " +
                  "Your pictures, their names and your location never leave this PC.",
            12.5, Kit.Dim, wrap: true));

        // Section order on the page. The lock screen section sits between General and the restore
        // section only when it exists.
        var boxes = new List<UIElement>
        {
            Kit.Titled("Keyboard shortcuts", keys),
            Kit.Titled("General", general),
        };
        if (lockBox != null) boxes.Add(Kit.Titled("Lock screen", lockBox));
        boxes.Add(Kit.Titled("Your original wallpaper", restore));
        boxes.Add(Kit.Titled("Cache", cache));
        boxes.Add(Kit.Titled("Privacy", about));

        Content = Kit.Stack(14, boxes.ToArray());
    }

    /// <summary>
    /// Both helpers set a property and return the same element, so they can be used inline inside
    /// Kit.Stack or Kit.Row calls.
    /// </summary>
    static T Top<T>(T e, double gap) where T : FrameworkElement { e.Margin = new Thickness(0, gap, 0, 0); return e; }
    static T Enabled<T>(T e, bool on) where T : UIElement { e.IsEnabled = on; return e; }

    /// <summary>Puts back what was there before. Shared with the command line.</summary>
    public static void RestoreOriginal(TextBlock note)
    {
        // Takes the dispatcher from the caller's TextBlock, so any note, on this page or
        // elsewhere, gets its update on its own thread.
        var dispatcher = note.Dispatcher;
        App.Do(en => { // off the screen thread: it may take a moment
            string text; bool ok = true;
            try
            {
                var done = en.RestoreOriginal();
                // A null result means nothing was recorded to restore. Otherwise the returned
                // description is placed in the message.
                text = done == null ? "There is nothing to put back: Mural has not changed your wallpaper." : "Your desktop is back to " + done + ". Mural is paused.";
            }
            catch (Exception error)
            {
                // Failures are logged and shown in red rather than thrown out of the background
                // work.
                ok = false; text = "Windows would not restore the wallpaper: " + error.Message;
                Log.Write(text);
            }
            // Setting Good or Bad also stops Shown from putting the default text back, because the
            // colour is no longer Kit.Dim.
            dispatcher.BeginInvoke(() => { note.Text = text; note.Foreground = ok ? Kit.Good : Kit.Bad; });
        });
    }

    /// <summary>Gives the lock screen back the picture it had before Mural put its own there.</summary>
    void RestoreLock()
    {
        // A missing state value becomes "", which leads to the "has not changed" message below.
        var original = App.Data.GetState("lock_original") ?? "";
        // It is recorded as an address; an old install may have kept a raw path.
        string path = System.Uri.TryCreate(original, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : original;
        // Nothing is changed in either case. The message only tells apart "never recorded" from
        // "recorded but the file is gone".
        if (path == "" || !File.Exists(path))
        {
            _lockNote.Text = original == "" ? "Mural has not changed the lock screen." : "The earlier picture is no longer on this PC; choose one in Windows Settings.";
            return;
        }
        // Switch the option off too, or it would put Mural's picture back.
        App.Data.Change(c => c.LockScreen = false);
        App.Do(_ => {
            string text;
            try { LockScreen.Set(path); text = "Put back, and the switch above is now off."; }
            catch (Exception error) { text = "Windows refused: " + error.Message; }
            // Shown is rebuilt so the lock screen checkbox appears unticked. The note keeps its
            // text because it is a field.
            Dispatcher.BeginInvoke(() => { _lockNote.Text = text; Shown(); });
        });
    }

    // --- autostart ------------------------------------------------------------------

    public static bool AutostartOn()
    {
        // A missing key gives null, which reads as off.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Mural") != null;
    }

    public static void SetAutostart(bool on)
    {
        // Matches the disabled checkbox: with overridden paths the registry is never touched.
        if (Paths.Overridden) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a location containing spaces stays one argument. Turning it
            // off when no value exists is not an error, and any registry failure is only logged.
            if (on) key.SetValue("Mural", "\"" + Environment.ProcessPath + "\" --tray");
            else key.DeleteValue("Mural", throwOnMissingValue: false);
        }
        catch (Exception e) { Log.Write("Autostart: " + e.Message); }
    }

    /// <summary>On the first run only, ask Windows to start Mural with you.</summary>
    public static void AutostartFirstRun()
    {
        // The marker is written before SetAutostart runs. A failed attempt is therefore not
        // retried on later starts, and a user who turns autostart off is not overridden.
        if (Paths.Overridden || App.Data.GetState("autostart_set") != null) return;
        App.Data.SetState("autostart_set", "1");
        SetAutostart(true);
    }
}

/// <summary>The pieces every page and dialog here is built from.</summary>
public static class Ux
{
    // --- buttons and fields ---------------------------------------------------------

    public static Button Ghost(string text, Action click)
    {
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("Ghost"), VerticalAlignment = VerticalAlignment.Center };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// The same as Kit.Btn but vertically centred, so it lines up with labels and fields in a
    /// Kit.Row.
    /// </summary>
    public static Button Main(string text, Action click)
    {
        var b = Kit.Btn(text, click);
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    public static TextBox Field(string text, double width) =>
        new() { Text = text, Width = width, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };

    public static TextBlock Note(string text) => Kit.T(text, 12, Kit.Faint, wrap: true);

    // --- dialogs --------------------------------------------------------------------

    /// <summary>Paints a window's title bar to match the theme. Best effort: older
    /// releases of Windows ignore it.</summary>
    public static void DarkTitle(Window w)
    {
        try
        {
            var handle = new WindowInteropHelper(w).Handle;
            // The handle is zero until the window's source exists. That is why Dialog calls this
            // from SourceInitialized.
            if (handle == nint.Zero) return;
            // Passed by reference as a 4-byte int. A nonzero return from the first call is what
            // triggers the second attempt.
            var dark = Kit.IsDark ? 1 : 0;
            // Ask for attribute 20 and, where a build refuses it, for 19.
            if (Native.DwmSetWindowAttribute(handle, 20, ref dark, 4) != 0)
                Native.DwmSetWindowAttribute(handle, 19, ref dark, 4);
        }
        catch { }
    }

    /// <summary>A small window holding the given content, that follows the theme.</summary>
    public static Window Dialog(string title, UIElement content, double width)
    {
        // Width is fixed and height follows the content. With NoResize the user cannot change
        // either.
        var w = new Window { Title = title, Width = width, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Background = Kit.Bg, FontFamily = new FontFamily("Segoe UI"), WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, UseLayoutRounding = true };
        w.Content = new Border { Padding = new Thickness(22), Child = content };
        var owner = App.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        // CenterOwner needs a visible owner. Otherwise, for example when only the tray is running,
        // the dialog centres on the screen.
        if (owner != null && owner.IsVisible) w.Owner = owner; else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Follows the theme once it is on screen, like the rest of the app.
        w.SourceInitialized += (_, _) => DarkTitle(w);

        // Esc closes it, like any dialog.
        w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        return w;
    }

    /// <summary>Asks for one line of text. Null if cancelled.</summary>
    public static string Ask(string title, string question, string initial = "")
    {
        var box = Field(initial, 360);
        string answer = null;
        Window w = null;
        // The button lambdas read w only when clicked, after it has been assigned below, so the
        // null at creation is never used.
        var content = Kit.Stack(14, Kit.T(question, 13, wrap: true), box,
            Kit.Row(0, Main("OK", () => { if (box.Text.Trim() == "") return; answer = box.Text.Trim(); w.Close(); }),
                        Ghost("Cancel", () => w.Close())));
        w = Dialog(title, content, 420);
        // Enter works like OK. Blank or all-space text is ignored by both, and the answer is
        // trimmed. Closing with Esc, the title bar or Cancel leaves null.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { if (box.Text.Trim() == "") return; answer = box.Text.Trim(); w.Close(); } };
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        w.ShowDialog();
        return answer;
    }

    public static bool Confirm(string title, string question, string yes = "Yes")
    {
        // True only when the yes button closed the window. Esc, Cancel or the title bar all return
        // false.
        var ok = false;
        Window w = null;
        var content = Kit.Stack(16, Kit.T(question, 13, wrap: true),
            Kit.Row(0, Main(yes, () => { ok = true; w.Close(); }), Ghost("Cancel", () => w.Close())));
        w = Dialog(title, content, 440);
        w.ShowDialog();
        return ok;
    }

    /// <summary>Finds a picture in File Explorer, selected.</summary>
    public static void Reveal(string path)
    {
        try
        {
            // Explorer is started directly with /select and the quoted path. The Process object is
            // disposed at once without waiting for Explorer.
            var psi = new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception e) { Log.Write("Show file: " + e.Message); }
    }

    public static string PickFolder(string title)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = title };
        // ShowDialog returns a nullable bool, so only an explicit true yields the folder. A cancel
        // gives null.
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    // --- thumbnails ------------------------------------------------------------------

    /// <summary>A rounded cell showing a picture's thumbnail filling it without distortion.</summary>
    public static Border Thumb(Pic pic, double width, double height, double corner = 8)
    {
        // UniformToFill crops the longer side instead of distorting, and the image is centred, so
        // the middle of the picture shows.
        var img = new Image { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

        var border = new Border { Width = width, Height = height, CornerRadius = new CornerRadius(corner), Background = Kit.Panel2, ClipToBounds = true, Child = img };
        // CornerRadius does not clip a Border's child, so a rounded clip of the same size cuts the
        // image corners.
        border.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, width, height), corner, corner);

        // With no picture, the cell stays as a plain Panel2 square. Load may call back immediately
        // from memory or later from the background.
        if (pic != null) Thumbs.Load(pic, bmp => img.Source = bmp);
        return border;
    }

    /// <summary>A box that records the key combination pressed in it and ignores
    /// what the keyboard would type normally.</summary>
    public static TextBox ShortcutBox(string text, Action<string> changed)
    {
        // The text parameter is reassigned on each change, so losing focus later restores the
        // latest combination and not the first.
        var box = new TextBox { Text = text == "" ? "None" : text, Width = 190, IsReadOnly = true, Cursor = System.Windows.Input.Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
        box.GotKeyboardFocus += (_, _) => box.Text = "Press the keys…";
        box.LostKeyboardFocus += (_, _) => { if (box.Text == "Press the keys…") box.Text = text == "" ? "None" : text; };

        box.PreviewKeyDown += (_, e) =>
        {
            // Marked handled so no key reaches the TextBox or triggers other bindings while the
            // box has focus.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey. For
            // example, Alt+F gives F.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Backspace and Delete clear it; Escape leaves it as it was.
            if (key is Key.Back or Key.Delete or Key.Escape)
            {
                // Only Backspace and Delete report "" to the caller. Escape just redisplays the
                // previous value.
                if (key != Key.Escape) { text = ""; changed(""); }
                box.Text = text == "" ? "None" : text;
                Keyboard.ClearFocus();
                return;
            }

            var combo = Hotkeys.Describe(Keyboard.Modifiers, key);
            if (combo == "") return; // a lone modifier: wait for the rest
            text = combo;
            box.Text = combo;
            changed(combo);
            Keyboard.ClearFocus();
        };
        return box;
    }
}

/// <summary>Small thumbnails, kept on disk and, while in use, in memory.</summary>
public static class Thumbs
{
    /// <summary>
    /// Keyed by thumbnail file path. Weak references let unused bitmaps be collected, and a later
    /// Load then reads them from disk again.
    /// </summary>
    static readonly ConcurrentDictionary<string, WeakReference<BitmapSource>> Memory = new();
    /// <summary>
    /// Allows two loads at once. Every waiter releases in finally, including on the early returns.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(2);

    /// <summary>
    /// The name combines Id with the last eight digits of Modified. For example, 638400000012345678
    /// gives 12345678. A changed picture therefore gets a new file name.
    /// </summary>
    public static string FileFor(Pic p) => Path.Combine(Paths.ThumbDir, $"{p.Id}-{(ulong)p.Modified % 100000000}.jpg");

    public static void Load(Pic pic, Action<BitmapSource> ready)
    {
        var file = FileFor(pic);

        // A memory hit calls ready synchronously on the caller's thread.
        if (Memory.TryGetValue(file, out var weak) && weak.TryGetTarget(out var cached)) { ready(cached); return; }

        // Captured before Task.Run, because CurrentDispatcher inside the pool thread would be a
        // different one.
        var dispatcher = Dispatcher.CurrentDispatcher;

        // Make one if it does not exist yet. Only a couple at a time, so opening
        // the page does not decode everything in the library at once.
        _ = Task.Run(async () =>
        {
            await Gate.WaitAsync();
            try
            {
                if (!File.Exists(file))
                {
                    // When the app may not run, no new thumbnail is made. Existing files are still
                    // loaded.
                    if (!App.MayRun) return;
                    Mural.Core.Imaging.Thumb(pic.Path, file, 360);
                }

                var bmp = Mural.Core.Imaging.Load(file, 0);
                // A null bitmap or any exception leaves ready uncalled, so the cell keeps its
                // placeholder background.
                if (bmp == null) return;
                Memory[file] = new WeakReference<BitmapSource>(bmp);
                // Background priority keeps a flood of thumbnails from delaying input and layout.
                dispatcher.BeginInvoke(() => ready(bmp), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
            finally { Gate.Release(); }
        });
    }
}

/// <summary>The message at the corner when a shortcut is used.</summary>
public sealed class Osd : Window
{
    readonly TextBlock _text;
    readonly System.Windows.Threading.DispatcherTimer _timer;
    /// <summary>
    /// Set once the extended window styles have been applied to the native handle.
    /// </summary>
    bool _made;

    public Osd()
    {
        _text = new TextBlock { FontSize = 14, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 620 };
        _timer = new System.Windows.Threading.DispatcherTimer();

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;     // showing it never takes the keyboard away
        Topmost = true;
        Focusable = false;
        IsHitTestVisible = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Starts far off screen, so the first Show does not flash at a default spot before Say
        // moves it.
        Left = Top = -30000;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");

        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(235, 22, 26, 34)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 12, 22, 12),
            Child = _text,
            BorderBrush = Kit.Accent,
            BorderThickness = new Thickness(1),
        };

        // One-shot timer: each tick stops it and hides the window until the next Say.
        _timer.Tick += (_, _) => { _timer.Stop(); Hide(); };
    }

    public void Say(string message)
    {
        if (!_made)
        {
            const int GWL_EXSTYLE = -20;
            const long WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_LAYERED = 0x80000;
            _made = true;
            var handle = new WindowInteropHelper(this).EnsureHandle();
            // Adds the Win32 extended styles for click-through, tool window (kept out of Alt+Tab),
            // no activation and layered. EnsureHandle creates the handle without showing the
            // window.
            long ex = Native.GetWindowLongPtr(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_LAYERED;
            Native.SetWindowLongPtr(handle, GWL_EXSTYLE, (nint)ex);
        }

        _text.Text = message;
        if (!IsVisible) Show(); // the first Show() is what places it; it has no size before then
        // Forces layout so ActualWidth and ActualHeight fit the new message before centring.
        UpdateLayout();

        var work = SystemParameters.WorkArea;
        // Centred in the primary display's work area, 56 units above its bottom edge, so it clears
        // the taskbar.
        Left = work.Left + (work.Width - ActualWidth) / 2;
        Top = work.Bottom - ActualHeight - 56;

        // Restarting the timer means a new message gets its full time even if an earlier one was
        // still showing.
        _timer.Stop();
        // 1600 ms plus 45 per character, kept between 2 and 7 seconds. For example, 20 characters
        // give 2500 ms, 5 give 2000 and 200 give 7000.
        _timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(1600 + message.Length * 45, 2000, 7000));
        _timer.Start();
    }
}
