using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Serialization;

namespace JalteTia.Core.Terrain;

/// <summary>
/// Tunables for one corridor's ditches. Everything is relative to the
/// ditch's grade at a station, so the same defaults serve a 1% highway
/// grade and a 5% side road.
/// </summary>
public sealed record DitchOptions
{
    /// <summary>
    /// Grade at or below which a ditch is flat and never flows.
    /// Default <c>0.005</c> = 0.5%: anything level or nearly level
    /// collects rather than conveys water, and flat ditches silt shut
    /// first.
    /// </summary>
    public double MinSlope { get; init; } = 0.005;

    /// <summary>
    /// Deepest the ditch may be cut. Bounds how runaway the depth search
    /// gets. Default 3 ft.
    /// </summary>
    public double MaxDepth { get; init; } = 3.0;

    /// <summary>
    /// Shallowest the ditch may be cut. Default 0.3 ft.
    /// </summary>
    public double MinDepth { get; init; } = 0.3;

    /// <summary>
    /// What is left of the ground strip on each side of the pavement
    /// edge. The bottom and its side walls must fit inside it. Default
    /// 10 ft.
    /// </summary>
    public double StripWidth { get; init; } = 10.0;

    /// <summary>
    /// Width of an open ditch's bottom. Default 0.5 ft — a typical
    /// narrow grassed ditch bottom.
    /// </summary>
    public double BaseWidth { get; init; } = 0.5;

    /// <summary>
    /// Falloff of an open ditch's side walls, horizontal per unit of
    /// depth. 1.0 is 1:1; 0 cuts vertical banks. Default 1.0.
    /// </summary>
    public double SideSlope { get; init; } = 1.0;

    /// <summary>
    /// What to cut where the strip and slope allow.
    /// </summary>
    public DitchKind Kind { get; init; }

    /// <summary>
    /// Width of a trench cut to its depth. Ignored for open ditches.
    /// Default 0.6 ft.
    /// </summary>
    public double TrenchWidth { get; init; } = 0.6;

    /// <summary>
    /// Width of the ditch's top face at a given depth, in user units.
    /// An open ditch flares with depth; a buried one is its bottom.
    /// </summary>
    public double TopWidth(double depth)
        => Kind == DitchKind.Buried
            ? TrenchWidth
            : BaseWidth + 2.0 * SideSlope * Math.Max(depth, 0.0);

    /// <summary>
    /// Cross-section area at a given depth, user units squared. A
    /// buried trench is a rectangle; an open ditch is a trapezoid.
    /// </summary>
    public double SectionArea(double depth)
    {
        // Negative depths are treated as zero, so the area is never negative. Open example: depth
        // 1, base 0.5, slope 1 gives 1 × (0.5 + 1) = 1.5.
        var d = Math.Max(depth, 0.0);

        // The trapezoid is d·(base + top)/2 with top = base + 2·slope·d, which reduces to d·(base
        // + slope·d).
        return Kind == DitchKind.Buried
            ? TrenchWidth * d
            : d * (BaseWidth + SideSlope * d);
    }

    /// <summary>
    /// Deepest an open ditch can be before its own top edge pokes past
    /// the strip — ties the depth-width trade into one constraint.
    /// A buried ditch, or one with vertical banks, is bounded by
    /// <see cref="MaxDepth"/> alone.
    /// </summary>
    [JsonIgnore]
    public double DeepestAllowed
        => Kind == DitchKind.Buried || SideSlope <= 0.0
            ? MaxDepth
            : Math.Min(MaxDepth, Math.Max((StripWidth - BaseWidth) / (2.0 * SideSlope), MinDepth));

    /// <summary>
    /// Custom text so labels come from CoreText; DeepestAllowed is printed even though it is
    /// skipped for JSON.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(CoreText.DitchOptionsRecord());
        sb.Append(CoreText.RecordOpen());

        // PrintMembers always returns true, so the space before the closing brace is always
        // written.
        if ((PrintMembers(sb)))
        {
            sb.Append(' ');
        }

        sb.Append('}');

        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Throws instead of overflowing the stack if printing recurses too deeply.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(CoreText.DitchOptionsMemberMinSlope());
        builder.Append(MinSlope.ToString());

        builder.Append(CoreText.DitchOptionsMemberMaxDepth());
        builder.Append(MaxDepth.ToString());

        builder.Append(CoreText.DitchOptionsMemberMinDepth());
        builder.Append(MinDepth.ToString());

        builder.Append(CoreText.DitchOptionsMemberStripWidth());
        builder.Append(StripWidth.ToString());

        builder.Append(CoreText.DitchOptionsMemberBaseWidth());
        builder.Append(BaseWidth.ToString());

        builder.Append(CoreText.DitchOptionsMemberSideSlope());
        builder.Append(SideSlope.ToString());

        builder.Append(CoreText.DitchOptionsMemberKind());
        builder.Append(Kind.ToString());

        builder.Append(CoreText.DitchOptionsMemberTrenchWidth());
        builder.Append(TrenchWidth.ToString());

        // Derived value, computed from the current members each time it is printed.
        builder.Append(CoreText.DitchOptionsMemberDeepestAllowed());
        builder.Append(DeepestAllowed.ToString());

        return true;
    }
}

/// <summary>
/// One station's plan position, its ground elevation, and its cut.
/// </summary>
/// <param name="Station">Along-line distance from the start, user units.</param>
/// <param name="X">Plan X of the point on the corridor line.</param>
/// <param name="Y">Plan Y of the point on the corridor line.</param>
/// <param name="Ground">Ground elevation under the point.</param>
/// <param name="Bottom">Elevation of the ditch bottom there.</param>
public readonly record struct DitchSample(double Station, double X, double Y, double Ground, double Bottom)
{
    /// <summary>
    /// How deep the ditch is cut at this station, user units: ground
    /// minus bottom.
    /// </summary>
    public double Depth => Ground - Bottom;
}

/// <summary>
/// A run of a corridor's ditch that holds one state.
/// </summary>
/// <param name="From">
/// Along-line distance from the corridor's start, in user units, where the
/// run begins.
/// </param>
/// <param name="To">Where it ends, in the same units.</param>
/// <param name="State">The run's state.</param>
public readonly record struct DitchStretch(double From, double To, DitchState State);

/// <summary>
/// One stretch where the ditch bottom was raised, and by how much.
/// </summary>
/// <param name="From">Along-line distance of the stretch's near end, user units.</param>
/// <param name="To">Along-line distance of its far end, user units.</param>
/// <param name="Rise">How far the bottom was raised there.</param>
public readonly record struct DitchRise(double From, double To, double Rise);

/// <summary>
/// Where something enters a solved ditch, at a station on its bottom.
/// </summary>
/// <param name="Station">Corridor station, user units.</param>
/// <param name="Bottom">Solved ditch bottom elevation, user units.</param>
public readonly record struct DitchInflow(double Station, double Bottom);
