using JalteTia.Core.Dimensioning;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Text;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Editor.Resources;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Stretch command: only objects caught by a crossing window or polygon take part, and only points
/// inside those regions move.
/// </summary>
public sealed class StretchCommand : EditorCommand
{
    public const string Intro = "Selecione os objetos a esticar interseccionando a janela ou o polígono...";
    public const string NeedsCrossing = "Você deve selecionar uma janela ou um polígono de intersecção para esticar.";

    private const int PreviewLimit = 300;

    public override string Name => EditorResources.NameStretch();
    public override string LocalName => EditorResources.CmdStretch();
    public override IReadOnlyList<string> Aliases => new[] { EditorResources.AliasStretch() };
    public override string Description => EditorResources.DescStretch();

    /// <summary>Palavras-chave do pedido de deslocamento.</summary>
    private static readonly KeywordList Keywords = KeywordList.Parse(
        EditorResources.StrCmdKeywordsPortuguese(), EditorResources.StrCmdKeywordsEnglish());

    /// <summary>
    /// ESTICAR (STRETCH): seleção por janela ou polígono de intersecção; os pontos dentro da região
    /// movem-se com o deslocamento indicado, os de fora ficam parados. Sem região de cruzamento
    /// nada é esticado.
    /// </summary>
    public override async Task RunAsync(EditorSession s)
    {
        s.WriteLine(EditorResources.StretchIntro());

        var selection = await ObjectSelector.SelectAsync(s, new SelectionOptions { UsePickFirst = false });
        var targets = selection.Entities;
        if (targets is null || targets.Count == 0) return;

        var regions = selection.Regions; // sem cruzamento não estica
        if (regions.Count == 0)
        {
            s.WriteLine(EditorResources.StretchNeedsCrossing());
            return;
        }

        // A point counts as selected when any one of the crossing regions contains it, so
        // overlapping regions never move a point twice.
        bool Inside(Vector3d p) => regions.Any(re => re.Contains(p));

        var delta = await MoveCommand.GetDisplacementAsync(s, targets, EditorResources.StretchSecondPoint(),
            StretchCommand.Keywords, EditorResources.UiStretching(),
            (entities, moved) => ApplyStretch(entities, moved, Inside));
        // A cancelled or empty displacement prompt leaves the drawing untouched, because no
        // transaction has been opened yet.
        if (delta is not { } d) return;

        using var tr = s.StartTransaction(LocalName);
        foreach (var e in targets)
        {
            // Each object is registered with the transaction before it changes, so undo can
            // restore it.
            tr.Modify(e);
            StretchEntity(e, d, pointSelected: Inside, text: s.TextOptions);
        }

        tr.Commit();
    }

    /// <summary>
    /// Pré-visualização do ESTICAR: cópias clonadas (no máximo <see cref="PreviewLimit"/>) com o
    /// estiramento aplicado ao deslocamento em curso; os objectos originais não são tocados.
    /// </summary>
    private static IReadOnlyList<Entity> ApplyStretch(IReadOnlyList<Entity> targets, Vector3d d,
        Func<Vector3d, bool> pointSelected)
    {
        var result = new List<Entity>();
        foreach (var e in targets.Take(PreviewLimit))
        {
            var copy = e.Clone();
            // Passing no text options here keeps the preview copies apart from the session text
            // settings; only the committed stretch uses them.
            StretchEntity(copy, d, pointSelected, null);
            result.Add(copy);
        }
        return result;
    }

