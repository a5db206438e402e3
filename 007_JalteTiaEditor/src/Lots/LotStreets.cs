/*
 * Builds the list of public streets from the current drawing space. Street-name labels (Text or
 * MText on visible layers whose value starts with a street prefix) are gathered first. Each line
 * or polyline on a visible "AL-" layer then becomes an axis flattened to z=0. Each axis takes the
 * nearest aligned label within 30 units, or "via" when none qualifies, and labels left unused get
 * their own axis.
 */
namespace JalteTia.Editor.Lots;

using System.Text.RegularExpressions;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Geometry;

/// <summary>Modo de loteamento: logradouros públicos.</summary>
public static partial class LotStreets
{
    /// <summary>
    /// The prefix must open the text, after optional spaces, and end at a word boundary, so "Rua
    /// das Flores" matches and "Ruas" does not; the lookbehind accepts "R. Flores", where the dot
    /// and the space leave no word boundary.
    /// </summary>
    [GeneratedRegex(@"^\s*(RUA|R\.|AVENIDA|AV\.?|TRAVESSA|TV\.?|ALAMEDA|AL\.|ESTRADA|RODOVIA|VIA|BECO|PRA[ÇC]A|VIELA)(?:\b|(?<=\.))", RegexOptions.IgnoreCase)]
    private static partial Regex StreetNameRegex();

    public static bool IsStreetName(string text)
        => StreetNameRegex().IsMatch(text);

    /// <summary>
    /// Cada linha ou polilinha numa camada "AL-" é um logradouro; o nome é o texto mais próximo
    /// (rua/r./av/... e rotação alinhada ao eixo); sem texto próximo, "via".
    /// </summary>
    public static List<LotStreet> Collect(Document d)
    {
        var labels = new List<(string Text, Vector3d Pos, double Rot)>();
        foreach (var entity in d.CurrentSpace.Entities)
        {
            if (entity.Layer.IsOn is false || entity.Layer.IsFrozen)
            {
                continue;
            }

            switch (entity)
            {
                case Text t when IsStreetName(t.Value):
                    // Aligned text is located by its alignment point rather than its insertion
                    // point.
                    labels.Add((t.Value.Trim(),
                        t.UsesAlignmentPoint ? t.AlignmentPoint : t.InsertPoint, t.Rotation));
                    break;
                case MText m when IsStreetName(m.PlainText):
                    labels.Add((m.PlainText.Trim(), m.InsertPoint, m.Rotation));
                    break;
            }
        }

        // The layer test is a case-insensitive substring match; other entity kinds and polylines
        // with fewer than two vertices map to null and are dropped by OfType.
        var axes = d.CurrentSpace.Entities
            .Where(e => e.Layer.Name.Contains("AL-", StringComparison.OrdinalIgnoreCase)
                     && e.Layer.IsOn && !e.Layer.IsFrozen)
            .Select(e => e switch
            {
                Line line => [Flat(line.Start), Flat(line.End)],
                Polyline pl when pl.Vertices.Count >= 2
                    => pl.Vertices.Select(v => Flat(v.Location)).ToList(),
                _ => null,
            })
            .OfType<List<Vector3d>>()
            .ToList();

        var streets = new List<LotStreet>();
        var used = new HashSet<int>(); // textos que já nomeiam algum logradouro
        foreach (var axis in axes)
        {
            int best = -1;
            // Labels 30 units or more from every segment never name this axis.
            double bestDist = 30d;
            for (int l = 0; l < labels.Count; l++)
            {
                var (text, pos, angle) = labels[l];
                for (int i = 0; i + 1 < axis.Count; i++)
                {
                    var dist = LotGeometry.DistanceToSegment(pos, axis[i], axis[i + 1]);
                    var dir = axis[i + 1] - axis[i];
                    // a rotação do texto segue o eixo (seno do ângulo entre as duas direções)
                    var textDir = new Vector3d(System.Math.Cos(angle), System.Math.Sin(angle), 0d);
                    // Dividing the segment by its length (floored at 1e-9) yields a cross product
                    // equal to the sine of the angle; below 0.35 it accepts about ±20°, including
                    // text reading the opposite way, e.g. 10° text on a horizontal segment gives
                    // 0.17.
                    var aligned = System.Math.Abs(Seg.Cross(textDir, dir * (1d / System.Math.Max(1e-9, System.Math.Sqrt(Seg.Dot2(dir, dir)))))) < 0.35;
                    // Strict less-than keeps the earliest label on ties, and a label may name
                    // several axes.
                    if (aligned && dist < bestDist)
                    {
                        bestDist = dist;
                        best = l;
                    }
                }
            }

            if (best >= 0)
            {
                used.Add(best);
                streets.Add(new LotStreet(labels[best].Text, axis));
            }
            else
            {
                streets.Add(new LotStreet("via", axis));
            }
        }

        // rótulos de rua sem polilinha na camada: um eixo de 300m centrado no texto
        for (int l = 0; l < labels.Count; l++)
        {
            // A label whose text already names a street is skipped, so repeated labels yield one
            // fallback axis.
            if (!used.Contains(l) && !streets.Exists(s => s.Name == labels[l].Text))
            {
                var (text, pos, angle) = labels[l];
                // 150 units each side along the text rotation gives a 300-unit axis.
                var half = new Vector3d(System.Math.Cos(angle), System.Math.Sin(angle), 0) * 150d;
                streets.Add(new LotStreet(text, [pos - half, pos + half]));
            }
        }

        return streets;
    }

    /// <summary>
    /// Dropping Z keeps distances and directions planar.
    /// </summary>
    private static Vector3d Flat(Vector3d v) => new(v.X, v.Y, 0);
}
