/*
 * Turns launching at logon on or off for the current user by writing or removing a quoted
 * executable path under the per-user Run registry key. Any exception becomes a false return with
 * its message instead of being thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenSnipNext;

internal static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ScreenSnipNext";

    internal static bool TrySetEnabled(bool enabled, out string? error)
    {
        try
        {
            // Creates the Run key when it cannot be opened.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);

            if (enabled)
            {
                var executablePath = Environment.ProcessPath ?? Path.ChangeExtension(Application.ExecutablePath, ".exe");
                // The quotes keep a path containing spaces together as one command.
                key.SetValue(ValueName, $"\"{executablePath}\"", RegistryValueKind.String);
            }
            else
            {
                // Passing false avoids an exception when the value is already absent.
                key.DeleteValue(ValueName, false);
            }

            error = null;
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }
}
