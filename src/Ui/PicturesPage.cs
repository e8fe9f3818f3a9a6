/*
 * Shows the user's picture folders, each with a picture count, and below them a paged, filtered
 * and searchable grid of picture tiles. Clicking a tile opens a modal dialog for that one picture.
 * Stored data is changed through App.Data, and engine work such as scanning, watching and change
 * notices is queued through App.Do. The search box, filter pills and pager links update _search,
 * _filter or _page and then call Fill, which rebuilds both the folder list and the grid from
 * scratch. Shown builds the page layout once, and later calls only refill it.
 */
namespace Mural.Ui;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

/// <summary>Folders and the picture library.</summary>
public sealed class PicturesPage : PageBase {
    public override string Title => "Pictures";

    private string _search = "";
    private int _filter;                     // 0 all, 1 favourite, 2 hidden, 3 problems
    /// <summary>
    /// Zero-based page index. Fill clamps it into range, so a page that no longer exists after the
    /// data shrinks lands on the last page.
    /// </summary>
    private int _page;
    private const int PerPage = 48;

    private readonly StackPanel _folders = new(), _grid = new();
    private readonly TextBox _searchBox;
    private readonly TextBlock _count = Kit.T("", 12.5, Kit.Dim);
    /// <summary>
    /// Set on the first Shown call so the controls are created only once, even though the page can
    /// be shown many times.
    /// </summary>
    private bool _built;

    /// <summary>
    /// Trims the text and resets to the first page before refilling, so a new search never opens on
    /// a page past its results.
    /// </summary>
    public PicturesPage() => _searchBox = Opt.Field("", 220, t => {
        _search = t.Trim(); _page = 0; Fill();
    });

    /// <summary>Picks a folder and starts scanning it.</summary>
    public static bool AddFolder() {
        // Returns false when the app may not run or the folder picker is cancelled, and then
        // nothing is stored.
        if (!App.MayRun || Ux.PickFolder("Choose a folder of pictures") is not { } dir) return false;
        // The answer becomes the folder's recursive flag, so declining keeps only the chosen
        // folder's own pictures.
        bool sub = Ux.Confirm("Subfolders", $"Include the pictures in the subfolders of\n{dir}\nas well?", "Include subfolders");
        App.Data.AddFolder(dir, sub);
        App.Do(en => { en.Library.Scan(); en.Library.Watch(true); en.Pump(); });
        return true;
    }

    private static void AddFiles() {
        // Each library extension gets a leading * and the results are joined with semicolons, the
        // pattern form the Windows file dialog reads after the "|".
        var d = new Microsoft.Win32.OpenFileDialog { Title = "Choose pictures", Multiselect = true,
                                                     Filter = "Pictures|" + string.Join(";", Mural.Core.Imaging.Extensions.Select(x => "*" + x)) };
        if (d.ShowDialog() != true) return;
        // The names are copied to a local before the queued lambda, so the engine work uses only
        // this array and not the dialog.
        var files = d.FileNames;
        App.Do(en => { foreach (var f in files) en.Library.AddFile(f); en.Pump(); en.SettingsChanged(false, false); });
    }

    public override void Shown() {
        // With the app unable to run, the page is emptied instead of built.
        if (!App.MayRun) { Content = null; return; }

        if (!_built) {
            _built = true;
            var filters = Kit.Pills(new[] { ("All", 0), ("Favourites", 1), ("Never shown again", 2), ("Missing or unreadable", 3) }, 0,
                                    v => { _filter = v; _page = 0; Fill(); });
            var bar = new DockPanel();
            var find = Kit.Row(8, Kit.T("Find", 12.5, Kit.Dim), _searchBox);
            // The find row is docked right and added before the filters, because a DockPanel's
            // last child fills the space that is left.
            DockPanel.SetDock(find, Dock.Right);
            bar.Children.Add(find);
            bar.Children.Add(filters);
            Content = Kit.Stack(14,
                Kit.Titled("Folders", Kit.Stack(10, _folders,
                    Kit.Row(8, Ux.Main("Add a folder…", () => AddFolder()),
                                 Ux.Ghost("Add single pictures…", AddFiles),
                                 Ux.Ghost("Look again now", () => App.Do(en => { en.Library.Scan(); en.SettingsChanged(false, false); }))),
                    Ux.Note("Folders are kept up to date by themselves as pictures are added or removed. "
                      + "JPG, PNG, WebP, BMP and TIFF are read, and HEIC where this PC can decode it. "
                      + "Mural only reads your pictures: it never changes, moves or deletes a file."))),
                Kit.Card(Kit.Stack(14, bar, _count, _grid), 16));
        }
        if (Opt.Typing(this)) return;
        Fill();
    }

