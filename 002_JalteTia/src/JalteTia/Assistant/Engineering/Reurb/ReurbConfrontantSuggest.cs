using System.Text.RegularExpressions;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The confrontanting side of a REURB lot — only ever a convenience over <see cref="ReurbConfrontant"/>, never the source of truth.</summary>
/// <remarks>
/// These functions each look at ONE thing, name what they saw, and leave the rest blank for a
/// human to confirm.
/// </remarks>
public static partial class ReurbConfrontantSuggest
{
    /// <summary>Whether a layer name reads as a street or paving layer.</summary>
    public static bool IsRoadLayer(string name)
    {
        string upper = name.Trim().ToUpperInvariant();
        return upper.Contains("ARRUAMENTO", StringComparison.Ordinal)
            || upper.Contains("ASFALT", StringComparison.Ordinal)
            || upper.Contains("PAVIMENT", StringComparison.Ordinal)
            || upper.Contains("RUA", StringComparison.Ordinal)
            || upper.Contains("CALCAMENT", StringComparison.Ordinal);
    }

    public static bool IsWaterLayer(string name)
    {
        string upper = name.Trim().ToUpperInvariant();
        return upper.Contains("ROTEIRO", StringComparison.Ordinal)
            || upper.Contains("TRAJETO", StringComparison.Ordinal)
            || upper.Contains("RIO", StringComparison.Ordinal)
            || upper.Contains("AFASTAMENTO", StringComparison.Ordinal)
            || upper.Contains("STREAM", StringComparison.Ordinal);
    }

    /// <summary>Suggests who a single snapped entity is a limit of, or <c>null</c> when it says nothing about that.</summary>
    public static ReurbConfrontant? FromEntity(Document d, Entity e)
    {
        if (e is Polyline polyline)
        {
            // An outline the program itself drew is skipped outright so a second pick never hands the same
            // plot back as its own street frontage.
            if (polyline.GetAppData(ReurbLayer.LotOutlineRole) is not null) { return null; }

            if (ReurbStore.LotOf(polyline) is { } lot)
            {
                return new ReurbConfrontant { Kind = ReurbConfrontantKind.Lot, Name = lot.Title, LotKey = lot.Key, Source = "lot" };
            }

            // MUST come before the IsRoadLayer / IsWaterLayer cues below: an area picked here is a street or a
            // square, never a road or a water course — checking the layer cue first would never let the area
            // branch below it fire.
            if (ReurbStore.Areas(d).FirstOrDefault(a => a.Polyline.Handle == polyline.Handle) is { } area)
            {
                return new ReurbConfrontant
                {
                    Kind = area.Data.Kind == ReurbStore.KindPlot ? ReurbStore.KindPlot : ReurbConfrontantKind.PublicArea,
                    Name = ReurbContext.Facing(area),
                    AreaKind = area.Data.Kind,
                    AreaName = area.Data.Name,
                    Source = "nearby-area",
                };
            }

            if (IsRoadLayer(polyline.Layer.Name)) { return new ReurbConfrontant { Kind = ReurbConfrontantKind.Road, Name = polyline.Layer.Name, Agency = polyline.Layer.Name, Source = ReurbConfrontantSuggest.BoundarySource }; }
            if (IsWaterLayer(polyline.Layer.Name)) { return new ReurbConfrontant { Kind = ReurbConfrontantKind.Water, Name = polyline.Layer.Name, WaterName = polyline.Layer.Name, Source = ReurbConfrontantSuggest.WaterSource }; }

            // A closed outline nothing else claims is probably a parcel outside the REURB perimeter, but
            // which kind is not known, so a human stays in the loop.
            if (polyline.IsClosed && LotOutline.FromPolyline(polyline, 0.01) is { } outline)
            {
                ReurbConfrontant? neighbour = ReurbConfrontantSuggest.NeighbourText(d, outline);
                if (neighbour is not null) { return neighbour; }
                return new ReurbConfrontant { Kind = ReurbConfrontantKind.UrbanLegal, Name = string.Empty, Source = ReurbConfrontantSuggest.ExternalSource };
            }
        }

        // Only layer cues are read here. A Text or MText on a road or water layer is named by its
        // own trimmed content, and the layer name is used when that content is blank. A Line has
        // no text, so it always takes the layer name.
        if (e is Text or MText or Line)
        {
            if (ReurbConfrontantSuggest.IsRoadLayer(e.Layer.Name))
            {
                string text = e is Text texto ? texto.Value : e is MText mtexto ? mtexto.PlainText : e.Layer.Name;
                return new ReurbConfrontant { Kind = ReurbConfrontantKind.Road, Name = text.Trim().Length > 0 ? text.Trim() : e.Layer.Name, Agency = e.Layer.Name, Source = ReurbConfrontantSuggest.BoundarySource };
            }

            if (ReurbConfrontantSuggest.IsWaterLayer(e.Layer.Name))
            {
                string text = e is Text texto ? texto.Value : e is MText mtexto ? mtexto.PlainText : e.Layer.Name;
                return new ReurbConfrontant { Kind = ReurbConfrontantKind.Water, Name = text.Trim().Length > 0 ? text.Trim() : e.Layer.Name, WaterName = text.Trim().Length > 0 ? text.Trim() : e.Layer.Name, Source = ReurbConfrontantSuggest.WaterSource };
            }
        }

        if (e is Text t)
        {
            // A short label that is only digits and punctuation reads as a parcel number rather
            // than a neighbour. It yields no suggestion instead of becoming an owner named by a
            // number.
            return ReurbConfrontantSuggest.Looks(t.Value)
                ? null
                : ReurbConfrontantSuggest.FromText(t.Value, ReurbConfrontantSuggest.TextSource);
        }

        if (e is MText m)
        {
            return ReurbConfrontantSuggest.Looks(m.PlainText)
                ? null
                : ReurbConfrontantSuggest.FromText(m.PlainText, ReurbConfrontantSuggest.TextSource);
        }

        return null;
    }

