// TEMPORARY PLACEHOLDER (update area) - replace with the real code and delete this file.
namespace ScreenSnipNext;
internal sealed class UpdateCheckForm : Form
{
    internal UpdateCheckForm(UpdateInfo? knownUpdate, Action exitApplication) => throw new NotImplementedException();
}
