using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.App.Commands;

/// <summary>Presentation for the virtual vertex records — prompting, listing and naming. Nothing here decides a value.</summary>
internal static class VirtualVertexText
{
    /// <summary>The virtual vertex's resolved value for the record listing, all on one line.</summary>
    public static string Summary(VirtualCreated v)
    {
        // A missing height or vertical precision prints as "—" rather than a number. SigmaE and
        // SigmaN always print, with four decimals.
        string s = $"VERTEX:  {v.Name}  {SigefCatalog.Code(v.Vertex.Type)}  {v.Vertex.Method}  Ht {v.Vertex.Height?.ToString("F4", Invariant) ?? "—"}  SE {v.Vertex.SigmaE.ToString("F4", Invariant)}  {v.Vertex.SigmaN.ToString("F4", Invariant)}  {v.Vertex.SigmaH?.ToString("F4", Invariant) ?? "—"} m";
        // References and the note are added only when they are non-empty, so an empty list or an
        // empty note leaves no trailing separator.
        return s + (v.Vertex.References.Count > 0 ? "  | " + string.Join(", ", v.Vertex.References) : string.Empty) + (v.Vertex.Note.Length > 0 ? " (\u201c" + v.Vertex.Note + "\u201d)" : string.Empty);
    }

    /// <summary>
    /// Every number in the summary goes through this culture, so it always prints a dot as the
    /// decimal mark whatever the user's locale is. For example, a height of 12.5 prints as
    /// "12.5000".
    /// </summary>
    public static readonly CultureInfo Invariant = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Ask for one survey vertex point — pick a CAD point or key its ordinates. When the pick hit a vertex, the hit's point is the result's point.</summary>
    public static async Task<PromptResult> PromptIn(EditorSession session, string message, Vector3d? basePoint = null)
    {
        PromptResult r = await ObjectPicker.PickAsync(session, new PointPrompt { Message = message, BasePoint = basePoint, Pick = GeoPickFilters.SurveyVertices(session.Document) }, false);
        // The point is replaced only on success with a hit point present. Otherwise the result
        // passes through unchanged.
        return r.IsOk && r.Hit?.Point is { } p ? r with { Point = p } : r;
    }

    /// <summary>Create the virtual survey vertices in the drawing, then list each.</summary>
    public static void Create(CommandContext ctx, EditorSession session, Transaction tx, IReadOnlyList<VirtualCreated> created, bool setEmphasisShot)
    {
        List<VirtualPlaced> placed = VirtualVertices.Place(session, tx, created);
        foreach (string line in VirtualVertices.PlacedLines(session.Document, placed, created, setEmphasisShot))
            ctx.WriteLine($"VERTEX:  {line}");
    }

    /// <summary>A clicked point → the virtual vertex found there. Empty (and a line to <paramref name="ctx"/>) when no vertex is found.</summary>
    public static VirtualRef Locate(CommandContext ctx, EditorSession session, Vector3d at)
    {
        VirtualRef hit = VirtualVertices.At(session.Document, at);
        // An empty name means nothing was found, and the empty reference is still returned to the
        // caller.
        if (hit.Name.Length == 0) ctx.WriteLine("That point isn't a vertex.");
        return hit;
    }
}
