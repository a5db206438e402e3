/*
 * Streams a point file as lines, decodes the lines into surface points, guesses a column layout
 * from the first lines, and writes points back as comma-separated text. Parse and Detect use the
 * same field splitting and the same TryD number test, so a line containing a semicolon reads
 * commas as decimal points in both. Parse looks only at a leading P and whether E follows it,
 * while Write emits one column per format letter.
 */
using System.Globalization;
using JalteTia.Core.Work;

namespace JalteTia.Core.Terrain;

/// <summary>
/// Teren nokta dosyalarının (toplu nokta) okunması/yazılması: sırayla nokta no (P, opsiyonel),
/// Kuzey/Doğu (sırası biçime göre), Kot, açıklama. <c>;</c> ayırıcılı satırda virgül ondalık
/// sayılır, aksi halde virgül, boşluk ve tab ayırıcıdır.
/// </summary>
public static class TerrainPointFile
{
    /// <summary>Yazma biçimleri.</summary>
    public static IReadOnlyList<string> Formats => formats;

    /// <summary>
    /// Skipped counts only lines that were not blank or comments but lacked three usable numbers;
    /// Format is the upper-cased format string.
    /// </summary>
    public sealed record Result(List<SurfacePoint> Points, int Skipped, string Format);

    /// <summary>Dosyayı satır satır okur; okuma ilerlemesi <see cref="ProgressReadStream"/> ile
    /// bildirilir, iptal <see cref="LongWork"/> ile denetlenir.</summary>
    public static IEnumerable<string> ReadLines(string path)
    {
        // FileShare.ReadWrite lets the file be opened even while another process has it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                                      bufferSize: 65536, FileOptions.SequentialScan);
        using var sr = new StreamReader(new ProgressReadStream(fs, 0, 1), detectEncodingFromByteOrderMarks: true);
        string? l;
        // The iterator is lazy, so the file stays open until enumeration ends or the enumerator is
        // disposed.
        while ((l = sr.ReadLine()) is not null)
        {
            // Checked once per line, so a cancel stops reading at the next line boundary by
            // throwing.
            LongWork.ThrowIfCancelled();
            yield return l;
        }
    }

    /// <summary>Satırları noktaya çözer; boş satırlar ve '#', '/', ';' ile başlayanlar atlanır,
    /// değerleri sayısal olmayan satırlar sayılır (<c>Skipped</c>). <paramref name="format"/>:
    /// isteğe bağlı P (nokta no), ardından E ile başlıyorsa Doğu-Kuzey, değilse Kuzey-Doğu
    /// sırası, sonra Kot.</summary>
    public static Result Parse(IEnumerable<string> lines, string format = "PNEZD")
    {
        format = format.ToUpperInvariant();
        bool hasNo = format.StartsWith('P');
        string rest = hasNo ? format.Substring(1) : format;
        bool eastFirst = rest.StartsWith('E');

        var pts = new List<SurfacePoint>();
        int skipped = 0;
        foreach (var raw in lines)
        {
            var t = raw.Trim();
            if (t.Length == 0 || t[0] is '/' or '#' or ';')
                continue;
            // A semicolon anywhere in the line selects semicolon splitting, which keeps empty
            // fields so column positions stay fixed.
            bool semi = t.Contains(';');
            var f = semi ? t.Split(';', StringSplitOptions.TrimEntries)
                         : t.Split(new[] { ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            int o = hasNo ? 1 : 0;
            // Example with format PENZ: "7,500.1,4200.5,12.3" gives o=1, a1=500.1, a2=4200.5 and
            // z=12.3, so X=500.1 and Y=4200.5; any fields after the third number are ignored.
            if (f.Length < o + 3 || !TryD(f[o], semi, out double a1) || !TryD(f[o + 1], semi, out double a2) || !TryD(f[o + 2], semi, out double z))
            {
                skipped++;
                continue;
            }
            // X holds East and Y holds North, matching the columns Write uses for E and N.
            pts.Add(new SurfacePoint(eastFirst ? a1 : a2, eastFirst ? a2 : a1, z));
        }
        return new Result(pts, skipped, format);
    }

    /// <summary>Dosyanın ilk 50 satırına bakıp biçimi tahmin eder.</summary>
    public static string Detect(IReadOnlyList<string> lines)
    {
        foreach (var raw in lines.Take(50))
        {
            var t = raw.Trim();
            var f = t.Contains(';') ? t.Split(';', StringSplitOptions.TrimEntries)
                                   : t.Split(new[] { ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            bool semi = t.Contains(';');
            if (f.Length < 3) continue;
            bool[] isNum = f.Select(s => TryD(s, semi, out _)).ToArray();
            // && binds tighter than ||, so isNum[1..3] are only read when there are at least four
            // fields. Example: "12 4500.2 3200.1 15" has an integer first field followed by
            // numbers, so it counts as having a point number.
            bool hasNo = !isNum[0] || f.Length >= 4 && !f[0].Contains('.') && !f[0].Contains(',')
                         && isNum[1] && isNum[2] && isNum[3];
            int o = hasNo ? 1 : 0;
            if (f.Length >= o + 3 && TryD(f[o], semi, out double v1) && TryD(f[o + 1], semi, out double v2))
            {
                // For that example v1=4500.2 is not smaller than v2, so the second ordering piece
                // is chosen.
                bool firstSmaller = v1 < v2;
                return (hasNo ? wa.aab.DH() : string.Empty) + (firstSmaller ? wa.aab.eP() : wa.aab.eo())
                     + ((hasNo && f.Length > 4) ? wa.aab.ep() : string.Empty);
            }
        }
        // Used only when none of the first 50 lines yields two numbers.
        return wa.aab.eQ();
    }

    public static IEnumerable<string> Write(IReadOnlyList<SurfacePoint> points, string format = "PNEZD")
    {
        format = format.ToUpperInvariant();
        // The P column is the 1-based position in the list, not a stored point number.
        for (int i = 0; i < points.Count; i++)
        {
            var p = points[i];
            var cols = new List<string>();
            foreach (char ch in format)      // sütun sırası biçimdeki harflerin sırasıdır
                cols.Add(ch switch
                {
                    'P' => (i + 1).ToString(CultureInfo.InvariantCulture),
                    'N' => p.Y.ToString(wa.aab.Ot(), CultureInfo.InvariantCulture),
                    'E' => p.X.ToString(wa.aab.Ot(), CultureInfo.InvariantCulture),
                    'Z' => p.Z.ToString(wa.aab.Ot(), CultureInfo.InvariantCulture),
                    _ => wa.aab.OU(),
                });
            // The invariant culture keeps the decimal point a dot, so the commas only separate
            // columns.
            yield return string.Join(',', cols);
        }
    }

    private static readonly IReadOnlyList<string> formats = [wa.aab.eQ(), wa.aab.eq(), wa.aab.eR(), wa.aab.er(), wa.aab.eo(), wa.aab.eP()];

    private static bool TryD(string s, bool semi, out double v)
    {
        // Example: "12,5" becomes "12.5"; NaN and infinities are rejected after parsing.
        if (semi) s = s.Replace(',', '.');
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && double.IsFinite(v);
    }
}
