using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Text;

namespace JalteTia.Editor.Commands;

/// <summary>Carries a text's look over to the next one placed after it.</summary>
internal static class TextOptionsForm
{
    /// <summary>
    /// Gives <paramref name="text"/> the style, size, angle and justification of <paramref name="from"/>
    /// and places it one line below it (1.5 × its height, across its angle). Nothing changes when
    /// <paramref name="from"/> is null.
    /// </summary>
    public static void CopyAppearance(Text text, Text? from, ITextMeasurer measurer)
    {
        if (from is null) return;
        text.Style = from.Style;
        text.Height = from.Height;
        text.Rotation = from.Rotation;
        text.WidthFactor = from.WidthFactor;
        text.ObliqueAngle = from.ObliqueAngle;
        text.IsBackward = from.IsBackward;
        text.IsUpsideDown = from.IsUpsideDown;
        text.HorizontalAlignment = from.HorizontalAlignment;
        text.VerticalAlignment = from.VerticalAlignment;
        double step = from.Height * 1.5;
        var down = new Vector3d(Math.Sin(from.Rotation) * step, -Math.Cos(from.Rotation) * step, 0);
        text.InsertPoint = from.InsertPoint + down;
        text.AlignmentPoint = from.AlignmentPoint + down;
        if (text.UsesAlignmentPoint && text.HorizontalAlignment is not (TextHorizontalAlignment.Aligned or TextHorizontalAlignment.Fit))
            text.UpdateInsertPointFromAlignment(measurer);
    }
}
