/*
 * Maps typed command names to work done by the editor host. Each sealed class gives a Name, a
 * Description, and sometimes a LocalName or Aliases. Its ExecuteAsync either returns the task of a
 * matching Host method, or calls a Host method that returns nothing and then hands back
 * Task.CompletedTask. Two commands, the text-style and workspace ones, first read a line with
 * GetStringAsync and stop on null before any Host call. Apart from the flag given to
 * CleanScreenCommand's constructor, the classes hold no state of their own; everything they touch
 * comes through the context passed in.
 */
using JalteTia.Editor.Commands;

namespace JalteTia.App.Commands;

public sealed class PropertyDataCommand : CadCommand
{
    public override string Name => "DADOS";
    public override string Description => "Dados do desenho (titulo, imovel, proprietarios)";

    /// <summary>
    /// The command's task is the host's PropertyDataAsync task itself, so the command finishes only
    /// when that host call finishes. Nothing else is read from the context.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context)
        => context.Host.PropertyDataAsync();
}

public sealed class GeoTemplatesCommand : CadCommand
{
    public override string Name => "GTEMPLATE";
    public override string Description => "Modelos de texto para confrontantes";

    public override Task ExecuteAsync(CommandContext context) => context.Host.GeoTemplatesAsync();
}

public sealed class GeoTextStylesCommand : CadCommand
{
    public override string Name => "GESTILOS";
    public override string Description => "Gerir estilos de texto das etiquetas (fonte, tamanho, cor, factores)";

    /// <summary>
    /// Reads one line, decides between opening the style list and naming an instance, and then
    /// makes exactly one host call.
    /// </summary>
    public override async Task ExecuteAsync(CommandContext context)
    {
        var input = await context.GetStringAsync("Nome da instância (Enter = Padrão) ou _LIST/_N/_S: ");
        // A null from GetStringAsync ends the command with no host call. An empty string is not
        // null, so it goes on and opens the list.
        if (input == null) return;
        var t = input.Trim();
        // Leading underscores are stripped and the rest upper-cased only for the keyword test. For
        // example, "_lista" gives key "LISTA" and "s" gives "S", and both count as list requests.
        var key = t.TrimStart('_').ToUpperInvariant();
        // An empty entry opens the list, and so do "LIST" as shown in the prompt, "LISTA", "N"
        // and "S".
        bool list = key.Length == 0 || key == "LIST" || key == "LISTA" || key == "N" || key == "S";
        // A list request passes null to the host. Any other entry passes the trimmed text t with
        // its case and any leading underscores kept, so "  Titulo " reaches the host as "Titulo".
        await context.Host.GeoTextStylesAsync(list ? null : t);
    }
}

/// <summary>
/// Takes no input of its own; the renumbering, start and direction named in the Description are
/// left to the host's RenumberVerticesAsync.
/// </summary>
public sealed class RenumberVerticesCommand : CadCommand
{
    public override string Name => "_VREN";
    public override string Description => "Renumerar vértices da linenamento pelo perímetro (início e sentido por pontos mestre normalizados)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.RenumberVerticesAsync();
}

public sealed class BoundaryVerticesCommand : CadCommand
{
    public override string Name => "_BVERT";
    public override string Description => "Polígono de vértices de uma matrícula, na ordem cronológica (limites SNCI)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.BoundaryVerticesAsync();
}

public sealed class TraceByImageCommand : CadCommand
{
    public override string Name => "_RASTREAR";
    public override string Description => "Digitalizar por cima da imagem georreferenciada: arraste um contorno e converte-o em limite de matrícula (valores e imagem ficam referenciados)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.TraceByImageAsync();
}

public sealed class DivideCommand : CadCommand
{
    public override string Name => "_DIVIDIR";
    public override string Description => "Dividir terreno perpendicularmente: desenhe a linha entre dois limites para repartir o terreno por esse corte";

    public override Task ExecuteAsync(CommandContext context) => context.Host.DivideAsync();
}

public sealed class RedoDivisionCommand : CadCommand
{
    public override string Name => "_REDODIV";
    public override string Description => "Refazer a última divisão de terreno (após desfazer, restaura-a)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.RedoDivisionAsync();
}

public sealed class CadastroBrowserCommand : CadCommand
{
    public override string Name => "CADASTRO";
    public override string Description => "Abrir o painel do cadastro técnico (matrículas)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.OpenCadastroBrowserAsync();
}

