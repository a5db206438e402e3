using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One geotable template.
/// </summary>
public sealed record GeoTableModel
{
    // The keys of the analytic table's columns; those the key list offers are its own.
    public const string VertexKey = Points.PointNumber;
    public const string TypeKey = Points.VertexType;
    public const string EastKey = Points.Easting;
    public const string NorthKey = Points.Northing;
    public const string LatitudeKey = Points.Latitude;
    public const string LongitudeKey = Points.Longitude;
    public const string HeightKey = Points.Elevation;
    public const string SideAzimuthKey = Points.Azimuth;
    public const string SideBearingKey = Points.BearingAngle;
    public const string SideLengthKey = Points.Distance;
    public const string SideNameKey = Points.Confrontation;
    public const string PlaneSideAzimuthKey = "PlaneAzimuth";
    public const string PlaneSideLengthKey = "PlaneDistance";
    public const string LimitKey = "Limit";
    public const string LimitNameKey = "LimitName";
    public const string MethodKey = "Method";
    public const string SigmaXKey = "SigmaX";
    public const string SigmaYKey = "SigmaY";
    public const string SigmaZKey = "SigmaZ";

    /// <summary>The composite column that shows a side as its two vertices, "from" and "to".</summary>
    public const string AzimuthDmsKey = "Side";
    public const string AzimuthKey = "SideFrom";
    public const string BearingKey = "SideTo";
    public const string AzimuthMark = "De";
    public const string BearingMark = "Para";

    // The marks the title may carry.
    public const string NameMark = "{gleba}";
    public const string ParcelMark = "{parcela}";
    public const string DenominationMark = "{denominacao}";

    // The angle formats besides degrees-minutes-seconds ("dms"), and their signs.
    public const string FormatDecimal = "decimal";
    public const string FormatMinutes = "dm";
    public const string Degrees = "°";
    public const string Signature = "'";

    /// <summary>
    /// Non-blank; the value a table is identified by.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Display name.</summary>
    public required string Name { get; init; }

    /// <summary>The columns, in display order.</summary>
    public IReadOnlyList<GeoTableColumn> Columns { get; init; } = [];

    public string Title { get; init; } = GeoTableModels.DefaultTitle;

    public bool Groups { get; init; } = true;

    public bool FooterSgl { get; init; } = true;

    public bool FooterUtm { get; init; }

    /// <summary>
    /// FromJson clamps this to 0.5..10. Title height goes up to 15.
    /// </summary>
    public double TextHeight { get; init; } = 1.8;

    public double HeaderHeight { get; init; } = 1.8;

    public double TitleHeight { get; init; } = 2.5;

    public GeoTableZebra ZebraStyle { get; init; }

    /// <summary>Colour index (1..255).</summary>
    public int ZebraColor { get; init; } = 8;

    /// <summary>
    /// FromJson clamps this to 0..90.
    /// </summary>
    public int ZebraTransparency { get; init; } = 80;

    /// <summary>
    /// Derived from ZebraStyle and not serialised on its own.
    /// </summary>
    public bool Zebra => ZebraStyle is not GeoTableZebra.None;

    /// <summary>
    /// FromJson clamps this to 0..3. Lines goes up to 2.11.
    /// </summary>
    public double Frame { get; init; } = 0.5;

    public double Lines { get; init; } = 0.13;

    /// <summary>
    /// FromJson clamps this to 0..1000.
    /// </summary>
    public int MaxRows { get; init; } = 40;

    public bool Blocks { get; init; }

