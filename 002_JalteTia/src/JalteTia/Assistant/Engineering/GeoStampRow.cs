using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One row of a stamp — one line of table drawing. A plan stamp is built from one or
/// more rows, each its own table: every row has its own height, and its cells say how
/// many equal columns they span.
/// </summary>
/// <param name="Height">The row height in millimetres.</param>
/// <param name="Cells">The cells, left to right; they share the width by their spans.
/// Each cell draws its own line's style — a row does not have one.</param>
/// <param name="Style">The cells and the row's outer box — never inner dividers, which
/// are the cells' own sides: <see cref="GeoStampBoxStyle.Grid"/> or
/// <see cref="GeoStampBoxStyle.None"/>.</param>
/// <param name="Fill">What strip the row shades, if any (<c>None</c> shades nothing).</param>
/// <param name="Accents">Sharp-cornered shaded strips of their own, drawn over the
/// <paramref name="Fill"/>.</param>
/// <param name="Corners">Which outer corners are rounded.</param>
public sealed record GeoStampRow(
    double Height,
    IReadOnlyList<GeoStampCell> Cells,
    GeoStampBoxStyle Style = GeoStampBoxStyle.Grid,
    GeoStampFill? Fill = null,
    IReadOnlyList<GeoStampAccent>? Accents = null,
    GeoStampCorners Corners = GeoStampCorners.All)
{
    /// <summary>This row's cells in the stamp's own syntax — a <c>|</c>-joined list
    /// read the same way in the ribbon as on the command line, e.g.
    /// <c>"Firma | Planlagt | Dato | v.1.0 | Side af sider"</c>.</summary>
    public string Spec => string.Join(" | ", Cells.Select(static cell =>
    {
        // A textbox takes its whole text back, its quotes doubled.
        string spec = cell.Field == GeoStamp.TextBox
            ? "\"" + (cell.Text ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : cell.Field;
        // The weight is written with at most two decimals, so 0.225 saves as "*0.23". Reparsing
        // gives 0.23, not the original value.
        return spec
             + (cell.Weight != 1 ? " *" + cell.Weight.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty)
             + (cell.Span > 1 ? " ^" + cell.Span.ToString(CultureInfo.InvariantCulture) : string.Empty)
             + (cell.Style is { } style ? " :" + GeoStampBoxStyles.Key(style) : string.Empty)
             + (cell.Fill is { } fill ? " !" + fill.Text : string.Empty);
    }));

    /// <summary>
    /// This row's details — every option that isn't a cell: its fill, its accents and
    /// its corners, each as one <c>kind:value</c> marker, e.g.
    /// <c>"fill:barbell; accent:lefttab; corners:square"</c>.
    /// Empty when the row has none.
    /// </summary>
    public string Details
    {
        get
        {
            // Absent fill and default corners become null entries. These are dropped in the join
            // below, so a plain row gives an empty string.
            IEnumerable<string?> markers = new[] { Fill is { } fill ? "fill:" + fill.Text : null }
                .Concat((Accents ?? System.Array.Empty<GeoStampAccent>())
                    .Select(static accent => "accent:" + accent.Text))
                .Append(Corners != GeoStampCorners.All ? "corners:" + GeoStampCornerNames.Key(Corners) : null);
            return string.Join("; ", markers.OfType<string>());
        }
    }

    /// <summary>Splits a row's details back into its fill, accents and corners — its
    /// markers in any order. An unknown marker is an error.</summary>
    public static (GeoStampFill? Fill, List<GeoStampAccent> Accents, GeoStampCorners Corners) ParseDetails(string? text)
    {
        GeoStampFill? fill = null;
        var accents = new List<GeoStampAccent>();
        GeoStampCorners corners = GeoStampCorners.All;
        foreach (string marker in (text ?? string.Empty).Split(
            ';', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = marker.IndexOf(':');
            // A marker with no colon, or one that starts with a colon, gets an empty kind and
            // falls through to the error below.
            string kind = colon > 0 ? marker[..colon].Trim().ToLowerInvariant() : string.Empty;
            string body = colon > 0 ? marker[(colon + 1)..].Trim() : marker;
            if (kind == "fill")
            {
                fill = GeoStampFill.Parse(body);
                // As in ParseSpec, a "None" fill counts as no fill.
                fill = fill.Kind == GeoStampFillKind.None ? null : fill;
            }
            else if (kind == "accent")
            {
                // Accents accumulate in their given order. A repeated fill or corners marker
                // instead replaces the earlier one.
                accents.Add(GeoStampAccent.Parse(body));
            }
            else if (kind == "corners")
            {
                corners = GeoStampCornerNames.Parse(body)
                    ?? throw new FormatException("Unknown corners \"" + body + "\".");
            }
            else
            {
                throw new FormatException("Unknown detail \"" + marker + "\" — fill, accent or corners.");
            }
        }

        return (fill, accents, corners);
    }

    /// <summary>Text into one row's cells — <c>|</c> between cells, the building
    /// block's <c>" *weight"</c> and the table's <c>" ^span"</c> after either (in
    /// any stacked order, e.g. <c>Fa be * 0.225 ^5</c>), anything else a field key.
    /// A quoted source is a textbox —
    /// <c>"free text"</c> is its own field (<see cref="GeoStamp.TextBox"/>), carrying
    /// its text. Throws
    /// <see cref="FormatException"/>, naming the offender, on an unknown field or a
    /// bad number; an empty source is an empty row.</summary>
    public static IReadOnlyList<GeoStampCell> ParseSpec(string spec)
    {
        var cells = new List<GeoStampCell>();
        foreach (string source in Split(spec))
        {
            string token = source.Trim();
            // Empty parts, for example from "a || b" or a trailing "|", are skipped rather than
            // becoming cells.
            if (token.Length == 0)
            {
                continue;
            }

            GeoStampFill? cellFill = null;
            int fillAt = token.LastIndexOf('!');
            // A marker counts only if it comes after the last quote, so a '!' inside a textbox's
            // text stays text. With no quote at all, LastIndexOf returns -1, so any '!' found
            // counts.
            if (fillAt > token.LastIndexOf('"'))
            {
                // The suffixes are stripped from the right in the order fill, style, span, weight.
                // Spec writes them in the reverse order (weight, span, style, fill), so its output
                // parses back.
                cellFill = GeoStampFill.Parse(token[(fillAt + 1)..]);
                // A "None" fill is stored as null, the same as no fill, so Spec omits it and a
                // round trip matches.
                cellFill = cellFill.Kind == GeoStampFillKind.None ? null : cellFill;
                token = token[..fillAt].Trim();
            }

            GeoStampBoxStyle? exception = null;
            int styleAt = token.LastIndexOf(':');
            if (styleAt > token.LastIndexOf('"'))
            {
                // The message names the whole remaining token, not just the style key, so the
                // offending cell can be found.
                exception = GeoStampBoxStyles.Parse(token[(styleAt + 1)..])
                    ?? throw new FormatException("Unknown box style \"" + token + "\".");
                token = token[..styleAt].Trim();
            }

            int span = 1;
            int spanAt = token.LastIndexOf('^');
            if (spanAt > token.LastIndexOf('"'))
            {
                // Span is an integer from 1 to 20. For example, "^0" or "^21" throws.
                if (!int.TryParse(token[(spanAt + 1)..].Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out span) || span is < 1 or > 20)
                {
                    throw new FormatException("Unknown span \"" + token + "\" — ^1 to ^20.");
                }

                token = token[..spanAt].Trim();
            }

            double weight = 1;
            int at = token.LastIndexOf('*');
            if (at > token.LastIndexOf('"'))
            {
                // A decimal comma is accepted, so "0,225" reads as 0.225.
                if (!double.TryParse(token[(at + 1)..].Trim().Replace(',', '.'), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out weight) || weight is < 0.1 or > 20)
                {
                    throw new FormatException("Unknown weight \"" + token + "\" — 0.1 to 20.");
                }

                token = token[..at].Trim();
            }

            // At least two characters are required, so a lone quote is not taken as an empty
            // textbox. It falls through to the field lookup instead.
            if (token.Length >= 2 && token[0] == '"' && token[^1] == '"')
            {
                // A doubled quote inside the text becomes one quote again, which undoes the
                // escaping in Spec.
                cells.Add(new GeoStampCell(GeoStamp.TextBox, weight,
                    Text: token[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal),
                    Span: span,
                    Style: exception, Fill: cellFill));
                continue;
            }

            GeoStampField field = GeoStamp.Field(token)
                ?? throw new FormatException("Unknown field \"" + token + "\".");
            cells.Add(new GeoStampCell(field.Key, weight, Span: span, Style: exception, Fill: cellFill));
        }

        return cells;

        // Splits on | but never inside a quoted textbox (where "" escapes a quote).
        static IEnumerable<string> Split(string text)
        {
            var part = new StringBuilder();
            bool quoted = false;
            foreach (char ch in text)
            {
                if (ch == '"')
                {
                    // A doubled quote toggles the flag twice, so a split never happens inside an
                    // escaped quote.
                    quoted = !quoted;
                }

                if (ch == '|' && !quoted)
                {
                    yield return part.ToString();
                    part.Clear();
                    continue;
                }

                part.Append(ch);
            }

            // The last part is always yielded. An empty spec yields one empty part, which
            // ParseSpec skips, giving an empty row.
            yield return part.ToString();
        }
    }

    public JsonObject ToJson() => new()
    {
        ["height"] = Height,
        ["style"] = Style == GeoStampBoxStyle.Grid ? null : GeoStampBoxStyles.Key(Style),
        ["fill"] = Fill?.ToJson(),
        ["accents"] = Accents is { Count: > 0 } ? new JsonArray(Accents.Select(static accent => (JsonNode?)accent.ToJson()).ToArray()) : null,
        ["corners"] = Corners != GeoStampCorners.All ? GeoStampCornerNames.Key(Corners) : null,
        ["cells"] = new JsonArray(Cells.Select(static cell => (JsonNode?)cell.ToJson()).ToArray()),
    };

    public static GeoStampRow? FromJson(JsonNode? node)
    {
        // A row with no cells that parse is rejected as a whole. Cells that fail FromJson are
        // dropped silently.
        if (node is not JsonObject obj
            || obj["cells"] is not JsonArray array
            || array.OfType<JsonNode>().Select(GeoStampCell.FromJson).OfType<GeoStampCell>().ToList() is not { Count: > 0 } cells)
        {
            return null;
        }

        // A missing height falls back to 8 mm. Any height is clamped to 2–200 mm, so 500 loads as
        // 200 and 0.5 loads as 2.
        double height = Math.Clamp((double?)obj["height"] ?? 8, 2, 200);
        GeoStampFill? rowFill = GeoStampFill.FromJson(obj["fill"]);
        // An empty accent list loads as null, matching ToJson, which writes no list for it.
        List<GeoStampAccent>? accents = GeoStampAccent.ListFromJson(obj["accents"]);
        return new GeoStampRow(height, cells,
            GeoStampBoxStyles.Parse((string?)obj["style"]) ?? GeoStampBoxStyle.Grid,
            rowFill is { Kind: not GeoStampFillKind.None } ? rowFill : null,
            Accents: accents is { Count: > 0 } ? accents : null,
            Corners: GeoStampCornerNames.Parse((string?)obj["corners"]) ?? GeoStampCorners.All);
    }

    /// <summary>How a cell's own outline draws: its own exception, else the row's.</summary>
    public GeoStampBoxStyle StyleOf(GeoStampCell cell) => cell.Style ?? Style;
}