    private static bool Looks(string text)
    {
        string trimmed = text.Trim();
        // Empty text, and anything over 24 characters, is never treated as a number, so it goes on
        // to FromText.
        if (trimmed.Length == 0 || trimmed.Length > 24) { return false; }

        // A parcel number is the single most common thing an author writes next to a lot outline: strip one
        // known suffix first so a bare number carrying it still qualifies — a word in the middle ("RUA 122")
        // still fails, correctly.
        string stripped = trimmed;
        foreach (string suffix in new[] { "-MAUVES", "-VERSO", "-M", "-V" })
        {
            // Only the first suffix that matches is stripped, so the longer forms are listed
            // before the short ones they end with. For example, "12-MAUVES" becomes "12" rather
            // than losing only "-S".
            if (stripped.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) { stripped = stripped[..^suffix.Length].Trim(); break; }
        }
        // Digits with '-', '.', ',', ' ' or '+' qualify, so "12-A" fails and "1.234,5" passes.
        return stripped.Length > 0 && stripped.All(c => char.IsDigit(c) || c is '-' or '.' or ',' or ' ' or '+');
    }

    /// <summary>The nearest suggestion within <paramref name="tol"/> of the side's midpoint, or <c>null</c> when there is none.</summary>
    public static ReurbConfrontant? ForSide(Document d, LotEdge edge, double tol, ulong? ignore = null)
    {
        Vector3d mid = edge.Mid;
        ulong? ownNucleus = ReurbStore.Nucleus(d) is { } nuc ? nuc.Item1.Handle : null;
        ReurbConfrontant? best = null;
        // Starting the best distance at tol means nothing farther than tol can win. Strict '>' in
        // the skip lets an entity at exactly the current best distance replace the earlier one, so
        // among ties the last in model-space order is kept.
        double bestD = tol;
        foreach (Entity e in d.ModelSpace.Entities)
        {
            // The nucleus outline and the caller's own entity would otherwise sit at distance zero
            // from every side and win each one.
            if (ownNucleus is { } own && e.Handle == own) { continue; }
            if (ignore is { } skip && e.Handle == skip) { continue; }
            // Entities drawn or tagged by the lot tools describe the lot itself, not its
            // neighbour.
            if (e.GetAppData(LotPaint.AppId) is not null || e.GetAppData(LotMark.RoleKey) is not null || e.GetAppData(ReurbLayer.LotOutlineRole) is not null) { continue; }
            if (LotRecord.Label(e) is not null) { continue; }
            if (ReurbConfrontantSuggest.GripGap(e, mid) is not { } gripGap || gripGap > bestD) { continue; }

            ReurbConfrontant? suggestion = ReurbConfrontantSuggest.FromEntity(d, e);
            // Lots, plots and public areas are dropped here even though FromEntity can return
            // them. A side only takes road, water or owner-text suggestions from this search.
            if (suggestion is null || suggestion.Kind is ReurbConfrontantKind.Lot or ReurbStore.KindPlot or ReurbConfrontantKind.PublicArea) { continue; }
            best = suggestion;
            bestD = gripGap;
        }

        return best;
    }

