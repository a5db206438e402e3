/*
 * Holds private records nested in PolylineTools that bundle ids, JSON summaries and byte data,
 * group them under a seed and count, and pair axes with a plaza.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;

namespace Subdivision2;

internal static partial class PolylineTools
{
    private sealed partial record AngleOption;

    /// <summary>
    /// Record equality compares Summary and Png by reference, so two items with identical content
    /// but separate instances are not equal.
    /// </summary>
    private sealed record CachedItem(string Id, string Key, JsonObject Summary, byte[] Png);

    private sealed record CachedRunSet(ulong Seed, int Count, List<CachedItem> Items);

    private sealed record AxisPlan(List<Polyline> Axes, Polyline Plaza, string Note);
}
