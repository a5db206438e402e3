/*
 * Sorts the text of a memorial neighbour cell into one of the SigefMemorialSide formats and builds
 * a GeoSide whose extra fields are attached through ConfrontanteFields.With. Read first replaces
 * en and em dashes and collapses whitespace, then splits on '|' and tries the recognisers in a
 * fixed order: registration lines (handled by ReadRegistered), a leading POSSE, a first word found
 * in KnownKinds, a road word or road code, an estate or heirs prefix, a list of names, and finally
 * a single name or free text. The first match wins, so a cell holding a CNS line is read as
 * registered even if it starts with a road word. The lookup tables are compared with words folded
 * by SigefMemorialReader.Fold.
 */
using System.Text.RegularExpressions;
using Localization;
using JalteTia.Core;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Reads the neighbour (confrontação) cell of a SIGEF memorial into a
/// <see cref="SigefMemorialSide"/>.
/// </summary>
public static partial class SigefMemorialConfrontacao
{
    /// <summary>Folded first words that mark a road-like neighbour.</summary>
    private static readonly string[] KnownPresets =
    [
        SigefMemorialSide.Road,
        StringTable.ResourceText5085(),
        StringTable.ResourceText3181(),
        StringTable.ResourceText5086(),
        StringTable.ResourceText4372(),
        StringTable.GetString472(),
        StringTable.ResourceText3915(),
        StringTable.ResourceText5087(),
        StringTable.ResourceText5088(),
        StringTable.ResourceText5089(),
        StringTable.ResourceText5090(),
        StringTable.ResourceText8284(),
        StringTable.ResourceText8285(),
    ];

    /// <summary>Folded first words mapped to the value stored for them.</summary>
    private static readonly (string Key, string Tag)[] KnownKinds =
    [
        (StringTable.ResourceText4949(), StringTable.ResourceText4975()),
        (StringTable.ResourceText5091(), StringTable.ResourceText4976()),
        (StringTable.ResourceText5092(), StringTable.ResourceText4977()),
        (StringTable.ResourceText5093(), StringTable.ResourceText4978()),
        (StringTable.ResourceText5787(), StringTable.ResourceText4981()),
        (StringTable.ResourceText5094(), StringTable.ResourceText4979()),
        (StringTable.ResourceText5095(), StringTable.ResourceText4979()),
        (StringTable.ResourceText5096(), StringTable.ResourceText4979()),
        (StringTable.ResourceText5788(), StringTable.ResourceText4982()),
        (StringTable.ResourceText5097(), StringTable.ResourceText4980()),
        (StringTable.ResourceText5098(), StringTable.ResourceText4980()),
        (StringTable.ResourceText8286(), StringTable.ResourceText4975()),
        (StringTable.ResourceText8287(), StringTable.ResourceText4976()),
    ];

