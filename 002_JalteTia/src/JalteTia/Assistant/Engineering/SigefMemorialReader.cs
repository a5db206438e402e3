/*
 * Turns the bytes of a text-bearing memorial PDF into a SigefMemorialFile of parcels. Each page's
 * words are grouped into baseline-ordered lines, and noise lines are dropped. The lines are then
 * walked by a small state machine (Mode): marker lines switch between header, vertex table and
 * certification. Header and certification text build up in buffers that are flushed into the
 * current parcel. Table rows are parsed by CellLine and ReadVertex, and table lines without
 * coordinates are attached afterwards to the vertex with the nearest baseline. Failures are
 * reported as FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Localization;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Reads the <b>certified memorial</b> (<i>Memorial Descritivo</i>) of a land
/// parcel, downloaded from SIGEF as PDF. The PDF carries <b>text</b>: this
/// reader groups the words into lines by position (via PdfPig) and recovers,
/// per parcel, the vertex table, the header fields and the certification data.
/// </summary>
public static partial class SigefMemorialReader {
    /// <summary>
    /// Canonical message for the <b>scanned, unreadable</b> case.
    /// </summary>
    public const string ScannedMessage =
        "PDF sem texto (escaneado ou impresso como imagem): o memorial certificado sai do SIGEF com texto. "
        + "Baixe-o de novo no SIGEF (Parcelas › Memorial) ou, no Assistente IA, anexe o PDF para a leitura pela imagem.";

    /// <summary>
    /// Regex fragment with no named groups, spliced into CellLine for both coordinate columns. It
    /// accepts an optional minus, degrees, minutes and seconds (decimal dot or comma), an optional
    /// seconds mark and an optional hemisphere letter. The captured text is parsed again by Angle.
    /// </summary>
    private const string AnglePattern = @"-?\s?\d{1,3}\s?°\s?\d{1,2}\s?['′]\s?\d{1,2}(?:[.,]\d+)?\s?(?:""|″|'')?(?:\s?[NSWOE]\b)?";

    /// <summary>
    /// Reads the bytes of the memorial PDF.
    /// </summary>
    public static SigefMemorialFile Read(byte[] pdf) {
        // Declared outside the try so they stay usable after the using block has disposed the
        // document.
        List<WordLine> lines;
        int pages;
        try {
            // The cast to ParsingOptions? selects the byte-array overload with default options.
            using var document = PdfDocument.Open(pdf, (ParsingOptions?)null);
            pages = document.NumberOfPages;
            // Words are grouped into lines page by page.
            lines = new List<WordLine>();
            // GroupLines is called once per page, so a line never joins words from two pages. Each
            // word is reduced to its trimmed text, its horizontal edges and its bounding-box
            // bottom as the baseline.
            foreach (var page in document.GetPages()) {
                lines.AddRange(GroupLines(page.Number,
                    page.GetWords()
                        .Where(w => w.Text.Trim().Length > 0)
                        .Select(w => new PositionedWord(w.Text.Trim(), w.BoundingBox.Left, w.BoundingBox.Right, w.BoundingBox.Bottom))));
            }
        } catch (PdfDocumentFormatException ex) {
            // Only PdfPig format errors are wrapped in FormatException; any other exception
            // propagates unchanged.
            throw new FormatException($"PDF do memorial ilegível: {ex.Message}", ex);
        }
        // No lines left after noise filtering means the PDF yielded no usable text, so it is
        // reported as scanned.
        if (lines.Count == 0)
            throw new FormatException(ScannedMessage);

        var file = Read(lines, pages);
        // Passes as soon as any one parcel has rows. For example, a parcel with only a header plus
        // a parcel with three vertices is accepted.
        if (file.Parcels.Count == 0 || file.Parcels.All(p => p.Rows.Count == 0))
            throw new FormatException(
                "Nenhum dado reconhecido no memorial: tabela fora do padrão do SIGEF ou PDF sem texto (escaneado/imagem).");
        return file;
    }

    /// <summary>
    /// Groups words by line: top to bottom, words whose bases differ by no
    /// more than 1.2 pt share a line, read left to right. Noise lines are
    /// dropped.
    /// </summary>
    private static List<WordLine> GroupLines(int page, IEnumerable<PositionedWord> words) {
        var lines = new List<WordLine>();
        // PDF y grows upward, so sorting by descending baseline reads top to bottom. Each word is
        // compared with the baseline of the line's first word, not with a running average. For
        // example, words at 100.0, 99.0 and 98.5 give two lines: 99.0 is within 1.2, but 98.5 is
        // 1.5 away.
        foreach (var word in words.OrderByDescending(w => w.Base).ThenBy(w => w.Left)) {
            if (lines.Count > 0 && Math.Abs(lines[^1].Base - word.Base) <= 1.2)
                lines[^1].Words.Add(word);
            else
                lines.Add(new WordLine(page, word.Base, [word]));
        }
        // Lines are rebuilt because WordLine.Text is computed only at construction, from the
        // single first word. Words within the tolerance can also arrive out of horizontal order,
        // so they are sorted by Left here.
        return lines.Select(l => new WordLine(l.Page, l.Base, l.Words.OrderBy(w => w.Left).ToList()))
                    .Where(l => !IsNoiseLine(l))
                    .ToList();
    }

    private static bool IsNoiseLine(WordLine line) {
        // A line is noise when at least half its words are doubled. For example, 2 doubled out of
        // 3 gives 4 ≥ 3, so the line is dropped; 1 out of 3 gives 2 < 3, so it is kept.
        int doubled = line.Words.Count(w => IsDoubledText(w.Text));
        if (doubled > 0 && doubled * 2 >= line.Words.Count)
            return true; // overprinted text, every character repeated
        // Prefixes are checked on folded text, so case and accents do not matter. The page-number
        // footer is matched against the raw text instead.
        string folded = Fold(line.Text);
        return folded.StartsWith("codigo identificador do imovel", StringComparison.Ordinal)
            || folded.StartsWith("codigo ", StringComparison.Ordinal)
            || folded.StartsWith("hash anterior", StringComparison.Ordinal)
            || PageNumberRegex().IsMatch(line.Text);
    }

    private static bool IsDoubledText(string s) {
        // Needs at least four characters, an even length and at least one letter. "MMEE" is
        // doubled; "1122" is not, because it has no letter; "AAB" is not, because its length is
        // odd.
        if (s.Length < 4 || s.Length % 2 != 0 || !s.Any(char.IsLetter)) return false;
        for (int i = 0; i < s.Length; i += 2)
            if (s[i] != s[i + 1]) return false;
        return true;
    }

    private static SigefMemorialFile Read(List<WordLine> lines, int pages) {
        var parcels = new List<SigefMemorialParcel>();
        // Table lines without coordinates, held until every row's baseline is known.
        var overflow = new List<PendingText>();
        // Baseline of each vertex row, keyed by parcel and row index, used to place spilled text.
        var bases = new Dictionary<(SigefMemorialParcel Parcel, int Index), double>();
        // Text found on the same line after a row's last column, which becomes the first piece of
        // that row's cell text.
        var inline = new Dictionary<(SigefMemorialParcel Parcel, int Index), string>();
        // Buffers shared by the local functions below and cleared whenever a parcel starts.
        var header = new StringBuilder();
        var certification = new StringBuilder();
        SigefMemorialParcel? current = null;
        Mode mode = Mode.None;

        // Flushes the previous parcel's buffers before creating the next one. Parcels are numbered
        // from 1 in the order they appear.
        SigefMemorialParcel StartParcel() {
            Flush();
            var parcel = new SigefMemorialParcel { Number = parcels.Count + 1 };
            parcels.Add(parcel);
            header.Clear();
            certification.Clear();
            return parcel;
        }

        // Must run before current changes, or the buffered text would be written into the wrong
        // parcel.
        void Flush() {
            if (current is null) return;
            if (header.Length > 0) { SetHeader(current, header.ToString()); header.Clear(); }
            if (certification.Length > 0) { SetCertification(current, certification.ToString()); certification.Clear(); }
        }

        foreach (var line in lines) {
            string folded = Fold(line.Text);
            // Every title line opens a new parcel, even when the previous parcel got no rows.
            if (folded == "memorial descritivo") { current = StartParcel(); mode = Mode.Header; continue; }
            if (folded.StartsWith("coordenadas planas", StringComparison.Ordinal)) {
                // Creates a parcel when the document has no title line. Text such as "PARCELA 2/3"
                // sets Declared to 2 and DeclaredTotal to 3.
                current ??= StartParcel();
                // The header ends where the table begins.
                if (header.Length > 0) { SetHeader(current, header.ToString()); header.Clear(); }
                var pm = ParcelCountRegex().Match(line.Text);
                if (pm.Success) {
                    current.Declared = int.Parse(pm.Groups["n"].Value, CultureInfo.InvariantCulture);
                    current.DeclaredTotal = int.Parse(pm.Groups["t"].Value, CultureInfo.InvariantCulture);
                }
                mode = Mode.Table;
                continue;
            }
            // The marker line itself goes into the certification text. Certification mode then
            // takes every line until the next title or coordinates line.
            if (folded.StartsWith("certificacao do sigef", StringComparison.Ordinal)
                || folded.StartsWith("assinado digitalmente por:", StringComparison.Ordinal)) {
                current ??= StartParcel();
                mode = Mode.Certification;
                certification.Append(line.Text).Append('\n');
                continue;
            }
            // Header and Certification modes consume each non-marker line, so only Table and None
            // modes get to row parsing.
            switch (mode) {
                case Mode.Header:
                    header.Append(line.Text).Append(' ');
                    continue;
                case Mode.Certification:
                    certification.Append(line.Text).Append('\n');
                    continue;
            }
            var row = CellLine().Match(line.Text);
            if (row.Success) {
                var vertex = ReadVertex(row, line.Page);
                if (vertex is not null) {
                    // A row found before any marker opens a parcel and switches to Table mode.
                    // Otherwise rows go to the parcel already open.
                    if (current is null || mode == Mode.None) { current ??= StartParcel(); mode = Mode.Table; }
                    current.Rows.Add(vertex);
                    int index = current.Rows.Count - 1;
                    // Every added row gets a baseline entry, which AttachCellText relies on when
                    // it looks up bases by index.
                    bases[(current, index)] = line.Base;
                    string text = row.Groups[StringTable.GetString61()].Value.Trim();
                    if (text.Length > 0) inline[(current, index)] = text;
                    continue;
                }
            }
            // Row without coordinates (text spilling down the table): its
            // vertical position attaches it to the right vertex.
            if (mode == Mode.Table && current is not null && !IsLayoutLine(folded))
                overflow.Add(new PendingText(current, line.Page, line.Base, line.Text));
        }
        Flush();
        // Deferred to the end because a spilled line may come before the row it belongs to; the
        // nearest baseline is searched over all rows.
        AttachCellText(parcels, overflow, bases, inline);
        foreach (var p in parcels) {
            string? sit = p.Get("SITUAÇÃO JURÍDICA");
            // A note is added only when the field is present and its folded text does not contain
            // "vazio".
            if (!string.IsNullOrEmpty(sit) && !Fold(sit).Contains("vazio", StringComparison.Ordinal))
                p.Notes.Add($"Situação jurídica no memorial: {sit} (p. 85-B do Manual §12.2.4.3 pede justificativa e providências, quando for o caso).");
        }
        return new SigefMemorialFile(parcels, pages);
    }

    /// <summary>
    /// Legend and footer lines of the table layout, which belong to no vertex.
    /// </summary>
    private static bool IsLayoutLine(string folded)
        => (folded.StartsWith("l=", StringComparison.Ordinal) && folded.Contains("coluna", StringComparison.Ordinal))
           || folded.StartsWith("reservado", StringComparison.Ordinal);

    private static void AttachCellText(List<SigefMemorialParcel> parcels, List<PendingText> overflow, Dictionary<(SigefMemorialParcel Parcel, int Index), double> bases, Dictionary<(SigefMemorialParcel Parcel, int Index), string> inline) {
        var byRow = new Dictionary<(SigefMemorialParcel Parcel, int Index), List<(double Base, string Text)>>();
        // Seeds each row's piece list with its inline text at the row's own baseline.
        foreach (var ((parcel, index), text) in inline)
            byRow[(parcel, index)] = [(bases[(parcel, index)], text)];
        foreach (var spill in overflow) {
            int best = -1;
            double distance = double.MaxValue;
            // Only rows of the same parcel and the same page are candidates. Strict < keeps the
            // earlier row on a tie.
            for (int i = 0; i < spill.Parcel.Rows.Count; i++) {
                if (spill.Parcel.Rows[i].Page != spill.Page) continue;
                double d = Math.Abs(bases[(spill.Parcel, i)] - spill.Base);
                if (d < distance) { best = i; distance = d; }
            }
            // Text more than 12 pt from every row, or on a page with no rows, is reported in a
            // note and dropped. For example, a spill at 500 with rows at 510 and 480 goes to the
            // 510 row (distance 10); with the nearest row at 513, the distance is 13 and the text
            // is dropped.
            if (best < 0 || distance > 12) {
                spill.Parcel.Notes.Add($"Célula com título vertical fora do alinhamento da tabela (pág. {spill.Page}): \"{Excerpt(spill.Text)}\".");
                continue;
            }
            if (!byRow.TryGetValue((spill.Parcel, best), out var list))
                byRow[(spill.Parcel, best)] = list = [];
            list.Add((spill.Base, spill.Text));
        }
        foreach (var parcel in parcels)
            for (int i = 0; i < parcel.Rows.Count; i++)
                if (byRow.TryGetValue((parcel, i), out var list)) {
                    // Top-to-bottom reading order.
                    string text = string.Join(' ', list.OrderByDescending(x => x.Base).Select(x => x.Text));
                    // Rows are records, so Confrontacao is replaced through with. Rows without any
                    // pieces keep the empty string set in ReadVertex.
                    parcel.Rows[i] = parcel.Rows[i] with { Confrontacao = Spaces().Replace(text, " ").Trim() };
                }
    }

    /// <summary>
    /// One vertex of the table; <c>null</c> when either coordinate is not an angle.
    /// </summary>
    private static SigefMemorialRow? ReadVertex(Match row, int page) {
        // Both coordinate groups must parse as angles; otherwise the line is treated as a non-row
        // and may become spilled text. The other numeric values may be null.
        if (Angle(row.Groups[StringTable.GetString45()].Value) is not double lon
            || Angle(row.Groups[StringTable.GetString44()].Value) is not double lat)
            return null;
        return new SigefMemorialRow(
            row.Groups[StringTable.GetString58()].Value.ToUpperInvariant(),
            lon,
            lat,
            Number(row.Groups[StringTable.GetString43()].Value),
            row.Groups[StringTable.GetString60()].Value.ToUpperInvariant(),
            Azimuth(row.Groups[StringTable.GetString57()].Value),
            Number(row.Groups[StringTable.GetString59()].Value),
            string.Empty) { Page = page };
    }

    /// <summary>
    /// Splits the header text at each recognised label; each value runs up to
    /// the next label. Values already read or masked are not replaced.
    /// </summary>
    private static void SetHeader(SigefMemorialParcel parcel, string text) {
        // Whitespace is collapsed before matching, so match indices refer to the normalized text
        // used for slicing below.
        text = Spaces().Replace(text, " ").Trim();
        var spans = new List<(int Start, int End, string Field)>();
        // HeaderFields is scanned in order and overlapping matches are skipped, so the earlier
        // field in the array wins an overlap.
        foreach (var (field, regex) in HeaderFields) {
            foreach (Match match in regex.Matches(text)) {
                if (!spans.Any(s => match.Index < s.End && s.Start < match.Index + match.Length))
                    spans.Add((match.Index, match.Index + match.Length, field));
            }
        }
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));
        for (int i = 0; i < spans.Count; i++) {
            var (_, end, field) = spans[i];
            // Each value runs from the end of its label to the start of the next label. For
            // example, spans [0,5) and [8,13) in 20 characters give text[5..8] and text[13..20].
            int next = i + 1 < spans.Count ? spans[i + 1].Start : text.Length;
            string value = text[end..next].Trim(' ', ';', ',');
            // Empty values are skipped. The first value stored for a field is kept, even when the
            // header is flushed more than once for the same parcel.
            if (value.Length != 0 && !parcel.Fields.ContainsKey(field) && !parcel.Masked.Contains(field))
                SetField(parcel, field, value);
        }
    }

    private static void SetField(SigefMemorialParcel parcel, string field, string value) {
        if (field == StringTable.GetString40() || field == StringTable.GetString34()) {
            // The marker is detected before it is stripped, so the note can still be added after
            // the value is cleaned.
            bool abridged = EllipsisRegex().IsMatch(value);
            value = EllipsisRegex().Replace(value, string.Empty).Trim();
            // Masked values go to Masked rather than Fields, which also stops SetHeader from
            // filling that field later.
            if (IsMasked(value))
                parcel.Masked.Add(field);
            else if (value.Length > 0)
                parcel.Fields[field] = field == StringTable.GetString34() ? Spaces().Replace(value, string.Empty) : value;
            if (abridged && field == StringTable.GetString40())
                parcel.Notes.Add(StringTable.bcj());
        } else if (field == StringTable.GetString36()) {
            // For example, "123. (2 de 3)" gives n "123" after the trailing dot is trimmed, plus o
            // 2 and t 3 for the second field.
            var m = NumberingRegex().Match(value);
            if (m.Success) {
                parcel.Fields[StringTable.GetString36()] = m.Groups["n"].Value.TrimEnd('.');
                if (m.Groups[StringTable.GetString74()].Success)
                    parcel.Fields[StringTable.bcK()] = m.Groups[StringTable.GetString74()].Value + StringTable.te() + m.Groups["t"].Value;
            }
        } else if (field == StringTable.GetString41()) {
            string digits = Digits(value);
            // Any digit count other than 13 leaves the field unset, so a later header flush may
            // still fill it.
            if (digits.Length == 13)
                parcel.Fields[StringTable.GetString41()] = digits;
        } else if (field == StringTable.GetString37()) {
            if (EllipsisRegex().IsMatch(value))
                parcel.Notes.Add(StringTable.bck());
            parcel.Fields[StringTable.GetString37()] = Spaces().Replace(EllipsisRegex().Replace(value, string.Empty), " ").Trim(' ', '-', ';', ',');
        } else if (field == StringTable.GetString33()) {
            // Matches two digits, an optional dot, three digits, an optional hyphen and one digit.
            // "12.345-6" is stored as "123456", and any trailing text, stripped of spaces,
            // parentheses and hyphens, goes into a second field.
            var m = CodeRegex().Match(value);
            if (m.Success) {
                parcel.Fields[StringTable.GetString33()] = Digits(m.Value);
                string rest = value[(m.Index + m.Length)..].Trim(' ', ')', '(', '-');
                if (rest.Length > 0)
                    parcel.Fields[StringTable.bcL()] = rest;
            }
        } else if (field == StringTable.GetString32()) {
            // Number drops dots only when a comma is present, so "12.500,00" parses to 12500; when
            // the unit test passes, that is divided by 10000 to give 1.25.
            if (FirstNumber(value) is double area)
                parcel.AreaHa = Fold(value).Contains(StringTable.aro(), StringComparison.Ordinal) || value.Contains(StringTable.Bfx(), StringComparison.Ordinal)
                    ? area / 10000
                    : area;
        } else if (field == StringTable.GetString39()) {
            // Left null when the value contains no digits.
            parcel.PerimeterM = FirstNumber(value);
        } else if (field == StringTable.bcJ()) {
            var m = GuidRegex().Match(value);
            if (m.Success)
                parcel.Fields[StringTable.bcJ()] = m.Value.ToLowerInvariant();
        } else if (field == StringTable.MT()) {
            // Only the first space-separated word is kept, upper-cased.
            parcel.Fields[field] = value.Split(' ', 2)[0].ToUpperInvariant();
        } else if (field == StringTable.aGO()) {
            parcel.Fields[field] = Spaces().Replace(value, " ");
        } else {
            parcel.Fields[field] = value;
        }
    }

    /// <summary>
    /// Any asterisk, or a run of three or more capital X, marks a value as masked. The regex is
    /// case-sensitive, so "xxx" does not count.
    /// </summary>
    public static bool IsMasked(string value)
        => value.Contains('*', StringComparison.Ordinal)
        || MaskRunRegex().IsMatch(value);

    /// <summary>
    /// Certification block: identifier, dates, signer and the authenticity link.
    /// </summary>
    private static void SetCertification(SigefMemorialParcel parcel, string text) {
        // Lines are trimmed and kept separate for the signer and link lookups. The joined text
        // lets the identifier and date patterns match across line breaks.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToList();
        string joined = string.Join(' ', lines);
        // The first GUID anywhere in the block becomes the identifier.
        var id = GuidRegex().Match(joined);
        if (id.Success)
            parcel.Fields[StringTable.lu()] = id.Value.ToLowerInvariant();
        var certified = LabeledDate(StringTable.bcl()).Match(joined);
        if (certified.Success) {
            parcel.Fields[StringTable.aug()] = NormalizeDate(certified.Groups["d"].Value);
            if (certified.Groups["h"].Success)
                parcel.Fields[StringTable.bcM()] = certified.Groups["h"].Value;
        }
        var generated = LabeledDate(StringTable.bcm()).Match(joined);
        if (generated.Success)
            parcel.Fields[StringTable.bcN()] = NormalizeDate(generated.Groups["d"].Value);
        // The lines after the signer line, up to the link line, are joined into one field. With no
        // link line, every remaining line is joined.
        int signer = lines.FindIndex(l => Fold(l).StartsWith(StringTable.cWr(), StringComparison.Ordinal));
        if (signer >= 0) {
            parcel.Fields[StringTable.BNs()] = Spaces().Replace(lines[signer], " ");
            var following = lines.Skip(signer + 1)
                .TakeWhile(l => !Fold(l).StartsWith(StringTable.cWS(), StringComparison.Ordinal))
                .ToList();
            if (following.Count > 0)
                parcel.Fields[StringTable.bcn()] = string.Join(' ', following);
        }
        string? link = lines.FirstOrDefault(l => Fold(l).StartsWith(StringTable.cWS(), StringComparison.Ordinal));
        if (link is not null) {
            // Only the whitespace-free token containing "/autenticidade/" is stored, not the whole
            // line.
            var url = AuthenticityLinkRegex().Match(link);
            if (url.Success)
                parcel.Fields[StringTable.bcO()] = url.Value;
        }
    }

    private static Regex LabeledDate(string label)
        => new(label + StringTable.bco(), RegexOptions.IgnoreCase);

    /// <summary>
    /// Day and month padded to two digits, two-digit years widened.
    /// </summary>
    private static string NormalizeDate(string date) {
        // Expects day, month and year separated by '/'. A two-digit year gets a prefix, so
        // "5/3/24" becomes "05", "03" and the prefixed "24", joined by the separator.
        string[] parts = date.Split('/');
        string year = parts[2].Length == 2 ? StringTable.bcP() + parts[2] : parts[2];
        return $"{parts[0].PadLeft(2, '0')}{StringTable.GetString916()}{parts[1].PadLeft(2, '0')}{StringTable.GetString916()}{year}";
    }

    public static double? Angle(string text) {
        var m = AngleRegex().Match(text.Trim());
        if (!m.Success) return null;
        // Degrees plus minutes/60 plus seconds/3600. For example, 48°30'15,5" gives 48 + 0.5 +
        // 0.0043 ≈ 48.5043; N and E leave it positive.
        double v = int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture)
                 + int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture) / 60.0
                 + double.Parse(m.Groups["s"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture) / 3600.0;
        // A leading '-' or a W/O/S hemisphere letter makes the angle negative. Both together still
        // give a negative value, not a positive one. For example, 48°30'00" W becomes -48.5.
        bool negativo = m.Groups["sign"].Success || m.Groups["h"].Value.ToUpperInvariant() is "W" or "O" or "S";
        return negativo ? -v : v;
    }

    /// <summary>
    /// Azimuth in decimal degrees, without sign.
    /// </summary>
    public static double? Azimuth(string text) {
        // Seconds are optional, and no sign or hemisphere is accepted. For example, 123°45' gives
        // 123.75.
        var m = AzimuthRegex().Match(text.Trim());
        if (!m.Success) return null;
        double sec = m.Groups["s"].Success ? double.Parse(m.Groups["s"].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture) : 0;
        return int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture)
             + int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture) / 60.0 + sec / 3600.0;
    }

    public static double? Number(string text) {
        // Empty or whitespace-only text gives null.
        string t = text.Trim();
        if (t.Length == 0) return null;
        // BR format: '.' thousands, ',' decimals
        t = t.Contains(',', StringComparison.Ordinal) ? t.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.') : t;
        // Without a comma, a dot is read as the decimal point, so "1.234" parses to 1.234, not
        // 1234.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;
    }

    /// <summary>
    /// Area and perimeter come as <c>5,0003 (5,0003) HECTARES</c> /
    /// <c>13.303,2521 (13.303,2521) METROS</c>: the first and direct value.
    /// </summary>
    private static double? FirstNumber(string text) {
        // Takes the first digit run, so "5,0003 (5,0003) HECTARES" yields "5,0003", which Number
        // turns into 5.0003.
        var m = NumberRegex().Match(text);
        return m.Success ? Number(m.Value) : null;
    }

    /// <summary>
    /// Only the ASCII digits of the text.
    /// </summary>
    private static string Digits(string text)
        => new([.. text.Where(char.IsAsciiDigit)]);

    /// <summary>
    /// Keeps notes short: text over 60 characters is cut to 60 and ends with an ellipsis.
    /// </summary>
    private static string Excerpt(string s) => s.Length <= 60 ? s : s[..60] + "…";

    /// <summary>
    /// Canonical form: lower-case, no accent, single space — enough to
    /// compare the label regardless of how each PDF spells out the
    /// diacritics.
    /// </summary>
    public static string Fold(string text) {
        var sb = new StringBuilder(text.Length);
        // FormD splits accented letters into a base letter and combining marks, and the marks are
        // dropped, so "Certificação" folds to "certificacao".
        foreach (char c in text.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return Spaces().Replace(sb.ToString(), " ").Trim();
    }

    /// <summary>
    /// A vertex row must fill one whole line: code, longitude, latitude, altitude, next code,
    /// azimuth and distance, plus optional trailing text. Codes are two to eight alphanumerics, a
    /// type letter, then an identifier. IgnoreCase also admits lower-case codes, which ReadVertex
    /// upper-cases.
    /// </summary>
    [GeneratedRegex(@"^(?<code>[A-Z0-9]{2,8}-[MPVOX]-[A-Z0-9]{1,8})\s+(?<lon>" + AnglePattern + @")\s+(?<lat>" + AnglePattern + @")\s+(?<alt>-?\d{1,5}(?:[.,]\d+)?)\s+(?<next>[A-Z0-9]{2,8}-[MPVOX]-[A-Z0-9]{1,8})\s+(?<az>\d{1,3}\s?°\s?\d{1,2}\s?['′](?:\s?\d{1,2}(?:[.,]\d+)?\s?(?:""|″))?)\s+(?<dist>\d[\d.]*(?:,\d+)?)(?:\s+(?<rest>.*))?$", RegexOptions.IgnoreCase)]
    private static partial Regex CellLine();

    /// <summary>
    /// Anchored at both ends, so the whole trimmed text must be a single angle.
    /// </summary>
    [GeneratedRegex(@"^(?<sign>-)?\s?(?<d>\d{1,3})\s?°\s?(?<m>\d{1,2})\s?['′]\s?(?<s>\d{1,2}(?:[.,]\d+)?)\s?(?:""|″|'')?(?:\s?(?<h>[NSWOE]))?$", RegexOptions.IgnoreCase)]
    private static partial Regex AngleRegex();

    [GeneratedRegex(@"^(?<d>\d{1,3})\s?°\s?(?<m>\d{1,2})\s?['′](?:\s?(?<s>\d{1,2}(?:[.,]\d+)?)\s?(?:""|″))?$")]
    private static partial Regex AzimuthRegex();

    [GeneratedRegex(@"PARCELA\s+(?<n>\d{1,3})\s*/\s*(?<t>\d{1,3})", RegexOptions.IgnoreCase)]
    private static partial Regex ParcelCountRegex();

    /// <summary>
    /// The footer must fill the whole line, for example "Página 2/5".
    /// </summary>
    [GeneratedRegex(@"^P[áa]gina\s+\d+\s*/\s*\d+$", RegexOptions.IgnoreCase)]
    private static partial Regex PageNumberRegex();

    /// <summary>
    /// Matches "e outros" with or without a leading ellipsis and a trailing dot.
    /// </summary>
    [GeneratedRegex(@"(?:\.\.\.|…)?\s*\be\s+outros\b\.?", RegexOptions.IgnoreCase)]
    private static partial Regex EllipsisRegex();

    [GeneratedRegex("X{3,}")]
    private static partial Regex MaskRunRegex();

    [GeneratedRegex(@"^(?<n>\d[\d.]*)(?:\s*\((?<o>\d+)\s+de\s+(?<t>\d+)\))?", RegexOptions.IgnoreCase)]
    private static partial Regex NumberingRegex();

    [GeneratedRegex(@"\d{2}\.?\d{3}-?\d")]
    private static partial Regex CodeRegex();

    [GeneratedRegex(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b")]
    private static partial Regex GuidRegex();

    [GeneratedRegex(@"\S*/autenticidade/\S*", RegexOptions.IgnoreCase)]
    private static partial Regex AuthenticityLinkRegex();

    /// <summary>
    /// Digits with dot groups and an optional comma fraction, in the format Number expects.
    /// </summary>
    [GeneratedRegex(@"\d[\d.]*(?:,\d+)?")]
    private static partial Regex NumberRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Header labels, each with the field it fills.
    /// </summary>
    private static readonly (string Field, Regex Regex)[] HeaderFields = [
        (StringTable.GetString35(), new Regex(StringTable.bcp(), RegexOptions.IgnoreCase)),
        (StringTable.Qp(), new Regex(StringTable.bcQ(), RegexOptions.IgnoreCase)),
        (StringTable.GetString40(), new Regex(StringTable.bcq(), RegexOptions.IgnoreCase)),
        (StringTable.GetString34(), new Regex(StringTable.bcR(), RegexOptions.IgnoreCase)),
        (StringTable.GetString36(), new Regex(StringTable.bcr(), RegexOptions.IgnoreCase)),
        (StringTable.GetString41(), new Regex(StringTable.bcS(), RegexOptions.IgnoreCase)),
        (StringTable.GetString37(), new Regex(StringTable.bcs(), RegexOptions.IgnoreCase)),
        (StringTable.GetString33(), new Regex(StringTable.bcT(), RegexOptions.IgnoreCase)),
        (StringTable.aIH(), new Regex(StringTable.bct(), RegexOptions.IgnoreCase)),
        (StringTable.lY(), new Regex(StringTable.bcU(), RegexOptions.IgnoreCase)),
        (StringTable.MT(), new Regex(StringTable.bcu(), RegexOptions.IgnoreCase)),
        (StringTable.lZ(), new Regex(StringTable.bcV(), RegexOptions.IgnoreCase)),
        (StringTable.aGO(), new Regex(StringTable.bcv(), RegexOptions.IgnoreCase)),
        ("SITUAÇÃO JURÍDICA", new Regex(StringTable.bcW(), RegexOptions.IgnoreCase)),
        (StringTable.GetString32(), new Regex(StringTable.bcw(), RegexOptions.IgnoreCase)),
        (StringTable.aqL(), new Regex(StringTable.bcX(), RegexOptions.IgnoreCase)),
        (StringTable.GetString39(), new Regex(StringTable.bcx(), RegexOptions.IgnoreCase)),
        (StringTable.bcY(), new Regex(StringTable.bcy(), RegexOptions.IgnoreCase)),
        (StringTable.bcJ(), new Regex(StringTable.bcZ(), RegexOptions.IgnoreCase)),
    ];

    /// <summary>
    /// Base is the bounding-box bottom, so larger values are higher on the page.
    /// </summary>
    private sealed record PositionedWord(string Text, double Left, double Right, double Base);

    /// <summary>
    /// Base is the baseline of the line's first word, and Text is fixed from the Words list at
    /// construction.
    /// </summary>
    private sealed record WordLine(int Page, double Base, List<PositionedWord> Words) {
        public string Text { get; } = string.Join(' ', Words.Select(w => w.Text));
    }

    /// <summary>
    /// A spilled table line, waiting to be matched by baseline to a row of its parcel on the same
    /// page.
    /// </summary>
    private sealed record PendingText(SigefMemorialParcel Parcel, int Page, double Base, string Text);

    /// <summary>
    /// None applies before any marker, Header after a title, Table after a coordinates line or a
    /// first parsed row, and Certification after a certification or signature line.
    /// </summary>
    private enum Mode {
        None,
        Header,
        Table,
        Certification,
    }
}
