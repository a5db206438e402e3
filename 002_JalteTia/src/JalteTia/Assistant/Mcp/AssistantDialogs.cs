namespace JalteTia.Assistant.Mcp;

/// <summary>The user's answer to a table review: whether the table was
/// confirmed, the rows as they stand after review, and an optional
/// comment.</summary>
/// <param name="Confirmed">Whether the user accepted the table.</param>
/// <param name="Rows">The reviewed rows, cell by cell.</param>
/// <param name="Comment">Optional remark from the user.</param>
public sealed record TableReviewResult(
    bool Confirmed, IReadOnlyList<IReadOnlyList<string>> Rows, string? Comment = null);

/// <summary>
/// The human-in-the-middle channel, offered by the connecting host. The
/// assistant calls out to ask; the host asks its user.
///
/// Denial is a value, not an error: a <see langword="null"/> answer (and the
/// default implementations) means the host cannot prompt — headless, or
/// nobody asking — which is one answer among the others, never an exception.
/// </summary>
public interface IAssistantDialogs
{
    /// <summary>Have the user review the table extracted from a document;
    /// the reviewed rows come back in the result.</summary>
    Task<TableReviewResult?> ReviewTableAsync(
        TableReviewRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Pose one question and wait for the answer. Denial stays a value, not
    /// an exception: a <see langword="null"/> (and the default below) means
    /// the host cannot prompt — headless, or nobody asking — which is one
    /// answer among the others, never an error.
    /// </summary>
    Task<UserAnswer?> AskUserAsync(UserQuestion question, CancellationToken cancellationToken)
        => Task.FromResult<UserAnswer?>(null);

    /// <summary>
    /// Ask the user to pick one of the document's own drawings. A
    /// <see langword="null"/> answer and the default below both mean the host
    /// cannot prompt (headless, nobody asking): one answer among the others,
    /// never an error.
    /// </summary>
    Task<UserPickResult?> PickAsync(UserPickRequest request, CancellationToken cancellationToken)
        => Task.FromResult<UserPickResult?>(null);

    /// <summary>Present a composed plan and wait for the user's decision.
    /// The answer leaves the dialog as data, never as transcript prose.
    /// Denial stays a value, not an exception: a <see langword="null"/> (and
    /// the default below) means the host cannot prompt — headless, or nobody
    /// asking — which the caller must read in its own terms.</summary>
    Task<PlanDecision?> ProposePlanAsync(PlanProposal plan, CancellationToken cancellationToken)
        => Task.FromResult<PlanDecision?>(null);
}
