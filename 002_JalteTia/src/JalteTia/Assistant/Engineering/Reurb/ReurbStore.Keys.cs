using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbStore
{
    /// <summary>The area record under the name the street code reads.</summary>
    public const string AreaKey = AreaRecord;

    /// <summary>The crossing record under the name the street code reads.</summary>
    public const string CrossingKey = CrossingRecord;

    /// <summary>On a hatch drawn for a street: the handle of the street it was generated for.</summary>
    public const string GeneratedKey = "UMB_REURB_HACHURA_VIA";

    /// <summary>On a generated street hatch: the signature of the outline it was made from, to skip redrawing an unchanged one.</summary>
    public const string HatchKey = "UMB_REURB_HACHURA_ASSINATURA";

    /// <summary>The area kind of a private plot.</summary>
    public const string KindPlot = "privativa";

    /// <summary>The kind (and so the layer) an area gets when nothing names another: the public street.</summary>
    public const string DefaultLayer = ReurbLotType.Public;

    /// <summary>The text style of the marks Reurb writes: the lot labels' own.</summary>
    public const string TextStyle = LotLabeling.StyleName;

    /// <summary>The seal text of a missing-confrontant mark on a lot side (the perimeter's are "P" and the side number).</summary>
    public const string LotOwner = "L";
}
