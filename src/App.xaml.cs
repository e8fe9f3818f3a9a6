/*
 * Runs the tray application as one instance per session and routes every engine call through a
 * single job queue that one background thread drains in order. UI-thread code calls Do to queue
 * work. The engine thread builds a Snap and posts it back to the UI thread, which then stores it,
 * reschedules the due timer, updates the tray text and raises Refreshed. Timers, system events,
 * hotkeys, tray menu items and a named command pipe all feed that same queue. The licence state
 * decides whether the engine runs, whether hotkeys are bound and which commands are accepted. Quit
 * tears everything down once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Drawing;
using Microsoft.Win32;
using Mint.Client;
using Mural.Core;
using Mural.Ui;

namespace Mural
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Data and Engine stay null until OnStartup assigns them, so anything that reads them
        /// earlier sees null.
        /// </summary>
        public static Db Data { get; private set; } = null!;
        public static Engine Engine { get; private set; } = null!;
        /// <summary>
        /// Only the UI-thread callback in QueueSnapshot replaces this, and it assigns a whole new
        /// Snap each time.
        /// </summary>
        public static Snap Snap { get; internal set; } = Snap.Empty;
        /// <summary>
        /// Replaced by a scaled RealClock when --speed parses. Schedule reads its Scale.
        /// </summary>
        public static IClock Clock { get; private set; } = new RealClock();
        /// <summary>Raised on the UI thread when Snap has been refreshed.</summary>
        public static event Action? Refreshed;
        internal static void RaiseRefreshed() => Refreshed?.Invoke();
        public static bool Rendering { get; internal set; }
        public static bool MayRun => Licensing.Full;
        public static bool HasOriginal => Snap.HasOriginal;
        /// <summary>
        /// Before OnStartup creates the Hotkeys object, this returns a fresh empty set.
        /// </summary>
        public static IReadOnlyCollection<string> ShortcutsRefused
            => Me._hotkeys?.Refused ?? new HashSet<string>();
        public static bool Simulated { get; private set; }
        /// <summary>
        /// The cast holds only while this App is the running Application.
        /// </summary>
        private static App Me => (App)Current;

        /// <summary>The one place a UI thread touches the engine. UI calls never block on
        /// screen work and come back in the order they were asked.</summary>
        public static void Do(Action<Engine> work) => Me._jobs.Add(() => work(Engine));

        /// <summary>
        /// Unbounded, with the Work thread as its single consumer, so queued jobs run one at a time
        /// in the order they were added.
        /// </summary>
        private readonly BlockingCollection<Action> _jobs = new();
        /// <summary>
        /// A one-shot timer: its Tick stops it, and only Schedule sets its interval and starts it
        /// again.
        /// </summary>
        private readonly DispatcherTimer _due = new();
        private readonly DispatcherTimer _hourly = new() { Interval = TimeSpan.FromHours(1) };
        /// <summary>
        /// Debounces display changes: each DisplaySettingsChanged restarts it, so LayoutChanged
        /// runs once, 1.5 s after the last change in a burst.
        /// </summary>
        private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromSeconds(1.5) };
        private Mutex? _single;
        private MainWindow _window = null!;
        private NotifyIcon? _tray;
        private Hotkeys? _hotkeys;
        private Osd? _osd;
        private string? _themeOverride;
        /// <summary>
        /// Counts hourly ticks, so every sixth tick triggers a network licence check.
        /// </summary>
        private int _hours;
        /// <summary>
        /// Flags that are either 0 or 1, swapped with Interlocked, so that at most one snapshot job
        /// and one prepare-ahead job wait in the queue at a time.
        /// </summary>
        private int _aheadQueued, _snapQueued;
        /// <summary>
        /// The licence state last acted on. LicenceChanged and Hourly compare against it to spot a
        /// change between full and not full.
        /// </summary>
        private bool _wasFull;
        /// <summary>
        /// Set once by Quit. Schedule and the pipe thread read it and stop their work.
        /// </summary>
        private bool _quitting;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Closing the main window does not end the process: it keeps living in the tray until
            // Quit calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Exceptions on the UI thread are logged and marked handled, so the app keeps running.
            DispatcherUnhandledException += (_, ex) =>
            {
                Log.Write("UI: " + ex.Exception);
                ex.Handled = true;
            };

            // The Local\ prefix scopes the mutex and event names to the current session. first is
            // true only for the process that created the mutex.
            var key = "Local\\" + Paths.Instance;
            _single = new Mutex(true, key, out var first);
            // An auto-reset event shared by name. A second launch sets it, and each set wakes the
            // first copy's listener once.
            var show = new EventWaitHandle(false, EventResetMode.AutoReset, key + ".Show");

            // A second launch asks the running copy to show its window, unless it was
            // started at sign-in. (--shot is run by a copy that must coexist with the real one.)
            var shooting = Program.Arg(e.Args, "--shot") != null;
            // A later launch exits at once. A launch with --tray exits without showing anything,
            // so a sign-in start never brings up the window.
            if (!first && !shooting)
            {
                if (!e.Args.Contains("--tray")) show.Set();
                Shutdown();
                return;
            }

            // Only the first copy listens. WaitOne blocks off the UI thread, so ShowWindow is
            // posted to the dispatcher. As a background thread, the endless loop does not keep the
            // process alive.
            if (first) new Thread(() => { while (true) { show.WaitOne();
                Dispatcher.BeginInvoke(new Action(ShowWindow)); } }) { IsBackground = true }.Start();

            // Data must exist before ApplyTheme, because without --theme the theme comes from
            // Data.Settings.
            Data = new Db();
            Licensing.Reload();
            _themeOverride = Program.Arg(e.Args, "--theme");
            ApplyTheme();

            // --sim runs on a made-up desktop, and the real wallpaper is not touched; --speed runs
            // the clock faster.
            var sim = Program.Arg(e.Args, "--sim");
            Simulated = sim != null;
            IDesktop desktop = Simulated ? SimDesktop.Parse(sim) : new RealDesktop();
            // Parsed with the invariant culture so "2.5" means the same in every locale. If the
            // value is absent or unparseable, the default clock stays.
            if (double.TryParse(Program.Arg(e.Args, "--speed"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var speed)) Clock = new RealClock(speed);
            // Allowed reads Licensing.Full on each call, so the engine sees licence changes
            // without being rebuilt.
            Engine = new Engine(Data, desktop, new RealSurroundings(), Clock) { Allowed = () => Licensing.Full };

            _window = new MainWindow();
            // The engine may call Say from its own thread, so the text is posted to the UI thread.
            // The Osd is created on first use, and only if messages are enabled and the licence is
            // full.
            Engine.Say = text => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Data.Settings.ShowMessages && MayRun) (_osd ??= new Osd()).Say(text);
            }));
            Engine.Reveal = Ux.Reveal;
            Engine.Changed += QueueSnapshot;

            Engine.Shown += OnShown;
            // A library change queues a pump and then a snapshot, so the window and tray reflect
            // what the pump did.
            Engine.Library.Changed += () => Do(en => { en.Pump(); QueueSnapshot(); });
            Licensing.Changed += LicenceChanged;
            _wasFull = Licensing.Full;

            // Jobs queued before this thread starts simply wait in the collection. BelowNormal
            // priority keeps engine work behind the UI.
            new Thread(Work) { IsBackground = true, Name = "Mural engine",
                Priority = ThreadPriority.BelowNormal }.Start();
            _hotkeys = new Hotkeys();
            _hotkeys.Pressed += OnHotkey;

            var atSignIn = e.Args.Contains("--tray");
            // This is the first queued job. Apply decides whether the engine runs; only a running
            // engine scans, watches the library, reads the layout, handles sign-in and pumps.
            Do(en =>
            {
                en.Apply();
                if (!en.Running) return;
                en.Library.Scan();
                en.Library.Watch(true);
                en.LayoutChanged();
                if (atSignIn) en.SignedIn();
                en.Pump();
            });
            // Runs after _hotkeys is assigned, because ApplyHotkeys does nothing while it is null.
            ApplyHotkeys();
            SetupTray();
            StartCommandPipe();
            SettingsPage.AutostartFirstRun();

            // This forms the scheduling loop: the tick pumps and queues a snapshot, and the
            // snapshot's UI callback calls Schedule with the next due time.
            _due.Tick += (_, _) => { _due.Stop(); Do(en => { en.Pump(); QueueSnapshot(); }); };
            _hourly.Tick += (_, _) => Hourly();
            _hourly.Start();
            _settle.Tick += (_, _) => { _settle.Stop(); Do(en => en.LayoutChanged()); };
            SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            { ApplyTheme(); Do(en => en.Pump()); }));
            // Only an unlock reaches the engine. Other session switches are ignored.
            SystemEvents.SessionSwitch += (_, a) =>
            { if (a.Reason == SessionSwitchReason.SessionUnlock) Do(en => en.Unlocked()); };
            SystemEvents.DisplaySettingsChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            { _settle.Stop(); _settle.Start(); }));
            SystemEvents.PowerModeChanged += (_, _) => Do(en => { en.Pump(); QueueSnapshot(); });

            // At sign-in the window stays hidden. If the licence is stopped, a balloon explains
            // that instead; the tray already exists by this point.
            if (!atSignIn) ShowWindow();
            else if (!Licensing.Full) SayStopped();
            // Fire-and-forget: the task is not awaited, and it handles its own failures.
            LicenceBackground();
            // Queued twice so the pages are drawn after the first snapshot has reached the window.
            if (Program.Arg(e.Args, "--shot") is { } folder)
                Do(_ => Do(_ => Dispatcher.BeginInvoke(new Action(() => Shoot(folder)), DispatcherPriority.ContextIdle)));
        }

        /// <summary>Draws each page the user may open into FOLDER/key.png, then quits.</summary>
        private void Shoot(string folder)
        {
            // Rendering stays true for the rest of the process, which quits at the end of this
            // method.
            Rendering = true;
            System.IO.Directory.CreateDirectory(folder);
            // The keys are copied to a list before the loop starts navigating between pages.
            foreach (var key in _window.PageKeys.ToList())
            {
                _window.Go(key);
                // Forces measure and arrange, so ActualWidth and ActualHeight describe the newly
                // selected page before it is rendered.
                _window.UpdateLayout();
                var shell = (FrameworkElement)_window.Content;
                // At 96 dpi, one device-independent unit is one pixel, so the PNG's size equals
                // the shell's layout size.
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)shell.ActualWidth,
                    (int)shell.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(shell);
                var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                // using var closes each file at the end of its own iteration.
                using var file = System.IO.File.Create(System.IO.Path.Combine(folder, key + ".png"));
                png.Save(file);
            }
            Quit();
        }

        /// <summary>
        /// GetConsumingEnumerable blocks while the queue is empty. Nothing here calls
        /// CompleteAdding, so the loop ends only with the process. A throwing job is logged and
        /// later jobs still run.
        /// </summary>
        private void Work()
        {
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                try { job(); }
                catch (Exception ex) { Log.Write("Engine: " + ex); }
            }
        }

        /// <summary>Rebuilds the snapshot the UI draws from, in one atomic reference,
        /// so a page can never see half an update. Then looks for a change to prepare.</summary>
        private void QueueSnapshot()
        {
            // Coalesces requests: if a snapshot job is already queued, this returns. For example,
            // three Changed events before the job runs produce one snapshot.
            if (Interlocked.Exchange(ref _snapQueued, 1) == 1) return;
            _jobs.Add(() =>
            {
                // The flag is cleared before the snapshot is built, so a change that arrives
                // during the build queues a fresh job rather than being lost.
                Interlocked.Exchange(ref _snapQueued, 0);
                var en = Engine;
                var displays = en.Displays;
                // Only displays that currently show something go into the dictionary. BuildMenu
                // treats a missing key as "nothing from Mural yet".
                var shown = displays.Select(d => (d.Key, s: en.ShownOn(d.Key)))
                    .Where(x => x.s != null).ToDictionary(x => x.Key, x => x.s!);
                // When the engine is stopped, the saved setting is used rather than asking the
                // engine for the active collection.
                var active = en.Running ? en.ActiveCollection(Clock.Now) : Data.Settings.Collection;
                var next = new Snap(en.Running, en.Status(), displays, shown, active,
                    Data.Collection(active).Name, en.HasOriginal);
                // NextDue is read here on the engine thread and handed to the UI thread by value.
                var due = en.NextDue;

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Snap = next;
                    Schedule(due);
                    UpdateTray();
                    Refreshed?.Invoke();
                }));

                // Prepare-ahead is queued only when the engine runs and no such job is waiting. It
                // lands behind any jobs already in the queue.
                if (en.Running && Interlocked.Exchange(ref _aheadQueued, 1) == 0)
                    _jobs.Add(() =>
                    {
                        Interlocked.Exchange(ref _aheadQueued, 0);
                        // Preparing ahead is idle work, so it runs in background mode.
                        Native.BackgroundMode(true);
                        // The finally always leaves background mode. If PrepareAhead throws,
                        // TrimMemory is skipped and Work logs the exception.
                        try { en.PrepareAhead(); }
                        finally { Native.BackgroundMode(false); }
                        // Loading and decoding leave the process holding memory that
                        // belongs to work already finished.
                        Native.TrimMemory();
                    });
            });
        }

        private void Schedule(DateTime? due)
        {
            // Stopping first means a null due time or a quit leaves the timer stopped.
            _due.Stop();
            if (due is not { } when || _quitting) return;
            // The wait is divided by the speed so a scaled clock wakes sooner. The
            // floor keeps accelerated time from spinning the dispatcher.
            var scale = Clock is RealClock rc ? rc.Scale : 1.0;
            // The remaining time is divided by the clock scale. For example, 10 minutes ahead at
            // scale 60 gives a 10 s wait. Clocks other than RealClock use a scale of 1.
            var wait = TimeSpan.FromTicks((long)((when - Clock.Now).Ticks / scale));
            // A due time already passed gives a negative wait, which becomes 250 ms. A wait longer
            // than an hour is capped at one hour, and that tick then pumps and reschedules.
            _due.Interval = wait < TimeSpan.FromMilliseconds(250) ? TimeSpan.FromMilliseconds(250)
                : wait > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1)
                : wait;
            _due.Start();
        }

        private void OnShown(Display display, Pic pic, string file)
        {
            // Acts only when the setting is on, the display is the primary one, the desktop is
            // real and LockScreen reports it is possible.
            if (!Data.Settings.LockScreen || !display.Primary || Simulated
                || !LockScreen.Possible) return;
            try
            {
                // The lock screen's image before the first change is saved once. Later changes
                // never overwrite that saved value.
                if (Data.GetState("lock_original") == null)
                    Data.SetState("lock_original", LockScreen.Current());
                LockScreen.Set(file);
            }
            catch (Exception ex) { Log.Write("Lock screen: " + ex.Message); }
        }
        private void ApplyTheme() => Ui.Kit.ApplyTheme(_themeOverride ?? Data.Settings.Theme);

        private void LicenceChanged()
        {
            // Full is read on the calling thread, before the job is queued, and is used for the
            // balloon and _wasFull.
            var full = Licensing.Full;
            Do(en =>
            {
                var was = en.Running;
                en.Apply();
                // When Apply has just started the engine, it repeats the startup sequence from
                // OnStartup except the sign-in step.
                if (en.Running && !was) { en.Library.Scan(); en.Library.Watch(true); en.LayoutChanged(); en.Pump(); }
            });
            ApplyHotkeys();
            // The balloon appears only on a change from full to not full, not on every stopped
            // check.
            if (_wasFull && !full) SayStopped();
            _wasFull = full;
        }

        public static void ApplyHotkeys()
        {
            var hotkeys = Me._hotkeys;
            if (hotkeys == null) return;
            // A full licence binds the saved shortcuts. Any other state removes all bindings.
            if (Licensing.Full) hotkeys.Apply(Data.Settings.Hotkeys);
            else hotkeys.Clear();
        }

        private void SayStopped()
        {
            // Does nothing before SetupTray has created the tray icon. The balloon stays for 15 s.
            _tray?.ShowBalloonTip(15000, "Mural has stopped",
                Licensing.Status.Message + " Open Mural to enter a licence key. Your wallpaper stays as it is, and your collections are kept.",
                ToolTipIcon.Warning);
            Log.Write("Stopped: " + Licensing.ShortLabel(Licensing.Status));
        }

        private void Hourly()
        {
            Licensing.Reload();
            // If the reloaded state differs from the one last acted on, the current status is
            // passed again through Licensing.Set.
            if (Licensing.Full != _wasFull)
                Licensing.Set(Licensing.Status);
            _hours++;
            // With an hourly timer, this runs at hours 6, 12, 18 and so on. The returned task is
            // discarded.
            if (_hours % 6 == 0) _ = LicenceBackground();
        }

        /// <summary>Contacts the service once, then only applies what it says. A network failure
        /// leaves whatever state the user has already seen.</summary>
        private async Task LicenceBackground()
        {
            try
            {
                // A failed refresh skips the update check too, because both steps share this try
                // block.
                Licensing.Set((await Licensing.Client.RefreshAsync()).Status);

                // The update check waits a little after the licence refresh.
                await Task.Delay(TimeSpan.FromSeconds(20));
                // A found update is kept in PendingUpdate for the Licence page, and announced once
                // per check.
                var update = (await Licensing.Client.CheckForUpdateAsync()).Update;
                if (update != null)
                {
                    Licensing.PendingUpdate = update;
                    _tray?.ShowBalloonTip(10000, "Mural " + update.Version + " is available",
                        "Open Mural and go to Licence to install it.", ToolTipIcon.Info);
                }
            }
            catch (MintUnreachableException) { /* offline: nothing to apply, nothing to report */ }
            catch (Exception ex) { Log.Write("Licence check: " + ex.Message); }
        }

        /// <summary>Closes Mural so an installer can replace its files, through the same
        /// Quit the tray's Exit uses.</summary>
        public static void QuitForUpdate() => Me.Quit();

        private void ShowWindow()
        {
            _window.Show();
            // A minimized window is restored first, so Activate brings up a visible window.
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            _window.Activate();
        }

        private static string? PointerDisplay()
        {
            // If the cursor position cannot be read, the primary display's key is used.
            if (!Native.GetCursorPos(out var p)) return Snap.Displays.FirstOrDefault(d => d.Primary)?.Key;
            // Right and bottom edges are exclusive, so a point on a shared edge belongs to one
            // display. For example, with L=0 and R=1920, x=1920 falls on the next display.
            // Otherwise the fallback is the primary display, then the first one. With no displays,
            // the result is null.
            var hit = Snap.Displays.FirstOrDefault(d => p.X >= d.Bounds.L && p.X < d.Bounds.R && p.Y >= d.Bounds.T && p.Y < d.Bounds.B)
                ?? Snap.Displays.FirstOrDefault(d => d.Primary) ?? Snap.Displays.FirstOrDefault();
            return hit?.Key;
        }

        private void OnHotkey(string action)
        {
            // The bindings are cleared while the licence is stopped, so this is only a
            // race check: a message can arrive while they are being torn down.
            if (!Licensing.Full) return;
            var here = PointerDisplay();
            // Next and previous are limited to the pointer's display only when HotkeyScope is
            // "pointer". Otherwise a null scope is passed.
            var scope = Data.Settings.HotkeyScope == "pointer" ? here : null;
            switch (action)
            {
                case "next": Do(en => en.Next(scope)); break;
                case "previous": Do(en => en.Previous(scope)); break;
                // Favourite, ban and show always act on the pointer's display, and are skipped
                // when there is none. Unknown actions are ignored.
                case "favourite": if (here != null) Do(en => en.ToggleFavourite(here)); break;
                case "ban": if (here != null) Do(en => en.Ban(here)); break;
                // Reads Cfg.Paused when the job runs on the engine thread, so repeated presses
                // alternate correctly.
                case "pause": Do(en => en.SetPaused(!en.Cfg.Paused)); break;
                case "show": if (here != null) Do(en => en.ShowFile(here)); break;
            }
        }

        private void SetupTray()
        {
            var menu = new ContextMenuStrip();
            // The menu is rebuilt on every Opening, so it reflects the current Snap and licence.
            // It is also built once here, before the first open.
            menu.Opening += (_, _) => BuildMenu(menu);
            BuildMenu(menu);

            Icon? icon = null;
            // If extracting the icon fails, the generic application icon is used.
            try { icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
            _tray = new NotifyIcon { Text = "Mural", Visible = true, ContextMenuStrip = menu,
                Icon = icon ?? SystemIcons.Application };
            _tray.MouseClick += (_, a) => { if (a.Button == MouseButtons.Left) ShowWindow(); };
            // Both balloons shown by this class, the stopped one and the update one, point to the
            // Licence page.
            _tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window.Go("Licence"); };
        }

        private void UpdateTray()
        {
            if (_tray == null) return;
            var text = !Licensing.Full
                ? "Mural  ·  " + Licensing.ShortLabel(Licensing.Status) + "  ·  stopped"
                : "Mural  ·  " + Snap.Status;
            // Cuts the tooltip text to at most 63 characters.
            _tray.Text = text.Length > 63 ? text[..63] : text;
        }

        /// <summary>
        /// An unbound action gives an empty string, so the menu item shows no shortcut.
        /// </summary>
        private static string Key(string action)
            => Data.Settings.Hotkeys.TryGetValue(action, out var k) ? k : "";

        private void BuildMenu(ContextMenuStrip menu)
        {
            menu.Items.Clear();
            if (!Licensing.Full)
            {
                menu.Items.Add("Open Mural", null, (_, _) => ShowWindow());
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(new ToolStripMenuItem(Licensing.ShortLabel(Licensing.Status) + ": Mural has stopped") { Enabled = false });
            }
            else
            {
                // Built from the snapshot the UI thread already holds: the engine is not free
                // to ask its own questions from here.
                var s = Snap;
                // Captured when the menu is built. Clicking sends the opposite of what the item
                // showed, even if the state changed since.
                var paused = Data.Settings.Paused;
                menu.Items.Add(new ToolStripMenuItem("Next picture", null,
                    (_, _) => Do(en => en.Next())) { ShortcutKeyDisplayString = Key("next") });
                menu.Items.Add(new ToolStripMenuItem("Previous picture", null,
                    (_, _) => Do(en => en.Previous())) { ShortcutKeyDisplayString = Key("previous") });
                menu.Items.Add(new ToolStripMenuItem(paused ? "Resume" : "Pause", null,
                    (_, _) => Do(en => en.SetPaused(!paused))) { ShortcutKeyDisplayString = Key("pause") });
                menu.Items.Add(new ToolStripSeparator());

                foreach (var d in s.Displays)
                {
                    // Copied into a local so each handler targets its own display.
                    var key = d.Key;
                    if (!s.Shown.TryGetValue(key, out var sh))
                    {
                        menu.Items.Add(new ToolStripMenuItem($"Display {d.Index}: nothing from Mural yet")
                        { Enabled = false });
                        continue;
                    }
                    // Uses the containing folder's name. For "D:\Pics\Sea\a.jpg" this gives "Sea".
                    // When that name is empty, as for a file at a drive root, it falls back to the
                    // full directory path.
                    var where = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(sh.Path) ?? "")
                                is { Length: > 0 } folder ? folder : System.IO.Path.GetDirectoryName(sh.Path) ?? "";
                    // WinForms treats & in menu text as a mnemonic marker, so it is doubled to
                    // show literally.
                    var image = new ToolStripMenuItem($"Display {d.Index}: {System.IO.Path.GetFileName(sh.Path)}  ·  {where}".Replace("&", "&&"));
                    // An unknown picture is shown as not favourite.
                    var isFav = Data.Picture(sh.PicId)?.Favourite ?? false;
                    image.DropDownItems.Add(new ToolStripMenuItem("Favourite", null,
                        (_, _) => Do(en => en.ToggleFavourite(key))) { Checked = isFav, ShortcutKeyDisplayString = Key("favourite") });
                    image.DropDownItems.Add(new ToolStripMenuItem("Never show this again", null,
                        (_, _) => Do(en => en.Ban(key))) { ShortcutKeyDisplayString = Key("ban") });
                    image.DropDownItems.Add(new ToolStripMenuItem("Show me this file", null,
                        (_, _) => Do(en => en.ShowFile(key))) { ShortcutKeyDisplayString = Key("show") });
                    if (s.Displays.Count > 1)
                        image.DropDownItems.Add("Next picture on this display", null,
                            (_, _) => Do(en => en.Next(key)));
                    menu.Items.Add(image);
                }

                menu.Items.Add(new ToolStripSeparator());
                var pick = new ToolStripMenuItem("Switch collection");
                // Db.All comes first, ahead of the saved collections. The check mark follows the
                // snapshot's collection.
                foreach (var c in new[] { Db.All }.Concat(Data.Collections()))
                {
                    var id = c.Id;
                    pick.DropDownItems.Add(new ToolStripMenuItem(c.Name.Replace("&", "&&"), null,
                        (_, _) => Do(en => en.UseCollection(id))) { Checked = id == s.Collection });
                }
                menu.Items.Add(pick);
                menu.Items.Add("Open Mural", null, (_, _) => ShowWindow());
            }

            menu.Items.Add(new ToolStripSeparator());
            // Exit is present whatever the licence state.
            menu.Items.Add("Exit", null, (_, _) => Quit());
        }

        private void Quit()
        {
            // A second call, from the tray or QuitForUpdate, does nothing.
            if (_quitting) return;
            _quitting = true;
            // The timers stop first, so they queue no more work while teardown runs.
            _due.Stop(); _hourly.Stop();
            _hotkeys?.Dispose();
            Engine.Library.Dispose();
            _osd?.Close();
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
            // Quitting is set before Close is called.
            _window.Quitting = true;
            _window.Close();
            _single?.Dispose();
            Shutdown();
        }

        private void StartCommandPipe()
        {
            new Thread(() =>
            {
                while (!_quitting)
                {
                    try
                    {
                        // Only one pipe instance exists at a time, limited to the current user.
                        // Each connection carries one request line and gets one reply line.
                        using var server = new System.IO.Pipes.NamedPipeServerStream(
                            Paths.Instance + ".cmd", System.IO.Pipes.PipeDirection.InOut, 1,
                            System.IO.Pipes.PipeTransmissionMode.Byte,
                            System.IO.Pipes.PipeOptions.CurrentUserOnly);
                        server.WaitForConnection();
                        using var reader = new System.IO.StreamReader(server, leaveOpen: true);
                        using var writer = new System.IO.StreamWriter(server, leaveOpen: true) { AutoFlush = true };
                        var line = reader.ReadLine();
                        // A client that disconnects without sending a line is dropped, and the
                        // loop waits for the next one.
                        if (line == null) continue;
                        string reply;
                        try
                        {
                            // The request is a JSON array of strings. A JSON null becomes an empty
                            // argument list.
                            var args = System.Text.Json.JsonSerializer.Deserialize<string[]>(line) ?? Array.Empty<string>();
                            var done = new TaskCompletionSource<string>();
                            // Status is reported even while stopped: a script asking whether Mural
                            // is running is asking after something that happens when the licence
                            // does not. Every other command is refused.
                            _jobs.Add(() =>
                            {
                                // Runs on the engine thread, so the licence check and the command
                                // see the same engine state as other jobs.
                                try { done.SetResult(!Licensing.Full && args.FirstOrDefault() != "status"
                                    ? "refused: " + Licensing.ShortLabel(Licensing.Status)
                                    : Engine.Command(args)); }
                                catch (Exception ex) { done.SetResult("error: " + ex.Message); }
                            });
                            // Waits up to 30 s. On timeout the job stays queued and still runs
                            // later, but its result is discarded.
                            reply = done.Task.Wait(30000) ? done.Task.Result : "error: Mural is busy";
                        }
                        catch (Exception ex) { reply = "error: " + ex.Message; }
                        // Line endings are replaced, so a multi-line result still reaches the
                        // client as one line.
                        writer.WriteLine(reply.ReplaceLineEndings(" "));
                        // Waits until the client has read the reply before the pipe is disposed.
                        server.WaitForPipeDrain();
                    }
                    catch (Exception ex)
                    {
                        // Failures during quitting are not logged. The pause keeps repeated
                        // failures from spinning the loop.
                        if (!_quitting) Log.Write("Command pipe: " + ex.Message);
                        Thread.Sleep(500);
                    }
                }
            }) { IsBackground = true, Name = "Mural commands" }.Start();
        }
    }
}