    /// <summary>
    /// Serialises the model into its JSON shape.
    /// </summary>
    /// <returns>A freshly built, caller-owned object; the inverse of <see cref="FromJson"/>.</returns>
    public JsonObject ToJson() => new ()
    {
        [GeoTableModelMsg.Id] = Id,

        [GeoTableModelMsg.Name] = Name,

        [GeoTableModelMsg.Columns] = new JsonArray([..Columns.Select (static c =>
        {
            var o = new JsonObject { [GeoTableModelMsg.Key] = c.Key };
            // Empty header, format and group are left out. FromJson reads a missing one back as
            // empty, so the round trip holds.
            if (c.Header.Length > 0)
                o[GeoTableModelMsg.Title] = c.Header;

            if (c.Decimals is int n)
                o[GeoTableModelMsg.Decimals] = n;

            if (c.Format.Length > 0)
                o[GeoTableModelMsg.Format] = c.Format;

            if (c.Group.Length > 0)
                o[GeoTableModelMsg.Group] = c.Group;

            // The cast makes the collection expression build JsonNode elements for the JsonArray.
            return (JsonNode)o;
        })]),

        [GeoTableModelMsg.Title] = Title,

        [GeoTableModelMsg.Groups] = Groups,

        [GeoTableModelMsg.FooterSgl] = FooterSgl,

        [GeoTableModelMsg.FooterUtm] = FooterUtm,

        [GeoTableModelMsg.TextHeight] = Math.Round (TextHeight, 3).ToString ("0.0########", CultureInfo.InvariantCulture),

        [GeoTableModelMsg.HeaderHeight] = Math.Round (HeaderHeight, 3).ToString ("0.0########", CultureInfo.InvariantCulture),

        [GeoTableModelMsg.TitleHeight] = Math.Round (TitleHeight, 3).ToString ("0.0########", CultureInfo.InvariantCulture),
        [GeoTableModelMsg.Zebra] = ZebraStyle switch
        {
            GeoTableZebra.Lines => GeoTableModelMsg.Lines,
            GeoTableZebra.None => GeoTableModelMsg.None,
            _ => GeoTableModelMsg.Solid
        },

        [GeoTableModelMsg.ZebraColor] = ZebraColor,

        [GeoTableModelMsg.ZebraTransparency] = ZebraTransparency,

        [GeoTableModelMsg.Frame] = Math.Round (Frame, 3).ToString ("0.0########", CultureInfo.InvariantCulture),

        [GeoTableModelMsg.LinesKey] = Math.Round (Lines, 3).ToString ("0.0########", CultureInfo.InvariantCulture),

        [GeoTableModelMsg.MaxRows] = MaxRows,

        [GeoTableModelMsg.Blocks] = Blocks,
    };

    /// <summary>
    /// Reads one node; missing or malformed members fall back to the defaults rather than
    /// failing, so an old config ("zebra" as a bool) still loads.
    /// </summary>
    /// <param name="node">The object to read; any other node shape yields null.</param>
    /// <returns>The rebuilt model, or null when the node is not an object or has no id.</returns>
    public static GeoTableModel? FromJson (JsonNode? node)
    {
        // The id is the one member that can reject the whole node. Everything else below has a
        // default.
        if (node is not JsonObject o || (string?) o[GeoTableModelMsg.Id] is not { Length: > 0 } id)
            return null;

        /* An unknown key is dropped here rather than rendered as an empty column. */
        var columns = new List<GeoTableColumn> ();

        if (o[GeoTableModelMsg.Columns] is not JsonArray items)
            items = [];

        // Entries that are not objects are skipped silently, as is a non-array Columns.
        foreach (var c in items.OfType<JsonObject> ())
        {
            /* A column with no key is not a column; everything else has its default. */
            if ((string?) c[GeoTableModelMsg.Key] is not { Length: > 0 } key || GeoTableModels.KeyOf (key) is null)
                continue;

            // Only a value readable as int counts. A string or 2.5 gives null, and anything out of
            // range is clamped to 0..8.
            int? decimals = c[GeoTableModelMsg.Decimals] is JsonValue dv && dv.TryGetValue<int> (out var dn)
                ? Math.Clamp (dn, 0, 8)
                : null;

            var format = (string?) c[GeoTableModelMsg.Format] ?? string.Empty;

            // A format other than the three known ones is stored as empty.
            columns.Add (new GeoTableColumn
            (
                key,
                (string?) c[GeoTableModelMsg.Title] ?? string.Empty,
                decimals,
                format is GeoTableModelMsg.FormatSgl or GeoTableModelMsg.FormatLeap or GeoTableModelMsg.FormatRail
                    ? format : string.Empty,
                (string?) c[GeoTableModelMsg.Group] ?? string.Empty
            ));
        }

        // A blank or missing name falls back to the id. The casts truncate, so a ZebraColor of
        // 12.7 becomes 12.
        return new GeoTableModel
        {
            Id = id,
            Name = (string?) o[GeoTableModelMsg.Name] is { Length: > 0 } name ? name : id,
            Columns = columns,
            Title = (string?) o[GeoTableModelMsg.Title] ?? GeoTableModels.DefaultTitle,
            Groups = ReadBool (o[GeoTableModelMsg.Groups], true),
            FooterSgl = ReadBool (o[GeoTableModelMsg.FooterSgl], true),
            FooterUtm = ReadBool (o[GeoTableModelMsg.FooterUtm], false),
            TextHeight = ReadDouble (o[GeoTableModelMsg.TextHeight], 1.8, 0.5, 10),
            HeaderHeight = ReadDouble (o[GeoTableModelMsg.HeaderHeight], 1.8, 0.5, 10),
            TitleHeight = ReadDouble (o[GeoTableModelMsg.TitleHeight], 2.5, 0.5, 15),
            ZebraStyle = ReadZebra (o[GeoTableModelMsg.Zebra]),
            ZebraColor = (int) ReadDouble (o[GeoTableModelMsg.ZebraColor], 8, 1, 255),
            ZebraTransparency = (int) ReadDouble (o[GeoTableModelMsg.ZebraTransparency], 80, 0, 90),
            Frame = ReadDouble (o[GeoTableModelMsg.Frame], 0.5, 0, 3),
            Lines = ReadDouble (o[GeoTableModelMsg.LinesKey], 0.13, 0, 2.11),
            MaxRows = (int) ReadDouble (o[GeoTableModelMsg.MaxRows], 40, 0, 1000),
            Blocks = ReadBool (o[GeoTableModelMsg.Blocks], false)
        };
    }

