/*
 * Changes the snap settings in the session's shared DraftingSettings from one command-line prompt
 * that takes either a keyword or a spacing. Each recognised keyword runs its own short dialogue,
 * applies its change and ends the command. A positive number sets the X snap spacing and turns
 * snapping on. Any other reply prints the list of choices and asks again. Cancelling or an empty
 * reply ends the command without changes. Spacing and yes/no sub-prompts reuse helpers from
 * GridCommand and HatchCommand.
 */
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

public sealed class SnapCommand : EditorCommand
{
    public override string Name => "SNAP";
    public override string LocalName => "SNAP";
    public override IReadOnlyList<string> Aliases => new[] { "SN" };
    public override string Description => "Encaixe dos cliques: intervalo do encaixe, X e Y.";

    private static readonly KeywordList SnapKeywords =
        KeywordList.Parse("ATivado/DEsligado/IGualAGrade/Intervalo/Grade/Polar", "Ativado/Desligado/IGualAGrade/Intervalo/Grade/Polar");
    private static readonly KeywordList TypeKeywords = KeywordList.Parse("Grade/Polar", "Grade/Polar");
    private static readonly KeywordList IsometricKeywords = KeywordList.Parse("Sim/Nao", "Sim/Nao");

    /// <summary>Prompt asking whether the snap to the grid is kept outside point requests.</summary>
    public const string LegacyPrompt = "Manter o snap à grade também fora dos pedidos de ponto? [Sim/Não]";

    public override async Task RunAsync(EditorSession s)
    {
        DraftingSettings d = s.Drafting;
        while (true)
        {
            PromptResult res = await s.GetStringAsync(
                $"Intervalo do snap ou [{SnapKeywords.Display}] <{s.FormatLinear(d.SnapUnit)}>: ");
            if (res.IsCancel) return;
            string input = res.Text.Trim();
            // Pressing Enter on its own ends the command and changes nothing.
            if (input.Length == 0) return;

            // Input that matches no keyword falls out of the switch and is tried as a number
            // below.
            switch (SnapKeywords.Match(input))
            {
                case "Ativado":
                    d.SnapMode = true;
                    return;
                case "Desligado":
                    d.SnapMode = false;
                    return;
                case "Intervalo":
                {
                    double? sx = await GridCommand.AskSpacingAsync(s, "SNAP -- Especificar intervalo do X", d.SnapUnit, d.SnapUnit);
                    // Both spacings are asked before anything is written, so cancelling at Y also
                    // leaves X unchanged.
                    if (sx == null) return;
                    double? sy = await GridCommand.AskSpacingAsync(s, "SNAP -- Especificar intervalo do Y", d.EffectiveSnapY, d.SnapUnit);
                    if (sy == null) return;
                    d.SnapUnit = sx.Value;
                    // A Y equal to X is stored as 0, so only a differing Y is kept: X=10, Y=10
                    // stores 0, while X=10, Y=5 stores 5.
                    d.SnapUnitY = sy.Value == sx.Value ? 0 : sy.Value;
                    d.SnapMode = true;
                    return;
                }
                case "IGualAGrade":
                {
                    bool? keep = await HatchCommand.PromptYesNoAsync(
                        s, LegacyPrompt, d.SnapGridLegacy);
                    // A null reply keeps the current setting.
                    if (keep is { } value) d.SnapGridLegacy = value;
                    return;
                }
                case "Grade":
                {
                    PromptResult kw = await s.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = $"SNAP -- Isométrico [{IsometricKeywords.Display}] <{(d.IsometricSnap ? "Sim" : "Não")}>: ",
                        Keywords = IsometricKeywords,
                        Default = d.IsometricSnap ? "Sim" : "Não",
                    });
                    if (kw.IsCancel) return;
                    // The Sim answer sets snap and grid to one shared distance and clears both Y
                    // spacings. Cancelling the distance returns before IsometricSnap is touched.
                    if (kw.Keyword == "Sim")
                    {
                        double? d2 = await GridCommand.AskSpacingAsync(s, "SNAPG -- Especificar distância", d.EffectiveSnapY, d.SnapUnit);
                        if (d2 is not { } dist) return;
                        d.SnapUnit = d.GridUnit = dist;
                        d.SnapUnitY = d.GridUnitY = 0;
                    }
                    // Any answer other than Sim turns isometric snap off.
                    d.IsometricSnap = kw.Keyword == "Sim";
                    return;
                }
                case "Polar":
                {
                    PromptResult kw = await s.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = $"Tipo da grade [{TypeKeywords.Display}] <{(d.PolarSnap ? "Polar" : "Grade")}>: ",
                        Keywords = TypeKeywords,
                        Default = d.PolarSnap ? "Polar" : "Grade",
                    });
                    // Polar is stored as SnapType 1 and any other answer as 0. The default shown
                    // comes from PolarSnap.
                    if (!kw.IsCancel) d.SnapType = kw.Keyword == "Polar" ? 1 : 0;
                    return;
                }
            }

            // A plain typed number sets the unit directly (and turns the snap on).
            if (InputParser.TryParseNumber(input, out double step) && step > 0)
            {
                // Only X is set here; SnapUnitY keeps its previous value.
                d.SnapUnit = step;
                d.SnapMode = true;
                return;
            }
            // A non-positive number such as 0 or -2 fails the check above and lands here, and the
            // loop asks again.
            s.WriteLine("Escolha Intervalo / ATivado / DEsligado / IGualAGrade / Grade / Polar.");
        }
    }
}
