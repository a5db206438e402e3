/*
 * Pairs a destructive operation kind with an optional JSON-argument predicate and its label.
 */
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Mcp;

/// Uma regra de operação destrutiva.
public sealed record DestructiveRule(DestructiveKind Kind, string What,
    Func<JsonObject, bool>? When = null, string WhenText = "sempre") {
    /// <summary>
    /// Set only through an object initializer, since the constructor does not take it.
    /// </summary>
    public ConfirmPolicy Policy { get; init; }
}
