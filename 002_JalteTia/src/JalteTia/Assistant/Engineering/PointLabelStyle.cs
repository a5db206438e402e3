namespace JalteTia.Assistant.Engineering;

using System.Globalization;
using System.Text;
using JalteTia.Core.Entities;

/// <summary>
/// A combination of the items shown under each point marker: the point number,
/// the elevation, the description, and the elevation precision. Presets give the
/// usual combinations.
/// </summary>
public sealed record PointLabelStyle(string Name, bool Number, bool Elevation,
    bool Description, int Decimals = 2)
{
    /// <summary>The common presets.</summary>
    public static IReadOnlyList<PointLabelStyle> Presets { get; } =
    [
        new PointLabelStyle("Number and elevation", true, true, false, 2),
        new PointLabelStyle("Number, elevation and description", true, true, false, 2),
        new PointLabelStyle("Elevation only", false, true, false, 2),
        new PointLabelStyle("Number, elevation and full description", true, true, true, 2),
        new PointLabelStyle("Symbol only", false, false, false, 2),
    ];

    /// <summary>The first of the presets.</summary>
    public static PointLabelStyle Default => Presets[0];

    /// <summary>
    /// A preset by name — without its diacritics or case, so <c>Číslo</c> is as
    /// good as <c>Cislo</c>.
    /// </summary>
    public static PointLabelStyle? Find(string name) => Presets
        .FirstOrDefault(preset => string.Equals(
            Ascii(preset.Name), Ascii(name ?? string.Empty), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Folds a name for matching: only letters and digits survive, so spaces and punctuation are
    /// ignored as well as case and accents.
    /// </summary>
    private static string Ascii(string text)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, e.g. "Č"
        // becomes "C" and a caron, so dropping the marks leaves "C".
        string folded = text.Normalize(NormalizationForm.FormD);

        return new string(folded.Where(ch =>
            char.IsLetterOrDigit(ch)
            && CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());
    }

    /// <summary>Switch one attribute's <see cref="AttributeModes.Invisible"/> flag.</summary>
    private static void SetVisible(AttributeReference attribute, bool visible)
    {
        // Only the Invisible bit changes; every other mode flag on the attribute keeps its value.
        attribute.Modes = visible
            ? attribute.Modes & ~AttributeModes.Invisible
            : attribute.Modes | AttributeModes.Invisible;
    }
}
