using System.Globalization;
using System.Text;

namespace JalteTia.Geo.Sigef;

/// <summary>
/// Builds safe, deterministic file names for SIGEF XML outputs.
/// Strips the ".xml" suffix if present before sanitizing.
/// Invalid characters are replaced with '_', consecutive '_' are collapsed, and leading/trailing '_' and '-' are removed.
/// The result is always appended with ".xml".
/// If the base name sanitizes to empty, it uses
/// "Unknown" as a fallback.
/// </summary>
public static class SigefFileName
{
    /// <summary>
    /// Returns a filesystem-safe base name followed by the ".xml" suffix.
    /// </summary>
    public static string Safe(string fileName)
    {
        // Only a trailing ".xml" in any case is removed, so "a.XML" and "a.xml" both become "a".
        var baseName = fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            ? fileName[..^4]
            : fileName;

        StringBuilder builder = new();

        // FormD splits accented letters into base letter plus combining mark, so "é" yields 'e'
        // and the mark is dropped below.
        foreach (var ch in baseName.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;

            // These letters have no decomposition, so without this map they would become '_'.
            var replaced = ch switch
            {
                'ß' => 's',
                'Ø' => 'O',
                'ø' => 'o',
                _ => ch
            };

            // Only ASCII survives; spaces, dots and non-Latin letters turn into a single '_', and
            // none is emitted at the start.
            if (char.IsAsciiLetterOrDigit(replaced) || replaced == '-')
            {
                builder.Append(replaced);
            }
            else if (builder.Length > 0 && builder[^1] != '_')
            {
                builder.Append('_');
            }
        }

        // For example "São Paulo - 01.xml" gives "Sao_Paulo_-_01" before collapsing and
        // "Sao_Paulo_01.xml" after it.
        var sanitized = Collapse(builder.ToString());
        return $"{(sanitized.Length == 0 ? "Unknown" : sanitized)}.xml";
    }

    /// <summary>
    /// Determines whether a file name is a ".xml" name whose base contains only ASCII letters, digits, '-' and '_'.
    /// </summary>
    public static bool IsValid(string fileName)
    {
        // ".xml" alone fails the length check because its base would be empty.
        return fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
            && fileName.Length > 4
            && fileName[..^4].All(b => char.IsAsciiLetterOrDigit(b) || b == '-' || b == '_');
    }

    /// <summary>
    /// Collapses repeated '-' / '_' runs, keeping '_' when a run mixes both.
    /// </summary>
    private static string Collapse(string value)
    {
        StringBuilder builder = new();

        foreach (var ch in value)
        {
            var isSeparator = ch == '-' || ch == '_';
            var previous = builder.Length > 0 ? builder[^1] : '\0';

            if (isSeparator && (previous == '-' || previous == '_'))
            {
                // A run like "-_" or "_-" ends up as one '_'; a run of only '-' stays as '-'.
                if (ch == '_') builder[^1] = '_';
                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString().Trim('_', '-');
    }
}
