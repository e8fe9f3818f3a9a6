using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Mural.Core;

/// <summary>
/// System-wide toggle shortcuts, so Mural can be switched on or off without
/// hunting for the tray icon. The bindings are the user's and they are
/// optional: an empty string switches the action off.
///
/// One hidden window owns the hotkeys, because Windows delivers them as a
/// message to a window. A combination that something else already holds is
/// not bound; its action is listed in <see cref="Refused"/>.
/// </summary>
public sealed class Hotkeys : IDisposable
{
    private const int FirstId = 0x4D00;

    private readonly Dictionary<int, string> _ids = new();
    private readonly HwndSource _source;

    public HashSet<string> Refused { get; } = new();
    public int Count => _ids.Count;

    public event Action<string>? Pressed;

    public Hotkeys()
    {
        _source = new HwndSource(new HwndSourceParameters("Mural.Hotkeys")
        {
            ParentWindow = new IntPtr(-3),   // HWND_MESSAGE: it is never seen
            Width = 0,
            Height = 0,
            WindowStyle = 0,
        });
        _source.AddHook(WndProc);
    }

    /// <summary>Replaces every binding at once.</summary>
    public void Apply(IEnumerable<KeyValuePair<string, string>> wanted)
    {
        // Unregister before clearing, or this window keeps holding the old combinations and
        // re-binding one of them would be reported as refused.
        foreach (int id in _ids.Keys)
        {
            Native.UnregisterHotKey(_source.Handle, id);
        }
        _ids.Clear();
        Refused.Clear();

        int next = FirstId;
        foreach (var (action, combo) in wanted)
        {
            // An empty or unparsable binding is skipped: it is neither bound nor listed in
            // Refused.
            if (!Parse(combo, out int mods, out int key))
            {
                continue;
            }
            int id = next++;
            // MOD_NOREPEAT: holding the key down must not flip a view on and off.
            if (Native.RegisterHotKey(_source.Handle, id, mods | 0x4000, key))
            {
                _ids[id] = action;
            }
            else
            {
                // Someone already owns it.
                Refused.Add(action);
            }
        }
    }

    public void Clear() => Apply(Array.Empty<KeyValuePair<string, string>>());

    public void Dispose()
    {
        // Unregister while the window handle still exists.
        Clear();
        _source.Dispose();
    }

    /// <summary>"Ctrl+Alt+F1" to modifiers and a virtual key.</summary>
    public static bool Parse(string text, out int mods, out int key)
    {
        key = mods = 0;
        // Entries are trimmed and empty ones dropped, so " ctrl + alt + f1 " gives mods 0x0003 and
        // the F1 key.
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var raw in parts)
        {
            switch (raw.ToLowerInvariant())
            {
                case "ctrl":  mods |= 0x0002; continue;   // MOD_CONTROL
                case "alt":   mods |= 0x0001; continue;   // MOD_ALT
                case "shift": mods |= 0x0004; continue;   // MOD_SHIFT
                case "win":   mods |= 0x0008; continue;   // MOD_WIN
            }

            // Top-row digits are named D0 to D9 in Key, and a bare digit would otherwise parse as
            // the enum's numeric value.
            if (!Enum.TryParse(raw.Length == 1 && char.IsDigit(raw[0]) ? "D" + raw : raw, true, out Key k)
                || k == Key.None)
            {
                return false;
            }
            // With several non-modifier keys the last one is bound, so "Ctrl+A+B" binds B.
            key = KeyInterop.VirtualKeyFromKey(k);
        }

        // A binding with no modifier is a single key anyone using the
        // machine would trigger: refuse it.
        return key != 0 && mods != 0;
    }

    /// <summary>What a captured key means, in Mural's own words.</summary>
    public static string Describe(ModifierKeys m, Key k)
    {
        // Key.System is what WPF reports for a key pressed with Alt. Like a lone modifier, it
        // gives no binding yet.
        if (k is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System)
        {
            return "";
        }

        var parts = new List<string>();
        if (m.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        if (m.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (m.HasFlag(ModifierKeys.Alt))     parts.Add("Alt");
        if (m.HasFlag(ModifierKeys.Shift))   parts.Add("Shift");
        if (parts.Count == 0) return "";

        // Digits are written bare, so Ctrl+D3 becomes "Ctrl+3", which Parse maps back.
        parts.Add(k >= Key.D0 && k <= Key.D9 ? ((int)k - (int)Key.D0).ToString() : k.ToString());
        return string.Join("+", parts);
    }

    private IntPtr WndProc(IntPtr _, int msg, IntPtr wParam, IntPtr __, ref bool handled)
    {
        // WM_HOTKEY
        if (msg == 0x0312 && _ids.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            Pressed?.Invoke(action);
        }
        return 0;
    }
}
