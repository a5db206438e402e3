using JalteTia.Editor;
using JalteTia.Editor.Input;
using StringTable = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The REURB dialogs' shared pieces: whether a form can be shown, the field keys of the
/// lot form, the land-use values its typed prompts store, and the option lists in form shape.</summary>
public static partial class ReurbForms
{
    /// <summary>Keys of the lot form's fields.</summary>
    public const string Quadra = "quadra";
    public const string LotNumber = "lote";
    public const string Use = "uso";
    public const string Modality = "modalidade";

    /// <summary>The land uses the typed prompt stores: the keys of <see cref="ReurbLists.Uses"/>.</summary>
    public const string Residencial = ReurbLists.UseResidential;
    public const string Misto = "misto";
    public const string Comercial = "comercial";
    public const string Institucional = "instituicional";

    /// <summary>
    /// Both the session's dialog preference and the host's support are needed before a form can be
    /// shown.
    /// </summary>
    public static bool Available(EditorSession s) => s.UseDialogs && s.Ui.HasFormDialog;

    /// <summary>A list of stored keys and labels as dropdown rows.</summary>
    public static IReadOnlyList<FormOption> Options(IReadOnlyList<ReurbOption> options)
        => options.Select(o => new FormOption(o.Key, o.Label)).ToList();

    /// <summary>The dropdown width that fits the longest option.</summary>
    public static double FormWidthOrDefault(IReadOnlyList<FormOption> options) => FormWidths.ForOptions(options);

    /// <summary>The command name of a REURB command, by its letter (L: the lot command).</summary>
    public static string Cmd(char letter) => letter switch
    {
        'L' => StringTable.ReurbLotCmd(),
        _ => throw new ArgumentOutOfRangeException(nameof(letter)),
    };

    /// <summary>The command's title (its local name), by its letter.</summary>
    public static string Title(char letter) => letter switch
    {
        'L' => StringTable.ReurbLotTitle(),
        _ => throw new ArgumentOutOfRangeException(nameof(letter)),
    };

    /// <summary>The command's one-line help, by its letter.</summary>
    public static string Help(char letter) => letter switch
    {
        'L' => StringTable.ReurbLotHelp(),
        _ => throw new ArgumentOutOfRangeException(nameof(letter)),
    };
}
