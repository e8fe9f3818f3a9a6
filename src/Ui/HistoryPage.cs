/*
 * Shows a paged, searchable list of the pictures that have been set, grouped by day, with filters
 * for period and display. Shown builds the card holding _top and _rows once, then calls Fill. Fill
 * clears and rebuilds both panels from App.Data.History on every call. Each filter, search or
 * paging control updates its field, moves or resets _page, and calls Fill again. Row turns one
 * history entry into a thumbnail, action buttons and three lines of text.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Mural.Ui;

/// <summary>What has been on the screen, newest first.</summary>
public sealed class HistoryPage : PageBase
{
    private const int PerPage = 40;

    private int _range; // 0 today, 1 yesterday, 2 last 7 days, 3 everything
    /// <summary>
    /// Zero-based page index. Fill skips _page * PerPage rows, and any change of filter, search or
    /// display sets it back to 0 so the new results start from the top.
    /// </summary>
    private int _page;
    private string? _monitor;
    private string _search = "";
    /// <summary>
    /// Makes sure the outer card is created only once; later calls reuse the same _top and _rows
    /// panels and only refill them.
    /// </summary>
    private bool _built;
    private readonly StackPanel _rows = new();
    private readonly StackPanel _top = new();

    public override string Title => "History";

    public override void Shown()
    {
        // When App.MayRun is false the page is emptied and no history is queried.
        if (!App.MayRun) { Content = null; return; }
        if (!_built)
        {
            _built = true;
            Content = Kit.Card(Kit.Stack(14, _top, _rows), 16);
        }
        if (Opt.Typing(this)) return;
        Fill();
    }

    private void Fill()
    {
        var displays = App.Snap.Displays;
        // A display that has gone, or a selector that is no longer shown, leaves no filter behind.
        if (displays.Count < 2 || !displays.Any(d => d.Key == _monitor)) _monitor = null;

        _top.Children.Clear();
        var find = new DockPanel();
        var search = Kit.Row(8, Kit.T("Find", size: 12.5, colour: Kit.Dim),
            Opt.Field(_search, 200, text => { _search = text.Trim(); _page = 0; Fill(); }));
        // The search row is docked right and added first, so the period pills added next take the
        // remaining width on the left.
        DockPanel.SetDock(search, Dock.Right);
        find.Children.Add(search);
        find.Children.Add(Kit.Pills(new[] { ("Today", 0), ("Yesterday", 1), ("Last 7 days", 2), ("Everything", 3) }, _range,
            v => { _range = v; _page = 0; Fill(); }));
        _top.Children.Add(find);
        if (displays.Count > 1)
        {
            // keys runs parallel to the choice list: index 0 is null for "All displays" and index
            // i+1 is display i. A chosen index therefore maps straight back to a filter value. A
            // _monitor that is not found gives IndexOf -1, which is clamped to 0.
            var keys = new List<string?> { null };
            keys.AddRange(displays.Select(d => (string?)d.Key));
            var row = Kit.Row(10, Kit.T("Display", size: 13, colour: Kit.Dim),
                Opt.Choice(260, new List<string> { "All displays" }.Concat(displays.Select(d => d.Name)).ToList(),
                    Math.Max(0, keys.IndexOf(_monitor)), i => { _monitor = keys[i]; _page = 0; Fill(); }));
            row.Margin = new Thickness(0, 12, 0, 0);
            _top.Children.Add(row);
        }

        var now = App.Clock.Now;
        var today = now.Date;
        // For example, with today at midnight T: Today gives from T with no end; Yesterday gives
        // from T-1 to T; Last 7 days gives from T-6, which is today plus six earlier days;
        // Everything gives no bounds.
        DateTime? from = _range switch { 0 => today, 1 => today.AddDays(-1), 2 => today.AddDays(-6), _ => null };
        DateTime? to = _range == 1 ? today : null;
        // One row more than a page is requested. The extra row is never shown (see Take(PerPage));
        // it only tells Fill whether an "Earlier" link is needed.
        var list = App.Data.History(PerPage + 1, _page * PerPage, _monitor, from, to, _search);

        _rows.Children.Clear();
        if (list.Count == 0)
        {
            // An empty first page means the filters matched nothing. An empty later page means the
            // user paged past the end.
            _rows.Children.Add(Kit.T(_page == 0 ? "Nothing was shown in this period." : "No more.",
                size: 13, colour: Kit.Faint));
        }

        string? heading = null;
        foreach (var row in list.Take(PerPage))
        {
            var date = row.At.Date;
            // Dates older than yesterday are spelled out in full, weekday included, so each day
            // gets its own label.
            var label = date == today ? "Today" : date == today.AddDays(-1) ? "Yesterday" : row.At.ToString("dddd d MMMM yyyy");
            // A heading is added only when the label differs from the previous row's, so
            // consecutive rows from the same day share one heading.
            if (label != heading)
            {
                heading = label;
                var head = Kit.Caption(label);
                // The first heading gets no top margin; later headings are spaced 14 from the rows
                // above.
                head.Margin = new Thickness(0, _rows.Children.Count == 0 ? 0 : 14, 0, 8);
                _rows.Children.Add(head);
            }
            _rows.Children.Add(Row(row));
        }

        var paging = Kit.Row(12);
        // "Later" steps back toward newer entries and is offered only after the first page.
        if (_page > 0) paging.Children.Add(Kit.Link("‹ Later", () => { _page--; Fill(); }));
        if (list.Count > PerPage)
        {
            var earlier = Kit.Link("Earlier ›", () => { _page++; Fill(); });
            // The left spacing is needed only when a "Later" link sits before this one.
            earlier.Margin = new Thickness(_page > 0 ? 14 : 0, 0, 0, 0);
            paging.Children.Add(earlier);
        }
        paging.Margin = new Thickness(0, 12, 0, 0);
        _rows.Children.Add(paging);
    }

    /// <summary>
    /// here is true only when the picture record exists and is neither Missing nor Bad. Otherwise
    /// the thumbnail is blank, only "Show file" is offered, and the name is dimmed.
    /// </summary>
    private static UIElement Row(Core.HistoryRow r)
    {
        var pic = App.Data.Picture(r.PicId);
        var here = pic != null && !pic.Missing && !pic.Bad;

        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

        var thumb = Ux.Thumb(here ? pic : null, 80, 50);
        DockPanel.SetDock(thumb, Dock.Left);
        panel.Children.Add(thumb);

        var side = Kit.Row(8, Ux.Ghost("Show file", () => Ux.Reveal(r.Path)));
        if (here)
        {
            side.Children.Add(Ux.Ghost("Set again", () => App.Do(en =>
                en.SetNow(r.PicId, en.Displays.Any(d => d.Key == r.Monitor) ? r.Monitor : null, "again"))));
            side.Children.Add(Ux.Ghost("Details…", () => PictureDialog.Open(r.PicId)));
        }
        DockPanel.SetDock(side, Dock.Right);
        panel.Children.Add(side);

        // Any How value not listed, null included, is shown as "timer".
        string how = r.How switch
        {
            "next" => "asked for",
            "previous" => "went back",
            "chosen" => "chosen",
            "again" => "set again",
            "collection" => "collection changed",
            "sign-in" => "at sign-in",
            "unlock" => "at unlock",
            "daily" => "daily",
            "new display" => "new display",
            "first" => "first picture",
            _ => "timer",
        };
        // Banned takes precedence over missing. A hidden picture is labelled "hidden" even when it
        // is gone; a picture with no record at all is labelled "no longer there".
        string name = Path.GetFileName(r.Path) + (pic != null && pic.Banned ? "  ·  hidden" : !here ? "  ·  no longer there" : "");
        var text = Kit.Stack(1,
            Kit.T(name, size: 13, colour: here ? null : Kit.Dim, wrap: true),
            Kit.T($"{r.At:HH:mm}  ·  {r.MonitorName}  ·  {how}", size: 12, colour: Kit.Dim),
            Kit.T(Path.GetDirectoryName(r.Path) ?? "", size: 12, colour: Kit.Faint));
        text.Margin = new Thickness(12, 0, 12, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(text);

        return panel;
    }
}
