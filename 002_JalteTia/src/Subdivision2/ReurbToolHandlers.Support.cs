using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;

namespace Subdivision2;

internal static partial class ReurbToolHandlers
{
    /// <summary>An entity handle as the tools write it: hex, as <see cref="ToolArgs.ParseHandle"/> reads it.</summary>
    private static JsonNode FormatHandle(ulong handle) => handle.ToInvariantString();

    /// <summary>The entity of the current space under the hex handle of argument <paramref name="key"/>, or null.</summary>
    private static Entity? FindEntityByHandle(ToolContext ctx, string key)
    {
        var handle = ToolArgs.ParseHandle(ctx.Args.OptionalString(key) ?? string.Empty);
        return ctx.Document.CurrentSpace.Entities.FirstOrDefault(e => e.Handle == handle);
    }

    /// <summary>The action the lot tool is asked for, or null when none is given.</summary>
    private static string? ReadOptionalName(ToolArgs args) => args.OptionalString(StringTable.ActionKey());

    /// <summary>
    /// The lot a call names: by the handle of its polyline, by a point inside it, or by its number
    /// (with the quadra); a lot that none of them finds is refused.
    /// </summary>
    private static ReurbLot ResolveTargetLot(ToolContext ctx)
    {
        var args = ctx.Args;
        ReurbLot? lot = null;
        if (args.Has("handle"))
        {
            var polyline = FindEntityByHandle(ctx, "handle");
            lot = ReurbContext.Of(ctx.Document).Lots.FirstOrDefault(l => l.Polyline == polyline);
        }
        else if (args.OptionalPoint("point") is { } point)
            lot = ReurbStore.LotAt(ctx.Document, point);
        else if (args.OptionalString("number") is { } number)
            lot = ReurbStore.FindLot(ctx.Document, args.OptionalString("quadra") ?? string.Empty, number);
        return lot ?? throw new ToolArgumentException("Lote não encontrado. Informe handle, point ou number (com quadra) de um lote REURB.");
    }

    /// <summary>
    /// Writes the fields of a lot's "data" argument onto <paramref name="data"/>: catalogued fields
    /// (use, modality, real_right, front) must name an option of their list, and an unknown field is
    /// refused so a misspelled one is not lost without notice.
    /// </summary>
    private static void ApplyLotArgs(ReurbLotData data, JsonObject patch)
    {
        var args = new ToolArgs(patch);
        string Option(string key, IReadOnlyList<ReurbOption> list) =>
            ReurbLists.Find(list, args.String(key)) ?? throw new ToolArgumentException(
                $"{key} inválido. Valores aceitos: {string.Join(", ", list.Select(o => o.Key))}.");
        foreach (var key in patch.Select(p => p.Key).ToList())
        {
            switch (key)
            {
                case "use": data.Use = Option(key, ReurbLists.Uses); break;
                case "modality": data.Modality = Option(key, ReurbLists.Modalities); break;
                case "real_right": data.RealRight = Option(key, ReurbLists.RealRights); break;
                case "front": data.FrontOrigin = Option(key, ReurbLists.FrontOrigins); break;
                case "real_right_other": data.RealRightOther = args.String(key).Trim(); break;
                case "street": data.Street = args.String(key).Trim(); break;
                case "house_number": data.HouseNumber = args.String(key).Trim(); break;
                case "neighborhood": data.Neighborhood = args.String(key).Trim(); break;
                case "postal_code": data.PostalCode = args.String(key).Trim(); break;
                case "registration": data.Registration = args.String(key).Trim(); break;
                case "inscription": data.Inscription = args.String(key).Trim(); break;
                case "occupants": data.Occupants = Math.Max(0, args.Int(key, data.Occupants)); break;
                default: throw new ToolArgumentException($"Campo desconhecido \"{key}\" em data.");
            }
        }
    }

    /// <summary>A street the generator found: its name, length, widths and whether it is still provisional.</summary>
    private static JsonNode StreetToJson(ReurbStreetFinder.Street street) => new JsonObject
    {
        ["name"] = street.Data.Name,
        ["length_m"] = Math.Round(street.Length, 1),
        ["min_width_m"] = Math.Round(street.MinWidth, 2),
        ["max_width_m"] = Math.Round(street.MaxWidth, 2),
        ["mean_width_m"] = Math.Round(street.MeanWidth, 2),
        ["dead_end"] = street.DeadEnd,
        ["provisional"] = street.Data.Provisional,
        ["measures"] = street.Measures(),
    };

    /// <summary>Whether a found street still carries a provisional name.</summary>
    private static bool IsStreetProvisional(ReurbStreetFinder.Street street) => street.Data.Provisional;

    /// <summary>Which drawing entities are plain drawing, with no REURB role.</summary>
    private static class ReurbPrint
    {
        private static readonly string[] Records =
        [
            ReurbStore.NucleusRecord, ReurbStore.LotRecord, ReurbStore.AreaRecord, ReurbStore.RegistrationRecord,
            ReurbStore.BuildingRecord, ReurbStore.LabelRecord, ReurbStore.CrossingRecord, ReurbStore.AxisRecord,
            ReurbStore.FrontRecord,
        ];

        /// <summary>An entity that carries none of the REURB records.</summary>
        public static bool Neutral(Entity e) => Records.All(r => e.GetAppData(r) == null);
    }
}
