/*
 * Prompts for a keyword and then shows or hides the navigation cube through the NAVVCUBEDISPLAY
 * variable, or opens the host's compass settings.
 */
namespace JalteTia.App.Commands;

public sealed class NavigationCompassCommand : CadCommand
{
    public override string Name => "NAVBAR";
    public override string Description => "Controla a navegação visual do viewport.";

    public override async Task ExecuteAsync(CommandContext context)
    {
        string? expression = await context.GetStringAsync("NAVBAR [Ativar/Desativar/Configurações]: ");
        // A null answer ends the command with no change and no message.
        if (expression == null)
        {
            return;
        }

        // Trimming, dropping leading underscores and upper-casing let " _off " match OFF, while an
        // empty answer falls into the Ativar case.
        string keyword = expression.Trim().TrimStart('_').ToUpperInvariant();
        switch (keyword)
        {
            case "" or "A" or "AT" or "ON" or "ATIVAR":
                context.Host.Variables.TryGet("NAVVCUBEDISPLAY", out var shown);
                shown.TrySet("1");
                break;
            case "D" or "DE" or "OFF" or "DESATIVAR":
                context.Host.Variables.TryGet("NAVVCUBEDISPLAY", out var hidden);
                hidden.TrySet("0");
                break;
            case "C" or "S" or "CF" or "SETTINGS" or "CONFIGURACOES" or "CONFIGURAÇÕES":
                await context.Host.ShowNavigationCompassSettingsAsync();
                break;
            default:
                context.WriteLine("Opção inválida. Use: Ativar, Desativar, Configurações");
                break;
        }
    }
}
