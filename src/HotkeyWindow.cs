namespace ScreenSnipNext;

internal sealed class HotkeyWindow : NativeWindow
{
    private const int HotkeyId = 1;
    private readonly Action _onCapture;
    private HotkeyBinding? _currentBinding;

    internal HotkeyWindow(Action onCapture)
    {
        _onCapture = onCapture;
        // A message-only window, which is never shown and exists only to receive WM_HOTKEY.
        CreateParams parameters = new()
        {
            Caption = "ScreenSnipNext.Hotkey",
            // Mono's X11 driver cannot parent a window to HWND_MESSAGE, so there it gets a hidden
            // top-level window instead.
            Parent = Type.GetType("Mono.Runtime") is null ? new IntPtr(NativeMethods.HWND_MESSAGE) : IntPtr.Zero,
            Style = 0
        };
        CreateHandle(parameters);
    }

    internal bool TryRegister(HotkeyBinding binding)
    {
        // Only one hotkey id is used, so the old binding must be released before the new one can
        // register.
        var previousRegistered = _currentBinding;
        if (_currentBinding is not null)
        {
            NativeMethods.UnregisterHotKey(Handle, HotkeyId);
            _currentBinding = null;
        }

        // MOD_NOREPEAT stops held-key auto-repeat from firing the action again.
        if (NativeMethods.RegisterHotKey(Handle, HotkeyId, binding.Modifiers | NativeMethods.MOD_NOREPEAT, (uint)binding.Key))
        {
            _currentBinding = binding;
            return true;
        }

        // If the new binding is refused, the previous one is put back so a failed change does not
        // leave the hotkey unbound. The result of this re-registration is not checked.
        if (previousRegistered is { } previous)
        {
            NativeMethods.RegisterHotKey(Handle, HotkeyId, previous.Modifiers | NativeMethods.MOD_NOREPEAT, (uint)previous.Key);
            _currentBinding = previous;
        }

        return false;
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == NativeMethods.WM_HOTKEY && m.WParam.ToInt32() == HotkeyId)
        {
            _onCapture();
            return;
        }

        base.WndProc(ref m);
    }

    internal void Dispose()
    {
        if (_currentBinding is not null)
        {
            NativeMethods.UnregisterHotKey(Handle, HotkeyId);
            _currentBinding = null;
        }

        // Mono's X11 driver takes every handle it destroys for a control's and throws on this
        // plain NativeWindow, so there the hidden window is left to go with the process.
        if (Handle != IntPtr.Zero && Type.GetType("Mono.Runtime") is null)
        {
            DestroyHandle();
        }
    }
}
