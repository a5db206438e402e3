using System;
using System.Threading;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>
/// Ambient, scoped creation defaults for <see cref="Entity"/>. While a scope opened by
/// <see cref="Use"/> is in effect, every newly constructed entity takes its linetype name,
/// linetype scale, color, line weight and transparency from the scoped values; outside any
/// scope entities keep their ByLayer / 1.0 defaults.
/// <para>
/// Backed by an <see cref="AsyncLocal{T}"/> so the scope flows across awaits; disposing the
/// scope restores whatever was scoped before.
/// </para>
/// </summary>
public static class EntityDefaults
{
    /// <summary>
    /// The AsyncLocal value flows into awaited and child async work. A value set inside an async
    /// callee does not flow back to its caller.
    /// </summary>
    private static readonly AsyncLocal<Values?> Slot = new AsyncLocal<Values?>();

    /// <summary>
    /// The currently scoped override, or <c>null</c> when no scope is in effect.
    /// </summary>
    public static Values? Active => Slot.Value;

    /// <summary>
    /// Scopes <paramref name="values"/> as the ambient override for every entity construction
    /// that follows, restoring whatever was scoped before (a nested scope, or <c>null</c>)
    /// on dispose.
    /// </summary>
    public static IDisposable Use(Values values)
    {
        // The previous value is captured so nested scopes unwind to the enclosing scope rather
        // than to null.
        var previous = Slot.Value;
        Slot.Value = values;
        return new Scope(previous);
    }

    private sealed class Scope : IDisposable
    {
        private readonly Values? _previous;
        public Scope(Values? previous) => _previous = previous;
        /// <summary>
        /// Dispose writes back the captured value unconditionally. Scopes must therefore be
        /// disposed innermost first. Disposing an outer scope before an inner one leaves the inner
        /// one's stale "previous" value active.
        /// </summary>
        public void Dispose() => Slot.Value = _previous;
    }

    /// <summary>
    /// The ambient-defaults value set — an immutable record struct with value-semantics equality.
    /// </summary>
    public readonly record struct Values(
        string? LineTypeName,
        double LineTypeScale,
        bool PolylineLineTypeGeneration)
    {
        /// <summary>
        /// Color given to newly created entities; defaults to ByLayer.
        /// </summary>
        public CadColor Color { get; init; } = CadColor.ByLayer;

        /// <summary>Line weight given to newly created entities; defaults to ByLayer.</summary>
        public LineWeight LineWeight { get; init; } = LineWeight.ByLayer;

        /// <summary>Transparency given to newly created entities; defaults to ByLayer.</summary>
        public CadTransparency Transparency { get; init; } = CadTransparency.ByLayer;
    }
}
