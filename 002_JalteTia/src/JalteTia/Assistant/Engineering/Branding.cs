using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Assistant.Engineering;

// Engineering spec layer: logo/brand placement sizes as curated coefficients.
// Like dimension knowledge, nothing here is guessed by the model at design
// time — these are the provided, curated dimensions.

/// <summary>One brand asset and its native size in millimetres.</summary>
public sealed record BrandMeasure(string Source, double WidthMm, double HeightMm);

/// <summary>A brand/identity placement slot: the codified ideal size
/// (at 300 dpi, the press-quality target) with its tolerance rules (match
/// aspect ratio ±10%; flag if the effective resolution drops below 150 dpi).</summary>
/// <param name="Tag">Machine id.</param>
/// <param name="Label">Display name.</param>
/// <param name="Place">Where/how it's applied.</param>
/// <param name="Measures">The allowed asset sizes for this slot.</param>
public sealed record BrandSlot(
    string Tag,
    string Label,
    string Place,
    IReadOnlyList<BrandMeasure> Measures)
{
    /// <summary>The document header and footer slot tags (hidden strings: each returns its own name).</summary>
    public const string CabecalhoTag = nameof(CabecalhoTag), RodapeTag = nameof(RodapeTag);
    /// <summary>Target print resolution for every brand raster (press quality).</summary>
    public const int Dpi = 300;
    /// <summary>Minimum effective resolution before an asset is flagged.</summary>
    public const int MinDpi = 150;
    /// <summary>
    /// A multiplicative factor, not a fraction, so the allowed band is Aspect ÷ 1.1 to Aspect ×
    /// 1.1.
    /// </summary>
    public const double AspectTolerance = 1.1;

    /// <summary>The largest allowed asset by area, or a 40 × 15 mm default
    /// when the slot lists none.</summary>
    private BrandMeasure Ideal => Measures.MaxBy(m => m.WidthMm * m.HeightMm)
        ?? new BrandMeasure(string.Empty, 40.0, 15.0);

    /// <summary>The codified ideal at the target DPI, in PIXELS —
    /// authoritative where it exists. `null` falls back to the ideal asset.</summary>
    private (int W, int H)? DefaultPx => BrandDefaults.IdealPixels(Tag);

    /// <summary>The ideal size in millimetres at the target DPI — taken from
    /// the codified pixels where they exist, otherwise from the ideal asset.</summary>
    public double WidthMm
    {
        get
        {
            // Codified pixels win over any asset, e.g. 472 px × 25.4 / 300 = 39.96, shown as 40.0
            // mm.
            if (DefaultPx is (int wp, _))
                return Math.Round(wp * 25.4 / Dpi, 1);   // single source of truth
            return Ideal.WidthMm;
        }
    }

    public double HeightMm
    {
        get
        {
            if (DefaultPx is (_, int hp))
                return Math.Round(hp * 25.4 / Dpi, 1);
            return Ideal.HeightMm;
        }
    }

    /// <summary>
    /// Codified pixels are returned as is rather than rebuilt from the rounded millimetres, which
    /// could drift, e.g. 473 px → 40.0 mm → 472 px.
    /// </summary>
    public int WidthPx => DefaultPx is (int wp, _) ? wp : Px(WidthMm);
    public int HeightPx => DefaultPx is (_, int hp) ? hp : Px(HeightMm);

    /// <summary>
    /// Computed from the exact pixels so the 0.1 mm rounding cannot move the ratio the check
    /// compares against.
    /// </summary>
    public double Aspect => DefaultPx is (int w, int h)
        ? (double)w / h
        : WidthMm / HeightMm;

    /// <summary>
    /// Rounds to the nearest pixel, e.g. 40 mm → 472.4 → 472 px.
    /// </summary>
    public static int Px(double mm) => (int)Math.Round(mm / 25.4 * Dpi);

    /// <summary>The ideal size as millimetres and pixels at the target DPI.</summary>
    public string IdealText =>
        $"{WidthMm:0.#} × {HeightMm:0.#} mm  ({WidthPx} × {HeightPx} px"
           + $"  @ {Dpi} dpi)";

    /// <summary>The ideal size as a pixel pair.</summary>
    public string IdealPixelsText => $"{WidthPx} × {HeightPx} px";

    /// <summary>Tolerance rules against an asset's pixel dimensions: an
    /// aspect mismatch beyond <see cref="AspectTolerance"/> and an effective
    /// resolution below <see cref="MinDpi"/> are both flagged.</summary>
    public IReadOnlyList<string> Check(int pixelsW, int pixelsH)
    {
        var issues = new List<string>();
        // Zero or negative sizes give an empty list, meaning no flags, and keep the divisions
        // below from hitting zero.
        if (pixelsW <= 0 || pixelsH <= 0) return issues;
        double ratio = (double)pixelsW / pixelsH;
        // Effective dpi of the asset when fitted into the ideal size.
        double dpiW = 25.4 / Math.Min(WidthMm / pixelsW, HeightMm / pixelsH);
        // For a 40 × 15 mm ideal and a 236 × 89 px asset, min(0.1695, 0.1685) mm/px gives about
        // 150.7 dpi, so it is not flagged.
        if (dpiW < MinDpi)
            issues.Add($"resolution {pixelsW}×{pixelsH} px is below {dpiW.ToString(global::Localization.StringTable.GetString17())} dpi at {WidthPx} × {HeightPx} px — needs a larger native asset.");
        // For Aspect 2.667 the accepted ratios run from about 2.424 to 2.933; both bounds are
        // exclusive of flagging.
        if (ratio > Aspect * AspectTolerance || ratio < Aspect / AspectTolerance)
            issues.Add($"aspect {pixelsW}×{pixelsH} does not match the codified {WidthPx} × {HeightPx} px.");
        return issues;
    }
}
