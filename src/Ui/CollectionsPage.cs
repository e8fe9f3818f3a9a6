/*
 * Builds the page for managing collections. It shows one pill per collection to choose which one
 * is edited, a button to create a new one, and an editor card for the chosen collection. The card
 * covers the name, source folders, hand-picked files, filters, per-display counts, and actions to
 * use or delete the collection. The only state kept between rebuilds is the selected id in
 * _selected. Every edit saves through App.Data, passes SettingsChanged to App.Do with pics and
 * look false, and calls Shown again, which rebuilds the whole content from fresh data.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Mural.Core;

namespace Mural.Ui;

/// <summary>
/// Which pictures get chosen from, and when.
/// </summary>
public sealed class CollectionsPage : PageBase
{
    /// <summary>
    /// Id of the collection whose editor is shown. It is 0 when the list is empty; no collection
    /// matches that, so no editor card is added.
    /// </summary>
    private long _selected;

    public override string Title => "Collections";

    public override void Shown()
    {
        if (!App.MayRun) { Content = null; return; }
        if (Opt.Typing(this)) return;
        var collections = App.Data.Collections();
        // When the remembered id is not in the list, as on first show or after a delete, fall back
        // to the first collection, or to 0 when there are none. For example, with ids 3 and 7 and
        // _selected 5, the page selects 3.
        if (collections.All(c => c.Id != _selected)) _selected = collections.FirstOrDefault()?.Id ?? 0;

        var parts = new List<UIElement>();

        var pills = new WrapPanel();
        foreach (var c in collections)
        {
            // Local copy of the id, captured by this pill's Checked handler.
            long id = c.Id;
            var radio = new RadioButton
            {
                Content = c.Name, Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = "collections", IsChecked = id == _selected, Margin = new Thickness(0, 0, 0, 8)
            };
            // Checking a pill selects its collection and rebuilds the page, so the editor and each
            // pill's IsChecked follow the new choice.
            radio.Checked += (_, _) => { _selected = id; Shown(); };
            pills.Children.Add(radio);
        }
        parts.Add(Kit.Card(Kit.Stack(12,
            Kit.T("A collection is a named set of pictures, such as Nature, Family, Dark or Minimal. \"All pictures\" always exists and holds everything.", 13, Kit.Dim, false, true),
            pills,
            Kit.Row(0, Ux.Main("New collection…", () =>
            {
                var name = Ux.Ask("New collection", "A name for the collection:");
                // A null answer returns before anything is created or saved.
                if (name is null) return;
                var created = new Collection { Name = name };
                App.Data.Save(created);
                // Selects the new collection by the Id it holds after saving, so the rebuilt page
                // opens its editor.
                _selected = created.Id;
                Shown();
            })))));

        var current = collections.FirstOrDefault(c => c.Id == _selected);
        if (current is not null) parts.Add(Editor(current));

        Content = Kit.Stack(14, parts.ToArray());
    }

    /// <summary>
    /// Common commit path for the editor's changes: persist, notify the engine, then rebuild so the
    /// controls and counts show the saved state.
    /// </summary>
    private void Save(Collection c)
    {
        App.Data.Save(c);
        App.Do(en => en.SettingsChanged(pics: false, look: false));
        Shown();
    }

    private UIElement Editor(Collection c)
    {
        var folders = App.Data.Folders();
        // Blank or whitespace-only names are ignored; any other name is stored trimmed.
        var name = Opt.Field(c.Name, 260, text => { if (text.Trim() != "") { c.Name = text.Trim(); Save(c); } });

        var sourcesArea = new StackPanel();
        sourcesArea.Children.Add(Opt.Check("Every folder I have added, including ones added later", c.AllFolders, on => { c.AllFolders = on; Save(c); }));
        // Per-folder boxes appear only while AllFolders is off. Turning it on hides them but
        // leaves c.Folders unchanged.
        if (!c.AllFolders)
        {
            foreach (var folder in folders)
            {
                long id = folder.Id;
                var check = Opt.Check(folder.Path, c.Folders.Contains(id), on =>
                {
                    // Removing before adding keeps at most one copy of the id, whether the box was
                    // ticked or cleared.
                    c.Folders.Remove(id);
                    if (on) c.Folders.Add(id);
                    Save(c);
                });
                check.Margin = new Thickness(0, 8, 0, 0);
                sourcesArea.Children.Add(check);
            }
        }
        // This note is shown whenever there are no folders, even when AllFolders is on.
        if (folders.Count == 0)
            sourcesArea.Children.Add(Pad(Ux.Note("No folders yet. Add one on the Pictures page."), 8));

        // Hand-picked pictures, by file.
        var manual = Kit.Row(8,
            Kit.T(c.Picks.Count == 1 ? "1 hand-picked picture" : $"{c.Picks.Count} hand-picked pictures", 13),
            Ux.Ghost("Add pictures…", () =>
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Choose pictures", Multiselect = true,
                    Filter = "Pictures|" + string.Join(";", Imaging.Extensions.Select(x => "*" + x)),
                };
                if (dialog.ShowDialog() != true) return;
                var files = dialog.FileNames;
                // The engine callback reloads the collection by this id from en.Db and saves that
                // copy, rather than the page's object c.
                long id = c.Id;
                App.Do(en =>
                {
                    var target = en.Db.Collection(id);
                    foreach (var file in files)
                    {
                        long pic = en.Library.AddFile(file);
                        // Only ids above zero from AddFile are kept, and an id already among the
                        // picks is not added twice.
                        if (pic > 0 && !target.Picks.Contains(pic)) target.Picks.Add(pic);
                    }
                    en.Db.Save(target);
                    en.SettingsChanged(pics: false, look: false);
                });
            }));
        // The remove button appears only when there is at least one hand-picked picture.
        if (c.Picks.Count > 0) manual.Children.Add(Ux.Ghost("Remove the hand-picked ones", () => { c.Picks.Clear(); Save(c); }));

        // Unlike the name, an empty skip pattern is accepted and saved.
        var skip = Opt.Field(c.SkipPattern, 300, text => { c.SkipPattern = text.Trim(); Save(c); });
        var filters = Kit.Stack(9,
            Opt.Check("Skip pictures smaller than the monitor's resolution", c.SkipSmall, on => { c.SkipSmall = on; Save(c); }),
            Opt.Check("Skip portrait pictures on landscape screens, and landscape pictures on portrait screens", c.SkipWrongShape, on => { c.SkipWrongShape = on; Save(c); }),
            Opt.Check("Favourites only", c.OnlyFavourites, on => { c.OnlyFavourites = on; Save(c); }),
            Kit.Row(8, Kit.T("Skip names matching", 13), skip),
            Ux.Note("For example  *screenshot*; IMG_00??.jpg  — separate several with semicolons; * stands for anything, ? for one character."));

        var members = App.Engine.Library.Members(c);
        var counts = new StackPanel();
        counts.Children.Add(Kit.T(members.Count == 1 ? "1 picture in this collection" : $"{members.Count:N0} pictures in this collection", 13, bold: true));
        foreach (var display in App.Snap.Displays)
        {
            // Counts the members Library.Eligible accepts at this display's width and height. A
            // zero count while the collection has members switches to warning text and the
            // Kit.Watch colour.
            int could = members.Count(p => Library.Eligible(p, c, display.W, display.H));
            counts.Children.Add(Pad(Kit.T($"{display.Name}: {could:N0} can be shown" + (could == 0 && members.Count > 0 ? " — the filters leave nothing for this display" : ""), 12.5, could == 0 && members.Count > 0 ? Kit.Watch : Kit.Dim), 4));
        }

        long cid = c.Id;
        return Kit.Card(Kit.Stack(18,
            Kit.Row(10, Kit.T("Name", 13, colour: Kit.Dim), name),
            Kit.Stack(8, Kit.Caption("Pictures from"), sourcesArea, Pad(manual, 10), Ux.Note("To hand-pick a picture you can also open it on the Pictures page and choose \"Add to collection\".")),
            Kit.Stack(0, Kit.Caption("Filters"), filters),
            counts,
            Kit.Row(8,
                Ux.Main("Use this collection now", () => App.Do(en => en.UseCollection(cid))),
                Ux.Ghost("Delete collection", () =>
                {
                    // Nothing is deleted unless confirmed. The following Shown finds cid gone and
                    // falls back to the first remaining collection.
                    if (!Ux.Confirm("Delete collection", "Delete the collection \"" + c.Name + "\"? Its pictures are not touched.", "Delete")) return;
                    App.Data.DeleteCollection(cid);
                    App.Do(en => en.SettingsChanged(pics: false, look: false));
                    Shown();
                }))));
    }

    /// <summary>
    /// Replaces any existing margin with a top-only margin and returns the same element, so it can
    /// wrap a control inline.
    /// </summary>
    private static T Pad<T>(T e, double top) where T : FrameworkElement { e.Margin = new Thickness(0, top, 0, 0); return e; }
}
