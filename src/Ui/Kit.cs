using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Mural.Core;

namespace Mural.Ui;

/// <summary>
/// The window's look: the theme's brushes and small factories for text, cards,
/// rows and buttons that every page builds with.
/// The brushes are never frozen: ApplyTheme recolours them in place, so whatever
/// already uses them follows the theme without being rebuilt.
/// </summary>
public static class Kit
{
    // --- brushes ---------------------------------------------------------------------

    /// <summary>The window and page background.</summary>
    public static readonly SolidColorBrush Bg = new();
    /// <summary>The sidebar, and the background of cards.</summary>
    public static readonly SolidColorBrush Side = new();
    /// <summary>Borders and rules.</summary>
    public static readonly SolidColorBrush Line = new();
    /// <summary>A second panel shade: thumbnails, the selected nav entry, fields.</summary>
    public static readonly SolidColorBrush Panel2 = new();
    /// <summary>The normal text colour. App.xaml's styles use it too, which is why it is public.</summary>
    public static readonly SolidColorBrush Ink = new();
    /// <summary>Secondary text.</summary>
    public static readonly SolidColorBrush Dim = new();
    /// <summary>Least important text: hints and notes.</summary>
    public static readonly SolidColorBrush Faint = new();
    public static readonly SolidColorBrush Accent = new();
    public static readonly SolidColorBrush Good = new();
    public static readonly SolidColorBrush Watch = new();
    public static readonly SolidColorBrush Bad = new();
    public static readonly SolidColorBrush Grey = new();

    /// <summary>Each brush with its dark and light colour, as 0xRRGGBB.</summary>
    static readonly (SolidColorBrush Brush, uint Dark, uint Light)[] Palette =
    [
        (Bg, 0x16181D, 0xF3F4F7),
        (Side, 0x1C1F26, 0xFFFFFF),
        (Line, 0x2E3340, 0xDADDE5),
        (Panel2, 0x242833, 0xE9ECF2),
        (Ink, 0xE8EAF0, 0x1B1E25),
        (Dim, 0xA3A9B7, 0x5B6272),
        (Faint, 0x737A8A, 0x8A90A0),
        (Accent, 0x5B8CFF, 0x3A6FF0),
        (Good, 0x3FB27F, 0x23975F),
        (Watch, 0xE0A23A, 0xB7791F),
        (Bad, 0xE5484D, 0xD43A3F),
        (Grey, 0x7A808C, 0x8A8F99),
    ];

    /// <summary>True while the dark palette is in use.</summary>
    public static bool IsDark { get; private set; }

    /// <summary>Raised after ApplyTheme has recoloured the brushes.</summary>
    public static event Action ThemeChanged;

    /// <summary>Opens a page by its key; the main window sets it.</summary>
    public static Action<string> Navigate;

    // Dark until the app applies the chosen theme, which it does at start.
    static Kit() => Paint(dark: true);

    /// <summary>
    /// Recolours the brushes for "light", "dark" or "system" (anything else counts as
    /// "system", which follows Windows' app mode).
    /// </summary>
    public static void ApplyTheme(string theme)
    {
        var dark = theme switch
        {
            "light" => false,
            "dark" => true,
            _ => !new RealSurroundings().Light("apps"),
        };
        Paint(dark);
        ThemeChanged?.Invoke();
    }

