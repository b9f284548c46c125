// TEMPORARY PLACEHOLDER (OCR area) - replace with the real code and delete this file.
namespace ScreenSnipNext;
internal sealed class OcrResultForm : Form
{
    internal OcrResultForm(Bitmap image) => throw new NotImplementedException();
}
