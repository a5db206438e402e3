using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>The result of fitting the "SITUAÇÃO ATUAL" description into its band.</summary>
/// <param name="Fits">The description (with the label) fits the band at a height between <see cref="GeoSituationText.MaxTextMm" /> and <see cref="GeoSituationText.MinTextMm" />.</param>
/// <param name="Height">The page text height (mm) the fit chose.</param>
/// <param name="Needed">The height the wrapped lines need (mm).</param>
/// <param name="Available">The height available (band height − margins − heading, mm).</param>
/// <param name="Lines">How many inner-column lines the description + label wrap to.</param>
public sealed record GeoSituationTextFit(bool Fits, double Height, double Needed, double Available, int Lines);

/// <summary>The "SITUAÇÃO ATUAL" measure-and-fit. A fixed heading sits above the description text
/// (followed by the constant "Situação atual:" label and the current text), which wraps into the
/// inner column at the largest text height that fits the band. All metrics are page-mm, measured
/// through the supplied text metric.</summary>
public static class GeoSituationText
{
    /// <summary>The fixed heading.</summary>
    public const string Title = "SITUAÇÃO ATUAL";
    public const string Subtitle = "DESCRIÇÃO DA PARCELA DE ACORDO COM INFORMAÇÕES EXTRAÍDAS DA MATRÍCULA";
    /// <summary>The label written in front of the current situation text.</summary>
    public const string CurrentLabel = "Situação atual: ";
    /// <summary>The message for a description that does not fit the plate.</summary>
    public const string TooLong = "A descrição da matrícula não cabe na planta; resuma o texto ou deixe só no memorial (duplo clique: Dados do imóvel)";
    /// <summary>
    /// The body text height range searched by Fit, largest first, in 0.1 mm steps.
    /// </summary>
    public const double MinTextMm = 1.8;
    public const double MaxTextMm = 2.5;
    /// <summary>The heading text heights (mm).</summary>
    public const double TitleMm = 3.0;
    public const double SubtitleMm = 2.0;
    /// <summary>The inset, mm, kept between the band edge and the inner text column at every height.</summary>
    public const double Margin = 3.0;
    /// <summary>The line advance as a multiple of the text height.</summary>
    public const double LineSpacing = 5.0 / 3.0;

    /// <summary>
    /// Greedy word wrap at height h. A single word wider than the column still gets a line of its
    /// own. Empty or whitespace-only text gives zero lines.
    /// </summary>
    public static List<string> Wrap(string text, double width, double h,
        Func<string, double, double> measure)
    {
        var lines = new List<string>();
        var cur = string.Empty;

        // A null separator splits on any whitespace, and RemoveEmptyEntries drops the empties from
        // runs of spaces or line breaks.
        foreach (var word in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = cur.Length == 0 ? word : cur + " " + word;

            // The guard on cur means the first word of a line is always accepted, so an over-wide
            // word cannot produce empty lines.
            if (cur.Length > 0 && measure(candidate, h) > width)
            {
                lines.Add(cur);
                cur = word;
            }
            else
                cur = candidate;
        }

        if (cur.Length > 0)
            lines.Add(cur);

        return lines;
    }

    /// <summary>The heading's height (mm): the padding plus the heading lines plus a small gap before
    /// the body text.</summary>
    public static double HeaderHeight(double width, Func<string, double, double> measure) => 5.0 + Wrap(Title, width, SubtitleMm, measure).Count * SubtitleMm * LineSpacing + 2.0;

    /// <summary>Largest page height from <see cref="MaxTextMm" /> down to <see cref="MinTextMm" /> (in 0.1 mm
    /// steps) whose wrap fits the band, else <see cref="MinTextMm" /> flagged as not fitting.</summary>
    public static GeoSituationTextFit Fit(string description, string current, Rect2d band,
        Func<string, double, double> measure)
    {
        // The inner column is the band width less a margin on each side, so a 100 mm band leaves a
        // 94 mm column.
        var width = band.Width - (Margin * 2);
        // This can go negative on a short band, and then no height fits and the result is flagged
        // as not fitting.
        var available = band.Height - (Margin * 2) - HeaderHeight(width, measure);

        (double H, int Lines) Needed(double h, string d, double width, Func<string, double, double> measure)
        {
            var combinedLines = Wrap(d, width, h, measure).Count;
            // The label and current text wrap as their own block, so they start on a fresh line.
            // They add nothing when current is empty.
            var lines = combinedLines + (current.Length > 0 ? Wrap(CurrentLabel + current, width, h, measure).Count : 0);
            // An extra h of gap separates the two blocks. For example, 10 lines at 2.5 mm need 10
            // × 2.5 × 5/3 + 2.5 ≈ 44.17 mm.
            return (lines * h * LineSpacing + (current.Length > 0 ? h : 0), lines);
        }

        // Rounding stops 0.1 steps from drifting, and the 1e-9 tolerance keeps 1.8 in range, so
        // the loop tries eight heights from 2.5 to 1.8.
        for (var h = MaxTextMm; h >= MinTextMm - 1e-9; h = Math.Round(h - 0.1, 2))
        {
            var (need, lines) = Needed(h, description, width, measure);

            if (need <= available)
                return new GeoSituationTextFit(true, h, need, available, lines);
        }

        // When nothing fits, the minimum height is measured again so the result still reports the
        // lines and height it needs.
        var (minNeed, minLines) = Needed(MinTextMm, description, width, measure);
        return new GeoSituationTextFit(false, MinTextMm, minNeed, available, minLines);
    }
}