    static void Paint(bool dark)
    {
        IsDark = dark;
        foreach (var (brush, d, l) in Palette)
        {
            var rgb = dark ? d : l;
            brush.Color = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }

    /// <summary>A new brush of the given brush's colour with alpha a. Not themed: it is a copy.</summary>
    public static Brush Alpha(Brush brush, byte a)
    {
        if (brush is SolidColorBrush solid)
            return new SolidColorBrush(Color.FromArgb(a, solid.Color.R, solid.Color.G, solid.Color.B));
        var copy = brush.Clone();
        copy.Opacity = a / 255.0;
        return copy;
    }

    public static SolidColorBrush B(Color colour) => new(colour);

    // --- text ------------------------------------------------------------------------

    /// <summary>A text line; no colour means the normal text colour. Bold is semibold.</summary>
    public static TextBlock T(string text, double size, Brush colour = null, bool bold = false, bool wrap = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = colour ?? Ink,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>A small section heading.</summary>
    public static TextBlock Caption(string text) => T(text, 12.5, Dim, bold: true);

    /// <summary>Accent-coloured text that runs click when clicked.</summary>
    public static TextBlock Link(string text, Action click)
    {
        var link = T(text, 13, Accent);
        link.Cursor = Cursors.Hand;
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        link.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return link;
    }

    public static Ellipse Dot(Brush brush, double size) => new() { Width = size, Height = size, Fill = brush };

    // --- panels ----------------------------------------------------------------------

    /// <summary>A rounded panel with a thin border around the child.</summary>
    public static Border Card(UIElement child, double padding = 16) => new()
    {
        Background = Side,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(padding),
        Child = child,
    };

    /// <summary>A card with a title above the child.</summary>
    public static Border Titled(string title, UIElement child) => Card(Stack(12, T(title, 15, bold: true), child));

    /// <summary>
    /// A vertical stack with gap between the kids, added to the top margin each kid
    /// already has. Kids added later get no gap.
    /// </summary>
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var panel = new StackPanel();
        for (var i = 0; i < kids.Length; i++)
            Add(panel, kids[i], new Thickness(0, i > 0 ? gap : 0, 0, 0));
        return panel;
    }

    /// <summary>
    /// A horizontal row with gap between the kids, added to the left margin each kid
    /// already has; kids are centred vertically unless they say otherwise.
    /// </summary>
    public static StackPanel Row(double gap, params UIElement[] kids)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < kids.Length; i++)
        {
            if (kids[i] is FrameworkElement { VerticalAlignment: VerticalAlignment.Stretch } e) e.VerticalAlignment = VerticalAlignment.Center;
            Add(panel, kids[i], new Thickness(i > 0 ? gap : 0, 0, 0, 0));
        }
        return panel;
    }

    /// <summary>The gap that Stack or Row last added to a kid's margin.</summary>
    static readonly DependencyProperty GapProperty = DependencyProperty.RegisterAttached("Gap", typeof(Thickness), typeof(Kit));

    /// <summary>
    /// Adds a kid with its gap. A kid that an earlier build still holds (a page keeps some across
    /// rebuilds) moves here, and the gap that build gave it is taken off first, so it never grows.
    /// </summary>
    static void Add(StackPanel panel, UIElement kid, Thickness gap)
    {
        if (kid is FrameworkElement e)
        {
            if (e.Parent is Panel old) old.Children.Remove(e);
            var was = (Thickness)e.GetValue(GapProperty);
            e.Margin = new Thickness(e.Margin.Left - was.Left + gap.Left, e.Margin.Top - was.Top + gap.Top, e.Margin.Right, e.Margin.Bottom);
            e.SetValue(GapProperty, gap);
        }
        panel.Children.Add(kid);
    }

    // --- controls --------------------------------------------------------------------

    /// <summary>
    /// A row of pills, one for each option, with selected's pill on. Each call makes its
    /// own group, and picked gets the value of the pill the user turns on.
    /// </summary>
    public static WrapPanel Pills((string label, int value)[] options, int selected, Action<int> picked)
    {
        var row = new WrapPanel();
        var group = Guid.NewGuid().ToString("N");
        foreach (var (label, value) in options)
        {
            var pill = new RadioButton
            {
                Content = label,
                Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group,
                IsChecked = value == selected,
                Margin = new Thickness(0, 2, 0, 2),
            };
            // Hooked after IsChecked is set, so only the user's choice is reported.
            pill.Checked += (_, _) => picked(value);
            row.Children.Add(pill);
        }
        return row;
    }

    /// <summary>A checkbox in the normal text colour; long text wraps where there is room.</summary>
    public static CheckBox Check(string text) => new()
    {
        // A TextBlock rather than the string, so an underscore is shown and not taken as an access key.
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        Foreground = Ink,
        FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>The accent button: the Ghost shape, filled with the accent colour.</summary>
    public static Button Btn(string text, Action click)
    {
        var b = new Button
        {
            Content = text,
            Style = (Style)Application.Current.FindResource("Ghost"),
            Background = Accent,
            BorderBrush = Accent,
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
        };
        b.Click += (_, _) => click();
        return b;
    }
}
