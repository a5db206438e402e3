using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;

namespace JalteTia.Core.Terrain;

/// <summary>
/// What drainage ditch leads to — what it was designed to drain.
/// </summary>
public enum DrainageTargetKind
{
    /// <summary>
    /// Ordinal zero, so a default-constructed target such as Auto has this kind.
    /// </summary>
    Natural,
    Edge,
    Larger,
    Point,
    // Names the Engineering code uses.
    Ground = Natural, Border = Edge, Coast = Edge, Pond = Larger,
}

/// <summary>
/// What drainage ditch leads to, read when one is laid — what it was designed
/// to drain.
/// </summary>
public sealed record DrainageTarget
{
    /// <summary>
    /// The universal default — lay each ditch where its own job leads it.
    /// </summary>
    public static DrainageTarget Auto { get; } = new();

    /// <summary>What kind of place the ditch drains to.</summary>
    public DrainageTargetKind Kind { get; init; }

    /// <summary>
    /// Id of the larger corridor this one drains into under
    /// <see cref="DrainageTargetKind.Larger"/>. Zero or below means any
    /// larger corridor.
    /// </summary>
    public int AccumulationId { get; init; }

    // Drains to the point, in user units.
    public double X { get; init; }
    /// <summary>
    /// X and Y are printed for every kind, though only Point gives them a meaning in Describe.
    /// </summary>
    public double Y { get; init; }

    /// <summary>
    /// A Larger target with an id of zero or below reads as any larger corridor; only positive ids
    /// are appended to the text.
    /// </summary>
    public string Describe() => Kind switch
    {
        DrainageTargetKind.Natural => CoreText.DitchDrainageDescribeNatural(),
        DrainageTargetKind.Edge => CoreText.DitchDrainageDescribeEdge(),
        DrainageTargetKind.Larger =>
            AccumulationId <= 0
                ? CoreText.DitchDrainageDescribeLargerAny()
                : $"{CoreText.DitchDrainageDescribeLargerNamed()}{AccumulationId}",
        DrainageTargetKind.Point => CoreText.DitchDrainageDescribePoint(),
        _ => CoreText.DitchDrainageDescribeUnknown(),
    };

    /// <summary>
    /// Replaces the record's generated text so member labels come from CoreText instead of fixed
    /// property names.
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(CoreText.DitchDrainageDescribeRecord());
        sb.Append(CoreText.RecordOpen());

        // PrintMembers always returns true, so a space always separates the last member from the
        // closing brace.
        if ((PrintMembers(sb)))
        {
            sb.Append(' ');
        }

        sb.Append('}');

        return sb.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        // Guards against deep recursion when printing nested records; throws rather than
        // overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        builder.Append(CoreText.DitchDrainageMemberKind());
        builder.Append(Kind.ToString());

        builder.Append(CoreText.DitchDrainageMemberAccumulationName());
        builder.Append(AccumulationId.ToString());

        builder.Append(CoreText.DitchDrainageMemberX());
        builder.Append(X.ToString());

        builder.Append(CoreText.DitchDrainageMemberY());
        builder.Append(Y.ToString());

        return true;
    }
}
