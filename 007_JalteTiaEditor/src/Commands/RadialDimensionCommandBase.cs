/*
 * Creates radius or diameter dimensions on picked circles and arcs, one per pass of a loop that
 * repeats until the user cancels. Each pass picks an entity and places the dimension points along
 * the line from its center toward the pick point. It then echoes the dimension text and lets the
 * user place or edit that text. Finally it adds the dimension and links it to the circle. The two
 * sealed commands differ only in names and in IsDiameter, which the shared RunAsync reads to
 * choose the type, points, measurement and links.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

public abstract class RadialDimensionCommandBase : EditorCommand
{
    protected abstract bool IsDiameter { get; }

    public override async Task RunAsync(EditorSession s)
    {
        while (true)
        {
            var pick = await ObjectSelector.PickOneAsync(s, PickFilters.Any, UiLanguage.SelectArcOrCirclePrompt(), false);
            // A null pick ends the command, while a pick that is not a Circle is skipped and the
            // prompt repeats.
            if (pick is not { } picked) { return; }
            if (picked.Item1 is not Circle circle) { continue; }
            var pickPt = picked.Item2;

            var center = circle.CenterWcs;
            var direction = pickPt - center;
            // Unit direction from the center toward the pick point, falling back to +X when the
            // pick sits on the center. Example: center (0,0), pick (3,4) and radius 10 give
            // (0.6,0.8) and chord point (6,8). A diameter also gets definition point (-6,-8) and
            // measurement 20.
            Vector3d template = direction.Length > 1e-12 ? direction.Normalize() : Vector3d.UnitX;

            var dim = DimensionTools.NewDimension(s, IsDiameter ? DimensionType.Diameter : DimensionType.Radius);
            dim.ChordPoint = center + template * circle.Radius;
            dim.DefinitionPoint = IsDiameter ? center - template * circle.Radius : center;
            dim.TextLocation = dim.ChordPoint;
            dim.Measurement = IsDiameter ? 2.0 * circle.Radius : circle.Radius;
            // Only radius dimensions on an Arc record its start and end angles.
            if (!IsDiameter && circle is Arc arc) { dim.MeasuredArc = (arc.StartAngle, arc.EndAngle); }

            var message = DimensionTools.MessageText(dim, dim.EffectiveStyle(s.Document));
            s.WriteLine(UiLanguage.DimensionTextPrefix() + message);

            while (true)
            {
                var p = await s.GetPointAsync(new PointPrompt
                {
                    Message = UiLanguage.SpecifyDimensionLinePrompt() + DimensionEdits.TextOptions.Display + UiLanguage.PromptSuffix(),
                    Keywords = DimensionEdits.TextOptions,
                    Preview = pt => new[] { DimensionEdits.Preview(s, dim, d => d.TextLocation = pt) },
                    InvalidMessage = UiLanguage.InvalidPointOrOption()
                });
                // Cancel abandons the whole command, not just this dimension, and a false result
                // from a text option does the same.
                if (p.IsCancel) { return; }
                if (p.IsOk) { dim.TextLocation = p.Point; break; }
                if (!await DimensionEdits.PromptTextOption(s, p, dim, message)) { return; }
            }

            DimensionEdits.AddDimension(s, dim, LocalName);
            // Angle of the chord point around the center, e.g. atan2(8,6) ≈ 0.927 rad for (6,8).
            // The diameter's second link uses the opposite angle, where DefinitionPoint lies,
            // while the radius links to the center.
            var chordAngle = Math.Atan2(dim.ChordPoint.Y - circle.CenterWcs.Y, dim.ChordPoint.X - circle.CenterWcs.X);
            DimensionAssociativity.Link(s, dim, 15, circle, DimensionSnap.OnCurve, chordAngle);
            if (IsDiameter)
            {
                DimensionAssociativity.Link(s, dim, 10, circle, DimensionSnap.OnCurve,
                    chordAngle + Math.PI);
            }
            else
            {
                DimensionAssociativity.Link(s, dim, 10, circle, DimensionSnap.Center, 0.0);
            }
        }
    }
}

public sealed class DimRadiusCommand : RadialDimensionCommandBase
{
    public override string Name => UiLanguage.DimRadiusName();
    public override string LocalName => UiLanguage.DimRadiusLocalName();
    public override IReadOnlyList<string> Aliases => new[] { UiLanguage.DimRadiusAlias(), UiLanguage.DimRadiusLocalAlias() };
    public override string Description => UiLanguage.DimRadiusDescription();
    protected override bool IsDiameter => false;
}

public sealed class DimDiameterCommand : RadialDimensionCommandBase
{
    public override string Name => UiLanguage.DimDiameterName();
    public override string LocalName => UiLanguage.DimDiameterLocalName();
    public override IReadOnlyList<string> Aliases => new[] { UiLanguage.DimDiameterAlias(), UiLanguage.DimDiameterLocalAlias() };
    public override string Description => UiLanguage.DimDiameterDescription();
    protected override bool IsDiameter => true;
}
