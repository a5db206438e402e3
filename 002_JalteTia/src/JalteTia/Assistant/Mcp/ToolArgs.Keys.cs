using Localization;

namespace JalteTia.Assistant.Mcp;

// Argument names more than one tool or caller shares: the entity list, the text style, and the
// parcel rules the block-building tool reads (in the order of its parameters block).
public sealed partial class ToolArgs
{
    public const string Handles = "handles";
    public static string StyleKey => StringTable.StyleKey();
    public static string Regime => StringTable.alQ();
    public static string AreaCapHa => StringTable.Kr();
    public static string Font => StringTable.alx();
    public static string Area => StringTable.alY();
    public static string Depth => StringTable.abb();
    public static string Road => StringTable.aly();
    public static string Block => StringTable.alZ();
    public static string CornerRadius => StringTable.alz();
    public static string PublicMin => StringTable.aMA();
    public static string GreenMin => StringTable.aMa();
    public static string InstitutionalMin => StringTable.aMB();
    public static string GreenAppMax => StringTable.aMb();
    public static string RegimeStyle => StringTable.aMC();
    public static string SidewalkEnabled => StringTable.aMc();
}
