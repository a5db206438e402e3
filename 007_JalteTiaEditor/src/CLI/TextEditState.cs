using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace CLI;

/// <summary>
/// One undoable state of the text being dragged: where it sits, its alignment
/// point when it carries one, its height and rotation, and the style and alignment
/// chosen for it.
/// </summary>
internal sealed record TextEditState(
    Vector3d Point,
    Vector3d SecondPoint,
    double Height,
    double Rotation,
    TextStyle Style,
    TextHorizontalAlignment Horizontal,
    TextVerticalAlignment Vertical)
{
    /// <summary>
    /// Copies this state onto a text entity, taking width factor, obliquing and
    /// flip flags from the style.
    /// </summary>
    public void ApplyTo(Text text, ITextMeasurer measurer)
    {
        // Height, style and flags are set before alignment so that the measurer later sees the
        // final size and style.
        text.Height = Height;
        text.Rotation = Rotation;
        text.Style = Style;
        // A missing style or a width factor of zero or less falls back to 1.0.
        text.WidthFactor = Style != null && Style.WidthFactor > 0.0 ? Style.WidthFactor : 1.0;
        text.ObliqueAngle = Style?.ObliqueAngle ?? 0.0;
        text.IsBackward = Style?.IsBackward ?? false;
        text.IsUpsideDown = Style?.IsUpsideDown ?? false;
        text.HorizontalAlignment = Horizontal;
        text.VerticalAlignment = Vertical;

        if (Horizontal is TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit)
        {
            // Aligned and Fit keep both points exactly as given.
            text.InsertPoint = Point;
            text.AlignmentPoint = SecondPoint;
            return;
        }

        // For the other alignments, Point is the alignment anchor, and the insert point is
        // recomputed from the measured text.
        text.InsertPoint = Point;
        text.AlignmentPoint = Point;
        text.UpdateInsertPointFromAlignment(measurer);
    }
}
