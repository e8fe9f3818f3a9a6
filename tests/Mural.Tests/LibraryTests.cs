/*
 * Checks the library against the shared test database. It covers which saved pictures a collection
 * yields and which pass a collection's size, shape and file-name filters. It also covers how
 * scanning records files from disk and flags ones that disappear or return. Pictures are written
 * straight into the database with UpsertPicture, so most tests need no real image files. The scan
 * tests write small placeholder files under the test folder.
 */
using Mural.Core;

namespace Mural.Tests;

public class LibraryTests : Data
{
    long Pic(string path, long folder, int w = 100, int h = 100, bool bad = false)
        => Db.UpsertPicture(path, folder, w, h, 1, 1, bad);

    /// <summary>
    /// Ids are sorted so membership is compared without depending on the order Members returns them
    /// in.
    /// </summary>
    static long[] Ids(IEnumerable<Pic> pics) => pics.Select(p => p.Id).Order().ToArray();

    [Fact]
    public void Members_follow_the_collection_and_leave_out_unusable_pictures()
    {
        var f = Db.AddFolder(Path.Combine(Dir, "f"), true).Id;
        var g = Db.AddFolder(Path.Combine(Dir, "g"), true).Id;
        // Folder 0 is used for a picture added on its own, outside any folder.
        long fav = Pic("/f/1.jpg", f), plain = Pic("/f/2.jpg", f), banned = Pic("/f/3.jpg", f),
             missing = Pic("/f/4.jpg", f), bad = Pic("/f/5.jpg", f, bad: true), inG = Pic("/g/1.jpg", g),
             single = Pic("/s/1.jpg", 0);
        Db.SetFavourite(fav, true);
        Db.SetBanned(banned, true);
        Db.SetMissing(missing, true);
        var lib = new Library(Db);

        Collection Saved(Collection c) { Db.Save(c); return c; }
        // Banned, missing and bad pictures are dropped, and the rest, including the single
        // picture, make up All.
        Assert.Equal([fav, plain, inG, single], Ids(lib.Members(Db.All)));
        Assert.Equal([fav, plain], Ids(lib.Members(Saved(new() { Folders = [f] }))));
        // Picking a picture by hand does not bring a banned one back.
        Assert.Equal([inG, single], Ids(lib.Members(Saved(new() { Picks = [single, inG, banned] }))));
        Assert.Equal([fav], Ids(lib.Members(Saved(new() { AllFolders = true, OnlyFavourites = true }))));
    }

    [Fact]
    public void Eligible_applies_the_collection_restrictions()
    {
        var wide = new Pic { Path = "/p/a.jpg", W = 1920, H = 1080 };
        var square = new Pic { Path = "/p/b.jpg", W = 1000, H = 1040 };

        var small = new Collection { SkipSmall = true };
        // A picture smaller than the display is skipped, and one exactly the display's size
        // passes.
        Assert.False(Library.Eligible(wide, small, 2560, 1440));
        Assert.True(Library.Eligible(wide, small, 1920, 1080));

        var shape = new Collection { SkipWrongShape = true };
        // A landscape picture is the wrong shape for a portrait display, while the near-square
        // 1000×1040 one is accepted there.
        Assert.False(Library.Eligible(wide, shape, 1080, 1920));
        Assert.True(Library.Eligible(square, shape, 1080, 1920));

        // Patterns are split on semicolons and matched ignoring case, with ? standing for exactly
        // one character: img_0042.JPG matches IMG_00??.jpg, but IMG_004.jpg is one character
        // short.
        var pattern = new Collection { SkipPattern = "*thumb*; IMG_00??.jpg" };
        Assert.False(Library.Eligible(new Pic { Path = "/p/MyThumbs.png" }, pattern, 10, 10));
        Assert.False(Library.Eligible(new Pic { Path = "/p/img_0042.JPG" }, pattern, 10, 10));
        Assert.True(Library.Eligible(new Pic { Path = "/p/IMG_004.jpg" }, pattern, 10, 10));
    }

    [Fact]
    public void Scan_records_a_folder_and_marks_what_has_gone()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Dir, "pics")).FullName;
        string F(string name) => Path.Combine(dir, name);
        foreach (var n in new[] { "a.jpg", "b.png", "c.JPEG", "notes.txt" }) File.WriteAllText(F(n), n);
        Db.AddFolder(dir, false);
        using var lib = new Library(Db);

        // The first pass adds the three pictures, skipping notes.txt and accepting the upper-case
        // .JPEG, and returns true; an immediate second pass finds nothing new and returns false.
        Assert.True(lib.Scan());
        Assert.Equal([F("a.jpg"), F("b.png"), F("c.JPEG")], Db.Pictures().Select(p => p.Path));
        Assert.False(lib.Scan());

        File.Delete(F("b.png"));
        // A deleted file keeps its row but is flagged missing, and writing it again clears the
        // flag on the next scan.
        Assert.True(lib.Scan());
        Assert.Equal([false, true, false], Db.Pictures().Select(p => p.Missing));

        File.WriteAllText(F("b.png"), "back");
        lib.Scan();
        Assert.DoesNotContain(Db.Pictures(), p => p.Missing);
    }

    [Fact]
    public void Single_pictures_go_missing_and_come_back()
    {
        var file = Path.Combine(Dir, "one.jpg");
        File.WriteAllText(file, "x");
        var id = Pic(file, 0);
        using var lib = new Library(Db);

        File.Delete(file);
        // Scan also rechecks pictures added on their own, flagging and unflagging them as the file
        // goes and comes back.
        Assert.True(lib.Scan());
        Assert.True(Db.Picture(id)!.Missing);

        File.WriteAllText(file, "x");
        Assert.True(lib.Scan());
        Assert.False(Db.Picture(id)!.Missing);

        var text = Path.Combine(Dir, "notes.txt");
        File.WriteAllText(text, "x");
        // AddFile returns 0 for a file that is not a picture type.
        Assert.Equal(0, lib.AddFile(text));
    }
}