    /// <summary>Distance from <paramref name="mid"/> to the bounding box of the entity's grip points, or <c>null</c> when it has none.</summary>
    private static double? GripGap(Entity e, Vector3d mid)
    {
        List<Vector3d> grips = [.. e.GetGripPoints()];
        if (grips.Count == 0) { return null; }
        double minX = grips.Min(p => p.X), maxX = grips.Max(p => p.X);
        double minY = grips.Min(p => p.Y), maxY = grips.Max(p => p.Y);
        // Clamping gives the nearest point of the grip bounding box. A midpoint inside the box
        // scores 0, so a long road line passes even when its midpoint sits far from the line
        // itself.
        double dx = mid.X - Math.Clamp(mid.X, minX, maxX);
        double dy = mid.Y - Math.Clamp(mid.Y, minY, maxY);
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>The block of text floating inside a picked lot outline: the owner's name anyway, their matrícula if one is spelled out there.</summary>
    private static ReurbConfrontant? NeighbourText(Document d, LotOutline outline)
    {
        // A point tolerance of 0.01 is used here, the same tolerance used to build the outline in
        // FromEntity.
        List<Vector3d> inside = outline.Densify(0.01);
        string? owner = null, registration = null;
        foreach (Entity e in d.ModelSpace.Entities)
        {
            if (e is Text t && LotGeometry.Contains(inside, t.AlignmentPoint))
            {
                // Splitting on both '\n' and '\r' with RemoveEmptyEntries handles CRLF without
                // leaving blank lines.
                foreach (string line in t.Value.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    Match match = ReurbConfrontantSuggest.MatriculaRegex().Match(line);
                    // A later matrícula line overwrites an earlier one, so the last match in
                    // model-space order wins. The owner, in contrast, is the first qualifying line
                    // found.
                    if (match.Success) { registration = match.Groups[1].Value.Trim(); continue; }
                    // Lines starting with "OBS" are notes and never become the owner.
                    if (owner is null && line.Length > 0 && !line.StartsWith("OBS", StringComparison.OrdinalIgnoreCase)) { owner = line; }
                }
            }
            else if (e is MText mt && LotGeometry.Contains(inside, mt.InsertPoint))
            {
                foreach (string line in mt.PlainText.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    Match match = ReurbConfrontantSuggest.MatriculaRegex().Match(line);
                    if (match.Success) { registration = match.Groups[1].Value.Trim(); continue; }
                    if (owner is null && line.Length > 0 && !line.StartsWith("OBS", StringComparison.OrdinalIgnoreCase)) { owner = line; }
                }
            }
        }

        // Null only when neither an owner nor a matrícula was found. The caller then falls back to
        // an unnamed external suggestion.
        return owner is null && registration is null ? null : new ReurbConfrontant { Kind = ReurbConfrontantKind.UrbanLegal, Name = owner ?? string.Empty, Registration = registration ?? string.Empty, Source = ReurbConfrontantSuggest.TextSource };
    }

    /// <summary>A standalone text's first line is the owner unless it is a matrícula line, in which case the next such line is.</summary>
    private static ReurbConfrontant FromText(string text, string source)
    {
        string? owner = null, registration = null;
        foreach (string line in text.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            Match match = ReurbConfrontantSuggest.MatriculaRegex().Match(line);
            if (match.Success) { registration = match.Groups[1].Value.Trim(); continue; }
            // Matrícula lines are skipped, so the owner is the first line that is not one.
            owner ??= line;
        }

        // When every line is a matrícula line, the owner falls back to the whole trimmed text,
        // which then repeats the registration.
        return new ReurbConfrontant { Kind = ReurbConfrontantKind.UrbanLegal, Name = owner ?? text.Trim(), Registration = registration ?? string.Empty, Source = source };
    }

    /// <summary>Tolerates a dotted or bare "Matricula" and a missing space after the colon.</summary>
    [GeneratedRegex(@"^Mat(?:r[ií]cula\b|\.|\b)\s*n?[ºo°.]?\s*[:.]?\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex MatriculaRegex();
}
