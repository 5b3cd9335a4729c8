/*
 * The annotation tool chosen in MainForm's toolbar; None means the preview takes no strokes.
 */
namespace QuickSnip
{
    public enum DrawTool
    {
        None,
        Pen,
        Rect,
        Arrow
    }
}