public sealed class TechniciansCommand : CadCommand
{
    public override string Name => "TECNICOS";
    public override string Description => "Gerir os técnicos do escritório (assinantes dos projetos SIG-SIP)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.OpenTechniciansAsync();
}

public sealed class SigefTableCommand : CadCommand
{
    public override string Name => "TABELA";
    public override string Description => "Tabela georreferenciada (SIGEF) no SIG-SIP";

    public override Task ExecuteAsync(CommandContext context)
    {
        // The table is made visible before the zone prompt starts. The AskSigefZoneAsync task is
        // returned, so the command lasts until that prompt is done.
        context.Host.ShowSigefTable(visible: true);
        return context.Host.AskSigefZoneAsync();
    }
}

public sealed class DocumentsCommand : CadCommand
{
    public override string Name => "DOC";
    public override string Description => "Documentos do projeto (PDF georreferenciado, fotos...)";

    public override Task ExecuteAsync(CommandContext context)
    {
        // ShowDocuments is not awaited, so the command reports completion right after the panel is
        // asked to show.
        context.Host.ShowDocuments(visible: true);
        return Task.CompletedTask;
    }
}

public sealed class CloseProjectCommand : CadCommand
{
    public override string Name => "_FECHAR";
    public override string Description => "Fechar o projeto atual";

    public override Task ExecuteAsync(CommandContext context) => context.Host.CloseProjectAsync();
}

public sealed class ExportDwgCommand : CadCommand
{
    public override string Name => "_EXDWGZIP";
    public override string Description => "Exportar o projeto completo em DWG comprimido (. ou .dwgzip), para enviar ao SIG-SIP";

    public override Task ExecuteAsync(CommandContext context) => context.Host.ExportDrawingCommandAsync();
}

public sealed class RecoverCommand : CadCommand
{
    public override string Name => "_RECUPERAR";
    /// <summary>
    /// Each read of Aliases builds a new one-element array, giving the form without the underscore
    /// beside the underscored Name.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { "RECUPERAR" };
    public override string Description => "Recuperar um projeto / ficheiro .umb danificado";

    public override Task ExecuteAsync(CommandContext context) => context.Host.RecoverFileAsync();
}

public sealed class ExportCollectorCommand : CadCommand
{
    public override string Name => "_EXCOLETOR";
    /// <summary>
    /// Two alternative names are offered here; each read of the property returns a fresh array.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { "_EXZIP", "_ZIPCOLETOR" };
    public override string Description => "Exportar ficheiro .umb do coletor GPS (zip.shp) em DWG";

    public override Task ExecuteAsync(CommandContext context) => context.Host.ExportCollectorCommandAsync();
}

public sealed class ExportWithoutPersonalDataCommand : CadCommand
{
    public override string Name => "_EXSEMINFO";
    public override string Description => "Exportar o projeto aberto como .umb sem dados pessoais (para o registo público)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.ExportWithoutPersonalDataCommandAsync();
}

public sealed class ExtractPackageCommand : CadCommand
{
    public override string Name => "_EXTRAIR";
    public override string Description => "Extrair conteúdo de um ficheiro .umb ou .sigef";

    public override Task ExecuteAsync(CommandContext context) => context.Host.ExtractPackageCommandAsync();
}

public sealed class DocumentTemplatesCommand : CadCommand
{
    public override string Name => "DMODELO";
    public override string Description => "Modelos e textos" + "s dos documentos DOCX";

    public override Task ExecuteAsync(CommandContext context) => context.Host.DocumentTemplatesAsync();
}

public sealed class DocxModelsCommand : CadCommand
{
    public override string Name => "DOCMODELOS";
    public override string Description => "Abrir a pasta com os modelos DOCX (testemunhos, autoliquidação)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.DocxModelsAsync();
}

public sealed class CompanyBrandCommand : CadCommand
{
    public override string Name => "MARCA";
    public override string Description => "Logotipo e dados da empresa (cabeçalhos dos documentos)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.CompanyBrandAsync();
}

public sealed class SigefGenerateOdsCommand : CadCommand
{
    public override string Name => "SIGEFODS";
    public override string Description => "Gerar planilha ODS (coordenadas Lat/Long SIGEF) das parcelas do projeto";

    public override Task ExecuteAsync(CommandContext context) => context.Host.GenerateSigefOdsAsync();
}

public sealed class SigefImportOdsCommand : CadCommand
{
    public override string Name => "SIGEFIMP";
    public override string Description => "Importar planilha ODS (Lat/Long WGS84) e criar vértices georreferenciados";

