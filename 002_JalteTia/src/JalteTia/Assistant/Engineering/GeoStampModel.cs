/*
 * Describes a stamp layout as an immutable record of rows, sizes, accents and styling, and derives
 * its total height, its width inside a frame and the field keys it uses. ToJson writes every
 * setting, with optional ones set to null when off. FromJson rejects input lacking an id or any
 * valid row, clamps numbers into fixed ranges, and passes the model through
 * GeoStampModels.WithSignatureRow. Same compares two models by their serialized text.
 */
namespace JalteTia.Assistant.Engineering;

using System.Text.Json.Nodes;

public sealed record GeoStampModel
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public double Width { get; init; } = 180;
    public IReadOnlyList<GeoStampRow> Rows { get; init; } = [];
    public double StripWidth { get; init; }
    public double CaptionHeight { get; init; } = 1.4;
    public double TextHeight { get; init; } = 2.0;
    public string Compact { get; init; } = string.Empty;
    public double Radius { get; init; } = 1.5;
    public double Gap { get; init; } = 1.5;
    public string Font { get; init; } = string.Empty;
    public bool Column { get; init; }
    public IReadOnlyList<GeoStampAccent> Accents { get; init; } = [];
    public GeoStampOutline Outline { get; init; }
    public double Shadow { get; init; }
    public double CaptionSpacing { get; init; }
    public bool CaptionUpper { get; init; }

    public double RowsHeight => Rows.Sum(r => r.Height);

    /// <summary>
    /// Only accents not on the left side add height. For example, rows of 10 and 8, shadow 1, a top
    /// accent of 2 and a left accent of 3 give 21.
    /// </summary>
    public double Height => RowsHeight + Shadow
        + Accents.Where(a => a.Side != GeoStampSide.Left)
                 .Sum(a => a.Thickness);

    /// <summary>
    /// A Width of 0 or less fills the frame; otherwise the frame caps it, so 180 in a 150 frame
    /// gives 150.
    /// </summary>
    public double WidthIn(double frameWidth) =>
        Width > 0 ? Math.Min(frameWidth, Width) : frameWidth;

    /// <summary>
    /// OfType drops the null appended when there is no strip, along with any null cell fields.
    /// </summary>
    public IEnumerable<string> FieldKeys =>
        Rows.SelectMany(r => r.Cells).Select(c => c.Field)
            .Append(StripWidth > 0 ? GeoStampFieldLib.Stamp : null)
            .OfType<string>().Distinct();

    /// <summary>
    /// Off settings become null values; FromJson reads null as absent and restores the default, so
    /// StripWidth 0 round-trips as 0.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["width"] = Width,
        ["stripWidth"] = StripWidth > 0 ? StripWidth : null,
        ["captionHeight"] = CaptionHeight,
        ["textHeight"] = TextHeight,
        ["compact"] = Compact.Length > 0 ? Compact : null,
        ["radius"] = Radius,
        ["gap"] = Gap,
        ["font"] = Font.Length > 0 ? Font : null,
        ["column"] = Column ? true : null,
        ["outline"] = Outline != GeoStampOutline.None
            ? GeoStampOutlines.Key(Outline) : null,
        ["shadow"] = Shadow > 0 ? Shadow : null,
        ["captionSpacing"] = CaptionSpacing > 0 ? CaptionSpacing : null,
        ["captionUpper"] = CaptionUpper ? true : null,
        ["accents"] = Accents.Count > 0
            ? new JsonArray([.. Accents.Select(a => (JsonNode)a.ToJson())])
            : null,
        ["rows"] = new JsonArray([.. Rows.Select(r => (JsonNode)r.ToJson())])
    };

    public static GeoStampModel? FromJson(JsonNode? node)
    {
        // The input needs an object, a non-empty id and a rows array, or null is returned.
        if (node is not JsonObject o ||
            o["id"]?.ToString() is not { Length: > 0 } id ||
            o["rows"] is not JsonArray ra) return null;
        // Rows that GeoStampRow.FromJson rejects are dropped, and a model left with none is
        // rejected.
        var rows = ra.Select(GeoStampRow.FromJson).OfType<GeoStampRow>().ToList();
        if (rows.Count == 0) return null;

        // Absent numbers take the property defaults before clamping, so a missing width gives 180
        // and a captionHeight of 0.2 gives 0.5. The name falls back to the id.
        var m = new GeoStampModel
        {
            Id = id,
            Name = o["name"]?.ToString() is { Length: > 0 } n ? n : id,
            Width = Math.Clamp((double?)o["width"] ?? 180, 0, 2000),
            StripWidth = Math.Clamp((double?)o["stripWidth"] ?? 0, 0, 100),
            CaptionHeight = Math.Clamp((double?)o["captionHeight"] ?? 1.4, 0.5, 10),
            TextHeight = Math.Clamp((double?)o["textHeight"] ?? 2.0, 0.5, 20),
            Compact = o["compact"]?.ToString() ?? string.Empty,
            Radius = Math.Clamp((double?)o["radius"] ?? 1.5, 0, 10),
            Gap = Math.Clamp((double?)o["gap"] ?? 1.5, 0, 10),
            Font = o["font"]?.ToString()?.Trim() ?? string.Empty,
            Column = (bool?)o["column"] == true,
            Outline = GeoStampOutlines.Parse(o["outline"]?.ToString()),
            Shadow = Math.Clamp((double?)o["shadow"] ?? 0, 0, 5),
            CaptionSpacing = Math.Clamp((double?)o["captionSpacing"] ?? 0, 0, 1),
            CaptionUpper = (bool?)o["captionUpper"] == true,
            Accents = GeoStampAccent.ListFromJson(o["accents"]),
            Rows = rows
        };
        return GeoStampModels.WithSignatureRow(m);
    }

    /// <summary>
    /// Values written as null compare equal, so StripWidth -2 and 0 count as the same.
    /// </summary>
    public bool Same(GeoStampModel? other) =>
        other is not null &&
        ToJson().ToJsonString() == other.ToJson().ToJsonString();
}
