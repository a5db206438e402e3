/*
 * Answers read-only questions about the subdivision in an in-memory document. It counts or picks
 * polylines on layers named through StringTable, and hands parameter and label lookups to
 * BlockSubdivisionTool and LotLabeling.
 */
using Localization;
using Schemas;
using Subdivision2;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>Leitura do loteamento a partir do documento em memória.</summary>
public static class LoteamentoStore
{
    public const string GlebaLayer = "GLEBA";

    /// <summary>Gleba = maior polilinha da layer da gleba por área.</summary>
    public static Polyline? Gleba(Document d)
    {
        var glebas = BlockSubdivisionTool.PolylinesOnLayer(d, StringTable.agQ()).ToList();
        if (glebas.Count == 0)
            return null;
        // A polyline whose outline cannot be built counts as area 0. On ties, MaxBy keeps the
        // first polyline found.
        return glebas.MaxBy(p => LotOutline.FromPolyline(p, 0.01)?.Area ?? 0);
    }

    /// <summary>
    /// Null when the layer has no polylines.
    /// </summary>
    public static string? GlebaHandle(Document d) => Gleba(d)?.Handle.ToInvariantString();
    public static bool HasParams(Document d) => BlockSubdivisionTool.ReadLotParameters(d) is not null;
    public static int LotCount(Document d) => BlockSubdivisionTool.PolylinesOnLayer(d, StringTable.NC()).Count();
    public static int QuadraCount(Document d) => BlockSubdivisionTool.PolylinesOnLayer(d, StringTable.Nc()).Count();
    public static int LabeledLots(Document d) => LotLabeling.Labeled(d).Count();
}
