/*
 * Builds the sidebar property rows for one selected terrain insert, read through TerrainSurfaces,
 * and attaches edit callbacks that turn the typed text into a new terrain definition and commit it
 * in an editor transaction. A callback returns null on success or a message string on rejection,
 * and no callback is attached when there is no session. Edits compare the new and current
 * definitions as JSON to skip no-op changes, refuse models above MaxInlineTriangles, and only then
 * update inside a transaction. Point-based surfaces also get breakline counts, a point display
 * toggle and a visibility row for each point group.
 */
using System.Linq;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;

namespace JalteTia.App.ViewModels;

/// <summary>Filas editables de una superficie de terreno: intervalo, intervalo mayor, suavizado, etiquetas automaticas,
/// reconstruccion automatica y peculiaridades del documento (contorno y grupos de puntos).</summary>
public static class SurfaceRows
{
    /// <summary>Tope de triangulos para reconstruir inline desde el sidebar; por encima, el cambio no se aplica.</summary>
    public const long MaxInlineTriangles = 300_000;

    /// <summary>
    /// Resolved once from the name returned by cpk.iqh.bR(), then used to format the interval and
    /// the counts.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture =
        System.Globalization.CultureInfo.GetCultureInfo(cpk.iqh.bR());

    /// <summary>
    /// Iterator that runs lazily: no row is yielded unless exactly one entity is selected, it is an
    /// Insert, and a terrain definition can be read from it.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<PropertyRow> For(
        System.Collections.Generic.IReadOnlyList<JalteTia.Core.Entities.Entity>? selection,
        JalteTia.Editor.EditorSession? session)
    {
        if (selection is not { Count: 1 } || selection[0] is not Insert terrain ||
            TerrainSurfaces.Read(terrain) is not { } surface)
        {
            yield break;
        }

        var style = surface.Style;

        // Wraps a function that maps trimmed text to a new definition, or to null when the text is
        // invalid; with no session it returns null, which leaves the row without an edit callback.
        System.Func<string, string?>? Change(System.Func<string, TerrainDefinition?> change)
        {
            if (session is null)
            {
                return null;
            }
            return t =>
            {
                // The terrain is read again when the edit happens; an unreadable terrain or
                // rejected text both return the cpk.iqh.bAk() message.
                if (TerrainSurfaces.Read(terrain) is not { } current ||
                    change(t.Trim()) is not { } next)
                {
                    return cpk.iqh.bAk();
                }
                // Equal JSON means the edit changes nothing, so no transaction is opened and
                // nothing is rebuilt.
                if (next.ToJson() == current.ToJson())
                {
                    return null;
                }
                // The cap is checked against the existing model's triangle count: 300,001
                // triangles rejects the change, while exactly 300,000 is still allowed.
                if (TerrainSurfaces.Model(session.Document, terrain).Model is { } model &&
                    model.Statistics.Triangles > MaxInlineTriangles)
                {
                    return cpk.iqh.bAq();
                }
                // The update and the commit share one transaction, which the using declaration
                // disposes after the commit.
                using var tr = session.StartTransaction(cpk.iqh.bAJ());
                TerrainSurfaces.Update(session, tr, terrain, next);
                tr.Commit();
                return null;
            };
        }

        string? ChangeBoundary(string t)
        {
            var text = t.Trim();
            if (TerrainSurfaces.Read(terrain) is not { } current)
            {
                return cpk.iqh.bAk();
            }
            TerrainDefinition next;
            if (text.StartsWith('N') || text.StartsWith('n'))
            {
                next = current with
                {
                    Boundaries = [.. current.Boundaries.Where(c => c.Kind != cpk.iqh.aqS())],
                    Raster = current.Raster is null ? null : current.Raster with { Clip = [] },
                };
            }
            else if (GeoPerimeter.Find(session.Document) is not { } outline)
            {
                return cpk.iqh.bAo();
            }
            else if (current.Kind == TerrainKind.Surface)
            {
                next = current with
                {
                    Raster = current.Raster! with { Clip = [.. outline.GetVerticesWcs().SelectMany(v => new[] { v.X, v.Y })] },
                };
            }
            else if (TerrainBreaklines.BoundaryOf(outline, cpk.iqh.BqG(), cpk.iqh.aqS()) is { } b)
            {
                // For other kinds the converted outline is placed first and replaces any earlier
                // boundary of the same kind, while boundaries of other kinds are kept.
                next = current with { Boundaries = [b, .. current.Boundaries.Where(c => c.Kind != cpk.iqh.aqS())] };
            }
            else
            {
                return cpk.iqh.bAP();
            }
            if (next.ToJson() == current.ToJson())
            {
                return null;
            }
            if (TerrainSurfaces.Model(session.Document, terrain).Model is { } model &&
                model.Statistics.Triangles > MaxInlineTriangles)
            {
                return cpk.iqh.bAp();
            }
            // TerrainSurfaces.Forget runs on the terrain before the update, a step the generic
            // Change path does not take.
            TerrainSurfaces.Forget(terrain);
            using var tr = session.StartTransaction(cpk.iqh.bAQ());
            TerrainSurfaces.Update(session, tr, terrain, next);
            tr.Commit();
            return null;
        }

        yield return PropertyRow.Header(cpk.iqh.BSH());
        yield return new PropertyRow(cpk.iqh.ED(), surface.Name);
        yield return new PropertyRow(cpk.iqh.Bw(), surface.Kind == TerrainKind.Surface ? cpk.iqh.bAs() : cpk.iqh.bAS());
        // The interval must parse to a number greater than zero and is displayed with the
        // cpk.iqh.bJ() format in Culture.
        yield return new PropertyRow(cpk.iqh.bAT(),
            style.Interval.ToString(cpk.iqh.bJ(), Culture),
            false, Change(t => ParseNumber(t) is { } v && v > 0
                ? surface with { Style = style with { Interval = v } }
                : null));
        // Values from 1 to 100 are accepted and rounded to an integer, so "4.6" is stored as 5;
        // the display uses the invariant culture.
        yield return new PropertyRow(cpk.iqh.bAt(),
            style.MajorEvery.ToString(System.Globalization.CultureInfo.InvariantCulture),
            false, Change(t => ParseNumber(t) is { } v && v >= 1 && v <= 100
                ? surface with { Style = style with { MajorEvery = (int)System.Math.Round(v) } }
                : null));
        // Text starting with S or s turns smoothing on and text starting with R or r turns it off;
        // any other text yields null and therefore the rejection message.
        yield return new PropertyRow(cpk.iqh.bAU(),
            style.Smooth ? cpk.iqh.bAV() : cpk.iqh.bAu(),
            false, Change(t => t.StartsWith('S') || t.StartsWith('s') ? surface with { Style = style with { Smooth = true } }
                : (t.StartsWith('R') || t.StartsWith('r') ? surface with { Style = style with { Smooth = false } } : null)))
        {
            Options = [cpk.iqh.bAV(), cpk.iqh.bAu()],
        };
        yield return new PropertyRow(cpk.iqh.bAv(),
            surface.Labels.AutoContours ? cpk.iqh.Cz() : cpk.iqh.CZ(),
            false, Change(t => ParseBool(t) is { } c ? surface with { Labels = surface.Labels with { AutoContours = c } } : null))
        {
            Options = [cpk.iqh.Cz(), cpk.iqh.CZ()],
        };
        yield return new PropertyRow(cpk.iqh.aQe(),
            surface.AutoRebuild ? cpk.iqh.Cz() : cpk.iqh.CZ(),
            false, Change(t => ParseBool(t) is { } c ? surface with { AutoRebuild = c } : null))
        {
            Options = [cpk.iqh.Cz(), cpk.iqh.CZ()],
        };

        // A raster counts as clipped only when its clip holds at least six numbers, that is, three
        // X,Y vertices.
        var boundary = surface.Boundaries.FirstOrDefault(c => c.Kind == cpk.iqh.aqS());
        var clipped = surface.Raster is { Clip.Count: >= 6 };
        yield return PropertyRow.Header(cpk.iqh.aqW());
        if (surface.Kind == TerrainKind.Points)
        {
            // Breaklines of kind cpk.iqh.bAO() are counted apart: with 10 breaklines of which 3
            // are flagged, the rows show 7 and 3, and the second row appears only when the flagged
            // count is above zero.
            var flagged = surface.Breaklines.Count(c => c.Kind == cpk.iqh.bAO());
            yield return new PropertyRow(cpk.iqh.kr(), (surface.Breaklines.Count - flagged).ToString(cpk.iqh.Fq(), Culture));
            if (flagged > 0)
            {
                yield return new PropertyRow(cpk.iqh.bAW(), flagged.ToString(cpk.iqh.Fq(), Culture));
            }
        }
        // The row shows the boundary's name, or cpk.iqh.bAw() when only the raster is clipped, or
        // cpk.iqh.Cq() when neither applies.
        yield return new PropertyRow(cpk.iqh.bAQ(),
            boundary?.Name ?? (clipped ? cpk.iqh.bAw() : cpk.iqh.Cq()),
            false, session is null ? null : ChangeBoundary)
        {
            Options = [cpk.iqh.BqG(), cpk.iqh.Cq()],
        };

        // Counts the boundaries whose kind is not the outline kind; the row appears only when that
        // count is nonzero.
        var raw = surface.Boundaries.Count(c => c.Kind != cpk.iqh.aqS());
        if (raw > 0)
        {
            yield return new PropertyRow(cpk.iqh.bAX(), raw.ToString(cpk.iqh.Fq(), Culture));
        }
        if (surface.Kind != TerrainKind.Points)
        {
            yield break;
        }
        // Text starting with À, A or a shows the points, and text starting with O or o hides them.
        yield return new PropertyRow(cpk.iqh.bAx(),
            style.ShowPoints ? cpk.iqh.bAy() : cpk.iqh.bAY(),
            false, Change(t => t.StartsWith('À') || t.StartsWith('A') || t.StartsWith('a') ? surface with { Style = style with { ShowPoints = true } }
                : (t.StartsWith('O') || t.StartsWith('o') ? surface with { Style = style with { ShowPoints = false } } : null)))
        {
            Options = [cpk.iqh.bAy(), cpk.iqh.bAY()],
        };

        if (session is null || surface.Points is not { } pc)
        {
            yield break;
        }
        // When the point data names no groups, the single name from cpk.iqh.aQN() is looked up
        // instead; names not found in the document are skipped.
        System.Collections.Generic.IReadOnlyList<string> groupNames = pc.Groups.Count > 0 ? pc.Groups : [cpk.iqh.aQN()];
        foreach (var groupName in groupNames)
        {
            if (PointGroups.Find(session.Document, groupName) is not { } group)
            {
                continue;
            }
            // This callback does not go through Change, so it has no JSON comparison and no
            // triangle cap, and any text not starting with À, A or a hides the group.
            yield return new PropertyRow(cpk.iqh.bAZ() + group.Name, group.Hidden ? cpk.iqh.bAz() : cpk.iqh.bAy(),
                false, t =>
                {
                    var visible = t.Trim().StartsWith('À') || t.Trim().StartsWith('A') || t.Trim().StartsWith('a');
                    using var tr = session.StartTransaction(visible ? cpk.iqh.bAr() : cpk.iqh.bAR());
                    PointGroups.SetVisible(session, tr, group.Name, visible);
                    tr.Commit();
                    return null;
                })
            {
                Options = [cpk.iqh.bAy(), cpk.iqh.bAz()],
            };
        }
    }

    /// <summary>
    /// Removes every case-insensitive occurrence of cpk.iqh.FT(), trims, and turns commas into dots
    /// before an invariant parse, so "2,5" becomes 2.5 and "1,000" becomes 1; unparsable or
    /// non-finite input yields null.
    /// </summary>
    internal static double? ParseNumber(string s) => double.TryParse(
        s.Replace(cpk.iqh.FT(), string.Empty, System.StringComparison.OrdinalIgnoreCase).Trim().Replace(',', '.'),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : null;

    /// <summary>
    /// The text is upper-cased and matched against two tokens that mean true and three that mean
    /// false; anything else yields null.
    /// </summary>
    internal static bool? ParseBool(string s)
    {
        var upper = s.ToUpperInvariant();
        if (upper == cpk.iqh.Ft() || upper == cpk.iqh.FU())
        {
            return true;
        }
        if (upper == cpk.iqh.Fu() || upper == cpk.iqh.FV() || upper == cpk.iqh.Fv())
        {
            return false;
        }
        return null;
    }
}
