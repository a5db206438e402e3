using JalteTia.App.Controls;

namespace JalteTia.App.Commands;

/// <summary>
/// PAN — liga o modo de deslocamento da vista no <see cref="CadCanvas"/> enquanto a linha de
/// comando aguarda ESC, ENTER ou o botão direito; ao sair, o modo é desligado.
/// </summary>
public sealed class PanCommand : CadCommand
{
    public const string Prompt = "Pressione ESC ou ENTER para sair, ou clique com o botão direito para sair.";

    public override string Name => CadCommandNames.Pan;
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.PanAlias };
    public override string Description => "Desloca a vista pela área de desenho.";

    public override async Task ExecuteAsync(CommandContext context)
    {
        var canvas = context.Host.Canvas;
        // Pan mode is switched on before the prompt, so the canvas pans while the command line
        // waits.
        canvas.PanMode = true;
        try
        {
            // The typed text is ignored. Any answer or cancellation just ends the command.
            await context.GetStringAsync(PanCommand.Prompt);
        }
        finally
        {
            // The finally block turns pan mode off even if the prompt throws or is cancelled.
            canvas.PanMode = false;
        }
    }
}
