using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mural.Core;

namespace Mural.Ui;

/// <summary>
/// Small factories shared by the options, picture and collection pages: pickers,
/// checkboxes and fields wired to the settings store.
/// Changes write the settings file and tell the engine in one step.
/// </summary>
public static class Opt
{
    /// <summary>An option picker: a flat caption box with a menu of labels.</summary>
    public static Picker Choice(double width, IReadOnlyList<string> labels, int selected, Action<int> picked)
    {
        var box = new Picker(width) { HorizontalAlignment = HorizontalAlignment.Left };
        // No colour swatch for any option.
        box.SetOptions(labels.Select(l => (l, (Brush?)null)), selected);
        box.Picked += picked;
        return box;
    }

    /// <summary>A checkbox wired to save the setting it mirrors.</summary>
    public static CheckBox Check(string text, bool on, Action<bool> changed)
    {
        var box = Kit.Check(text);
        box.IsChecked = on;
        // Click fires only on user action, so setting IsChecked above does not save.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }

    /// <summary>A field that saves when committed.</summary>
    public static TextBox Field(string text, double width, Action<string> commit)
    {
        var box = Ux.Field(text, width);
        // The last committed text; Save skips when unchanged so focus loss after Enter does not
        // commit twice.
        string last = text;

        void Save()
        {
            if (box.Text == last) return;
            last = box.Text;
            commit(box.Text);
        }

        box.LostKeyboardFocus += (_, _) => Save();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Save();
                // Dropping focus after Enter also raises LostKeyboardFocus, which the equality
                // check turns into a no-op.
                Keyboard.ClearFocus();
            }
        };
        return box;
    }

    /// <summary>The collections picker: all pictures first, then the collections.</summary>
    public static Picker Collections(double width, long selected, Action<long> picked, string first = "All pictures")
    {
        var made = App.Data.Collections();

        // Value 0 is the whole library; every later entry is a collection.
        var ids = new List<long> { 0 };
        ids.AddRange(made.Select(c => c.Id));

        // An unknown or deleted collection id gives IndexOf -1, which Math.Max turns into "All
        // pictures".
        return Choice(width, [first, .. made.Select(c => c.Name)],
            Math.Max(0, ids.IndexOf(selected)), i => picked(ids[i]));
    }

    /// <summary>True while a text box on this page has the keyboard.</summary>
    public static bool Typing(UIElement page) =>
        Keyboard.FocusedElement is TextBox box && box.IsDescendantOf(page);

    /// <summary>
    /// Saves a change the pages made to the settings and tells the engine, which
    /// re-evaluates the schedules and redraws the desktop as asked.
    /// </summary>
    public static void Save(Action<Settings> edit, bool apply = true, bool pics = false, bool look = false)
    {
        // The settings file is written before the engine is told, so the engine reads the new
        // values. apply: false saves a setting the engine reads when it next needs it.
        App.Data.Change(edit);
        if (apply) App.Do(en => en.SettingsChanged(pics, look));
    }

    /// <summary>A file size, with KB and MB suffixes.</summary>
    public static string Size(long bytes) => bytes < 1024 * 1024
        ? $"{Math.Max(1, bytes / 1024)} KB"
        : $"{bytes / 1048576.0:0.0} MB";

    /// <summary>The file's parent folder name, for the folder column of the tables.</summary>
    public static string FolderName(string path) => Path.GetFileName(Path.GetDirectoryName(path) ?? "") is { Length: > 0 } name
        ? name
        : Path.GetDirectoryName(path) ?? "";
}
