namespace JalteTia.Assistant.Engineering;

/// <summary>
/// How an observed traverse is adjusted &mdash; by independent pairs or by angles and sides.
/// </summary>
public enum TraverseAdjustment
{
    /// <summary>No adjustment: the coordinates are computed as observed, with no closure indicators.</summary>
    None,

    /// <summary>Bowditch's compass rule &mdash; the standard least-squares adjustment of open
    /// traverses (linear misclosure applied pro rata to departure and latitude).</summary>
    Bowditch,

    /// <summary>The transit rule &mdash; the alternative adjustment of Tradutor e Interpretador
    /// de Linguagem Topografica: the angles are adjusted first and the sides reduced by their
    /// angular contribution, then closed on the closing error like Bowditch.</summary>
    Transit,
}
