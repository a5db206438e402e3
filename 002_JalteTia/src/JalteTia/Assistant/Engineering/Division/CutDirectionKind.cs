namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// How the cut of one parcel of a division is directed &mdash; the whole meaning of
/// entering it is summed up here, so the same answer gives place to the survey whichever
/// way it is written &mdash;, the drawing or the command line.
/// </summary>
public enum CutDirectionKind
{
    /// <summary>
    /// Nothing stated: the route follows the side, as if it had been cut parallel to something
    /// &mdash; which is what the greater part of the divisions were already like.
    /// </summary>
    Auto,

    /// <summary>
    /// Parallel to that side &mdash; the wide way of the plot.
    /// </summary>
    ParallelToSide,

    /// <summary>
    /// Perpendicular to that side &mdash; the deep way of the plot.
    /// </summary>
    PerpendicularToSide,

    /// <summary>
    /// Parallel to a line to be chosen &mdash; another side, a reference, or one defined
    /// on the spot.
    /// </summary>
    ParallelToLine,

    /// <summary>
    /// In the direction of a pivot to be informed &mdash; a stated azimuth, or a second
    /// point the cut passes by.
    /// </summary>
    Pivot,

    /// <summary>
    /// The route to be chosen on the spot, walking the perimeter by hand.
    /// </summary>
    Free,

    /// <summary>
    /// A whole block divided by streets &mdash; the simplified form of the division, in
    /// which the block is cut and one parcel is made per face of the block. Takes no
    /// route; entering one parcel of this kind gives place to the whole block.
    /// </summary>
    Block
}
