// GUI, clipboard and settings-file tests share one display and one data folder, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScreenSnipNext.Tests;

/// <summary>
/// Covers how HotkeyBinding parses text, shows it and matches key presses.
/// </summary>
public sealed class HotkeyBindingTests
{
    [Fact]
    public void ParsesModifiersCaseInsensitivelyAndDisplaysThemInFixedOrder()
    {
        // Spaces around parts and mixed-case modifier names are accepted, and the display text
        // always orders them Ctrl, Alt, Shift, whatever order they were typed in.
        Assert.True(HotkeyBinding.TryParse(" shift + alt+ CONTROL +q ", out var binding));
        Assert.Equal(Keys.Q, binding.Key);
        Assert.Equal("Ctrl+Alt+Shift+Q", binding.DisplayText);
        // A Win modifier is kept and shown as "Win".
        Assert.True(HotkeyBinding.TryParse("Win+F5", out var win));
        Assert.Equal("Win+F5", win.DisplayText);
    }

    /// <summary>
    /// The cases are a key alone, modifiers alone, an unknown modifier, an unknown key and parts
    /// with no names.
    /// </summary>
    [Theory]
    [InlineData("Q")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Hyper+Q")]
    [InlineData("Alt+NoSuchKey")]
    [InlineData("+ +")]
    public void RejectsBindingsWithoutOneModifierAndOneKey(string text)
    {
        Assert.False(HotkeyBinding.TryParse(text, out _));
    }

    [Fact]
    public void MatchesExactCtrlAltShiftButIgnoresWin()
    {
        HotkeyBinding.TryParse("Ctrl+C", out var copy);
        Assert.True(copy.Matches(Keys.C, Keys.Control));
        // The modifiers must match exactly, so an extra Shift makes the binding fail.
        Assert.False(copy.Matches(Keys.C, Keys.Control | Keys.Shift));
        Assert.False(copy.Matches(Keys.V, Keys.Control));
        HotkeyBinding.TryParse("Win+Ctrl+C", out var winCopy);
        // Keys has only Control, Shift and Alt as modifier flags, so the Win part of the binding
        // is not compared.
        Assert.True(winCopy.Matches(Keys.C, Keys.Control));
    }
}

public sealed class SettingsTests
{
    /// <summary>
    /// This is the real per-user settings file, which the test overwrites and then deletes.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScreenSnipNext", "settings.json");

    [Fact]
    public void LoadResetsEachBadHotkeyToItsOwnDefaultAndFallsBackOnMalformedFiles()
    {
        // Round trip: the saved values must come back from Load unchanged.
        var saved = new AppSettings { RightClickCopy = false, OcrHotkey = "Ctrl+Alt+O", RecordingDirectory = "/tmp/rec" };
        SettingsStore.Save(saved);
        var loaded = SettingsStore.Load();
        Assert.Equal(("Ctrl+Alt+O", false, "/tmp/rec"), (loaded.OcrHotkey, loaded.RightClickCopy, loaded.RecordingDirectory));

        // "Q" has no modifier and null is no binding, so each of these must reset to its own
        // default. The valid copy hotkey and the other fields must be kept.
        File.WriteAllText(SettingsPath, "{\"CaptureHotkey\":\"Q\",\"StopLongCaptureHotkey\":null,\"CopyHotkey\":\"Ctrl+Shift+C\",\"RightClickCopy\":false}");
        loaded = SettingsStore.Load();
        Assert.Equal(AppSettings.DefaultCaptureHotkey, loaded.CaptureHotkey);
        Assert.Equal(AppSettings.DefaultStopLongCaptureHotkey, loaded.StopLongCaptureHotkey);
        Assert.Equal("Ctrl+Shift+C", loaded.CopyHotkey);
        Assert.False(loaded.RightClickCopy);

        // JSON that cannot be parsed must give defaults everywhere, including RightClickCopy set
        // to true.
        File.WriteAllText(SettingsPath, "{ not json");
        loaded = SettingsStore.Load();
        Assert.Equal(AppSettings.DefaultCopyHotkey, loaded.CopyHotkey);
        Assert.True(loaded.RightClickCopy);
        File.Delete(SettingsPath);
    }

    [Fact]
    public void SettingsDialogStaysOpenUntilApplyAccepts()
    {
        var applyCalls = 0;
        var callsWhenClosing = -1;
        // The apply callback refuses its first call and accepts its second.
        using var form = new SettingsForm(new AppSettings { RecordingDirectory = Path.GetTempPath() }, _ => ++applyCalls == 2);
        form.FormClosing += (_, _) => callsWhenClosing = applyCalls;
        // The first save is refused and must leave the dialog open; the second is accepted and closes it.
        form.Shown += (_, _) =>
        {
            ((Button)form.AcceptButton).PerformClick();
            ((Button)form.AcceptButton).PerformClick();
        };

        Assert.Equal(DialogResult.OK, form.ShowDialog());
        // The dialog began closing only after the second apply call, so the refused save kept it
        // open.
        Assert.Equal(2, callsWhenClosing);
    }

    [Fact]
    public void RecordingFolderMustBeWritable()
    {
        // A file is used as the parent, so no subfolder can be made under it.
        var file = Path.GetTempFileName();
        var error = Assert.Throws<InvalidOperationException>(() => RecordingService.ValidateRecordingDirectory(Path.Combine(file, "sub")));
        Assert.StartsWith("录屏保存目录不可写", error.Message);
        File.Delete(file);
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The folder does not exist yet; validation must create it and leave nothing inside.
        RecordingService.ValidateRecordingDirectory(folder);
        Assert.Empty(Directory.GetFileSystemEntries(folder));
        Directory.Delete(folder);
    }
}