    private void Fill() {
        // Folders and pictures are read again on every call, so each refill reflects the latest
        // stored data.
        var folders = App.Data.Folders();
        var all = App.Data.Pictures();

        _folders.Children.Clear();
        foreach (var f in folders) {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Copied into a local so the Remove and subfolder handlers on this row act on this
            // folder's id.
            long id = f.Id;
            var remove = Ux.Ghost("Remove", () => {
                if (!Ux.Confirm("Remove folder", $"Stop using this folder?\n{f.Path}\n\nThe pictures themselves are not touched.", "Remove")) return;
                App.Data.RemoveFolder(id);
                App.Do(en => { en.Library.Watch(true); en.SettingsChanged(false, false); });
            });
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);

            var sub = Opt.Check("with subfolders", f.Recursive, on => {
                // The subfolder toggle reuses AddFolder with the same path and the new flag, and
                // then rescans so the pictures match the choice.
                App.Data.AddFolder(f.Path, on);
                App.Do(en => { en.Library.Scan(); en.Library.Watch(true); en.SettingsChanged(false, false); });
            });
            sub.Margin = new Thickness(0, 0, 16, 0);
            DockPanel.SetDock(sub, Dock.Right);
            row.Children.Add(sub);

            // Missing pictures are left out of the count, but unreadable ones are still included.
            int count = all.Count(p => p.FolderId == id && !p.Missing);
            row.Children.Add(Kit.Stack(1,
                Kit.T(f.Path, 13),
                Kit.T(!Directory.Exists(f.Path) ? "Not there at the moment" : count == 1 ? "1 picture" : $"{count:N0} pictures", 12, Kit.Dim)));
            _folders.Children.Add(row);
        }
        if (folders.Count == 0) _folders.Children.Add(Kit.T("No folders yet.", 13, Kit.Dim));

        // Favourites leave out missing files, hidden lists every banned picture even when it is
        // missing, problems takes missing or unreadable, and the default shows readable pictures,
        // banned ones included.
        IEnumerable<Core.Pic> shown = _filter switch {
            1 => all.Where(p => p.Favourite && !p.Missing),
            2 => all.Where(p => p.Banned),
            3 => all.Where(p => p.Missing || p.Bad),
            _ => all.Where(p => !p.Missing && !p.Bad)
        };
        // Case-insensitive substring match that succeeds when the term occurs in the name, the
        // tags or the folder.
        if (_search != "") shown = shown.Where(p => p.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
                                                 || p.Tags.Contains(_search, StringComparison.OrdinalIgnoreCase)
                                                 || p.Folder.Contains(_search, StringComparison.OrdinalIgnoreCase));
        var list = shown.ToList();
        // Ceiling division with a floor of one page: 97 pictures gives (97+47)/48 = 3 pages, and 0
        // pictures gives 0, which is raised to 1.
        int pages = Math.Max(1, (list.Count + PerPage - 1) / PerPage);
        _page = Math.Clamp(_page, 0, pages - 1);
        _count.Text = (list.Count == 1 ? "1 picture" : $"{list.Count:N0} pictures")
                    + (_filter == 2 ? ". These are hidden from Mural only; the files are untouched." : "");

