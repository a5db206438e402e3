namespace JalteTia.Assistant.Mcp;

/// <summary>
/// A composed plan, on the plan channel — the host's dialog names the plan
/// by its <see cref="Title"/>, enumerates <see cref="Steps"/>, and offers the
/// ways to proceed. Built by the assistant; consumed by whatever host asks
/// the user.
/// </summary>
/// <param name="Title">What is proposed — by name.</param>
/// <param name="Steps">The plan's steps, in order.</param>
public sealed record PlanProposal(string Title, IReadOnlyList<PlanStep> Steps)
{
    /// <summary>Further substance of the plan for the dialog.</summary>
    public string? Notes { get; init; }

    /// <summary>The offered ways to proceed. Empty: nothing to choose
    /// between.</summary>
    public IReadOnlyList<PlanAlternative> Alternatives { get; init; } = Array.Empty<PlanAlternative>();

    /// <summary>The id of the recommended alternative, if any.</summary>
    public string? Recommended { get; init; }
}

/// <summary>One plan step: what to do, how much, and any parameter detail.
/// All strings — the host's dialog renders them as given.</summary>
public sealed record PlanStep(string Action, string? Quantity = null, string? Parameters = null);

/// <summary>One way a plan could be realized; <paramref name="Id"/> threads
/// the decision back to it.</summary>
/// <param name="Id">The runtime key referencing this alternative.</param>
/// <param name="Title">One way it could be done.</param>
/// <param name="Summary">Substance of that way for the dialog.</param>
/// <param name="Thumbnail">Optional picture bytes for the dialog card.</param>
public sealed record PlanAlternative(
    string Id, string Title, string? Summary = null, byte[]? Thumbnail = null);

/// <summary>The user's answer on the plan channel.</summary>
/// <param name="Choice">The user's decision.</param>
/// <param name="Adjustment">The requested change, as given, if any.</param>
/// <param name="Alternative">What the user would have instead, if
/// anything.</param>
public sealed record PlanDecision(
    PlanChoice Choice, string? Adjustment = null, string? Alternative = null);
