using StringTable = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The wording of the street organizer: names, the crossing owner's reasons and the migration summary.</summary>
public static partial class ReurbText
{
    /// <summary>The name of a street that has none.</summary>
    public static string Unnamed => StringTable.UnnamedStreet();

    /// <summary>The drawing mode of a street area generated from the axes (<see cref="ReurbAreaData.Generated"/>).</summary>
    public static string GeneratedDrawing => StringTable.GeneratedDrawing();

    /// <summary>Appended to a street name that keeps holes.</summary>
    public const string HasHoles = " tem vazios internos e foi mantida como está";

    /// <summary>Appended to "name · count" in the migration summary.</summary>
    public const string Overlapping = " polígonos";

    public const string MigrateIntro = "Tipo de via unificado: ";
    public const string StreetDone = "1 rua ajustada";
    public const string StreetsDone = " ruas ajustadas";
    public const string End = ".";

    /// <summary>The crossing owner was chosen by the user.</summary>
    public const string DecisionInteractive = "escolhida pelo usuário";

    /// <summary>The street met most squarely through the crossing keeps it.</summary>
    public const string DecisionTransversal = "atravessa o cruzamento em linha mais reta";

    public const string DecisionLonger = "é a via mais longa";
    public const string DecisionAlphabetical = "vem antes na ordem alfabética";

    /// <summary>{0} the wider width, {1} the narrower.</summary>
    public const string DecisionWidths = "é a via mais larga ({0} contra {1})";

    /// <summary>The higher street kind keeps the crossing: "avenida prevalece sobre rua".</summary>
    public static string DecisionTypes(string winner, string loser) => $"{winner} prevalece sobre {loser}";
}
