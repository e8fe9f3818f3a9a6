/*
 * Builds the Licence page, which shows the current licence state, lets the user activate a key,
 * re-check or deactivate the licence, and finds, downloads and installs updates. Render recomputes
 * every status text and which panels are visible from Licensing.Status; it runs at construction,
 * on every Licensing.Changed and each time the page is shown. The server actions go through Busy,
 * which lets only one run at a time and turns unexpected exceptions into a red note. Each action
 * hands the status it gets back to Licensing.Set and reports its outcome through Say, which writes
 * the note under the key or owner buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Application;
using Mint.Client;
using Mural.Core;

namespace Mural.Ui;

/// <summary>
/// The page content is built once in the constructor; later changes only rewrite texts, colours and
/// visibility on the fields below.
/// </summary>
public sealed class LicencePage : PageBase
{
    public override string Title => "Licence";

    /// <summary>
    /// Big coloured state label; Render sets its text and colour.
    /// </summary>
    private readonly TextBlock _state = Kit.T("", 24, bold: true);
    private readonly TextBlock _message = Kit.T("", 13.5, wrap: true);
    /// <summary>
    /// Expiry and offline lines for an active licence; Render collapses it when there is nothing to
    /// say.
    /// </summary>
    private readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Result note for the last action, written only through Say; green for success, red for a
    /// problem.
    /// </summary>
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);

    /// <summary>
    /// Upper-case casing makes a key typed in lower case arrive as upper case.
    /// </summary>
    private readonly TextBox _key = new()
    {
        Width = 330,
        Margin = new Thickness(0, 0, 10, 0),
        TextAlignment = TextAlignment.Left,
        CharacterCasing = CharacterCasing.Upper
    };

    private readonly Button _activate = Btn("Activate");
    private readonly Button _buy = Btn("Buy a licence");
    private readonly Button _check = Btn("Check licence now");
    private readonly Button _deactivate = Btn("Deactivate this PC");
    private readonly Button _manage = Btn("Manage licence online");

    private readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
    private readonly Button _updateCheck = Btn("Check for updates");
    private readonly Button _install = Btn("Download and install");

    private readonly TextBlock _restoreNote = Kit.T("", 12.5, Kit.Dim, wrap: true);

    /// <summary>
    /// Shown only while no licence is present; holds the key box, Activate and Buy.
    /// </summary>
    private readonly StackPanel _keyPanel;
    /// <summary>
    /// Shown only while a licence is present; holds Check, Deactivate and Manage.
    /// </summary>
    private readonly StackPanel _ownerPanel;
    /// <summary>
    /// Set while a Busy action runs, so further clicks are ignored until it finishes.
    /// </summary>
    private bool _busy;

    public LicencePage()
    {
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to use Mural on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));

        _activate.Content = "Enter licence key";

        _ownerPanel = Kit.Stack(0,
            Line(_check, _deactivate, _manage));

        // The handlers are async lambdas, but Busy catches what the actions throw, so nothing
        // escapes the event handler.
        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box does the same as the button, and the Busy guard stops it doubling a
        // running activation.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var reset = new Button { Content = "Restore my original wallpaper", Style = (Style)Application.Current.FindResource("Ghost"), HorizontalAlignment = HorizontalAlignment.Left };
        reset.Click += (_, _) => SettingsPage.RestoreOriginal(_restoreNote);

        // This must be assigned before Render runs at the end of the constructor, because Render
        // sets its visibility.
        _restoreCard = Kit.Titled("Your desktop", Kit.Stack(10,
            Kit.T("The picture on your desktop now stays there: it is an ordinary Windows wallpaper and does not need Mural. " +
                  "To go back to the wallpaper, fit and background colour you had before Mural first changed them, use this button.", 12.5, Kit.Dim, wrap: true),
            reset,
            _restoreNote));

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail), 16),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note), 16),
            _restoreCard,
            Kit.Titled("How the licence works", Kit.Stack(10,
                Kit.T("Mural needs a licence. The 14-day trial has everything; when it ends without a licence, Mural stops: it no longer changes the wallpaper, " +
                      "its schedules and shortcuts are off, and only this page opens. Nothing is deleted and your pictures are never touched: your collections, favourites " +
                      "and history stay on this PC and work again as soon as a licence is active.", 12.5, Kit.Dim, wrap: true),
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that.", 12.5, Kit.Dim, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12, _updateText, Line(_updateCheck, _install))));

        // The update text starts with the running version; ShowPendingUpdate or a check replaces
        // it.
        _updateText.Text = "You have version " + Licensing.Version + ".";
        _install.Visibility = Visibility.Collapsed;

        // Render runs again whenever the licence status changes, wherever the change came from.
        Licensing.Changed += Render;
        Render();
        // A note is cleared when the page is left (or the window hidden), so a stale success or
        // error message does not greet the user on return; a refresh while it is open keeps it.
        IsVisibleChanged += (_, _) => { if (!IsVisible) Say(""); };
    }

    private readonly Border _restoreCard;

    public override void Shown()
    {
        Render();
        ShowPendingUpdate();
    }

    /// <summary>
    /// Derives everything the page shows from one read of Licensing.Status, so it can run any
    /// number of times.
    /// </summary>
    private void Render()
    {
        var status = Licensing.Status;

        _state.Text = Licensing.ShortLabel(status);
        // Colour: licensed is Good, any other state that can still run (such as the trial) is
        // Accent, and a state that stops Mural is Watch.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good : status.CanRun ? Kit.Accent : Kit.Watch;

        // States other than the three named ones use the status's own message, followed by the
        // note that Mural has stopped.
        _message.Text = status.State switch
        {
            LicenceState.Trial => "Everything is unlocked during the trial. When it ends, Mural stops changing the wallpaper and opens only this page until a licence key is entered.",
            LicenceState.TrialEnded => "The trial has ended, so Mural has stopped: the wallpaper no longer changes, and the schedules and shortcuts are off. " +
                                    "The picture on your desktop stays as it is. Enter a licence key, or buy one, to start it again. " +
                                    "Your collections, favourites and history are kept.",
            LicenceState.Licensed => status.Message,
            _ => status.Message + " Mural has stopped until this is put right; your collections, favourites and history are kept."
        };

        var lines = new List<string>();
        var licence = status.Licence;
        if (licence is not null)
        {
            lines.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
            lines.Add(licence.OfflineUntil is { } until
                ? $"Works without reaching the licence server until {until.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        // This is added even without a licence, so the detail line can show on its own.
        if (status.LicenceFileRejected)
            lines.Add("A licence file on this PC was not genuine and was ignored.");

        _detail.Text = string.Join(" ", lines);
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Mural has no reason to keep offering the reset once it can run, or before
        // the first change is on the desktop.
        _restoreCard.Visibility = status.CanRun || !App.HasOriginal ? Visibility.Collapsed : Visibility.Visible;

        // The panels follow whether a licence object exists, not the state, so an expired or
        // problem licence still shows the owner buttons.
        var licensed = licence != null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        // The note keeps its text across renders; this only makes sure an empty note stays
        // collapsed.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    // -- Actions -------------------------------------------------------------

    private void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    private static void Open(string url)
    {
        // UseShellExecute is needed so a URL opens in the default browser. A failure is only
        // logged, and the returned process handle is disposed at once.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log.Write("Open link: " + e.Message); }
    }

    /// <summary>
    /// Runs one action at a time: a call made while another is running returns at once and does
    /// nothing. Exceptions the action does not catch are logged in full and shown by message only.
    /// The flag is cleared in finally, so a failure does not lock the buttons.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;

        try { await action(); }
        catch (Exception e)
        {
            Log.Write("Licence action: " + e);
            Say("Something went wrong: " + e.Message, true);
        }
        finally { _busy = false; }
    }

    private Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty or all-blank key is refused here without contacting the server.
        if (key == "") { Say("Enter your licence key first.", true); return; }

        // Clears the previous note so an old message is not shown during the call.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key is kept after a failure so it can be corrected rather than retyped.
        if (result.Success) _key.Clear();
        // The returned status is applied on failure too, since a rejected key can change the
        // state.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, problem: !result.Success);
    });

    private Task Check() => Busy(async () =>
    {
        // force: true asks for a server check even when the stored licence would not need one yet.
        var result = await Licensing.Client.RefreshAsync(force: true);
        Licensing.Set(result.Status);

        // Outcomes not listed here leave the note unchanged.
        switch (result.Outcome)
        {
            case CheckOutcome.Confirmed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.NotReached: Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.Rejected: Say(result.Status.Message, true); break;
        }
    });

    private Task Deactivate() => Busy(async () =>
    {
        var window = Window.GetWindow(this);
        // The box is owned by the page's window so it stays on top of it; Cancel ends the action
        // before anything is sent.
        var ok = System.Windows.MessageBox.Show(window, "Deactivate this PC so the licence can be used on another one?",
            "Mural", MessageBoxButton.OKCancel) == MessageBoxResult.OK;
        if (!ok) return;

        var done = await Licensing.Client.DeactivateAsync();
        // Reload runs before Status is read, and the result is passed back through Set, as the
        // other actions do.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        // The message depends only on whether the server call succeeded.
        Say(done ? "This PC is deactivated. The licence can now be used on another PC."
                 : "The licence server could not be reached, so this PC is still activated.", problem: !done);
    });

    // -- Updates -------------------------------------------------------------

    private void ShowPendingUpdate()
    {
        // Nothing changes when no update is pending, so the version text from the constructor or
        // the last check stays.
        var update = Licensing.PendingUpdate;
        if (update is null) return;

        // Size is in bytes and is shown in MB with one decimal: 31,457,280 bytes gives "30.0 MB".
        // TrimEnd drops the trailing line break when the notes are empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1_048_576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task CheckUpdate() => Busy(async () =>
    {
        // The old offer is withdrawn first, so a failed check does not leave a stale Install
        // button.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;

        try
        {
            var result = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = result.Update;

            if (result.Update is not null) { ShowPendingUpdate(); return; }

            // When no update is offered, Entitled tells apart being up to date from a newer
            // version that the licence's update period does not cover.
            _updateText.Text = result.Entitled
                ? $"You have the latest version ({Licensing.Version})."
                : $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        // Reads the update found by the last check; with none pending, Install does nothing.
        var update = Licensing.PendingUpdate;
        if (update is null) return;

        try
        {
            // Progress reports a fraction from 0 to 1, shown as a whole percent: 0.42 gives "42%".
            // The handler runs on the page's thread because the Progress is created there.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(update, progress);

            _updateText.Text = "Verified. Installing…";

            // Inno Setup updater.
            Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", false);

            // The app quits straight after starting the installer. The catch blocks below run only
            // if a step before this fails, and each says nothing was installed.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException e) { _updateText.Text = e.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer could not be started. Nothing was installed."; }
    });

    // -- Little builders -----------------------------------------------------

    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    /// <summary>
    /// Lays the given controls out in a row and centres each one vertically, so the key box and the
    /// buttons line up.
    /// </summary>
    private static StackPanel Line(params UIElement[] kids)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            if (kid is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(kid);
        }
        return panel;
    }
}
