/*
 * Decides, for a command name, which route the assistant takes to reach it, and builds the caution
 * text that lists what a tool call would remove or change among things that already existed.
 * Classify checks its tables in a fixed order: dedicated tools, then blocked reasons, then
 * CommandFilter. Only after that does it fall back to the editor command registry, which the
 * assistant reaches through run_commands. Caution walks one tool call, expanding nested
 * run_commands batches down to a fixed depth, and collects the warning text of each matching
 * DestructiveTools rule whose Policy is Preexisting. GetAction and TargetsCommand are the argument
 * checks that those rules pass in as conditions.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Como o assistente chega a um comando do programa, e o que cada porta avisa que pode tocar.
/// </summary>
public static class CommandAccess
{
    /// <summary>
    /// These constant texts explain to the user which actions stay in the user's hands and which
    /// tool the assistant uses instead, such as plot_layout, set_geolocation or the reurb actions.
    /// They are plain compile-time strings, unlike the dictionary entries below, which come from
    /// StringTable.
    /// </summary>
    const string ExitAndExternalFiles = "Sair do programa e gravar arquivos novos fora do desenho ficam com o usuário.";
    const string InterfaceOnly = "Só muda a interface do usuário; não altera o desenho.";
    const string ProgramSettings = "Configurações do programa e do perfil ficam com o usuário.";
    const string OccupantImport = "Importar ocupantes (planilha de campo ou cadastro social) traz dados pessoais e o usuário confere e aceita os novos, os alterados e os conflitos: é decisão dele. O assistente gera a planilha (reurb action=planilha_campo) e lê os ocupantes mascarados (action=ocupantes).";
    const string DocumentTemplate = "O modelo .docx dos documentos da REURB vale para a empresa ou para o projeto e é editado pelo usuário no Word: trocar ou apagar é decisão dele. O assistente gera os documentos com o modelo em uso (reurb action=documentos).";
    const string NeighbourNotice = "Notificar confinantes, gerar cartas e mudar o controle (situação, data, forma, comprovante) é decisão do usuário (Lei 13.465/2017, art. 31). O assistente só lê a situação mascarada em reurb action=confrontantes.";
    const string BlockRenumber = "Renumerar a quadra muda o número de lotes já cadastrados (e o que está nas planilhas e no cartório): é decisão do usuário. O assistente cadastra com outro número (reurb action=lote) e avisa o choque.";
    const string PageSetup = "Configuração de página e visualização são caixas do usuário; o assistente plota com plot_layout (papel, escala e tabela nos parâmetros) e publica com publish_sheets.";
    const string Geolocation = "Remover e reorientar a geolocalização ficam com o usuário; o assistente grava a localização com set_geolocation e liga o fundo de mapa com geo_basemap.";
    /// <summary>
    /// The text states the limit as more than 5 objects that already existed, and it excludes
    /// objects the assistant created in the same session. Editing this text changes only the
    /// wording; it does not change any count that the code checks.
    /// </summary>
    const string BulkChangeLimit = "apaga ou altera mais de 5 objetos que já existiam (o que a IA criou nesta sessão não conta)";
    const string OverwriteLimit = "grava por cima de arquivo que a IA não criou nesta sessão, fora das pastas permitidas ou na impressora";

    /// <summary>Nome de cada <see cref="DestructiveKind"/> no texto.</summary>
    public static string KindName(DestructiveKind kind) => kind switch
    {
        DestructiveKind.Apaga => "apaga objetos",
        DestructiveKind.SobrescreveArquivo => "grava por cima de um arquivo",
        DestructiveKind.GravaForaDoDesenho => "grava um arquivo fora do desenho",
        _ => "gera ou grava o documento final"
    };

    /// <summary>
    /// O que o comando toca do que já existia, para o aviso; nulo quando não toca nada disso.
    /// </summary>
    public static string? Caution(string tool, JsonObject? args)
    {
        // The list is filled in place by Collect, so a nested batch and its parent add their
        // warnings to the same list.
        var destructive = new List<string>();
        // Depth starts at 0, which makes the top-level call count as the first of the three levels
        // that Collect will expand.
        Collect(tool, args, destructive, 0);
        // An empty list means no Preexisting rule matched, and the caller gets null instead of an
        // empty warning. Otherwise duplicates are removed with ordinal comparison before joining.
        // For example, collected texts A, B, A become the StringTable prefix followed by "A e B"
        // and a final period. This means two commands in one batch that trigger the same rule
        // produce a single mention.
        return destructive.Count == 0
            ? null
            : StringTable.GetString545() + string.Join(" e ", destructive.Distinct(StringComparer.Ordinal)) + ".";
    }

    /// <summary>
    /// Collect works recursively. A run_commands call is replaced by the commands it carries, and
    /// any other tool name is looked up in DestructiveTools. The depth parameter keeps nested
    /// batches from recursing without limit.
    /// </summary>
    static void Collect(string tool, JsonObject? args, List<string> destructive, int depth)
    {
        // Expansion happens only while depth is 0, 1 or 2, and only when "commands" is a JSON
        // array. At depth 3 a nested run_commands is not opened. It falls through to the
        // DestructiveTools lookup like any other tool name. Missing or non-array "commands" also
        // falls through.
        if (tool == "run_commands" && depth < 3 && args?["commands"] is JsonArray commands)
        {
            // OfType skips array items that are not JSON objects, such as strings, numbers or
            // nulls, so a malformed entry adds no warning and raises no error.
            foreach (var entry in commands.OfType<JsonObject>())
            {
                // The entry needs a "name" whose JSON value is a string. A numeric or missing name
                // makes TryGetValue fail, and that entry is skipped. An "args" value that is not
                // an object is passed on as null, so rule conditions must accept null arguments.
                if (entry["name"] is JsonValue nameNode && nameNode.TryGetValue<string>(out var name))
                    Collect(name, entry["args"] as JsonObject, destructive, depth + 1);
            }
            // Returning here means a run_commands call that carries a commands array is judged
            // only by its inner commands and never by a DestructiveTools entry of its own.
            return;
        }

        // All three tests must hold: the tool has a rule, the rule's Policy is
        // ConfirmPolicy.Preexisting, and the rule has no condition or its condition returns true
        // for these arguments. Rules marked ConfirmPolicy.FileTarget never contribute here. The
        // DestructiveTools lookup is case-sensitive, unlike the two command tables.
        if (DestructiveTools.TryGetValue(tool, out var rule)
            && rule.Policy == ConfirmPolicy.Preexisting
            && (rule.When is null || rule.When(args)))
            destructive.Add(rule.What);
    }

    /// <summary>
    /// Returns the "action" argument only when it is a JSON string. A missing argument, null
    /// arguments or a non-string value such as a number or an object all give null. Null never
    /// equals a StringTable text, so action-based conditions are false in those cases.
    /// </summary>
    static string? GetAction(JsonObject? d) { JsonValue? n; return (n = d?["action"] as JsonValue) is not null && n.TryGetValue<string>(out var action) ? action : null; }
    /// <summary>
    /// Splitting with a null separator array breaks "targets" on any whitespace, and
    /// RemoveEmptyEntries drops the blanks. For example, "a  b" gives ["a", "b"]. Each token is
    /// resolved through EditorCommands.Find, so an alias counts when it leads to a command whose
    /// Name matches the StringTable text. The result is true as soon as any one token matches.
    /// Missing or non-string targets give false.
    /// </summary>
    static bool TargetsCommand(JsonObject? d) { JsonValue? n; return (n = d?["targets"] as JsonValue) is not null && n.TryGetValue<string>(out var t) && t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Any(x => EditorCommands.Find(x) is { } command && command.Name == StringTable.GetString13004()); }

    /// <summary>
    /// Por qual porta o assistente chega ao comando; nulo quando o comando não existe.
    /// </summary>
    public static CommandAccessInfo? Classify(string command)
    {
        // Dedicated tools are checked first, so a command listed here is reported as a Tool door
        // even if it also appears in BlockedReasons or would be refused by CommandFilter. The
        // lookup ignores case, because the dictionary uses OrdinalIgnoreCase.
        if (DedicatedTools.TryGetValue(command, out var tool))
            return new CommandAccessInfo(CommandDoor.Tool, tool);
        // Blocked reasons come second, and the reason text from the table becomes the info's
        // value. Several commands can share the same reason string.
        if (BlockedReasons.TryGetValue(command, out var reason))
            return new CommandAccessInfo(CommandDoor.Blocked, reason);
        // CommandFilter is asked only for names that neither table lists. A non-null refusal
        // blocks the command and carries its Summary as the reason.
        var refusal = CommandFilter.Classify(command);
        if (refusal is not null)
            return new CommandAccessInfo(CommandDoor.Blocked, refusal.Summary);

        // These five registrations run before the registry lookup below, so that
        // EditorCommands.Find sees whatever the terrain, REURB, urban, loteamento and SIGEF parcel
        // modules register. Classify calls them on every run that gets this far.
        TerrainCommands.EnsureRegistered();
        ReurbCommands.EnsureRegistered();
        UrbanCommands.EnsureRegistered();
        LoteamentoCommands.EnsureRegistered();
        SigefParcelCommands.EnsureRegistered();
        // A name that the registry does not know gives null. A known one is reached through the
        // general run_commands door, and the info carries that door's StringTable text.
        return EditorCommands.Find(command) is null
            ? null
            : new CommandAccessInfo(CommandDoor.RunCommands, StringTable.GetString495());
    }

    /// <summary>
    /// Comandos cuja ferramenta dedicada faz a mesma coisa; o valor é o nome da ferramenta.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DedicatedTools = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.GetString547()] = StringTable.GetString548(),
        [StringTable.GetString549()] = StringTable.GetString550(),
        [StringTable.GetString551()] = StringTable.GetString552(),
        [StringTable.GetString553()] = StringTable.GetString554(),
        [StringTable.GetString555()] = StringTable.GetString556(),
        [StringTable.GetString557()] = StringTable.GetString558(),
        [StringTable.GetString559()] = StringTable.GetString560(),
        [StringTable.GetString561()] = StringTable.GetString562(),
        [StringTable.GetString563()] = StringTable.GetString564(),
        [StringTable.GetString565()] = StringTable.GetString566(),
        [StringTable.GetString567()] = StringTable.GetString568(),
        [StringTable.GetString569()] = StringTable.GetString568(),
        [StringTable.GetString570()] = StringTable.GetString571(),
        [StringTable.GetString572()] = StringTable.GetString573(),
        [StringTable.GetString574()] = StringTable.GetString575(),
        [StringTable.GetString576()] = StringTable.GetString575(),
        [StringTable.GetString577()] = StringTable.GetString578(),
        [StringTable.GetString579()] = StringTable.GetString580(),
        [StringTable.GetString581()] = StringTable.GetString582(),
        [StringTable.GetString583()] = StringTable.GetString584(),
        [StringTable.GetString585()] = StringTable.GetString582(),
        [StringTable.GetString586()] = StringTable.GetString587(),
        [StringTable.GetString588()] = StringTable.GetString589(),
        [StringTable.GetString590()] = StringTable.GetString591(),
        [StringTable.GetString592()] = StringTable.GetString593(),
        [StringTable.GetString594()] = StringTable.GetString595(),
        [StringTable.GetString596()] = StringTable.GetString595(),
        [StringTable.GetString597()] = StringTable.GetString598(),
        [StringTable.GetString599()] = StringTable.GetString598(),
        [StringTable.GetString600()] = StringTable.GetString598(),
        [StringTable.GetString601()] = StringTable.GetString598(),
        [StringTable.GetString602()] = StringTable.GetString595(),
        [StringTable.GetString603()] = StringTable.GetString604(),
        [StringTable.GetString605()] = StringTable.GetString606(),
        [StringTable.GetString607()] = StringTable.GetString453(),
        [StringTable.GetString608()] = StringTable.GetString609(),
        [StringTable.GetString610()] = StringTable.GetString611(),
        [StringTable.GetString612()] = StringTable.GetString613(),
        [StringTable.GetString614()] = StringTable.GetString615(),
        [StringTable.GetString616()] = StringTable.GetString617(),
        [StringTable.GetString618()] = StringTable.GetString619(),
        [StringTable.GetString620()] = StringTable.GetString621(),
        [StringTable.GetString622()] = StringTable.GetString623(),
        [StringTable.GetString624()] = StringTable.GetString623(),
        [StringTable.GetString625()] = StringTable.GetString626(),
        [StringTable.GetString627()] = StringTable.GetString628(),
        [StringTable.GetString629()] = StringTable.GetString630(),
        [StringTable.GetString631()] = StringTable.GetString632(),
        [StringTable.GetString633()] = StringTable.GetString634(),
        [StringTable.GetString635()] = StringTable.GetString636(),
        [StringTable.GetString637()] = StringTable.GetString638(),
        [StringTable.GetString639()] = StringTable.GetString640(),
        [StringTable.GetString641()] = StringTable.GetString642(),
        [StringTable.GetString643()] = StringTable.GetString644(),
        [StringTable.GetString645()] = StringTable.GetString646(),
        [StringTable.GetString647()] = StringTable.GetString648(),
        [StringTable.GetString649()] = StringTable.GetString650(),
        [StringTable.GetString651()] = StringTable.GetString652(),
        [StringTable.GetString653()] = StringTable.GetString654(),
        [StringTable.GetString655()] = StringTable.GetString656(),
        [StringTable.GetString657()] = StringTable.GetString658(),
        [StringTable.GetString659()] = StringTable.GetString660(),
        [StringTable.GetString661()] = StringTable.GetString662(),
        [StringTable.GetString663()] = StringTable.GetString664(),
        [StringTable.GetString665()] = StringTable.GetString666(),
        [StringTable.GetString667()] = StringTable.GetString668(),
        [StringTable.GetString669()] = StringTable.GetString670(),
        [StringTable.GetString671()] = StringTable.GetString672(),
        [StringTable.GetString673()] = StringTable.GetString674(),
        [StringTable.GetString675()] = StringTable.GetString676(),
        [StringTable.GetString677()] = StringTable.GetString678(),
        [StringTable.GetString679()] = StringTable.GetString680(),
        [StringTable.GetString681()] = StringTable.GetString682(),
        [StringTable.GetString683()] = StringTable.GetString684(),
        [StringTable.GetString685()] = StringTable.GetString686(),
        [StringTable.GetString687()] = StringTable.GetString688(),
        [StringTable.GetString689()] = StringTable.GetString690(),
        [StringTable.GetString691()] = StringTable.GetString692(),
        [StringTable.GetString693()] = StringTable.GetString694(),
        [StringTable.GetString695()] = StringTable.GetString696(),
        [StringTable.GetString697()] = StringTable.GetString696(),
        [StringTable.GetString698()] = StringTable.GetString696(),
        [StringTable.GetString699()] = StringTable.GetString696(),
        [StringTable.GetString700()] = StringTable.GetString701(),
        [StringTable.GetString702()] = StringTable.GetString701(),
        [StringTable.GetString703()] = StringTable.GetString701(),
        [StringTable.GetString704()] = StringTable.GetString705(),
        [StringTable.GetString706()] = StringTable.GetString705(),
        [StringTable.GetString707()] = StringTable.GetString708(),
        [StringTable.GetString709()] = StringTable.GetString708(),
        [StringTable.GetString710()] = StringTable.GetString708(),
        [StringTable.GetString711()] = StringTable.GetString708(),
        [StringTable.GetString712()] = StringTable.GetString708(),
        [StringTable.GetString713()] = StringTable.GetString708(),
        [StringTable.GetString714()] = StringTable.GetString708(),
        [StringTable.GetString715()] = StringTable.GetString708(),
        [StringTable.GetString716()] = StringTable.GetString708(),
        [StringTable.GetString717()] = StringTable.GetString708(),
        [StringTable.GetString718()] = StringTable.GetString708(),
        [StringTable.GetString719()] = StringTable.GetString708(),
        [StringTable.GetString720()] = StringTable.GetString708(),
        [StringTable.GetString721()] = StringTable.GetString708(),
        [StringTable.GetString722()] = StringTable.GetString708(),
        [StringTable.GetString723()] = StringTable.GetString708(),
        [StringTable.GetString724()] = StringTable.GetString708(),
        [StringTable.GetString725()] = StringTable.GetString708(),
        [StringTable.GetString726()] = StringTable.GetString708(),
        [StringTable.GetString727()] = StringTable.GetString708(),
        [StringTable.GetString728()] = StringTable.GetString708(),
        [StringTable.GetString729()] = StringTable.GetString708(),
        [StringTable.GetString730()] = StringTable.GetString731(),
        [StringTable.GetString732()] = StringTable.GetString731(),
        [StringTable.GetString733()] = StringTable.GetString731(),
        [StringTable.GetString734()] = StringTable.GetString731(),
        [StringTable.GetString735()] = StringTable.GetString731(),
        [StringTable.GetString736()] = StringTable.GetString731(),
        [StringTable.GetString737()] = StringTable.GetString731(),
        [StringTable.GetString738()] = StringTable.GetString731(),
        [StringTable.GetString739()] = StringTable.GetString731(),
        [StringTable.GetString740()] = StringTable.GetString731(),
        [StringTable.GetString741()] = StringTable.GetString731(),
        [StringTable.GetString742()] = StringTable.GetString731(),
        [StringTable.GetString743()] = StringTable.GetString731(),
        [StringTable.GetString744()] = StringTable.GetString731(),
        [StringTable.GetString745()] = StringTable.GetString746(),
        [StringTable.GetString747()] = StringTable.GetString483(),
        [StringTable.GetString748()] = StringTable.GetString749(),
        [StringTable.GetString750()] = StringTable.GetString480(),
        [StringTable.GetString751()] = StringTable.GetString752(),
        [StringTable.GetString753()] = StringTable.GetString754(),
        [StringTable.GetString755()] = StringTable.GetString756(),
        [StringTable.GetString757()] = StringTable.GetString489(),
        [StringTable.GetString758()] = StringTable.GetString759(),
        [StringTable.GetString760()] = StringTable.GetString761(),
        [StringTable.GetString762()] = StringTable.GetString761(),
        [StringTable.GetString763()] = StringTable.GetString708(),
        [StringTable.GetString764()] = StringTable.GetString754(),
    };

    /// <summary>
    /// Comandos que o assistente não roda, com o motivo.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> BlockedReasons = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.GetString765()] = StringTable.GetString766(),
        [StringTable.GetString767()] = StringTable.GetString768(),
        [StringTable.GetString769()] = StringTable.GetString770(),
        [StringTable.GetString771()] = StringTable.GetString772(),
        [StringTable.GetString773()] = StringTable.GetString774(),
        [StringTable.GetString775()] = StringTable.GetString774(),
        [StringTable.GetString776()] = StringTable.GetString777(),
        [StringTable.GetString778()] = StringTable.GetString779(),
        [StringTable.GetString780()] = StringTable.GetString781(),
        [StringTable.GetString782()] = StringTable.GetString774(),
        [StringTable.GetString783()] = StringTable.GetString784(),
        [StringTable.GetString785()] = StringTable.GetString784(),
        [StringTable.GetString786()] = StringTable.GetString787(),
        [StringTable.GetString788()] = StringTable.GetString789(),
        [StringTable.GetString790()] = StringTable.GetString791(),
        [StringTable.GetString792()] = StringTable.GetString791(),
        [StringTable.GetString793()] = StringTable.GetString794(),
        [StringTable.GetString795()] = StringTable.GetString796(),
        [StringTable.GetString797()] = StringTable.GetString798(),
        [StringTable.GetString799()] = StringTable.GetString800(),
        [StringTable.GetString801()] = StringTable.GetString802(),
        [StringTable.GetString803()] = StringTable.GetString804(),
        [StringTable.GetString805()] = StringTable.GetString806(),
        [StringTable.GetString807()] = StringTable.GetString808(),
        [StringTable.GetString809()] = StringTable.GetString810(),
        [StringTable.GetString811()] = StringTable.GetString812(),
        [StringTable.GetString813()] = StringTable.GetString812(),
        [StringTable.GetString814()] = StringTable.GetString815(),
        [StringTable.GetString816()] = StringTable.GetString817(),
        [StringTable.GetString818()] = StringTable.GetString819(),
        [StringTable.GetString820()] = StringTable.GetString821(),
        [StringTable.GetString822()] = StringTable.GetString823(),
        [StringTable.GetString824()] = StringTable.GetString825(),
        [StringTable.GetString826()] = StringTable.GetString827(),
        [StringTable.GetString828()] = StringTable.GetString829(),
        [StringTable.GetString830()] = StringTable.GetString831(),
        [StringTable.GetString832()] = StringTable.GetString833(),
        [StringTable.GetString834()] = StringTable.GetString833(),
        [StringTable.GetString835()] = StringTable.GetString831(),
        [StringTable.GetString836()] = StringTable.GetString837(),
        [StringTable.GetString838()] = StringTable.GetString837(),
        [StringTable.GetString839()] = StringTable.GetString840(),
        [StringTable.GetString841()] = StringTable.GetString840(),
        [StringTable.GetString842()] = StringTable.GetString843(),
        [StringTable.GetString844()] = StringTable.GetString843(),
        [StringTable.GetString845()] = StringTable.GetString843(),
        [StringTable.GetString846()] = StringTable.GetString843(),
        [StringTable.GetString847()] = StringTable.GetString848(),
        [StringTable.GetString849()] = StringTable.GetString848(),
        [StringTable.GetString850()] = StringTable.GetString851(),
        [StringTable.GetString852()] = StringTable.GetString851(),
        [StringTable.GetString853()] = StringTable.GetString854(),
        [StringTable.GetString855()] = StringTable.GetString856(),
        [StringTable.GetString857()] = StringTable.GetString858()
    };

    /// <summary>
    /// Ferramentas que apagam objetos ou gravam arquivos, com o que cada uma diz no aviso.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, DestructiveRule> DestructiveTools = new Dictionary<string, DestructiveRule>(StringComparer.Ordinal)
    {
        [StringTable.GetString492()] = new DestructiveRule(DestructiveKind.Apaga, StringTable.GetString859(), null, StringTable.GetString860()) { Policy = ConfirmPolicy.Preexisting },
        [StringTable.GetString861()] = new DestructiveRule(DestructiveKind.Apaga, StringTable.GetString862(), null, StringTable.GetString860()) { Policy = ConfirmPolicy.Preexisting },
        [StringTable.GetString495()] = new DestructiveRule(DestructiveKind.Apaga, StringTable.GetString863(), TargetsCommand, StringTable.GetString860()) { Policy = ConfirmPolicy.Preexisting },
        [StringTable.GetString587()] = new DestructiveRule(DestructiveKind.Apaga, StringTable.GetString864(), null, StringTable.GetString865()) { Policy = ConfirmPolicy.FileTarget },
        [StringTable.GetString694()] = new DestructiveRule(DestructiveKind.Apaga, StringTable.GetString866(), null, StringTable.GetString867()),
        [StringTable.GetString868()] = new DestructiveRule(DestructiveKind.Apaga, StringTable.GetString869(), args => GetAction(args) == StringTable.GetString1966(), StringTable.GetString870()),
        [StringTable.GetString584()] = new DestructiveRule(DestructiveKind.SobrescreveArquivo, StringTable.GetString871(), null, StringTable.GetString872()) { Policy = ConfirmPolicy.FileTarget },
        [StringTable.GetString582()] = new DestructiveRule(DestructiveKind.SobrescreveArquivo, StringTable.GetString873(), null, StringTable.GetString874()) { Policy = ConfirmPolicy.FileTarget },
        [StringTable.GetString638()] = new DestructiveRule(DestructiveKind.SobrescreveArquivo, StringTable.GetString875(), null, StringTable.GetString874()) { Policy = ConfirmPolicy.FileTarget },
        [StringTable.GetString696()] = new DestructiveRule(DestructiveKind.SobrescreveArquivo, StringTable.GetString876(), null, StringTable.GetString874()) { Policy = ConfirmPolicy.FileTarget },
        [StringTable.GetString877()] = new DestructiveRule(DestructiveKind.GravaForaDoDesenho, StringTable.GetString878(), null, StringTable.GetString867()),
        [StringTable.GetString879()] = new DestructiveRule(DestructiveKind.GravaForaDoDesenho, StringTable.GetString880(), null, StringTable.GetString867()),
        [StringTable.GetString701()] = new DestructiveRule(DestructiveKind.GravaForaDoDesenho, StringTable.GetString881(), args =>
        {
            // This condition belongs to the GravaForaDoDesenho rule. It reads the action once and
            // compares it against four StringTable values.
            var action = GetAction(args);
            // The rule applies only when the action is one of the four listed values. A missing
            // action makes GetAction return null, which matches none of them, so calls without an
            // action never trigger this rule. The rule sets no Policy in its initializer, so it
            // reaches Caution only if its Policy is ConfirmPolicy.Preexisting.
            return action == StringTable.GetString1042() || action == StringTable.GetString1249() || action == StringTable.GetString1713() || action == StringTable.GetString1714();
        }, StringTable.GetString882()),
        [StringTable.GetString623()] = new DestructiveRule(DestructiveKind.DocumentoFinal, StringTable.GetString883(), null, StringTable.GetString874()) { Policy = ConfirmPolicy.FileTarget },
        [StringTable.GetString626()] = new DestructiveRule(DestructiveKind.DocumentoFinal, StringTable.GetString884(), null, StringTable.GetString874()) { Policy = ConfirmPolicy.FileTarget },
        [StringTable.GetString662()] = new DestructiveRule(DestructiveKind.DocumentoFinal, StringTable.GetString885(), null, StringTable.GetString867()),
        [StringTable.GetString708()] = new DestructiveRule(DestructiveKind.DocumentoFinal, StringTable.GetString886(), args => GetAction(args) == StringTable.GetString1624(), StringTable.GetString887()),
    };
}
