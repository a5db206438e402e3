/*
 * Extends a list of seed cell values by a requested count, either continuing a detected arithmetic
 * progression or repeating the seeds in order. Analyze classifies the seeds as plain numbers or as
 * text sharing one prefix before a trailing digit run. It returns a SeriesFormat holding their
 * parsed values and formatting rules, or null when there is no series. Extend derives the step
 * from that result and renders each new value through SeriesFormat.Format, while HasSeries only
 * asks whether Analyze succeeds.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace JalteTia.Assistant.Engineering;

public static partial class FillSeries
{
    public static bool HasSeries(IReadOnlyList<string> seeds) => Analyze(seeds) is not null;

    public static List<string> Extend(IReadOnlyList<string> seeds, int count, bool series)
    {
        if (seeds.Count == 0 || count <= 0)
        {
            return [];
        }

        if (series && Analyze(seeds) is { } s)
        {
            // The step uses only the first and last seeds. For "10","15","20" it is (20-10)/2 = 5,
            // so the next two values are 25 and 30; a single seed steps by 1.
            decimal step = seeds.Count > 1
                ? (s.Values[^1] - s.Values[0]) / (seeds.Count - 1)
                : 1;
            return Enumerable.Range(1, count).Select(i => s.Format(s.Values[^1] + step * i)).ToList();
        }

        // No series found (or disabled): ordered seed cycling.
        return Enumerable.Range(0, count).Select(i => seeds[i % seeds.Count]).ToList();
    }

    /// <summary>
    /// One numeric series variable: optional fixed text prefix + zero-padded number, or an
    /// equally-spaced numeric sequence.
    /// </summary>
    private sealed record SeriesFormat(
        string Prefix,
        IReadOnlyList<decimal> Values,
        int Width,
        int Decimals,
        bool Text)
    {
        public string Format(decimal v)
        {
            if (Text)
            {
                // Text values are rounded to a whole number, printed without a sign and
                // zero-padded to Width digits. A Width of 0 becomes a one-digit format, so no
                // padding is added; with prefix "A-" and Width 2, the value 3 gives "A-03".
                decimal a = Math.Abs(Math.Round(v, 0));
                return Prefix + a.ToString(new('0', Math.Max(1, Width)), CultureInfo.InvariantCulture);
            }

            // Plain numbers keep the largest decimal count seen in the seeds, so "1.5","2.0"
            // continues as "2.5","3.0". The fixed culture always prints a dot separator.
            decimal r = Math.Round(v, Decimals);
            return r.ToString(Decimals > 0 ? "F" + Decimals : "0", Culture);
        }
    }

    private static SeriesFormat? Analyze(IReadOnlyList<string> seeds)
    {
        if (seeds.Count == 0)
        {
            return null;
        }

        // Pure-numeric seeds: a plain numeric progression ("1","2","3" / "10","15","20").
        if (seeds.All(s => NumberRegex().IsMatch(s.Trim())))
        {
            var values = new List<decimal>();
            int decimals = 0;
            foreach (string raw in seeds.Select(s => s.Trim()))
            {
                // A comma decimal separator is changed to a dot before parsing, so "1,25" parses
                // as 1.25 and counts two decimals.
                string n = raw.Replace(',', '.');
                values.Add(decimal.Parse(n, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture));
                decimals = Math.Max(decimals, n.Contains('.', StringComparison.Ordinal)
                    ? n.Length - n.IndexOf('.', StringComparison.Ordinal) - 1
                    : 0);
            }

            return new SeriesFormat(string.Empty, values, 0, decimals, false);
        }

        // Text seeds ending with a number: "盤1","盤2","盤3" / "A-01","A-02". Every seed must
        // share one prefix (a different prefix is a different series, not an arithmetic run).
        var matches = seeds.Select(s => TextSuffixRegex().Match(s.Trim())).ToList();
        // A seed without a trailing digit run, or a second distinct prefix, means no series, and
        // Extend falls back to cycling.
        if (matches.Any(m => !m.Success) || matches.Select(m => m.Groups["pre"].Value).Distinct(StringComparer.Ordinal).Count() > 1)
        {
            return null;
        }

        var parts = matches.Select(m => m.Groups["num"].Value).ToList();
        // Padding width comes only from digit runs with a leading zero, taking the longest.
        // "09","10" gives width 2, while "9","10" gives 0.
        int width = parts.Where(p => p.Length > 1 && p[0] == '0').Select(p => p.Length).DefaultIfEmpty(0).Max();
        string prefix = matches[0].Groups["pre"].Value;
        var nums = new List<decimal>();
        nums.AddRange(parts.Select(p => decimal.Parse(p, CultureInfo.InvariantCulture)));
        return new SeriesFormat(prefix, new System.Collections.ObjectModel.ReadOnlyCollection<decimal>(nums), width, 0, true);
    }

    /// <summary>Fixed culture: drawing numbers ("10.5", "100") are culture-independent text.</summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");

    [GeneratedRegex(@"^-?\d+(?:[.,]\d+)?$")]
    private static partial Regex NumberRegex();

    /// <summary>
    /// The greedy prefix must end in a non-digit, so the number group captures the whole trailing
    /// digit run and the prefix is never empty.
    /// </summary>
    [GeneratedRegex(@"^(?<pre>.*\D)(?<num>\d+)$")]
    private static partial Regex TextSuffixRegex();
}
