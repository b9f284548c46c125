/*
 * Represents a global shortcut as one key plus native MOD_ modifier bits. TryParse turns stored
 * text such as "Alt+Shift+Q" into a binding, and DisplayText turns it back. Matches compares a
 * binding with a WinForms key event, and IsPressedGlobally compares it with the live keyboard
 * state. HotkeyBindingHelper converts WinForms modifier flags into the same bits.
 */
namespace ScreenSnipNext;

internal readonly record struct HotkeyBinding(Keys Key, uint Modifiers)
{
    /// <summary>
    /// Modifiers come out in a fixed Ctrl, Alt, Shift, Win order, whatever order they were typed
    /// in, so "Shift+Alt+R" shows as "Alt+Shift+R". The key is its Keys name, which TryParse reads
    /// back.
    /// </summary>
    internal string DisplayText
    {
        get
        {
            List<string> parts = new(5);
            if ((Modifiers & NativeMethods.MOD_CONTROL) != 0)
            {
                parts.Add("Ctrl");
            }

            if ((Modifiers & NativeMethods.MOD_ALT) != 0)
            {
                parts.Add("Alt");
            }

            if ((Modifiers & NativeMethods.MOD_SHIFT) != 0)
            {
                parts.Add("Shift");
            }

            if ((Modifiers & NativeMethods.MOD_WIN) != 0)
            {
                parts.Add("Win");
            }

            parts.Add(Key.ToString());
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Both sides are masked to Ctrl, Alt and Shift, so the Win bit plays no part: a Win+Alt+Q
    /// binding matches a plain Alt+Q event.
    /// </summary>
    internal bool Matches(Keys key, Keys modifiers)
    {
        if (Key != key)
        {
            return false;
        }

        var currentModifiers = HotkeyBindingHelper.ToModifiers(modifiers & (Keys.Control | Keys.Alt | Keys.Shift));
        return (Modifiers & (NativeMethods.MOD_CONTROL | NativeMethods.MOD_ALT | NativeMethods.MOD_SHIFT)) == currentModifiers;
    }

    /// <summary>
    /// Polls the physical key state rather than messages. The bits must be equal, so an extra held
    /// modifier fails the check: holding Ctrl+Alt+Shift+L does not match Alt+Shift+L.
    /// </summary>
    internal bool IsPressedGlobally()
    {
        if (!IsKeyDown(Key))
        {
            return false;
        }

        uint pressed = 0;
        if (IsKeyDown(Keys.ControlKey))
        {
            pressed |= NativeMethods.MOD_CONTROL;
        }

        if (IsKeyDown(Keys.Menu))
        {
            pressed |= NativeMethods.MOD_ALT;
        }

        if (IsKeyDown(Keys.ShiftKey))
        {
            pressed |= NativeMethods.MOD_SHIFT;
        }

        if (IsKeyDown(Keys.LWin) || IsKeyDown(Keys.RWin))
        {
            pressed |= NativeMethods.MOD_WIN;
        }

        return Modifiers == pressed;
    }

    private static bool IsKeyDown(Keys key) => (NativeMethods.GetAsyncKeyState((int)key) & 0x8000) != 0;

    /// <summary>
    /// Empty parts are dropped after trimming, so " alt + q " and "Alt++Q" both parse. Every part
    /// but the last must name a modifier, in any case, and repeats are harmless because the bits
    /// are ORed. Enum.TryParse also accepts numbers, so "Alt+81" gives Keys.Q.
    /// </summary>
    internal static bool TryParse(string? text, out HotkeyBinding binding)
    {
        binding = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();
        if (parts.Length < 2)
        {
            return false;
        }

        uint modifiers = 0;
        for (var index = 0; index < parts.Length - 1; index++)
        {
            switch (parts[index].ToLowerInvariant())
            {
                case "ctrl" or "control":
                    modifiers |= NativeMethods.MOD_CONTROL;
                    break;
                case "alt":
                    modifiers |= NativeMethods.MOD_ALT;
                    break;
                case "shift":
                    modifiers |= NativeMethods.MOD_SHIFT;
                    break;
                case "win" or "windows":
                    modifiers |= NativeMethods.MOD_WIN;
                    break;
                default:
                    return false;
            }
        }

        // At least one modifier is required, and the last part may be neither None nor a modifier
        // key or modifier flag.
        if (modifiers == 0 || !Enum.TryParse(parts[^1], true, out Keys key) || key is Keys.None or Keys.ShiftKey or Keys.ControlKey or Keys.Menu or Keys.LWin or Keys.RWin or Keys.Shift or Keys.Control or Keys.Alt)
        {
            return false;
        }

        binding = new HotkeyBinding(key, modifiers);
        return true;
    }
}

internal static class HotkeyBindingHelper
{
    /// <summary>
    /// Keys has no Windows-key flag, so the result never carries MOD_WIN.
    /// </summary>
    internal static uint ToModifiers(Keys modifiers)
    {
        uint value = 0;
        if (modifiers.HasFlag(Keys.Control))
        {
            value |= NativeMethods.MOD_CONTROL;
        }

        if (modifiers.HasFlag(Keys.Alt))
        {
            value |= NativeMethods.MOD_ALT;
        }

        if (modifiers.HasFlag(Keys.Shift))
        {
            value |= NativeMethods.MOD_SHIFT;
        }

        return value;
    }
}