    public override Task ExecuteAsync(CommandContext context) => context.Host.ImportSigefOdsAsync();
}

public sealed class SigefImportMemorialCommand : CadCommand
{
    public override string Name => "SIGMEMO";
    public override string Description => "Importar memorial SIGEF (PDF) e calcular perímetro/área projetada";

    public override Task ExecuteAsync(CommandContext context) => context.Host.ImportSigefMemorialAsync();
}

public sealed class SigefBrowserCommand : CadCommand
{
    public override string Name => "SIGMATRIZ";
    public override string Description => "Consultar a matriz SIGEF para parcelas sobrepostas";

    public override Task ExecuteAsync(CommandContext context)
    {
        // The browser is only shown; the returned task is already complete, so nothing waits on
        // the window.
        context.Host.ShowSigefBrowser();
        return Task.CompletedTask;
    }
}

public sealed class ConsultAreasCommand : CadCommand
{
    public override string Name => "AREAS";
    public override string Description => "Listar áreas públicas e reservas legais";

    public override Task ExecuteAsync(CommandContext context)
    {
        // Like the other show commands, this one returns at once after ShowAreasWindow.
        context.Host.ShowAreasWindow();
        return Task.CompletedTask;
    }
}

public sealed class ConsultOverlapCommand : CadCommand
{
    public override string Name => "_CONSULTARSOB";
    public override string Description => "Consultar sobreposições entre o projeto aberto e a camada sobreposicoes.shp (geojson.io). Abre Relatório de sobreposições.";

    public override Task ExecuteAsync(CommandContext context)
        => context.Host.ConsultOverlapAsync();
}

public sealed class GeoPerimeterCommand : CadCommand
{
    public override string Name => "GERAPERIMETRO";
    public override string Description => "Gerar perímetro a partir dos limites (diferença, ordenar, normalizar)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.GeoPerimeterAsync();
}

public sealed class GeoConfrontanteCommand : CadCommand
{
    public override string Name => "_GERACONFRONTANTE";
    public override string Description => "Gerar as confrontantes da matrícula (obrigatoriamente após o perímetro)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.GeoConfrontanteAsync();
}

public sealed class GeoCheckCommand : CadCommand
{
    public override string Name => "CONFERIR";
    public override string Description => "Conferência de qualidade: geometrias inválidas, linenamento aberto, área zero, PelriMex duplicados";

    public override Task ExecuteAsync(CommandContext context)
    {
        // GeoCheckDrawing runs to its end on the calling thread before the completed task is
        // returned, so the check is finished when the command ends.
        context.Host.GeoCheckDrawing();
        return Task.CompletedTask;
    }
}

public sealed class ArrangeLabelsCommand : CadCommand
{
    public override string Name => "_ARRUMARETIQUETAS";
    public override string Description => "Arrumar as etiquetas no perímetro: distribuir nas curvaturas e estender as compridas pelo corpo; as isoladas, menores ou apertadas regressam ao lado (manual/anulada mantêm-se)";

    public override Task ExecuteAsync(CommandContext context) => context.Host.ArrangeLabelsAsync();
}

public sealed class BlocksPaletteCommand : CadCommand
{
    public override string Name => "BLOCOS";
    public override string? LocalName => "BLOCOS";
    public override IReadOnlyList<string> Aliases => new[] { "BLOCOS" };
    public override string Description => "Mostrar ou ocultar o painel de símbolos/instrumentos";

    public override Task ExecuteAsync(CommandContext context)
    {
        context.Host.ShowBlocksPanel();
        return Task.CompletedTask;
    }
}

public sealed class RestoreInterfaceLayoutCommand : CadCommand
{
    public override string Name => "INT.RESTAURAR";
    public override string? LocalName => "INT.RESTAURAR";
    public override IReadOnlyList<string> Aliases => new[] { "INT.RESTAURAR" };
    public override string Description => "Restaura o layout padrão da área de desenho";

    public override Task ExecuteAsync(CommandContext context)
    {
        context.Host.RestoreDefaultInterfaceLayout();
        return Task.CompletedTask;
    }
}