    /// <summary>
    /// Aplica o arrasto a um objecto: linhas movem as pontas dentro da região; polylines movem só os
    /// vértices dentro; arcos planos re-ajustam-se às pontas movidas; círculos/textos/blocos/pontos
    /// deslocam-se quando o primeiro ponto-agarra está dentro; cotas suportadas movem os pontos de
    /// definição dentro; demais movem-se por inteiro quando todos os pontos-agarra estão dentro.
    /// </summary>
    internal static void StretchEntity(Entity e, Vector3d d, Func<Vector3d, bool> pointSelected,
        TextTransformOptions? text)
    {
        switch (e)
        {
            case Line l:
                if (pointSelected(l.Start)) l.Start += d;
                if (pointSelected(l.End)) l.End += d;
                return;
            case Arc arc when PlanarCurve.IsPlanXY(arc.Normal):
                StretchArc(arc, d, pointSelected);
                return;
            case Polyline pl:
                StretchPolyline(pl, d, pointSelected);
                return;
            // These types never deform; they either move whole or stay. The first grip point
            // decides, and an object without grips tests the zero vector.
            case Circle or Text or MText or Insert or Point: // âncora no primeiro ponto-agarra
                Vector3d center = e.GetGripPoints().FirstOrDefault();
                if (pointSelected(center)) LinearTransforms.TransformOne(e, LinearTransforms.Move(d), text);
                return;
            case Dimension dim when DimensionBuilder.Supports(dim):
                // Com os três pontos de definição dentro a cota move-se inteira; parcial ⇒ só os
                // pontos dentro, e o bloco da cota é marcado para regenerar.
                bool fs = pointSelected(dim.FirstPoint), fe = pointSelected(dim.SecondPoint), fd = pointSelected(dim.DefinitionPoint);
                // If all three definition points are inside, the dimension is translated whole,
                // text included, and the block is not marked stale.
                if (fs & fe & fd) { LinearTransforms.TransformOne(dim, LinearTransforms.Move(d), text); return; }
                if (!fs && !fe && !fd) return;
                dim.FirstPoint += fs ? d : Vector3d.Zero;
                dim.SecondPoint += fe ? d : Vector3d.Zero;
                dim.DefinitionPoint += fd ? d : Vector3d.Zero;
                // Text placed by the user moves only when its own middle point is inside;
                // otherwise it keeps its position.
                if (dim.IsTextUserPositioned && pointSelected(dim.TextMiddlePoint)) dim.TextMiddlePoint += d;
                dim.IsBlockStale = true;
                return;
            default:
                var pts = e.GetGripPoints().ToList();
                // A grip list that is empty never moves, because the count check runs before
                // TrueForAll.
                if (pts is { Count: > 0 } && pts.TrueForAll(p => pointSelected(p)))
                    LinearTransforms.TransformOne(e, LinearTransforms.Move(d), text);
                return;
        }
    }

    private static void StretchArc(Arc arc, Vector3d d, Func<Vector3d, bool> any)
    {
        // The end points are rebuilt from the angles in the XY plane; this is valid only because
        // the caller admits planar XY arcs.
        var a = arc.Center + new Vector3d(Math.Cos(arc.StartAngle), Math.Sin(arc.StartAngle), 0) * arc.Radius;
        var b = arc.Center + new Vector3d(Math.Cos(arc.EndAngle), Math.Sin(arc.EndAngle), 0) * arc.Radius;
        bool sa = any(a), sb = any(b);
        if (sa && sb) { arc.Center += d; return; }
        if (!sa && !sb) return;
        // h is the arc height (sagitta) over the old chord. For a sweep beyond pi the far side is
        // taken, so a major arc stays major. Example: radius 5 and half-chord 3 give h = 1 for the
        // minor arc and 9 for the major arc.
        double half = Seg.Dist(a, b) / 2;
        double h = arc.Sweep <= Math.PI
            ? arc.Radius - Math.Sqrt(Math.Max(0, arc.Radius * arc.Radius - half * half))
            : arc.Radius + Math.Sqrt(Math.Max(0, arc.Radius * arc.Radius - half * half));
        var na = sa ? a + d : a;
        var nb = sb ? b + d : b;
        double chord = Seg.Dist(na, nb);
        // A chord or height that collapses to zero leaves the arc as it was, instead of dividing
        // by zero.
        if (chord < 1e-12 || h < 1e-12) return;
        // Keeping the old height fixes the bulge. Example: h = 1 over a new chord of 8 gives a
        // bulge of 0.25.
        double bulge = 2.0 * h / chord;
        var center = Bulge.Center(na, nb, bulge, out double radius);
        // Only the new X and Y are taken, so the arc keeps its elevation.
        arc.Center = new Vector3d(center.X, center.Y, arc.Center.Z);
        arc.Radius = radius;
        arc.StartAngle = Math.Atan2(na.Y - center.Y, na.X - center.X);
        arc.EndAngle = Math.Atan2(nb.Y - center.Y, nb.X - center.X);
    }

    private static void StretchPolyline(Polyline p, Vector3d d, Func<Vector3d, bool> any)
    {
        for (int i = 0; i < p.Vertices.Count; i++)
        {
            var v = p.Vertices[i];
            // A 2D vertex is tested at the polyline elevation, so the crossing region sees its
            // real height.
            var location = p.Is3D ? v.Location : new Vector3d(v.Location.X, v.Location.Y, p.Elevation);
            if (!any(location)) continue;
            p.Vertices[i] = v with
            {
                Location = p.Is3D
                    ? v.Location + d
                    : new Vector3d(v.Location.X + d.X, v.Location.Y + d.Y, v.Location.Z)
            };
        }
    }
}
