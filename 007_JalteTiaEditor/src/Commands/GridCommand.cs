/*
 * Runs a prompt loop that edits the grid settings in the session's drafting state. Each round
 * reads either a keyword or a bare spacing value. Keywords lead to follow-up prompts, and a bare
 * value sets the grid spacing directly. TryParse reads spacing text and also accepts a multiple of
 * the snap spacing. AskSpacingAsync uses it for the separate X and Y spacing prompts.
 */
namespace JalteTia.Editor.Commands;

using JalteTia.Core;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;

public sealed class GridCommand : EditorCommand
{
    /// <summary>
    /// The case labels below test entries of the second list, so Match returns those names rather
    /// than the displayed ones.
    /// </summary>
    private static readonly KeywordList SettingsKeywords = KeywordList.Parse(
        "[_LiGada/DesLigada/REadaptar/LimitaSubdivisão/EspaçoGrade/LinhasPrincipais/COmportamento/Limites/Ucs]",
        "_On/Off/_Fit/_Subdiv/_Spacing/_Major/_Adaptive/_Limits/_Follow");

    public const string MajorPrompt = "Especificar linhas da grade por linha principal";
    public const string AdaptivePrompt = "Ativar comportamento adaptável? [Sim/Não]";
    public const string SubdividePrompt = "Permitir subdivisão abaixo do espaçamento da grade? [Sim/Não]";
    public const string LimitsPrompt = "Exibir grade além dos limites? [Sim/Não]";
    public const string FollowPrompt = "Seguir o UCS dinâmico? [Sim/Não]";

    public override string Name => "GRID";

    public override string LocalName => "GRADE";

    public override string Description => "Exibe uma área retangular consistente de pontos de referência";

    public override async Task RunAsync(EditorSession s)
    {
        var ds = s.Drafting;
        while (true)
        {
            // The current spacing is shown as the default, but an empty answer ends the command
            // instead of reapplying it.
            var r = await s.GetStringAsync(
                $"Configurar grade [{SettingsKeywords.Display}] <{s.FormatLinear(ds.GridUnit)}>:", false);
            if (r.IsCancel || r.Text.Trim().Length == 0)
                break;

            var text = r.Text.Trim();
            switch (SettingsKeywords.Match(text))
            {
                case "_On":
                    ds.GridMode = true;
                    break;
                case "Off":
                    ds.GridMode = false;
                    break;
                case "_Fit":
                    // Fit copies the snap spacing onto the X grid spacing and turns the grid on,
                    // leaving the Y spacing as it was.
                    ds.GridUnit = ds.SnapUnit;
                    ds.GridMode = true;
                    break;
                case "_Major":
                    var major = await s.GetIntegerAsync(new IntegerPrompt
                    {
                        Message = $"{MajorPrompt} <{ds.GridMajor}>:",
                        Default = ds.GridMajor,
                        Min = 1,
                        Max = 100
                    });
                    if (major.IsOk)
                        ds.GridMajor = (int)major.Value;
                    break;
                case "_Adaptive":
                    var adaptive = await HatchCommand.PromptYesNoAsync(s, AdaptivePrompt, ds.GridAdaptive);
                    // A null answer leaves the setting untouched, and the subdivision question is
                    // asked only after adaptive behaviour is switched on.
                    if (adaptive is { } adaptiveValue)
                    {
                        ds.GridAdaptive = adaptiveValue;
                        if (adaptiveValue && await HatchCommand.PromptYesNoAsync(s, SubdividePrompt, ds.GridSubdivide) is { } subdivide)
                            ds.GridSubdivide = subdivide;
                    }
                    break;
                case "_Limits":
                    if (await HatchCommand.PromptYesNoAsync(s, LimitsPrompt, ds.GridBeyondLimits) is { } limits)
                        ds.GridBeyondLimits = limits;
                    break;
                case "_Follow":
                    if (await HatchCommand.PromptYesNoAsync(s, FollowPrompt, ds.GridFollowDynamicUcs) is { } follow)
                        ds.GridFollowDynamicUcs = follow;
                    break;
                case "_Spacing":
                    var spacingX = await AskSpacingAsync(s, "Especificar espaçamento da grade no eixo X", ds.GridUnit, ds.SnapUnit);
                    // Cancelling either axis prompt ends the command with no spacing changed,
                    // because both values are assigned only after both answers arrive.
                    if (spacingX is null)
                        break;
                    var spacingY = await AskSpacingAsync(
                        s, "Especificar espaçamento da grade no eixo Y", ds.EffectiveGridY, ds.EffectiveSnapY);
                    if (spacingY is null)
                        break;
                    ds.GridUnit = spacingX.Value;
                    // A Y spacing equal to X is stored as zero: 10 and 10 give GridUnitY 0, while
                    // 10 and 5 give 5.
                    ds.GridUnitY = spacingY.Value == spacingX.Value ? 0 : spacingY.Value;
                    ds.GridMode = true;
                    break;
                default:
                    // Any other text is tried as a spacing, so 2X with a snap spacing of 0.5 sets
                    // the grid to 1 and turns it on.
                    if (TryParse(text, ds.SnapUnit, out var u))
                    {
                        ds.GridUnit = u;
                        ds.GridMode = true;
                        break;
                    }
                    s.WriteLine(EditorMessages.Invalid);
                    // Only unparsable input re-prompts; every handled option reaches the break
                    // below and ends the command.
                    continue;
            }
            break;
        }
    }

    /// <summary>
    /// Cancel returns null, an empty answer returns the fallback, and invalid text asks again.
    /// </summary>
    internal static async Task<double?> AskSpacingAsync(
        EditorSession session, string prompt, double fallback, double snap)
    {
        while (true)
        {
            var response = await session.GetStringAsync($"{prompt} <{session.FormatLinear(fallback)}>:", false);
            if (response.IsCancel)
                return null;
            var text = response.Text.Trim();
            if (text.Length == 0)
                return fallback;
            if (TryParse(text, snap, out var value))
                return value;
            session.WriteLine(EditorMessages.Invalid);
        }
    }

    internal static bool TryParse(string text, double snapUnit, out double value)
    {
        // A trailing X or x marks a multiple of the snap spacing and is stripped before the number
        // is parsed.
        var multiple = text.EndsWith('X') || text.EndsWith('x');
        var numeric = multiple ? text[..^1] : text;
        // Zero and negative numbers are rejected before any scaling by the snap spacing.
        var ok = InputParser.TryParseNumber(numeric, out value) && value > 0;
        if (ok && multiple)
            value *= snapUnit;
        return ok;
    }
}