        _grid.Children.Clear();
        var wrap = new WrapPanel();
        // Shows one page of tiles: on page index 2 the grid holds items 96 through 143.
        foreach (var p in list.Skip(_page * PerPage).Take(PerPage)) wrap.Children.Add(Tile(p));
        _grid.Children.Add(wrap);
        // The empty-state text suggests adding a folder only when neither a filter nor a search is
        // narrowing the list.
        if (list.Count == 0) _grid.Children.Add(Kit.T(_filter == 0 && _search == "" ? "Add a folder to see its pictures here." : "Nothing matches.", 13, Kit.Faint));
        if (pages > 1) {
            var pager = Kit.Row(12, Kit.T($"Page {_page + 1} of {pages}", 12.5, Kit.Dim));
            // The pager links only change _page and call Fill, which clamps the index again.
            if (_page > 0) { pager.Children.Add(Kit.Link("‹ Earlier", () => { _page--; Fill(); })); }
            if (_page < pages - 1) { var link = Kit.Link("Later ›", () => { _page++; Fill(); }); link.Margin = new Thickness(12, 0, 0, 0); pager.Children.Add(link); }
            pager.Margin = new Thickness(0, 12, 0, 0);
            _grid.Children.Add(pager);
        }
    }

    private static UIElement Tile(Core.Pic p) {
        // Missing or unreadable pictures pass null, so Thumb is given no picture to draw.
        var img = Ux.Thumb(p.Missing || p.Bad ? null : p, 176, 110, 8);
        var badges = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
                                      VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6) };
        if (p.Favourite) badges.Children.Add(Badge("★", Kit.Watch));
        if (p.Banned) badges.Children.Add(Badge("hidden", Kit.Bad));
        // Missing takes precedence over unreadable, so a tile shows at most one of these two
        // badges.
        if (p.Missing) badges.Children.Add(Badge("missing", Kit.Grey));
        else if (p.Bad) badges.Children.Add(Badge("unreadable", Kit.Grey));
        // Both children sit in the Grid's single cell, so the badge row is drawn over the top-left
        // of the image.
        var box = new Grid { Width = 176, Height = 110 };
        box.Children.Add(img);
        box.Children.Add(badges);

        var name = Kit.T(p.Name, 12, Kit.Dim);
        name.MaxWidth = 176;
        var tile = new StackPanel { Margin = new Thickness(0, 0, 12, 14), Cursor = Cursors.Hand,
                                    Opacity = p.Banned ? 0.55 : 1,
                                    ToolTip = $"{p.Name}\n{p.Folder}\n{p.W} × {p.H}" + (p.Tags != "" ? "\n" + p.Tags : "") };
        tile.Children.Add(box);
        name.Margin = new Thickness(2, 5, 0, 0);
        tile.Children.Add(name);
        tile.MouseLeftButtonUp += (_, _) => PictureDialog.Open(p.Id);
        return tile;
    }

    /// <summary>
    /// Coloured bold text on a dark translucent rounded background, so the badge stays readable
    /// over any image.
    /// </summary>
    private static Border Badge(string text, SolidColorBrush color) => new() {
        Background = new SolidColorBrush(Color.FromArgb(0xD7, 0x10, 0x12, 0x1A)),
        CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(0, 0, 4, 0),
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = color }
    };
}

/// <summary>The dialog opened by clicking a tile: options for one picture and where its focus point lies.</summary>
public static class PictureDialog {
    public static void Open(long id) {
        // Does nothing when the app may not run or the id no longer matches a stored picture.
        if (!App.MayRun || App.Data.Picture(id) is not { } pic) return;
        // Declared before the handlers that close it; it is assigned just before ShowDialog, so by
        // the time any button is clicked it is set.
        Window? w = null;

        // A large copy of the thumbnail, scaled to fit, with the focus point marked on it. Clicking sets the focus point.
        double s = Math.Min(640.0 / Math.Max(1, pic.W), 400.0 / Math.Max(1, pic.H));
        // The scale fits the picture inside 640 × 400: a 4000 × 3000 picture gives s = min(0.16,
        // 0.133) and a 533 × 400 box. Max(1, …) guards zero sizes, and the box is at least 120 ×
        // 80.
        double pw = Math.Max(120, pic.W * s), ph = Math.Max(80, pic.H * s);
        var image = new Image { Width = pw, Height = ph, Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        var marker = new Ellipse { Width = 22, Height = 22, Stroke = Brushes.White, StrokeThickness = 2.5,
                                   Fill = Kit.Alpha(Kit.Accent, 150), IsHitTestVisible = false };
        // Focus values are fractions from 0 to 1 of the box. Subtracting half the 22-pixel marker
        // centres it on that point.
        void MarkAt(double fx, double fy) {
            Canvas.SetLeft(marker, fx * pw - 11);
            Canvas.SetTop(marker, fy * ph - 11);
        }

        var canvas = new Canvas { Width = pw, Height = ph, Background = Kit.Panel2, Cursor = Cursors.Cross, ClipToBounds = true };
        canvas.Children.Add(image);
        canvas.Children.Add(marker);
        MarkAt(pic.FocusX, pic.FocusY);
        var note = Ux.Note("Click where the subject is. \"Fill\" crops around that point, so it stays in view on every shape of screen.");
        canvas.MouseLeftButtonDown += (_, e) => {
            var p = e.GetPosition(canvas);
            // The click is turned into fractions of the box and clamped to 0 to 1, the same form
            // MarkAt and the stored focus use.
            double fx = Math.Clamp(p.X / pw, 0, 1), fy = Math.Clamp(p.Y / ph, 0, 1);
            App.Data.SetFocus(pic.Id, fx, fy);
            MarkAt(fx, fy);
            App.Do(en => en.SettingsChanged(false, true));
        };

        // A larger rendering, when one can be made, shown in place of the small thumbnail.
        if (!pic.Missing && !pic.Bad) {
            // The cache name carries the id and the modified value mod 100000000, so a changed
            // file gets a new name and is rendered again.
            string large = System.IO.Path.Combine(Core.Paths.ThumbDir, $"{pic.Id}-{(ulong)pic.Modified % 100000000}-L.jpg");
            // Captured on the UI thread before the background task, because the Image can only be
            // changed on that thread.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            _ = Task.Run(() => {
                try {
                    // Renders the 1100-pixel copy only when it is not cached yet.
                    if (!File.Exists(large)) Core.Imaging.Thumb(pic.Path, large, 1100);
                    if (Core.Imaging.Load(large, 0) is { } bmp) dispatcher.BeginInvoke(() => image.Source = bmp);
                } catch { }
            });
        }

