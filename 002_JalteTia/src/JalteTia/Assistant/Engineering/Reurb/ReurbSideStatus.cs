namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// How firm one perimeter side is, and so how freely it may be checked.
/// </summary>
public enum ReurbSideStatus
{
    /// <summary>
    /// A lot matched it within the tolerance &mdash; firm, but another lot may also run
    /// along the stretch, which is why it is still checkable.
    /// </summary>
    Auto,

    /// <summary>
    /// The user confirmed it &mdash; restates the reading, and the memorial no longer
    /// condemns the disagreement between the two measures.
    /// </summary>
    Confirmed,

    /// <summary>
    /// The user drew or edited it after the detection &mdash; the manual decision
    /// survives the attachment being redone, and wins where it and one side disagree.
    /// </summary>
    Edited,

    /// <summary>
    /// No decision yet &mdash; no lot, no road matched it.
    /// </summary>
    Missing,

    /// <summary>
    /// The front detection proposed it; the user's confirmation settles it.
    /// </summary>
    Suggested,

    /// <summary>
    /// The side is covered only in part &mdash; a stretch of it meets no neighbour.
    /// </summary>
    Gap
}