    /// <summary>
    /// Reads one cell. Because text.Replace is called directly, text must not be null.
    /// </summary>
    public static SigefMemorialSide Read(string text)
    {
        // Dashes become '-' so that codes such as "CE–453" match RoadRegex and the hyphen after
        // POSSE gets trimmed. Newlines also collapse to spaces, which leaves '|' as the only line
        // separator.
        var content = WhitespaceRun().Replace(
            text.Replace('–', '-').Replace('—', '-'), " ").Trim();
        // An empty or whitespace-only cell becomes free text with an empty GeoSide.
        if (content.Length == 0)
        {
            return new SigefMemorialSide(new GeoSide(), SigefMemorialSide.Free);
        }
        // These trimmed, non-empty pipe pieces drive both the registration test and the name-list
        // case further down.
        var lines = content.Split('|').Select(static line => line.Trim()).Where(static line => line.Length > 0).ToList();
        // A registration check runs before every other form, so one CNS or "Matrícula 123" line
        // anywhere in the cell overrides them.
        if (lines.Any(static line => CnsRegex().IsMatch(line) || MatriculaLineRegex().IsMatch(line)))
        {
            return ReadRegistered(lines, content);
        }
        // "POSSE", optionally in parentheses or followed by a hyphen.
        var possessao = PosseRegex().Match(content);
        if (possessao.Success)
        {
            // Keeps what follows the POSSE match, trimmed of spaces and hyphens. For example,
            // "(POSSE) - A | B" leaves "A | B".
            var monument = content[(possessao.Index + possessao.Length)..].Trim(' ', '-');
            var extras = monument.Split('|')
                .Select(static part => part.Trim()).Where(static part => part.Length > 0).ToList();
            // Uses the first piece as the name. When nothing follows POSSE, the name is empty and
            // the whole content is used instead.
            var name = extras.Count > 0 ? extras[0] : monument;
            var fields = new List<KeyValuePair<string, string>>();
            if (extras.Count > 1)
            {
                fields.Add(KeyValuePair.Create(StringTable.GetString40(), string.Join("; ", extras.Skip(1))));
            }
            return new SigefMemorialSide(
                ConfrontanteFields.With(
                    new GeoSide { Name = name.Length > 0 ? name : content, Kind = SigefMemorialSide.Possession },
                    fields),
                SigefMemorialSide.Possession);
        }

        // Splitting the whole content on '/' matters only in the KnownKinds branch below.
        var slashParts = content.Split('/').Select(static part => part.Trim()).ToList();
        // Takes the text up to the first space and folds it, so it can be compared ordinally with
        // the folded KnownKinds keys and KnownPresets.
        var firstWord = SigefMemorialReader.Fold(content.Split(' ', 2)[0]);
        // The first key equal to the word wins. Several keys share the same tag.
        foreach (var (key, tag) in KnownKinds)
        {
            if (firstWord != key)
            {
                continue;
            }
            var kindFields = new List<KeyValuePair<string, string>>
            {
                KeyValuePair.Create(StringTable.ResourceText5015(), tag),
            };
            var kindName = content;
            // For "X / A / B" the name becomes "X" and each folded later part is checked against
            // four known values, each of which adds a field. An unrecognised part resets the name
            // to the whole content but keeps the fields already added.
            if (slashParts.Count > 1)
            {
                kindName = slashParts[0];
                foreach (var part in slashParts.Skip(1).Select(SigefMemorialReader.Fold))
                {
                    if (part == StringTable.GetString2197())
                    {
                        kindFields.Add(KeyValuePair.Create(StringTable.ResourceText5019(), StringTable.ResourceText4986()));
                    }
                    else if (part == StringTable.GetString2198())
                    {
                        kindFields.Add(KeyValuePair.Create(StringTable.ResourceText5019(), StringTable.ResourceText4987()));
                    }
                    else if (part == StringTable.ResourceText8272())
                    {
                        kindFields.Add(KeyValuePair.Create(StringTable.GetString2326(), StringTable.ResourceText4988()));
                    }
                    else if (part == StringTable.ResourceText8273())
                    {
                        kindFields.Add(KeyValuePair.Create(StringTable.GetString2326(), StringTable.ResourceText4989()));
                    }
                    else
                    {
                        kindName = content;
                    }
                }
            }
            // Kind is always the first KnownKinds key, whichever key matched.
            return new SigefMemorialSide(
                ConfrontanteFields.With(new GeoSide { Name = kindName, Kind = StringTable.ResourceText4949() }, kindFields),
                SigefMemorialSide.Water);
        }

        // Road codes such as "BR 358" or "CE-453" also count as roads.
        if (KnownPresets.Contains(firstWord, StringComparer.Ordinal) || RoadRegex().IsMatch(content))
        {
            // The road kind is taken from the first test that passes, in order. Substring tests
            // look at the folded text, while the StringTable patterns run on the raw content. When
            // nothing passes, the kind is empty and no field is added.
            var fold = SigefMemorialReader.Fold(content);
            var roadKind = fold.Contains(StringTable.ResourceText8275(), StringComparison.Ordinal)
                           || Regex.IsMatch(content, StringTable.ResourceText8276())
                               ? StringTable.ResourceText4965()
                               : fold.Contains(StringTable.ResourceText8277(), StringComparison.Ordinal)
                                 || Regex.IsMatch(content, StringTable.ResourceText8278())
                                   ? StringTable.ResourceText4966()
                                   : fold.Contains(StringTable.ResourceText8279(), StringComparison.Ordinal)
                                       ? StringTable.ResourceText4967()
                                       : fold.Contains(StringTable.ResourceText5090(), StringComparison.Ordinal)
                                           ? StringTable.ResourceText4968()
                                           : string.Empty;
            List<KeyValuePair<string, string>> roadFields = roadKind.Length > 0
                ? [KeyValuePair.Create(StringTable.ResourceText2815(), roadKind)]
                : [];

            // The whole content stays as the road name.
            return new SigefMemorialSide(
                ConfrontanteFields.With(
                    new GeoSide { Name = content, Kind = SigefMemorialSide.Road },
                    roadFields
                ),
                SigefMemorialSide.Road);
        }

        // "ESPÓLIO DE ..." or "HERDEIROS DE ...": the remainder becomes a notice.
        var espolio = EspolioRegex().Match(content);
        if (espolio.Success)
        {
            // Keeps what follows the prefix, so "ESPÓLIO DE X" gives "X". The first field is
            // always added, and the notice only when the remainder is not empty. Kind is left
            // unset.
            var estateName = content[(espolio.Index + espolio.Length)..].Trim();
            List<KeyValuePair<string, string>> estateFields =
                [KeyValuePair.Create(StringTable.ResourceText4870(), StringTable.GetString210())];
            if (estateName.Length > 0)
            {
                estateFields.Add(KeyValuePair.Create(StringTable.GetString40(), estateName));
            }

            return new SigefMemorialSide(
                ConfrontanteFields.With(new GeoSide { Name = content }, estateFields),
                SigefMemorialSide.Estate);
        }

        // Two or more pipe-separated names with no ':' or ';' anywhere: the first
        // is the neighbour, the rest a notice.
        if (lines.Count >= 2
            && lines.All(static line => line.Any(char.IsLetter))
            && !content.Any(static c => c is ':' or ';'))
        {
            return new SigefMemorialSide(
                ConfrontanteFields.With(
                    new GeoSide { Name = lines[0], Kind = GeoAssistantStrings.KindProprietario },
                    [KeyValuePair.Create(StringTable.GetString40(), string.Join("; ", lines.Skip(1)))]
                ),
                SigefMemorialSide.Name);
        }

        // A single line with letters and no ':' or ';' is a plain name; anything
        // else stays free text.
        return lines.Count == 1 && content.Any(char.IsLetter) && !content.Any(static c => c is ':' or ';')
                   ? new SigefMemorialSide(new GeoSide { Name = content }, SigefMemorialSide.Name)
                   : new SigefMemorialSide(new GeoSide { Name = content }, SigefMemorialSide.Free);
    }

