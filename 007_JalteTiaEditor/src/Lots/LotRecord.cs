/*
 * Holds a lot's settings and computed outcomes as an immutable record, and converts it to and from
 * the JSON text kept as entity app data. ToJson builds a JsonObject by hand, rounding the metric
 * values and adding the style only when it exists. Parse reverses this: it fills defaults for
 * absent or invalid fields and returns null rather than throwing on malformed text. Of reads a
 * record from an entity's lot key, while LabelJson and Label write and read small label payloads
 * that point back to the owning lot through a hex-encoded id.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core;

namespace JalteTia.Editor.Lots;

/// <summary>Persisted parameters and outcomes of a lot</summary>
public sealed record LotRecord
{
    /// <summary>
    /// The invariant culture keeps the hex owner id independent of the user's locale, both when
    /// LabelJson writes it and when Label reads it back.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Mandatory on read as well: Parse returns null when "number" is missing or is JSON null.
    /// </summary>
    public required string Number { get; init; }
    /// <summary>
    /// May be null, in which case it is written as JSON null.
    /// </summary>
    public string Quadra { get; init; }
    /// <summary>
    /// Only X and Y are persisted, each rounded to 4 places; Parse rebuilds the vector with Z = 0.
    /// </summary>
    public required Vector3d Front { get; init; }
    /// <summary>
    /// Parse falls back to 1000 when the key is absent.
    /// </summary>
    public required double PlotScale { get; init; }
    public bool Azimuth { get; init; }
    /// <summary>
    /// Parse also yields true when the key is missing, so a fresh record and a parsed record
    /// without the key agree.
    /// </summary>
    public bool SharedOnce { get; init; } = true;
    public bool ShowQuadra { get; init; }
    public bool Auto { get; init; } = true;
    /// <summary>
    /// Parse keeps only LotsText.PlainNumber; any other stored text comes back as "number".
    /// </summary>
    public string NumberFormat { get; init; } = "number";
    /// <summary>
    /// Written only when non-null; Parse hands the possibly null node to LotLabelStyle.Parse.
    /// </summary>
    public LotLabelStyle Style { get; init; }
    /// <summary>
    /// The three text sizes are stored together as one "numberMm" array, in the order number, area,
    /// side. Parse replaces missing or non-positive entries with these same defaults, so [0, 2.0,
    /// -1] reads back as 2.6, 2.0, 1.6.
    /// </summary>
    public double NumberMm { get; init; } = 2.6;
    public double AreaMm { get; init; } = 1.8;
    public double SideMm { get; init; } = 1.6;
    public IReadOnlyList<string> Labels { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Persisted as the display name from ClassName; any name that is not recognised parses back as
    /// Critical.
    /// </summary>
    public LotClass Class { get; init; }
    public IReadOnlyList<string> Reasons { get; init; } = Array.Empty<string>();
    public string Suggestion { get; init; }
    public IReadOnlyList<LotOmission> Omitted { get; init; } = Array.Empty<LotOmission>();
    public bool AreaShown { get; init; } = true;
    /// <summary>
    /// Stored as the enum name; a missing or unknown name parses back as CenterFit.Full.
    /// </summary>
    public CenterFit Fit { get; init; }
    public double Area { get; init; }
    public double Perimeter { get; init; }
    public IReadOnlyList<LotSideRecord> Sides { get; init; } = Array.Empty<LotSideRecord>();
    /// <summary>
    /// Parse turns an absent signature into the empty string, so this is never null after a read.
    /// </summary>
    public string Signature { get; init; } = string.Empty;

    /// <summary>Regularity</summary>
    public static string ClassName(LotClass c) => c switch
    {
        LotClass.Regular => LotsText.Regular,
        LotClass.Irregular => LotsText.Irregular,
        _ => LotsText.Critical
    };

    /// <summary>Serialization built from JSON nodes, without reflection</summary>
    public string ToJson()
    {
        // Metric doubles are rounded to 4 decimal places: sub-micrometre detail spoils the file
        // comparison and bloats the logs. Side azimuths keep six places, paper sizes two
        var o = new JsonObject
        {
            [LotsArrangement.LotsAppDataVersion] = 1,
            ["number"] = Number,
            ["quadra"] = Quadra,
            ["front"] = new JsonArray(Math.Round(Front.X, 4), Math.Round(Front.Y, 4)),
            ["plotScale"] = PlotScale,
            ["azimuth"] = Azimuth,
            ["sharedOnce"] = SharedOnce,
            ["showQuadra"] = ShowQuadra,
            ["auto"] = Auto,
            ["numberFormat"] = NumberFormat,
            ["numberMm"] = new JsonArray(NumberMm, AreaMm, SideMm),
            ["labels"] = new JsonArray(Labels.Select(l => (JsonNode)l).ToArray()),
            ["class"] = ClassName(Class),
            ["reasons"] = new JsonArray(Reasons.Select(r => (JsonNode)r).ToArray()),
            ["suggestion"] = Suggestion,
            ["omitted"] = new JsonArray(Omitted.Select(o => (JsonNode)new JsonObject
                {
                    // The paper size is rounded to 2 places; on read, each missing field becomes
                    // 0, empty or false.
                    ["side"] = o.Side,
                    ["name"] = o.Name,
                    ["value"] = o.Value,
                    ["reason"] = o.Reason,
                    ["paperMm"] = Math.Round(o.PaperMm, 2),
                    ["byRule"] = o.ByRule
                }).ToArray()),
            ["areaShown"] = AreaShown,
            ["fit"] = Fit.ToString(),
            ["area"] = Math.Round(Area, 4),
            ["perimeter"] = Math.Round(Perimeter, 4),
            ["sides"] = new JsonArray(Sides.Select(s => (JsonNode)new JsonObject
                {
                    // Length and radius are rounded to 4 places and the azimuth to 6, stored under
                    // the key "azimuth" rather than the property name.
                    ["name"] = s.Name,
                    ["length"] = Math.Round(s.Length, 4),
                    ["azimuth"] = Math.Round(s.AzimuthDeg, 6),
                    ["radius"] = Math.Round(s.Radius, 4),
                    ["neighbor"] = s.Neighbor,
                    ["written"] = s.Written
                }).ToArray()),
            ["signature"] = Signature
        };
        // Added after the initializer so that a record without a style has no "style" key at all,
        // rather than a null one.
        if (Style is not null) o["style"] = Style.ToJson();
        return o.ToJsonString(new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    }

    /// <summary>Reads a record; null when the text is empty or malformed</summary>
    public static LotRecord Parse(string json)
    {
        // Null or whitespace-only text has no record.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Only "number" and a two-element "front" array are required; every other key has a
            // fallback below.
            if (JsonNode.Parse(json) is not JsonObject o || (string)o["number"] is null ||
                o["front"] is not JsonArray f || f.Count != 2)
                return null;
            // Records without text sizes get the defaults
            var numbers = o["numberMm"] is JsonArray An && An.Count == 3
                ? An.Select(n => (double?)n ?? 0).ToArray()
                : new[] { 2.6, 1.8, 1.6 };
            // An explicit cast of a node that holds the wrong JSON kind throws, for example
            // "front": ["a", 1] or a number inside "labels". The catch clauses below map those
            // exceptions to null, so one bad field discards the whole record. In the string lists,
            // OfType only drops null elements.
            return new LotRecord
            {
                Number = (string)o["number"],
                NumberMm = numbers[0] > 0 ? numbers[0] : 2.6,
                AreaMm = numbers[1] > 0 ? numbers[1] : 1.8,
                SideMm = numbers[2] > 0 ? numbers[2] : 1.6,
                Quadra = (string)o["quadra"],
                Front = new Vector3d((double)f[0], (double)f[1], 0),
                PlotScale = (double?)o["plotScale"] ?? 1000,
                Azimuth = (bool?)o["azimuth"] ?? false,
                SharedOnce = o["sharedOnce"] is { } so ? (bool)so : true,
                ShowQuadra = (bool?)o["showQuadra"] ?? false,
                Auto = o["auto"] is { } au ? (bool)au : true,
                NumberFormat = (string)o["numberFormat"] == LotsText.PlainNumber
                    ? LotsText.PlainNumber : "number",
                Style = LotLabelStyle.Parse(o["style"]),
                Labels = new List<string>((o["labels"] as JsonArray ?? new())
                    .Select(JsonNode => (string)JsonNode).OfType<string>()),
                Class = ((string)o["class"]) switch
                {
                    LotsText.Regular => LotClass.Regular,
                    LotsText.Irregular => LotClass.Irregular,
                    _ => LotClass.Critical
                },
                Reasons = new List<string>((o["reasons"] as JsonArray ?? new())
                    .Select(JsonNode => (string)JsonNode).OfType<string>()),
                Suggestion = (string)o["suggestion"],
                Omitted = new List<LotOmission>(((o["omitted"] as JsonArray ?? new())
                    .OfType<JsonObject>()
                    .Select(j => new LotOmission((int?)j["side"] ?? 0, (string)j["name"] ?? string.Empty,
                        (string)j["value"] ?? string.Empty, (string)j["reason"] ?? string.Empty,
                        (double?)j["paperMm"] ?? 0,
                        (bool?)j["byRule"] ?? false)))),
                AreaShown = (bool?)o["areaShown"] ?? true,
                Fit = Enum.TryParse<CenterFit>((string)o["fit"], out var fi) ? fi : CenterFit.Full,
                Area = (double?)o["area"] ?? 0,
                Perimeter = (double?)o["perimeter"] ?? 0,
                Sides = new List<LotSideRecord>(((o["sides"] as JsonArray ?? new())
                    .OfType<JsonObject>()
                    .Select(j => new LotSideRecord((string)j["name"] ?? string.Empty,
                        (double?)j["length"] ?? 0, (double?)j["azimuth"] ?? 0,
                        (double?)j["radius"] ?? 0, (string)j["neighbor"] ?? string.Empty,
                        (bool?)j["written"] ?? false)))),
                Signature = (string)o["signature"] ?? string.Empty
            };
        }
        catch (JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (FormatException) { return null; }
    }

    /// <summary>Record of a lot</summary>
    public static LotRecord Of(Entity e) => Parse(e.GetAppData(LotsArrangement.LotsAppDataKey));
    /// <summary>The app-data key a lot record is stored under.</summary>
    public const string AppName = LotsArrangement.LotsAppDataKey;

    /// <summary>Extended data of a label: ties the text inside (lot or segment) to the lot entity</summary>
    public static string LabelJson(ulong owner, string kind, int side = -1, string segment = null)
    {
        // The owner is written as lowercase hex, so 255 becomes "ff"; Label parses it back with
        // NumberStyles.HexNumber.
        var o = new JsonObject { ["o"] = owner.ToString("x", Inv), ["kind"] = kind };
        // The default of -1 means no side, and the key is then left out; Label does not read it
        // back.
        if (side >= 0) o["side"] = side;
        // The segment key is written only when a segment is given; Label then returns null for it.
        if (segment is not null) o["segment"] = segment;
        // Default options: the result is only read back with a parser, never shown to the user
        return o.ToJsonString();
    }

    /// <summary>Owner and kind of a label, or null when the entity is not one</summary>
    public static (ulong Owner, string Kind, string Segment)? Label(Entity e)
    {
        // This reads the label key, not the lot-record key that Of uses.
        var raw = e.GetAppData(LotsArrangement.LotsAppDataLabelKey);
        if (raw is null) return null;
        try
        {
            // A missing "o" or text that is not valid hex yields null instead of an owner of 0.
            if (JsonNode.Parse(raw) is not JsonObject o || !ulong.TryParse((string)o["o"],
                NumberStyles.HexNumber, Inv, out var owner))
                return null;
            // Kind falls back to empty when absent, while Segment stays null.
            return (owner, (string)o["kind"] ?? string.Empty, (string)o["segment"]);
        }
        catch (JsonException) { return null; }
    }
}
