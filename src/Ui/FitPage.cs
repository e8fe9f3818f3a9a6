/*
 * Builds the fit and look page from the current settings. It has a card for how several displays
 * share pictures, a fit and border card per connected display plus one for displays without their
 * own entry, and dim, tint and blur controls. Each control writes through Opt.Save with a lambda
 * that changes the settings. Choices are stored as strings from Modes and Fits or numbers from the
 * local arrays. A control's selected index is the stored value's position in that array, or 0 when
 * the value is absent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Mural.Core;

namespace Mural.Ui;

/// <summary>
/// How pictures fit, how they are decided, and what is done to them.
/// </summary>
public sealed class FitPage : PageBase
{
    /// <summary>
    /// Order matches the pill values 0 to 2, so pill v stores Modes[v]; the same holds for Fits and
    /// the five fit pills.
    /// </summary>
    private static readonly string[] Modes = ["each", "same", "span"];
    private static readonly string[] Fits = ["fill", "fit", "centre", "stretch", "tile"];

    public override string Title => "Fit and look";

    public override void Shown()
    {
        if (!App.MayRun) { Content = null; return; }
        if (Opt.Typing(this)) return;
        var s = App.Data.Settings;
        var displays = App.Snap.Displays;
        var cards = new List<UIElement>();

        var multi = Kit.Stack(10,
            Kit.Pills(new[] { ("A different picture on each", 0), ("The same picture on all", 1), ("One wide picture across all", 2) },
                Math.Max(0, Array.IndexOf(Modes, s.Multi)), v => Opt.Save(c => c.Multi = Modes[v], pics: true, look: true)),
            Ux.Note(displays.Count >= 2
                ? "Across all: only pictures wide enough for the whole row of displays are used; when a collection has none, each display gets its own picture instead."
                : "Only one display is connected at the moment, so this makes no difference yet."));
        // The scaling option is offered only in span mode.
        if (s.Multi == "span")
            multi.Children.Add(Opt.Check("Allow for each display's scaling, so the picture lines up across screens of different sharpness",
                s.SpanByScale, on => Opt.Save(c => c.SpanByScale = on, pics: false, look: true)));

        // One card for any Look. change applies an edit to whichever Look the caller resolves, so
        // the same card serves per-display and default looks.
        UIElement LookCard(string title, Look look, Action<Action<Look>> change)
        {
            // Only text Text.IsColour accepts is stored, as "#" plus trimmed upper-case hex: "
            // #1a2b3c" becomes "#1A2B3C".
            var border = Opt.Field(look.Border, 100, text => { if (Text.IsColour(text)) change(l => l.Border = "#" + text.Trim().TrimStart('#').ToUpperInvariant()); });
            return Kit.Titled(title, Kit.Stack(12,
                Kit.Pills(new[] { ("Fill", 0), ("Fit", 1), ("Centre", 2), ("Stretch", 3), ("Tile", 4) },
                    Math.Max(0, Array.IndexOf(Fits, look.Fit)), v => change(l => l.Fit = Fits[v])),
                Ux.Note(look.Fit switch
                {
                    "fit" => "The whole picture, with borders where its shape differs from the screen's.",
                    "centre" => "The picture at its own size, in the middle: cropped if it is larger than the screen, bordered if it is smaller.",
                    "stretch" => "The picture pulled to the screen's shape. Nothing is cropped; proportions are not kept.",
                    "tile" => "The picture at its own size, repeated from the top left corner.",
                    _ => "The picture covers the whole screen, cropped around its focus point (the centre unless you set one in the picture's details).",
                }),
                Kit.Row(10,
                    Kit.T("Border colour", 13), border, Swatch(look.Border),
                    Opt.Check("Fill the borders with a blurred copy of the picture instead", look.BlurBorder, on => change(l => l.BlurBorder = on)))));
        }

        cards.Add(Kit.Titled("With several displays", multi));
        foreach (var display in displays)
        {
            string key = display.Key;
            cards.Add(LookCard(display.Name, s.LookFor(display), edit =>
                Opt.Save(c =>
                {
                    // A display's first edit creates its entry under its key by copying the
                    // default look's Fit, Border and BlurBorder; the edit is then applied to that
                    // copy. Later default changes no longer reach that display.
                    if (!c.Looks.TryGetValue(key, out var look)) c.Looks[key] = look = new Look { Fit = c.DefaultLook.Fit, Border = c.DefaultLook.Border, BlurBorder = c.DefaultLook.BlurBorder };
                    edit(look);
                }, pics: false, look: true)));
        }
        // Edits here go straight to DefaultLook, which also seeds new per-display entries.
        cards.Add(LookCard("Displays not seen before", s.DefaultLook,
            edit => Opt.Save(c => edit(c.DefaultLook), pics: false, look: true)));

        // The light touch.
        int[] dims = [0, 10, 20, 30, 40, 50, 60];
        // Choice index maps to the stored percentage; 0 shows as "Off".
        int[] tints = [0, 10, 20, 30, 40, 50];
        // Blur labels match by position, so "Medium" stores 14. A stored value not listed selects
        // "Off".
        int[] blurs = [0, 6, 14, 28, 44];
        // Tint text is checked and normalised the same way as border colours.
        var tint = Opt.Field(s.Tint, 100, text => { if (Text.IsColour(text)) Opt.Save(c => c.Tint = "#" + text.Trim().TrimStart('#').ToUpperInvariant(), pics: false, look: true); });
        cards.Add(Kit.Titled("Keeping icons and text readable", Kit.Stack(12,
            Kit.Row(10,
                Kit.T("Dim the picture", 13),
                Opt.Choice(120, dims.Select(v => v == 0 ? "Off" : $"{v}%").ToArray(), Math.Max(0, Array.IndexOf(dims, s.Dim)), i => Opt.Save(c => c.Dim = dims[i], pics: false, look: true))),
            Kit.Row(10,
                Kit.T("Tint it with", 13), tint, Swatch(s.Tint), Kit.T("by", 13),
                Opt.Choice(120, tints.Select(v => v == 0 ? "Off" : $"{v}%").ToArray(), Math.Max(0, Array.IndexOf(tints, s.TintStrength)), i => Opt.Save(c => c.TintStrength = tints[i], pics: false, look: true))),
            Kit.Row(10,
                Kit.T("Blur it", 13),
                Opt.Choice(120, ["Off", "A little", "Medium", "Strong", "Very strong"], Math.Max(0, Array.IndexOf(blurs, s.Blur)), i => Opt.Save(c => c.Blur = blurs[i], pics: false, look: true))),
            Ux.Note("These change only the copy Mural prepares for the desktop. Your pictures are never altered. Colours are written like #1A2B3C."))));

        Content = Kit.Stack(14, cards.ToArray());
    }

    /// <summary>
    /// Shows a 22-pixel rounded square filled with the red, green and blue bytes Text.Colour reads
    /// from the hex string.
    /// </summary>
    private static Border Swatch(string hex)
    {
        var (r, g, b) = Text.Colour(hex);
        return new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(5), BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
            Background = Kit.B(Color.FromRgb(r, g, b)),
        };
    }
}
