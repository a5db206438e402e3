/*
 * Holds a scene of a background colour, a noise amount and lists of filled polygons, widened axis
 * lines and round markers, and converts it to and from JSON. ToJson writes colours as "#RRGGBB"
 * text through Hex and points as [x, y] arrays through Pts, and FromJson reads them back through
 * Parse and Pt. Where a value is missing or unparsable, FromJson falls back to a default, and it
 * skips array entries that are not objects, so partial JSON still builds a scene.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Imagery;

// SyntheticPatch, SyntheticStrip and SyntheticMarker: one copy, in MapiDataTypes.cs.

/// <summary>
/// A declarative synthetic-farm scene: background, fields, strips and markers,
/// stored and restored as JSON.
/// </summary>
public sealed record SyntheticScene
{
    /// <summary>
    /// FromJson repeats this colour as its fallback background, so change both together.
    /// </summary>
    public SkiaSharp.SKColor Background { get; init; } = new(0xB5, 0xA6, 0x8A);
    public int Noise { get; init; } = 14;
    public IReadOnlyList<SyntheticPatch> Patches { get; init; } = Array.Empty<SyntheticPatch>();
    public IReadOnlyList<SyntheticStrip> Strips { get; init; } = Array.Empty<SyntheticStrip>();
    public IReadOnlyList<SyntheticMarker> Markers { get; init; } = Array.Empty<SyntheticMarker>();

    /// <summary>
    /// Crop and Dirt are the colours FromJson falls back to for patches and strips.
    /// </summary>
    public static readonly SkiaSharp.SKColor Crop = new(0x3E, 0x8E, 0x2F); // crop green
    public static readonly SkiaSharp.SKColor Dirt = new(0xD2, 0xB4, 0x8C); // dirt road
    public static readonly SkiaSharp.SKColor Water = new(0x1F, 0x4E, 0x79); // water blue

    /// <summary>Round-trippable description for the stored scene state.</summary>
    public JsonObject ToJson() => new()
    {
        [StringTable.wW()] = Hex(Background),
        [StringTable.GetCachedString12329()] = Noise,
        [StringTable.GetCachedString12330()] = new JsonArray(Patches.Select(p => (JsonNode)new JsonObject
        {
            [StringTable.sa()] = Hex(p.Color),
            [StringTable.aRq()] = Pts(p.Polygon),
        }).ToArray()),
        [StringTable.bnC()] = new JsonArray(Strips.Select(s => (JsonNode)new JsonObject
        {
            [StringTable.sa()] = Hex(s.Color),
            [StringTable.pN()] = s.Width,
            [StringTable.abv()] = Pts(s.Axis),
        }).ToArray()),
        [StringTable.GetCachedString12331()] = new JsonArray(Markers.Select(m => (JsonNode)new JsonObject
        {
            // The centre is written as one [x, y] pair rather than a list of points, which is why
            // FromJson wraps a cloned copy in an outer array before handing it to Pt and then
            // takes the first point.
            [StringTable.sa()] = Hex(m.Color),
            [StringTable.sd()] = m.Radius,
            [StringTable.pO()] = new JsonArray(m.Center.X, m.Center.Y),
        }).ToArray()),
    };

    /// <summary>Rehydrate from the stored description.</summary>
    public static SyntheticScene FromJson(JsonObject o) => new()
    {
        Background = Parse((string?)o[StringTable.wW()]) ?? new SkiaSharp.SKColor(0xB5, 0xA6, 0x8A),
        Noise = (int?)o[StringTable.GetCachedString12329()] ?? 14,
        Patches =
        [
            .. ((o[StringTable.GetCachedString12330()] as JsonArray) ?? new JsonArray()).OfType<JsonObject>()
            .Select(p => new SyntheticPatch(Pt(p[StringTable.aRq()]), Parse((string?)p[StringTable.sa()]) ?? Crop)),
        ],
        Strips =
        [
            .. ((o[StringTable.bnC()] as JsonArray) ?? new JsonArray()).OfType<JsonObject>()
            .Select(s => new SyntheticStrip(Pt(s[StringTable.abv()]), (double?)s[StringTable.pN()] ?? 6, Parse((string?)s[StringTable.sa()]) ?? Dirt)),
        ],
        Markers =
        [
            .. ((o[StringTable.GetCachedString12331()] as JsonArray) ?? new JsonArray()).OfType<JsonObject>()
            .Select(m => new SyntheticMarker(Pt(new JsonArray(m[StringTable.pO()]?.DeepClone()))
                .FirstOrDefault(), (double?)m[StringTable.sd()] ?? 2, Parse((string?)m[StringTable.sa()]) ?? SkiaSharp.SKColors.Red)),
        ],
    };

    private static string Hex(SkiaSharp.SKColor c) =>
        $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

    private static SkiaSharp.SKColor? Parse(string? hex)
    {
        // Anything other than '#' followed by six hex digits returns null, and the caller then
        // supplies its default.
        if (hex is null || hex.Length != 7 || hex[0] != '#' ||
            !uint.TryParse(hex[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
        {
            return null;
        }
        // For "#3E8E2F", v is 0x3E8E2F. Shifting right by 16 gives red 0x3E, and the byte casts
        // keep green 0x8E and blue 0x2F. Hex never writes alpha, and this constructor sets it
        // opaque.
        return new SkiaSharp.SKColor((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>
    /// Coordinates are rounded to four decimals and Z is not written, so a round trip keeps only
    /// that precision.
    /// </summary>
    private static JsonArray Pts(IReadOnlyList<Vector3d> pts) =>
        new(pts.Select(p => (JsonNode)new JsonArray(Math.Round(p.X, 4), Math.Round(p.Y, 4))).ToArray());

    /// <summary>
    /// Entries that are not arrays, or that hold fewer than two items, are skipped, and any items
    /// after X and Y are ignored. A missing or non-array node gives an empty list, and Z always
    /// comes back as 0.
    /// </summary>
    private static List<Vector3d> Pt(JsonNode? node) =>
        ((node as JsonArray) ?? new JsonArray()).OfType<JsonArray>().Where(a => a.Count >= 2)
        .Select(a => new Vector3d((double)a[0]!, (double)a[1]!, 0)).ToList();
}