/// <summary>
/// One class serves two commands. Built with true, it hides bars and panels under _CTRL0, with
/// local name and alias CTRL0. Built with false, it brings them back under _CTRL5, with no local
/// name and no aliases.
/// </summary>
public sealed class CleanScreenCommand : CadCommand
{
    /// <summary>
    /// Set once in the constructor and read by every member, so one instance always keeps a single
    /// consistent name, description and action.
    /// </summary>
    private readonly bool _on;
    public CleanScreenCommand(bool on) { _on = on; }
    public override string Name => _on ? "_CTRL0" : "_CTRL5";
    public override string? LocalName => _on ? "CTRL0" : null;
    /// <summary>
    /// Array.Empty gives a shared zero-length array for the false case instead of a new one on each
    /// read.
    /// </summary>
    public override IReadOnlyList<string> Aliases => _on ? new[] { "CTRL0" } : Array.Empty<string>();
    public override string Description => _on ? "Ecrã limpo: ocultar barras e painéis" : "Mostrar ecrã normal (barras e painéis)";

    public override Task ExecuteAsync(CommandContext context)
    {
        // The flag goes to SetCleanScreen unchanged, and the command finishes at once.
        context.Host.SetCleanScreen(_on);
        return Task.CompletedTask;
    }
}

public sealed class WorkspaceCommand : CadCommand
{
    public override string Name => "ESPAÇO";
    public override string? LocalName => "ESPAÇO";
    public override IReadOnlyList<string> Aliases => new[] { "ESPAÇO" };
    public override string Description => "Navega entre os espaços de trabalho";

    /// <summary>
    /// Parse takes the display text with its bracketed default, plus the slash-separated keywords
    /// that Match accepts.
    /// </summary>
    private static readonly JalteTia.Editor.Input.KeywordList Keywords =
        JalteTia.Editor.Input.KeywordList.Parse("[Lista/Novo/Guardar/Eliminar]<Lista>: ", "LISTA/NOVO/GUARDAR/ELIMINAR");

    /// <summary>
    /// The first prompt picks a mode. Every mode but LISTA then asks a second prompt for a
    /// workspace name.
    /// </summary>
    public override async Task ExecuteAsync(CommandContext context)
    {
        // The prompt text comes from Keywords.Display, so the options shown follow the list parsed
        // above.
        var input = await context.GetStringAsync("ESPAÇO " + Keywords.Display + ": ");
        // Cancelling the first prompt gives null and ends the command without output.
        if (input == null) return;
        var text = input.Trim();
        // Empty input becomes "LISTA", the default the prompt shows as <Lista>.
        var mode = text.Length == 0 ? "LISTA" : Keywords.Match(text);
        // When Match cannot resolve the text it returns null. The command then prints the options
        // and stops, with no second try.
        if (mode == null) { context.WriteLine("Opção: Lista | Novo | Guardar | Eliminar"); return; }

        if (mode == "LISTA")
        {
            // LISTA returns here without asking for a name. No names prints the placeholder;
            // otherwise names are joined with commas, so "A" and "B" print as "Espaços: A, B".
            var names = context.Host.WorkspaceNames;
            context.WriteLine(names.Count == 0 ? "(nenhum espaço guardado)"
                : "Espaços: " + string.Join(", ", names));
            return;
        }

        // A null answer, or one that is blank after trimming, ends the command silently before any
        // host call, whatever mode was chosen.
        var raw = await context.GetStringAsync("Nome do espaço: ");
        var name = raw?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        switch (mode)
        {
            case "GUARDAR":
                // SaveWorkspace returns nothing that is checked, so the success line is written
                // for any non-empty name.
                context.Host.SaveWorkspace(name);
                context.WriteLine("Espaço '" + name + "' guardado com a disposição atual.");
                break;
            case "ELIMINAR":
                // The bool from DeleteWorkspace picks between the removed and not-found messages;
                // nothing else depends on it.
                context.WriteLine(context.Host.DeleteWorkspace(name) ? "Espaço '" + name + "' eliminado." : "Espaço '" + name + "' não encontrado.");
                break;
            // This branch covers NOVO and any other matched keyword. All of
            // them go through SetWorkspace, and a false result is reported as "not found".
            default:
                context.WriteLine(context.Host.SetWorkspace(name) ? "Espaço '" + name + "' carregado." : "Espaço '" + name + "' não encontrado.");
                break;
        }
    }
}

public sealed class AssistantPanelCommand : CadCommand
{
    public override string Name => "ASSISTENTE";
    public override string? LocalName => "ASSISTENTE";
    public override IReadOnlyList<string> Aliases => new[] { "ASSISTENTE", "ASSIST" };
    public override string Description => "Abrir ou fechar o assistente de inteligência artificial";

    public override Task ExecuteAsync(CommandContext context)
    {
        // ShowAssistantPanel is called and the command completes at once; either alias runs this
        // same body.
        context.Host.ShowAssistantPanel();
        return Task.CompletedTask;
    }
}
