// TEMPORARY PLACEHOLDER (video editor area) - replace with the real code and delete this file.
namespace ScreenSnipNext;
internal sealed class VideoEditorForm : Form
{
    internal VideoEditorForm(string? sourcePath) => throw new NotImplementedException();
}