        var fav = Opt.Check("Favourite", pic.Favourite, on => { App.Data.SetFavourite(pic.Id, on); Refresh(); });
        var ban = Opt.Check("Never show again (hidden from Mural only; the file is not touched)", pic.Banned,
                            on => { App.Data.SetBanned(pic.Id, on); if (on) App.Do(en => en.Banned(pic.Id)); Refresh(); });
        var tags = Opt.Field(pic.Tags, 300, t => { App.Data.SetTags(pic.Id, t); Refresh(); });

        var now = new StackPanel { Orientation = Orientation.Horizontal };
        var all = App.Snap.Displays;
        // A null display key means all displays. With more than one display, a button for each
        // display follows.
        var setNow = Ux.Main(all.Count > 1 ? "Set on all displays now" : "Set as wallpaper now",
            () => { App.Do(en => en.SetNow(pic.Id, null, "chosen")); w!.Close(); });
        setNow.Margin = new Thickness(0, 0, 8, 0);
        now.Children.Add(setNow);
        if (all.Count > 1) foreach (var d in all) {
            // Copied into a local so each display button keeps its own key.
            string key = d.Key;
            var one = Ux.Ghost($"Display {d.Index}", () => { App.Do(en => en.SetNow(pic.Id, key, "chosen")); w!.Close(); });
            one.Margin = new Thickness(0, 0, 8, 0);
            now.Children.Add(one);
        }

        var collections = App.Data.Collections();
        var addNote = Kit.T("", 12, Kit.Good);
        var pick = Opt.Choice(200, collections.Select(c => c.Name).ToList(), -1, i => {
            // The collection is fetched again by id and the picture is added only if absent, so
            // repeated picks never duplicate it.
            var c = App.Data.Collection(collections[i].Id);
            if (!c.Picks.Contains(pic.Id)) { c.Picks.Add(pic.Id); App.Data.Save(c); }
            addNote.Text = $"In \"{c.Name}\".";
            Refresh();
        });

        var body = Kit.Stack(10,
            Kit.T(pic.Name, 16, null, bold: true), Kit.T(pic.Folder, 12, Kit.Dim, wrap: true),
            Kit.T($"{pic.W} × {pic.H}  ·  {Opt.Size(pic.Bytes)}"
                + (pic.Missing ? "  ·  the file is not there at the moment" : pic.Bad ? "  ·  Windows could not read this picture" : ""),
                12, Kit.Faint),
            fav, ban,
            Kit.Row(8, Kit.T("Tags", 13, Kit.Dim), tags, Kit.T("separated by commas", 12, Kit.Faint)));
        // The collection picker is shown only when at least one collection exists.
        if (collections.Count > 0) body.Children.Add(Top(Kit.Row(8, Kit.T("Add to collection", 13, Kit.Dim), pick, addNote), 10));
        var buttons = Kit.Row(8, Ux.Ghost("Show me this file", () => Ux.Reveal(pic.Path)), Ux.Ghost("Close", () => w!.Close()));
        var content = Kit.Stack(14, canvas, note, body);
        // The set-now buttons are offered only for a picture that exists and can be read.
        if (!pic.Missing && !pic.Bad) content.Children.Add(Top(now, 14));
        content.Children.Add(Top(buttons, 10));
        // The dialog is at least 520 wide and otherwise fits the canvas plus 44 for padding.
        w = Ux.Dialog(pic.Name, content, Math.Max(520, pw + 44));
        w.ShowDialog();
    }

    /// <summary>
    /// Replaces the element's whole margin with a top gap and returns the same element, so it can
    /// be used inline.
    /// </summary>
    private static FrameworkElement Top(FrameworkElement e, double gap) { e.Margin = new Thickness(0, gap, 0, 0); return e; }
    private static void Refresh() => App.Do(en => en.SettingsChanged(false, false));
}
