using System;
using JalteTia.Core.Entities;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Partial update of an existing survey vertex. Null fields are left
/// untouched, so only the supplied properties are rewritten.
/// </summary>
public sealed record PointEdit(
    Insert Insert,
    string? Id = null,
    SigefVertexType? Type = null,
    string? Method = null,
    string? Limit = null,
    string? Confrontante = null,
    bool? NotBoundary = null);
