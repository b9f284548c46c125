/*
 * A read-only text box that records a shortcut when the user presses it while the box has focus,
 * and shows the result through HotkeyBinding.DisplayText. Setting Binding from code updates the
 * text the same way.
 */
using System.Drawing;

namespace ScreenSnipNext;

internal sealed class HotkeyTextBox : TextBox
{
    private HotkeyBinding _binding;

    internal HotkeyTextBox(HotkeyBinding binding)
    {
        _binding = binding;
        BackColor = Color.White;
        Cursor = Cursors.Hand;
        Font = new Font(SystemFonts.MessageBoxFont ?? SystemFonts.DefaultFont, FontStyle.Regular);
        ReadOnly = true;
        ShortcutsEnabled = false;
        TabStop = true;
        TextAlign = HorizontalAlignment.Center;
        Text = binding.DisplayText;
    }

    internal HotkeyBinding Binding
    {
        get => _binding;
        set
        {
            _binding = value;
            Text = value.DisplayText;
        }
    }

    /// <summary>
    /// Returning true swallows every key while the box has focus, Tab and Enter included. A bare
    /// modifier press is ignored, and a key without a modifier beeps and keeps the old binding. Win
    /// is read from the live key state because keyData has no Win flag.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (!Focused)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        var key = keyData & Keys.KeyCode;
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin)
        {
            return true;
        }

        uint modifiers = 0;
        if ((keyData & Keys.Control) != 0)
        {
            modifiers |= NativeMethods.MOD_CONTROL;
        }

        if ((keyData & Keys.Alt) != 0)
        {
            modifiers |= NativeMethods.MOD_ALT;
        }

        if ((keyData & Keys.Shift) != 0)
        {
            modifiers |= NativeMethods.MOD_SHIFT;
        }

        if (IsKeyDown((int)Keys.LWin) || IsKeyDown((int)Keys.RWin))
        {
            modifiers |= NativeMethods.MOD_WIN;
        }

        if (modifiers == 0)
        {
            System.Media.SystemSounds.Exclamation.Play();
            return true;
        }

        Binding = new HotkeyBinding(key, modifiers);
        return true;
    }

    private static bool IsKeyDown(int virtualKey) => (NativeMethods.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
}
