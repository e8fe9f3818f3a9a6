using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Mural.Ui;

/// <summary>
/// A flat caption box showing the chosen option, with a ▾; clicking it opens a menu of
/// the options, each with a small colour swatch where one is given.
/// Picked reports the index the user chose.
/// </summary>
public sealed class Picker : Border
{
    readonly TextBlock _caption = Kit.T("", 13);
    readonly List<(string Label, Brush? Swatch)> _options = [];
    int _selected = -1;

    /// <summary>Raised with the index of the option the user chose, when it differs from the shown one.</summary>
    public event Action<int> Picked;

    public Picker(double width)
    {
        Width = width;
        VerticalAlignment = VerticalAlignment.Center;
        Background = Kit.Panel2;
        BorderBrush = Kit.Line;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(10, 5, 8, 5);
        Cursor = Cursors.Hand;
        Focusable = true;

        _caption.TextTrimming = TextTrimming.CharacterEllipsis;
        var arrow = Kit.T("▾", 12, Kit.Dim);
        arrow.Margin = new Thickness(8, 0, 0, 0);
        arrow.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(arrow, Dock.Right);
        var row = new DockPanel();
        row.Children.Add(arrow);
        row.Children.Add(_caption);
        Child = row;

        MouseEnter += (_, _) => BorderBrush = Kit.Accent;
        MouseLeave += (_, _) => BorderBrush = Kit.Line;
        MouseLeftButtonUp += (_, e) => { e.Handled = true; Focus(); Open(); };
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space or Key.Down or Key.F4) { e.Handled = true; Open(); }
        };
    }

    /// <summary>Replaces the options; selected -1 shows that nothing is chosen yet.</summary>
    public void SetOptions(IEnumerable<(string, Brush?)> options, int selected)
    {
        _options.Clear();
        _options.AddRange(options);
        _selected = selected >= 0 && selected < _options.Count ? selected : -1;
        ShowCaption();
    }

    void ShowCaption()
    {
        if (_selected < 0)
        {
            _caption.Text = "Choose…";
            _caption.Foreground = Kit.Faint;
        }
        else
        {
            _caption.Text = _options[_selected].Label;
            _caption.Foreground = Kit.Ink;
        }
    }

    /// <summary>Opens the menu under the box; the chosen option is checked and semibold.</summary>
    void Open()
    {
        if (_options.Count == 0) return;
        var menu = new ContextMenu
        {
            PlacementTarget = this,
            Placement = PlacementMode.Bottom,
            MinWidth = ActualWidth,
            Background = Kit.Side,
            BorderBrush = Kit.Line,
            Foreground = Kit.Ink,
        };
        for (var i = 0; i < _options.Count; i++)
        {
            var index = i;
            var (label, swatch) = _options[i];
            var item = new MenuItem
            {
                // A TextBlock rather than the string, so an underscore in a name is shown and not
                // taken as an access key.
                Header = new TextBlock { Text = label, FontWeight = i == _selected ? FontWeights.SemiBold : FontWeights.Normal },
                Foreground = Kit.Ink,
                // The check mark shares the icon's place, so options with a swatch go without it.
                IsChecked = i == _selected && swatch == null,
            };
            if (swatch != null)
                item.Icon = new Border
                {
                    Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                    Background = swatch, BorderBrush = Kit.Line, BorderThickness = new Thickness(1),
                };
            item.Click += (_, _) => Choose(index);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    void Choose(int index)
    {
        if (index == _selected) return;
        _selected = index;
        ShowCaption();
        Picked?.Invoke(index);
    }
}
