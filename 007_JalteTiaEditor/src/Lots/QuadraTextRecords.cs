/*
 * Converts a lettering-group record to and from a JSON object kept in an entity's app data: ToJson
 * writes it, and Of reads the entity's app data and passes it to Parse. Handles are stored as
 * lowercase hex strings, and Parse returns null for blank, malformed or nameless input. QuadraSpot
 * is a plain positional record.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>
/// One Quadra lettering group (a whole name/lot paragraph). Persisted as an
/// <see cref="Keys.App.QuadraRecord"/> AppData JSON object; round-tripped with
/// <see cref="System.Text.Json.Nodes.JsonObject"/> so JSON escaping is owned by
/// the framework rather than hand-maintained here.
/// </summary>
public sealed record QuadraRecord(
    string Name,
    IReadOnlyList<ulong> Lots,
    ulong Outline,
    double PlotScale,
    double HeightMm,
    string Signature)
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public string ToJson()
    {
        // Handles become bare lowercase hex, so 255 is written as "ff". An Outline of 0 is written
        // as JSON null, which Hex reads back as 0.
        var o = new JsonObject
        {
            [Keys.App.QuadraRecordVersion] = 1,
            [Keys.App.QuadraRecordName] = Name,
            [Keys.App.QuadraRecordLots] = new JsonArray(Lots.Select(h => (JsonNode)h.ToString("x", Inv)).ToArray()),
            [Keys.App.QuadraRecordOutline] = Outline == 0 ? null : Outline.ToString("x", Inv),
            [Keys.App.QuadraRecordPlotScale] = PlotScale,
            [Keys.App.QuadraRecordHeightMm] = HeightMm,
            [Keys.App.XdataSignature] = Signature,
        };
        return o.ToJsonString();
    }

    public static QuadraRecord? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // JsonException covers malformed text, and InvalidOperationException covers a value of the
        // wrong JSON kind being cast; both give null.
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o || (string?)o[Keys.App.QuadraRecordName] is not { } n)
                return null;
            var arr = o[Keys.App.QuadraRecordLots] as JsonArray ?? new JsonArray();
            // Null or non-hex entries parse to 0 and are dropped, so ["ff","zz"] yields the single
            // lot 255.
            IReadOnlyList<ulong> lots = [.. arr.Select(a => Hex((string?)a)).Where(h => h != 0)];
            // A missing scale or height falls back to 1000 or 3.8, and a missing signature becomes
            // empty.
            return new QuadraRecord(n, lots, Hex((string?)o[Keys.App.QuadraRecordOutline]),
                (double?)o[Keys.App.QuadraRecordPlotScale] ?? 1000.0,
                (double?)o[Keys.App.QuadraRecordHeightMm] ?? 3.8,
                (string?)o[Keys.App.XdataSignature] ?? string.Empty);
        }
        catch (System.Text.Json.JsonException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    public static QuadraRecord? Of(Entity e) => Parse(e.GetAppData(Keys.App.AppNameQuadra));

    private static ulong Hex(string? s) => ulong.TryParse(s, NumberStyles.HexNumber, Inv, out var h) ? h : 0;
}

/// <summary>
/// One Quadra letter spot (standalone or running offset).
/// </summary>
public sealed record QuadraSpot(Vector3d At, double Rotation, double Height, bool Street);
