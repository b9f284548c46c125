/*
 * Declares three capture modes: window or region, long capture, OCR.
 */
namespace ScreenSnipNext;

internal enum CaptureIntent
{
    WindowOrRegion,
    LongCapture,
    Ocr
}
