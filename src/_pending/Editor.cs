// TEMPORARY PLACEHOLDER (editor area) - replace with the real code and delete this file.
namespace ScreenSnipNext;
internal sealed class ScreenshotEditorForm : Form
{
    internal ScreenshotEditorForm(Bitmap image) => throw new NotImplementedException();
}
internal static class SnippingEditorForm
{
    internal static bool LaunchFromArguments(string[] args) => throw new NotImplementedException();
}
