/*
 * Reads a style name or wildcard pattern, then prints each matching non-inline text style of the
 * document with its font, height, width factor, obliquing angle and generation flags, followed by
 * the current style name.
 */
using JalteTia.Core.Data;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace CLI.Commands;

/// <summary>
/// Prompts the user for a text style name, or lists the available styles when the
/// name is a question mark or an empty input, as AutoCAD does.
/// </summary>
internal static class StyleCommand
{
    public static async Task<bool> RunAsync(EditorSession session)
    {
        var result = await session.GetStringAsync(PromptText.Input, false);
        // Cancelling returns false before anything is printed.
        if (result.IsCancel)
            return false;

        // Empty input becomes TextStyles.Question, which is then matched as a pattern against each
        // style name.
        var name = result.Text.Length == 0 ? TextStyles.Question : result.Text;

        session.WriteLine(string.Empty);
        session.WriteLine(PromptText.CurrentTextStyle);
        session.WriteLine(string.Empty);

        foreach (var style in session.Document.TextStyles.Where(s => !s.IsInline && WildcardPattern.IsMatch(s.Name, name)))
        {
            // A TrueType family wins; otherwise the font file is shown, joined to any big font
            // file by "; ".
            var font = style.TrueTypeFamily.Length > 0
                ? style.TrueTypeFamily
                : style.BigFontFile.Length > 0 ? style.FontFile + "; " + style.BigFontFile : style.FontFile;

            session.WriteLine("     " + style.Name + " (" + font);
            // ObliqueAngle is held in radians, so 0.1745 prints as about 10 degrees; width factor
            // uses invariant culture with up to six decimals.
            session.WriteLine($"     Height: {session.FormatLinear(style.FixedHeight)}  Width factor: {style.WidthFactor.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)}  Obliquing angle: {session.FormatDegrees(style.ObliqueAngle * 180.0 / Math.PI)}");
            session.WriteLine("     " + GenerationFlags(style));
            session.WriteLine(string.Empty);
        }

        session.WriteLine(string.Empty);
        session.WriteLine($"Current text style: \"{session.Document.Settings.CurrentTextStyleName}\"");
        return true;
    }

    private static string GenerationFlags(TextStyle style)
    {
        var flags = new List<string>();
        if (style.IsBackward) flags.Add("Generation flag: Backwards");
        if (style.IsUpsideDown) flags.Add("Generation flag: Upside down");
        if (style.IsVertical) flags.Add("Generation flag: Vertical");
        // Set flags join with "; ", while none set gives "None".
        return flags.Count > 0 ? string.Join("; ", flags) : "Generation flag: None";
    }
}