    /// <summary>
    /// A pipe-separated block holding CNS or Matrícula/Transcrição lines becomes a
    /// registered-property side: the first other line names the neighbour, the
    /// CNS and the registration number become fields and the remaining lines a
    /// notice.
    /// </summary>
    private static SigefMemorialSide ReadRegistered(List<string> lines, string content)
    {
        // The registration code, the registration number, the kind, and the lines that are neither
        // CNS nor registration lines are collected across the whole loop.
        var codigoRegistro = string.Empty;
        var transcricao = string.Empty;
        var kind = GeoAssistantStrings.KindProprietario;
        var cs = new List<string>();
        // Each line is tested for CNS before registration. A later line of the same type
        // overwrites an earlier value.
        foreach (var line in lines)
        {
            var cns = CnsRegex().Match(line);
            if (cns.Success)
            {
                // Only ASCII digits after the label are kept, so "CNS: 12.345-6" gives "123456".
                var digits = new string(line[(cns.Index + cns.Length)..].Where(char.IsAsciiDigit).ToArray());
                codigoRegistro = digits;
                continue;
            }
            var matricula = MatriculaLineRegex().Match(line);
            if (matricula.Success)
            {
                // A folded label starting with ResourceText8282 switches the kind to
                // KindConfrontante for the whole side.
                if (SigefMemorialReader.Fold(matricula.Value).StartsWith(StringTable.ResourceText8282(), StringComparison.Ordinal))
                {
                    kind = GeoAssistantStrings.KindConfrontante;
                }
                // The number after the label is trimmed of spaces, colons and dots, so "Matrícula
                // nº 1.234." gives "1.234".
                transcricao = line[(matricula.Index + matricula.Length)..].Trim(' ', ':', '.');
                continue;
            }

            cs.Add(line);
        }

        // The name falls back from the first leftover line, to "Imóvel " plus the number, to the
        // whole content.
        var name = cs.Count > 0 ? cs[0] : transcricao.Length > 0 ? "Imóvel " + transcricao : content;
        var fields = new List<KeyValuePair<string, string>>();
        // Only exactly six digits are formatted, as 2.3.1: "123456" becomes "12.345.6". Codes of
        // any other length are dropped.
        if (codigoRegistro.Length == 6)
        {
            fields.Add(KeyValuePair.Create(StringTable.GetString33(),
                $"{codigoRegistro[..2]}.{codigoRegistro.Substring(2, 3)}.{codigoRegistro[5]}"));
        }
        // With the KindConfrontante kind the number goes under that key even when it is empty.
        // Otherwise it goes under GetString36, and only when it is not empty.
        if (kind == GeoAssistantStrings.KindConfrontante)
        {
            fields.Add(KeyValuePair.Create(GeoAssistantStrings.KindConfrontante, transcricao));
        }
        else if (transcricao.Length > 0)
        {
            fields.Add(KeyValuePair.Create(StringTable.GetString36(), transcricao));
        }
        if (cs.Count > 1)
        {
            fields.Add(KeyValuePair.Create(StringTable.GetString40(), string.Join("; ", cs.Skip(1))));
        }
        return new SigefMemorialSide(ConfrontanteFields.With(new GeoSide { Name = name, Kind = kind }, fields), SigefMemorialSide.Registered);
    }

