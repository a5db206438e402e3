/*
 * Holds division inputs and results: a setup bundles a matrix, request, parameters and notes, and
 * a record exposes typed, recomputed-on-each-access views over its JSON.
 */
using System.Text.Json.Nodes;

using Localization;

using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Division;

public sealed record DivisionSetup(
    GeoGleba Matrix,
    DivisionRequest Request,
    JsonObject Params,
    IReadOnlyList<string> Notes);

/// <summary>
/// Every property reads Json at call time, so later edits to Json show up in the next read.
/// </summary>
public sealed record DivisionRecord(Polyline Matrix, JsonObject Json)
{
    public string Id => (string?)Json[StringTable.GetString1224()] ?? string.Empty;
    public string MatrixId => (string?)Json[StringTable.GetCachedString12577()] ?? string.Empty;
    public string MatrixName => (string?)Json[StringTable.GetCachedString12578()] ?? StringTable.GetCachedString12618();
    public string? Parent => (string?)Json[StringTable.GetCachedString10541()];
    /// <summary>
    /// A missing or non-object entry yields a new empty object that is not stored in Json.
    /// </summary>
    public JsonObject Params => Json[StringTable.GetCachedString4093()] as JsonObject ?? [];
    /// <summary>
    /// Null array elements become empty strings, so the list keeps the array's length.
    /// </summary>
    public List<string> Parcels => (Json[StringTable.GetCachedString3575()] as JsonArray ?? []).Select(
        d => (string?)d ?? string.Empty).ToList();
    public List<string> Vertices => (Json[StringTable.GetCachedString12582()] as JsonArray ?? []).Select(
        d => (string?)d ?? string.Empty).ToList();
    public double MatrixAreaM2 => GeoDivision.Number(Json[StringTable.GetCachedString12580()]) ?? 0;
    public bool Sgl => (bool?)Json[StringTable.GetCachedString12521()] == true;
    /// <summary>
    /// Only an explicit false unlocks; a missing key counts as locked, while Sgl needs an explicit
    /// true.
    /// </summary>
    public bool Locked => (bool?)Json[StringTable.GetCachedString12581()] != false;
}

public sealed record ParcelRow(
    string Name,
    double AreaM2,
    double PerimeterM,
    double Percent,
    double FrontageM,
    bool BelowFmp,
    Polyline Polyline);
