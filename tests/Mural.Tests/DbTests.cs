/*
 * Checks the database against the fresh data folder that Data makes for each test: folders as one
 * entry whatever their case or trailing separator, removing a folder, tag and focus tidying, and
 * filtering and trimming history. Each test writes rows through Db and reads them back through
 * Db's own queries.
 */
using Mural.Core;

namespace Mural.Tests;

public class DbTests : Data
{
    /// <summary>
    /// Adds a picture under the given folder, with fixed values for the other arguments, which
    /// these tests never check.
    /// </summary>
    long Pic(string path, long folder) => Db.UpsertPicture(path, folder, 100, 100, 1, 1, false);

    [Fact]
    public void A_folder_is_one_folder_whatever_its_case_or_trailing_separator()
    {
        var pics = Path.Combine(Dir, "Pics");
        var a = Db.AddFolder(pics + Path.DirectorySeparatorChar, true);
        Assert.Equal(pics, a.Path);

        // Same folder in other case: the first row's id comes back, and its Recursive flag takes
        // the new false.
        var b = Db.AddFolder(Path.Combine(Dir, "PICS"), false);
        Assert.Equal(a.Id, b.Id);
        var only = Assert.Single(Db.Folders());
        Assert.Equal(pics, only.Path);
        Assert.False(only.Recursive);
    }

    [Fact]
    public void Removing_a_folder_keeps_picked_pictures_and_leaves_collections()
    {
        var f = Db.AddFolder(Path.Combine(Dir, "f"), true);
        var g = Db.AddFolder(Path.Combine(Dir, "g"), true);
        long picked = Pic("/f/1.jpg", f.Id), dropped = Pic("/f/2.jpg", f.Id), other = Pic("/g/3.jpg", g.Id);
        Db.Save(new Collection { Name = "c", Folders = [f.Id, g.Id], Picks = [picked] });

        Db.RemoveFolder(f.Id);

        // A picked picture outlives its folder with FolderId 0; the unpicked one is deleted.
        Assert.Equal(0, Db.Picture(picked)!.FolderId);
        Assert.Null(Db.Picture(dropped));
        Assert.Equal(g.Id, Db.Picture(other)!.FolderId);
        Assert.Equal([g.Id], Db.Folders().Select(x => x.Id));
        Assert.Equal([g.Id], Db.Collections().Single().Folders);
    }

    [Fact]
    public void Tags_are_normalised_and_focus_clamped()
    {
        var id = Pic("/a.jpg", 0);
        // Expected "a, B, c": entries trimmed, empty ones dropped, and "b" dropped as a repeat of
        // "B" regardless of case.
        Db.SetTags(id, " a, B ,b,,c");
        Db.SetFocus(id, -0.5, 1.5);
        var p = Db.Picture(id)!;
        Assert.Equal("a, B, c", p.Tags);
        Assert.Equal((0.0, 1.0), (p.FocusX, p.FocusY));
    }

    [Fact]
    public void History_filters_by_monitor_time_and_path()
    {
        var (a, b) = (SimDesktop.Monitor("A", 0, 0, 1920, 1080), SimDesktop.Monitor("B", 1920, 0, 1920, 1080));
        var (cat, dog) = (Db.Picture(Pic("/x/cat.jpg", 0))!, Db.Picture(Pic("/x/dog.jpg", 0))!);
        var t = new DateTime(2024, 5, 1, 12, 0, 0);
        var r1 = Db.AddHistory(t, a, cat, "timer");
        var r2 = Db.AddHistory(t.AddHours(1), b, dog, "timer");
        var r3 = Db.AddHistory(t.AddHours(2), a, dog, "next");

        long[] Ids(List<HistoryRow> rows) => rows.Select(r => r.Id).ToArray();
        // Newest first.
        Assert.Equal([r3, r2, r1], Ids(Db.History(10)));
        Assert.Equal([r3, r1], Ids(Db.History(10, monitor: "A")));
        // The from bound includes r2 at t+1h, while the to bound leaves out r3 at exactly t+2h.
        Assert.Equal([r2], Ids(Db.History(10, from: t.AddHours(1), to: t.AddHours(2))));
        Assert.Equal([r3, r2], Ids(Db.History(10, search: "dog")));
    }

    [Fact]
    public void TrimHistory_keeps_one_year()
    {
        var a = SimDesktop.Monitor("A", 0, 0, 1920, 1080);
        var p = Db.Picture(Pic("/x/cat.jpg", 0))!;
        var now = new DateTime(2024, 5, 1, 12, 0, 0);
        // One second past a year before now, so only this row is trimmed; the one at exactly a
        // year stays.
        Db.AddHistory(now.AddYears(-1).AddSeconds(-1), a, p, "timer");
        var kept = Db.AddHistory(now.AddYears(-1), a, p, "timer");

        Db.TrimHistory(now);

        Assert.Equal(kept, Db.History(10).Single().Id);
    }
}
