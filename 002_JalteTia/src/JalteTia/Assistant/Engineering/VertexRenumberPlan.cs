/*
 * Immutable records for a vertex renumbering plan: each rename links an Insert to its old and new
 * names and vertex type, alongside leftover names, a count and notes.
 */
using System.Collections.Generic;
using JalteTia.Core.Entities;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

public sealed record VertexRename(Insert Insert, string From, string To, SigefVertexType Type);

/// <summary>
/// Unchanged is only a count, while Unclassified holds bare strings with no Insert attached.
/// </summary>
public sealed record VertexRenumberPlan(
    IReadOnlyList<VertexRename> Renames,
    IReadOnlyList<string> Unclassified,
    int Unchanged,
    VertexRenumberOptions Options,
    IReadOnlyList<string> Notes);
