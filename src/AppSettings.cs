/*
 * Keeps the user's preferences in a JSON file and writes a plain-text progress log, both in one
 * folder under the local application data directory. AppLog truncates its log on Reset and appends
 * timestamped lines on Write, ignoring any I/O failure. AppSettings carries every preference with
 * its default. SettingsStore turns it to and from settings.json: Load repairs each hotkey string
 * that does not parse, and Save replaces the file through a temporary copy.
 */
using System.Text.Json;
using SourceRecorder.Core;

namespace ScreenSnipNext;

internal static class AppLog
{
    /// <summary>
    /// This is the folder SettingsStore.SettingsDirectory names, so it exists once either Reset or
    /// the settings code has created it.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ScreenSnipNext",
        "long-capture.log");

    /// <summary>
    /// WriteAllText overwrites, so each call leaves a log holding one start line. The directory is
    /// created first because WriteAllText does not create it, and errors are dropped so logging
    /// cannot stop a capture.
    /// </summary>
    internal static void Reset()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            File.WriteAllText(LogPath, $"[{DateTime.Now:O}] long capture start{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Appends without creating the folder, so if the folder is missing or the file is locked the
    /// line is lost silently.
    /// </summary>
    internal static void Write(string message)
    {
        try
        {
            File.AppendAllText(LogPath, $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}

/// <summary>
/// Property names become the JSON keys, and a key missing from the file leaves the initializer's
/// default in place.
/// </summary>
internal sealed class AppSettings
{
    /// <summary>
    /// Every default parses with HotkeyBinding.TryParse, so Load can fall back to them; for example
    /// "Alt+Shift+R" gives MOD_ALT | MOD_SHIFT with Keys.R.
    /// </summary>
    internal const string DefaultCaptureHotkey = "Alt+Q";
    internal const string DefaultFullScreenCaptureHotkey = "Alt+S";
    internal const string DefaultLongCaptureHotkey = "Alt+L";
    internal const string DefaultOcrHotkey = "Alt+T";
    internal const string DefaultFullScreenRecordingHotkey = "Alt+R";
    internal const string DefaultWindowRecordingHotkey = "Alt+Shift+R";
    internal const string DefaultCopyHotkey = "Ctrl+C";
    internal const string DefaultStopRecordingHotkey = "Alt+Shift+Q";
    internal const string DefaultStopLongCaptureHotkey = "Alt+Shift+L";

    public bool RightClickCopy { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool AutoCheckUpdates { get; set; } = true;
    public bool RecordMousePointer { get; set; } = true;
    public bool RecordSystemAudio { get; set; }
    public bool RecordMicrophone { get; set; }
    public string CaptureHotkey { get; set; } = DefaultCaptureHotkey;
    public string FullScreenCaptureHotkey { get; set; } = DefaultFullScreenCaptureHotkey;
    public string LongCaptureHotkey { get; set; } = DefaultLongCaptureHotkey;
    public string OcrHotkey { get; set; } = DefaultOcrHotkey;
    public string FullScreenRecordingHotkey { get; set; } = DefaultFullScreenRecordingHotkey;
    public string WindowRecordingHotkey { get; set; } = DefaultWindowRecordingHotkey;
    public string CopyHotkey { get; set; } = DefaultCopyHotkey;
    public string StopRecordingHotkey { get; set; } = DefaultStopRecordingHotkey;
    public string StopLongCaptureHotkey { get; set; } = DefaultStopLongCaptureHotkey;
    public string RecordingDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Copies each property one by one, so a property added to the class but not here comes back at
    /// its default in the copy.
    /// </summary>
    internal AppSettings Clone()
    {
        return new AppSettings
        {
            RightClickCopy = RightClickCopy,
            StartWithWindows = StartWithWindows,
            AutoCheckUpdates = AutoCheckUpdates,
            RecordMousePointer = RecordMousePointer,
            RecordSystemAudio = RecordSystemAudio,
            RecordMicrophone = RecordMicrophone,
            CaptureHotkey = CaptureHotkey,
            FullScreenCaptureHotkey = FullScreenCaptureHotkey,
            LongCaptureHotkey = LongCaptureHotkey,
            OcrHotkey = OcrHotkey,
            FullScreenRecordingHotkey = FullScreenRecordingHotkey,
            WindowRecordingHotkey = WindowRecordingHotkey,
            CopyHotkey = CopyHotkey,
            StopRecordingHotkey = StopRecordingHotkey,
            StopLongCaptureHotkey = StopLongCaptureHotkey,
            RecordingDirectory = RecordingDirectory
        };
    }
}

internal static class SettingsStore
{
    /// <summary>
    /// Used only for writing. Load deserializes with default options, so JSON property names must
    /// match in case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    internal static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ScreenSnipNext");

    private static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>
    /// Never throws: a missing file, unreadable JSON or a literal null all yield a fresh default
    /// object. Each hotkey is checked on its own, so a stored "Alt+" (one part after trimming,
    /// which TryParse rejects) or a null resets only that entry and keeps the valid ones. Booleans
    /// and RecordingDirectory are taken as read.
    /// </summary>
    internal static AppSettings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new AppSettings();
            }

            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();

            if (!HotkeyBinding.TryParse(settings.CaptureHotkey, out _))
            {
                settings.CaptureHotkey = AppSettings.DefaultCaptureHotkey;
            }

            if (!HotkeyBinding.TryParse(settings.FullScreenCaptureHotkey, out _))
            {
                settings.FullScreenCaptureHotkey = AppSettings.DefaultFullScreenCaptureHotkey;
            }

            if (!HotkeyBinding.TryParse(settings.LongCaptureHotkey, out _))
            {
                settings.LongCaptureHotkey = AppSettings.DefaultLongCaptureHotkey;
            }

            if (!HotkeyBinding.TryParse(settings.OcrHotkey, out _))
            {
                settings.OcrHotkey = AppSettings.DefaultOcrHotkey;
            }

            if (!HotkeyBinding.TryParse(settings.FullScreenRecordingHotkey, out _))
            {
                settings.FullScreenRecordingHotkey = AppSettings.DefaultFullScreenRecordingHotkey;
            }

            if (!HotkeyBinding.TryParse(settings.WindowRecordingHotkey, out _))
            {
                settings.WindowRecordingHotkey = AppSettings.DefaultWindowRecordingHotkey;
            }

            if (!HotkeyBinding.TryParse(settings.CopyHotkey, out _))
            {
                settings.CopyHotkey = AppSettings.DefaultCopyHotkey;
            }

            if (!HotkeyBinding.TryParse(settings.StopRecordingHotkey, out _))
            {
                settings.StopRecordingHotkey = AppSettings.DefaultStopRecordingHotkey;
            }

            if (!HotkeyBinding.TryParse(settings.StopLongCaptureHotkey, out _))
            {
                settings.StopLongCaptureHotkey = AppSettings.DefaultStopLongCaptureHotkey;
            }

            return settings;
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// The JSON goes to settings.json.tmp and is then moved over the real file with overwrite, so a
    /// failed write leaves the previous settings intact. Unlike Load, failures here reach the
    /// caller.
    /// </summary>
    internal static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);
        var temporaryPath = SettingsPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporaryPath, SettingsPath, true);
    }
}
