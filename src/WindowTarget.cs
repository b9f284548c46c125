/*
 * Holds a detected window's handle, title and screen bounds.
 */
namespace ScreenSnipNext;

internal readonly record struct WindowTarget(nint Handle, string Title, System.Drawing.Rectangle Bounds);
