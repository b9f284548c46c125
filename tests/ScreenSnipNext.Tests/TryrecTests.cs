namespace ScreenSnipNext.Tests;

public sealed class TryrecTests
{
    [Fact]
    public void SettingsDialogStaysOpenUntilApplyAccepts()
    {
        var applyCalls = 0;
        var callsWhenClosing = -1;
        using var form = new SettingsForm(new AppSettings { RecordingDirectory = Path.GetTempPath() }, _ => ++applyCalls == 2);
        form.FormClosing += (_, _) => callsWhenClosing = applyCalls;
        // The first save is refused and must leave the dialog open; the second is accepted and closes it.
        form.Shown += (_, _) =>
        {
            ((Button)form.AcceptButton).PerformClick();
            ((Button)form.AcceptButton).PerformClick();
        };

        Assert.Equal(DialogResult.OK, form.ShowDialog());
        Assert.Equal(2, callsWhenClosing);
    }
}
