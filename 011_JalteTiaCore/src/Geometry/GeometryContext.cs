/*
 * Holds the document, a text measurer that defaults to the approximate one, and a count of spline
 * segments per span (default 16).
 */
namespace JalteTia.Core.Geometry;

public sealed class GeometryContext(JalteTia.Core.Model.Document document, JalteTia.Core.Text.ITextMeasurer? measurer = null)
{
    public JalteTia.Core.Model.Document Document { get; } = document;
    public JalteTia.Core.Text.ITextMeasurer Measurer { get; } = measurer ?? JalteTia.Core.Text.ApproximateTextMeasurer.Instance;
    public int SplineSegmentsPerSpan { get; init; } = 16;
}
