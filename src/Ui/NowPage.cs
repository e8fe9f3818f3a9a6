/*
 * Rebuilds the Wallpaper page from App.Snap and App.Data each time it is shown, replacing the
 * whole Content, or clearing it while Mural may not run. It shows a first-run card when the
 * library is empty, a summary card with the status, Next, Previous and Pause buttons and the
 * collection picker, then one card per display with a thumbnail and that picture's actions. Each
 * button sends its request to the engine through App.Do; the page itself changes nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Mural.Core;

namespace Mural.Ui;

/// <summary>
/// The Wallpaper page: what is on the desktop now, per screen, with a button for
/// each, and the first-run prompt to add a folder of pictures.
/// </summary>
public sealed class NowPage : PageBase
{
    public override string Title => "Wallpaper";

    public override void Shown()
    {
        // Nothing is shown while Mural may not run.
        if (!App.MayRun)
        {
            Content = null;
            return;
        }

        var snap = App.Snap;
        var cfg = App.Data.Settings;
        var cards = new List<UIElement>();

        // The prompt appears only when there are no folders and no pictures at all.
        if (App.Data.Folders().Count == 0 && App.Data.Pictures().Count == 0)
        {
            cards.Add(Kit.Card(Kit.Stack(12,
                Kit.T("Start with a folder of your pictures", 18, bold: true),
                Kit.T("Mural shows pictures from folders you choose. It only ever reads them: your files are never changed, moved or deleted.", 13, Kit.Dim, wrap: true),
                Kit.Row(0, Ux.Main("Add a folder…", () =>
                {
                    // Goes to the Pictures page only when AddFolder reports that a folder was
                    // added.
                    if (PicturesPage.AddFolder()) Kit.Navigate?.Invoke("Pictures");
                }))), 22));
        }

        var status = Kit.T(snap.Status, 15, bold: true, wrap: true);
        // Names the schedule that picks the pictures; any other source adds no text.
        var adds = cfg.Source switch
        {
            "timeofday" => "Chosen by the time of day (Schedule).",
            "theme" => "Chosen by Windows' light or dark setting (Schedule).",
            _ => ""
        };

        // The collection being pulled from, and the next and previous buttons under
        // the status line, one for the whole desktop.
        var collection = Opt.Collections(220, snap.Collection, id => App.Do(en => en.UseCollection(id)));

        // The Pause label reflects the setting when the page was built, while the click reads the
        // engine's current setting, so the toggle stays correct.
        var buttons = Kit.Row(8,
            Ux.Main("Next picture", () => App.Do(en => en.Next())),
            Ux.Ghost("Previous", () => App.Do(en => en.Previous())),
            Ux.Ghost(cfg.Paused ? "Resume" : "Pause", () => App.Do(en => en.SetPaused(!en.Cfg.Paused))));

        var summary = Kit.Stack(12, status, buttons,
            Kit.Row(10, Kit.T("Collection", 13, Kit.Dim), collection, Kit.T(adds, 12, Kit.Faint)));

        // The development note appears only on a simulated desktop that is not rendering.
        if (App.Simulated && !App.Rendering)
            ((StackPanel)summary).Children.Add(Ux.Note("Development copy: this is a made-up desktop. The real wallpaper is not touched."));

        cards.Add(Kit.Card(summary, 16));

        foreach (var display in snap.Displays)
        {
            var key = display.Key;
            var width = 260.0;
            // The thumbnail keeps the screen's proportions at a width of 260, within 90 to 300
            // high: 1920×1080 gives 146.25, and 1080×1920 would give 462 but is held at 300.
            var height = Math.Clamp(width * display.H / display.W, 90, 300);

            // A display with no entry leaves shown null, and pic is also null when the picture is
            // no longer in the library; both cases get the "Nothing from Mural" text.
            snap.Shown.TryGetValue(key, out var shown);
            var pic = shown is null ? null : App.Data.Picture(shown.PicId);

            var text = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // "main" is added only when there is more than one display. The scale is given as a
            // percentage of 96 DPI with integer division: 144 gives 150% and 120 gives 125%.
            text.Children.Add(Kit.Caption(display.Name +
                (display.Primary && snap.Displays.Count > 1 ? " · main" : "") +
                (display.Dpi != 96 ? $" · {display.Dpi * 100 / 96}%" : "")));

            if (shown is null || pic is null)
            {
                text.Children.Add(Kit.T("Nothing from Mural on this display yet.", 13, Kit.Dim));
            }
            else
            {
                text.Children.Add(Kit.T(pic.Name, 15, bold: true));
                text.Children.Add(Kit.T(pic.Folder, 12, Kit.Dim));
                // shown.At is Unix seconds, shown as local time.
                text.Children.Add(Kit.T($"{pic.W} × {pic.H}  ·  since {DateTimeOffset.FromUnixTimeSeconds(shown.At).LocalDateTime:HH:mm}" +
                    (pic.Tags != "" ? "  ·  " + pic.Tags : ""), 12, Kit.Faint));

                var actions = Kit.Row(8,
                    Ux.Ghost(pic.Favourite ? "★ Favourite" : "☆ Favourite", () => App.Do(en => en.ToggleFavourite(key))),
                    Ux.Ghost("Never show again", () => App.Do(en => en.Ban(key))),
                    Ux.Ghost("Show me this file", () => App.Do(en => en.ShowFile(key))),
                    Ux.Ghost("Details…", () => PictureDialog.Open(pic.Id)));

                // "Next here" goes first in the row, and only when there are several displays to
                // tell apart.
                if (snap.Displays.Count > 1)
                    ((StackPanel)actions).Children.Insert(0, Margin8(Ux.Ghost("Next here", () => App.Do(en => en.Next(key)))));

                ((FrameworkElement)actions).Margin = new Thickness(0, 12, 0, 0);
                text.Children.Add(actions);
            }

            // The small picture of what is on this screen.
            var row = new DockPanel();
            var thumb = Ux.Thumb(pic, width, height, 8);
            // The thumbnail docks left and the text, added last, fills the rest of the row.
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
            row.Children.Add(text);

            cards.Add(Kit.Card(row, 16));
        }

        Content = Kit.Stack(14, cards.ToArray());
    }

    /// <summary>
    /// Returns the same element so the margin can be set inline.
    /// </summary>
    private static FrameworkElement Margin8(FrameworkElement e)
    {
        e.Margin = new Thickness(0, 0, 8, 0);
        return e;
    }
}
