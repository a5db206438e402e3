namespace JalteTia.Assistant.Engineering;

/// <summary>A measurement an SIGEF row can carry that is not the position, but belongs
/// to the same vertex: the ellipsoidal height (H and MC_H are the same value) and the
/// star deviations of the parent sigma origin (SIGMA_X/Y/Z).</summary>
public enum PointMeasure
{
    /// <summary>Ellipsoidal height.</summary>
    EllipsoidalHeight,

    /// <summary>Sigma along X.</summary>
    SigmaX,

    /// <summary>Sigma along Y.</summary>
    SigmaY,

    /// <summary>Sigma along Z.</summary>
    SigmaZ
}
