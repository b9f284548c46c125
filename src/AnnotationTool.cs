/*
 * Declares seven annotation tool values, from Rectangle through Crop.
 */
namespace ScreenSnipNext;

internal enum AnnotationTool
{
    Rectangle,
    Ellipse,
    Arrow,
    Pen,
    Text,
    Mosaic,
    Crop
}