    /// <summary>
    /// Reads a number or a numeric string and clamps it to lo..hi. A missing or non-value node
    /// gives the fallback unclamped, so the fallback should already lie in range.
    /// </summary>
    internal static double ReadDouble (JsonNode? node, double fallback, double lo, double hi)
    {
        if (node is not JsonValue v)
            return fallback;

        double n;

        // ToJson writes doubles as invariant strings rounded to 0.001 (2 gives "2.0", 0.1234 gives
        // "0.123"), so the string branch is what makes a round trip read its own output back. A
        // plain JSON number is also accepted.
        if (v.TryGetValue<double> (out var d))
            n = d;
        else if (v.TryGetValue<string> (out var s) && double.TryParse (s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p))
            n = p;
        else
            return fallback;

        // Math.Clamp passes NaN through, so NaN and the infinities are turned into the fallback
        // here rather than clamped.
        return double.IsFinite (n) ? Math.Clamp (n, lo, hi) : fallback;
    }

    /// <summary>
    /// Only a real JSON bool is read. The string "true" falls back.
    /// </summary>
    internal static bool ReadBool (JsonNode? node, bool fallback) => node is not JsonValue v || !v.TryGetValue<bool> (out var b) ? fallback : b;

    /// <remarks>
    /// Accepts the style name or, as older configs have it, a bool.
    /// </remarks>
    internal static GeoTableZebra ReadZebra (JsonNode? node)
    {
        // Any string other than the lines or none names becomes Solid. A missing member, a bool,
        // or a non-string value goes through ReadBool with a true fallback, so absent means Solid
        // and false means None.
        return node is JsonValue v && v.TryGetValue<string> (out var s)
            ? s == GeoTableModelMsg.Lines ? GeoTableZebra.Lines : s == GeoTableModelMsg.None ? GeoTableZebra.None : GeoTableZebra.Solid
            : ReadBool (node, true) ? GeoTableZebra.Solid : GeoTableZebra.None;
    }

    /// <summary>
    /// Equality of the JSON shape.
    /// </summary>
    /// <param name="other">The model to compare with; null is never the same.</param>
    /// <returns>True when both serialise to the same JSON. Doubles count as equal after the rounding to 0.001.</returns>
    public bool Same (GeoTableModel? other) => other is not null && ToJson ().ToJsonString () == other.ToJson ().ToJsonString ();
}
