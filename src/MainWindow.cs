/*
 * Builds the main window: a left column with one radio button per page, a status footer and a
 * licence label, and a right column with the chosen page's title above a scroll viewer. Navigation
 * runs Go, then the button's IsChecked, then its Checked handler, then Show, which moves the page
 * into the scroll viewer. ShowState reads the licence status and the app's snapshot to fill the
 * footer; without a full licence it hides every page button but Licence and moves to that page.
 * Licence changes, app refreshes and visibility changes all reach ShowState through Refresh, which
 * batches them on the dispatcher.
 */
using System.Windows;
using Microsoft.Win32;

using Mint.Client;
using Mural.Core;
using Mural.Ui;

namespace Mural;

/// <summary>
/// Mural on Windows: the main window, with the pages on the left and the one shown on the right.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// Both dictionaries use the keys given to AddPage; Show and ShowState index the "Licence" key
    /// directly, so that page must always be added.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = [];
    readonly Dictionary<string, System.Windows.Controls.RadioButton> _nav = [];
    readonly System.Windows.Controls.ScrollViewer _scroll = new() { VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, Padding = new Thickness(26, 0, 14, 0) };
    readonly System.Windows.Controls.TextBlock _title = Kit.T("", 22, null, true, false);
    readonly System.Windows.Controls.TextBlock _status = Kit.T("Starting…", 12, Kit.Dim, false, true), _licence = Kit.T("", 12, Kit.Dim, true, false);
    /// <summary>
    /// Toggles the engine's paused setting through App.Do; ShowState changes its text between Pause
    /// and Resume and hides it without a full licence.
    /// </summary>
    readonly System.Windows.Controls.TextBlock _pause = Kit.Link("Pause", () => App.Do(en => en.SetPaused(!en.Cfg.Paused)));
    readonly System.Windows.Shapes.Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);
    PageBase _current;
    /// <summary>
    /// Set while a dispatched ShowState is pending, so that repeated Refresh calls queue only one.
    /// </summary>
    bool _refreshing;

    /// <summary>True once the user has chosen Quit; closing the window otherwise keeps the picture running.</summary>
    public bool Quitting;

    public MainWindow()
    {
        Title = "Mural"; Width = 1180; Height = 820; MinWidth = 980; MinHeight = 600;
        Background = Kit.Bg; FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen; UseLayoutRounding = true;
        System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);

        AddPage("Now", "\uE7F4", new NowPage());
        AddPage("Pictures", "\uEB9F", new PicturesPage());
        AddPage("Collections", "\uE8FD", new CollectionsPage());
        AddPage("Fit", "\uE740", new FitPage());
        AddPage("Schedule", "\uE823", new SchedulePage());
        AddPage("History", "\uE81C", new HistoryPage());
        AddPage("Settings", "\uE713", new SettingsPage());
        AddPage("Licence", "\uE8D7", new LicencePage());
        // Pages that navigate through Kit.Navigate pass through Go, so the licence check applies
        // to them too.
        Kit.Navigate = Go;

        var side = new System.Windows.Controls.StackPanel();
        var head = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        head.Children.Add(Logo());
        var name = Kit.T("Mural", 19, null, true, false);
        name.Margin = new Thickness(11, 0, 0, 0); name.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(name);
        foreach (var k in _nav.Values) side.Children.Add(k);

        var foot = new System.Windows.Controls.DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top; _statusDot.Margin = new Thickness(0, 4, 9, 0);
        System.Windows.Controls.DockPanel.SetDock(_statusDot, System.Windows.Controls.Dock.Left); foot.Children.Add(_statusDot);
        _pause.FontSize = 12; _pause.VerticalAlignment = VerticalAlignment.Top; _pause.Margin = new Thickness(8, 0, 0, 0);
        System.Windows.Controls.DockPanel.SetDock(_pause, System.Windows.Controls.Dock.Right); foot.Children.Add(_pause);
        foot.Children.Add(_status);
        _licence.Margin = new Thickness(22, 0, 14, 0); _licence.Cursor = System.Windows.Input.Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");

        var left = new System.Windows.Controls.DockPanel { Background = Kit.Side };
        System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
        System.Windows.Controls.DockPanel.SetDock(foot, System.Windows.Controls.Dock.Bottom);
        System.Windows.Controls.DockPanel.SetDock(_licence, System.Windows.Controls.Dock.Bottom);
        // Head docks to the top, and foot then _licence dock to the bottom, so foot is lowest with
        // the licence label just above it; side is added last and takes the remaining height.
        left.Children.Add(head); left.Children.Add(foot); left.Children.Add(_licence); left.Children.Add(side);

        var top = new System.Windows.Controls.DockPanel { Margin = new Thickness(26, 22, 26, 16) };
        top.Children.Add(_title);
        var right = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(top, System.Windows.Controls.Dock.Top);
        // _scroll is the last child, so it fills all the space below the title bar.
        right.Children.Add(top); right.Children.Add(_scroll);

        var shell = new System.Windows.Controls.Grid { Background = Kit.Bg };
        shell.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(212) });
        shell.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        // With no column set, the rule sits in column 0 and, being right-aligned, draws the
        // one-pixel edge between the sidebar and the content.
        var rule = new System.Windows.Controls.Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        shell.Children.Add(left); shell.Children.Add(rule);
        System.Windows.Controls.Grid.SetColumn(right, 1); shell.Children.Add(right);
        Content = shell;

        Licensing.Changed += Refresh;
        App.Refreshed += Refresh;
        IsVisibleChanged += (_, _) => Refresh();
        // _current is still null here, so ShowState neither sets a title nor redirects; it only
        // fills the footer and hides buttons.
        ShowState();
        // Checking the button raises Checked, which runs Show and picks the first page: Now with a
        // full licence, otherwise Licence.
        _nav[Licensing.Full ? "Now" : "Licence"].IsChecked = true;
        SourceInitialized += (_, _) => Ux.DarkTitle(this);
        Kit.ThemeChanged += () => Ux.DarkTitle(this);
        // Unless Quitting is set, closing only hides the window, so the process and the picture
        // keep running.
        Closing += (_, e) => { if (Quitting) return; e.Cancel = true; Hide(); };
        try
        {
            // Takes the icon from the running executable; any failure is swallowed and the default
            // window icon stays.
            using var ic = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (ic != null) Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(ic.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }
    }

    static UIElement Logo()
    {
        var logo = new System.Windows.Controls.Image { Width = 26, Height = 26, Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")) };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(logo, System.Windows.Media.BitmapScalingMode.HighQuality);
        return logo;
    }

    /// <summary>
    /// Show the state again on the window's thread, once however often it is asked in the meantime.
    /// Called when the licence, the app's state or the window's visibility changes.
    /// </summary>
    void Refresh()
    {
        // Three Changed events arriving before the dispatcher runs give one ShowState. The flag is
        // cleared first inside the queued action, so a change raised during ShowState queues a
        // fresh one.
        if (_refreshing) return;
        _refreshing = true;
        Dispatcher.BeginInvoke(() => { _refreshing = false; ShowState(); if (IsVisible) _current?.Shown(); });
    }

    void ShowState()
    {
        var lic = Licensing.Status;
        bool full = Licensing.Full;
        var snap = App.Snap; bool paused = App.Data.Settings.Paused;
        _licence.Text = Licensing.ShortLabel(lic) + (full ? "" : "  ›");
        // Licensed shows Dim, a full but unlicensed state such as a trial shows Accent, and
        // anything not full shows Watch. The footer then shows Watch with "Stopped: needs a
        // licence" when not full, grey "Paused" when paused, Watch for a status starting with
        // "Holding", and otherwise Good if running or Grey if not.
        _licence.Foreground = lic.State == LicenceState.Licensed ? Kit.Dim : full ? Kit.Accent : Kit.Watch;
        (_statusDot.Fill, _status.Text) = full
            ? !paused ? snap.Status.StartsWith("Holding") ? (Kit.Watch, snap.Status) : (snap.Running ? Kit.Good : Kit.Grey, snap.Status)
            : (Kit.Grey, "Paused")
            : (Kit.Watch, "Stopped: needs a licence");
        _pause.Text = paused ? "Resume" : "Pause";
        _pause.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (key, button) in _nav) if (key != "Licence") button.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        // Skipped while _current is null, so the constructor's own button choice is not overridden
        // here.
        if (!full && _current != null && _current != _pages["Licence"]) Go("Licence");
        if (_current != null) _title.Text = TitleFor(_current);
    }

    /// <summary>A trial that has run out is named for what it is, wherever the window still shows.</summary>
    static string TitleFor(PageBase page) => Licensing.Full || Licensing.Status.State != LicenceState.TrialEnded ? page.Title : "Trial ended";

    /// <summary>The pages the user may open. With no licence the window offers Licence alone.</summary>
    public IEnumerable<string> PageKeys => Licensing.Full ? _pages.Keys : ["Licence"];

    public void Go(string key)
    {
        // An unknown key returns silently. If the button is already checked, setting IsChecked
        // again raises no Checked event, so Show is called directly to scroll to the top and call
        // Shown again.
        if (!Licensing.Full) key = "Licence";
        if (!_nav.TryGetValue(key, out var k)) return;
        if (k.IsChecked == true) Show(key); else k.IsChecked = true;
    }
    void Show(string key)
    {
        // Checking the Licence button raises its Checked handler, which re-enters Show with
        // "Licence" and passes this guard.
        if (!Licensing.Full && key != "Licence") { _nav["Licence"].IsChecked = true; return; }
        _current = _pages[key];
        _title.Text = TitleFor(_current);
        var card = new System.Windows.Controls.Border { Child = null, Padding = new Thickness(0, 0, 12, 26) };
        // A WPF element can have only one parent, so the page is detached from the Border it sat
        // in before it goes into the new one.
        if (_current.Parent is System.Windows.Controls.Border old) old.Child = null;
        card.Child = _current;
        _scroll.Content = card;
        _scroll.ScrollToTop();
        _current.Shown();
    }
    void AddPage(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        // All buttons share the group "Nav", so checking one unchecks the rest; the style is
        // looked up in the application's resources and FindResource throws if it is missing.
        var b = new System.Windows.Controls.RadioButton { Content = page.Title, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"), GroupName = "Nav" };
        b.Checked += (_, _) => Show(key);
        _nav[key] = b;
    }
}