    /// <summary>
    /// Matches "CNS" at the start of a line, in any case, with an optional colon.
    /// </summary>
    [GeneratedRegex(@"^CNS\b\s*:?", RegexOptions.IgnoreCase)]
    private static partial Regex CnsRegex();

    /// <summary>
    /// The lookahead requires a digit after the label, so a bare "Matrícula" line does not count.
    /// Accented and unaccented spellings and the short forms are accepted.
    /// </summary>
    [GeneratedRegex(@"^(?:Matr[íi]cula|Mat|Transcri[çc][ãa]o|Transc)\b\.?\s*(?:n[º°o]\.?)?\s*:?\s*(?=\d)", RegexOptions.IgnoreCase)]
    private static partial Regex MatriculaLineRegex();

    /// <summary>
    /// POSSE must open the cell, optionally inside parentheses, and may be followed by a hyphen.
    /// </summary>
    [GeneratedRegex(@"^\(?\s*POSSE\b\s*\)?\s*-?", RegexOptions.IgnoreCase)]
    private static partial Regex PosseRegex();

    [GeneratedRegex(@"^(?:ESP[ÓO]LIO|HERDEIROS?)\s+(?:DE\s+|DO\s+|DA\s+)?", RegexOptions.IgnoreCase)]
    private static partial Regex EspolioRegex();

    /// <summary>
    /// Without IgnoreCase, codes must be uppercase: two letters, a hyphen and two or three digits,
    /// or BR with an optional space and three digits. "CE-453" and "BR 358" match, but "ce-453"
    /// does not.
    /// </summary>
    [GeneratedRegex(@"^(?:[A-Z]{2}-\d{2,3}|BR\s?\d{3})\b")]
    private static partial Regex RoadRegex();

    /// <summary>Whitespace runs folded to one space.</summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRun();
}
