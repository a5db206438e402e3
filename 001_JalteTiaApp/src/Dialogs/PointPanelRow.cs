using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs;

/// <summary>
/// One mutable row of the Point table. <see cref="Id"/> and <see cref="Type"/> are the
/// editable name and vertex kind; <see cref="Point"/> keeps the stored point and
/// <see cref="Insert"/> the drawing record.
/// </summary>
public sealed class PointPanelRow(Insert insert, SurveyPoint point)
{
    public Insert Insert { get; } = insert;

    public SurveyPoint Point { get; } = point;

    public string Id { get; set; } = point.Name;

    public SigefVertexType Type { get; set; } = point.VertexType;

    /// <summary>Precision: <see cref="SurveyPoint.SigmaH"/> when present, else combined
    /// from the X and Y standard deviations.</summary>
    public double? Precision => Point.SigmaH ?? (Point.SigmaX is { } x && Point.SigmaY is { } y ? Math.Sqrt(x * x + y * y) : null);

    /// <summary>The edit for this row, null when neither the name nor the vertex kind
    /// changed.</summary>
    public PointEdit? Edit()
    {
        // A blank or unchanged name yields no rename; the typed text is compared after trimming.
        string? name = Id.Trim() is { Length: > 0 } typed && typed != Point.Name ? typed : null;
        SigefVertexType? type = Type == Point.VertexType ? null : Type;
        // The trailing nulls leave every other point property unchanged.
        return name is null && type is null
            ? null
            : new PointEdit(Insert, name, type, null, null, null, null);
    }
}
