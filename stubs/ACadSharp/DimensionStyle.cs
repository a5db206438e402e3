// Stands in for ACadSharp.Tables.DimensionStyle: the dimension variables of one style (DIMxxx), each with its DXF group code.
namespace ACadSharp.Tables;

/// <summary>A dimension style.</summary>
public class DimensionStyle : TableEntry
{
    public const string DefaultName = "Standard";
    public DimensionStyle(string name) : base(name) { }
    public static DimensionStyle Default => new(DefaultName);
    public override string ObjectName => "DIMSTYLE";

    /// <summary>
    /// Only the dimension variables listed here exist in this stub, whereas ACadSharp's
    /// DimensionStyle also carries later ones such as DIMFXL, DIMJOGANG, DIMTFILL and DIMARCSYM.
    /// </summary>
    public string PostFix { get; set; } = "<>";                     // DIMPOST 3
    public string AlternateDimensioningSuffix { get; set; } = "[]"; // DIMAPOST 4
    public double ScaleFactor { get; set; } = 1;                    // DIMSCALE 40
    public double ArrowSize { get; set; } = 0.18;                   // DIMASZ 41
    public double ExtensionLineOffset { get; set; } = 0.0625;       // DIMEXO 42
    public double DimensionLineIncrement { get; set; } = 0.38;      // DIMDLI 43
    public double ExtensionLineExtension { get; set; } = 0.18;      // DIMEXE 44
    public double Rounding { get; set; }                            // DIMRND 45
    public double DimensionLineExtension { get; set; }              // DIMDLE 46
    public double PlusTolerance { get; set; }                       // DIMTP 47
    public double MinusTolerance { get; set; }                      // DIMTM 48
    public double TextHeight { get; set; } = 0.18;                  // DIMTXT 140
    public double CenterMarkSize { get; set; } = 0.09;              // DIMCEN 141
    public double TickSize { get; set; }                            // DIMTSZ 142
    public double AlternateUnitScaleFactor { get; set; } = 25.4;    // DIMALTF 143
    public double LinearScaleFactor { get; set; } = 1;              // DIMLFAC 144
    public double TextVerticalPosition { get; set; }                // DIMTVP 145
    public double ToleranceScaleFactor { get; set; } = 1;           // DIMTFAC 146
    public double DimensionLineGap { get; set; } = 0.09;            // DIMGAP 147
    public double AlternateUnitRounding { get; set; }               // DIMALTRND 148
    public bool GenerateTolerances { get; set; }                    // DIMTOL 71
    public bool LimitsGeneration { get; set; }                      // DIMLIM 72
    public bool TextInsideHorizontal { get; set; } = true;          // DIMTIH 73
    public bool TextOutsideHorizontal { get; set; } = true;         // DIMTOH 74
    public bool SuppressFirstExtensionLine { get; set; }            // DIMSE1 75
    public bool SuppressSecondExtensionLine { get; set; }           // DIMSE2 76
    public short TextVerticalAlignment { get; set; }                // DIMTAD 77
    public short ZeroHandling { get; set; }                         // DIMZIN 78
    public short AngularZeroHandling { get; set; }                  // DIMAZIN 79
    public bool AlternateUnitDimensioning { get; set; }             // DIMALT 170
    public short AlternateUnitDecimalPlaces { get; set; } = 2;      // DIMALTD 171
    public bool TextOutsideExtensions { get; set; }                 // DIMTOFL 172
    public bool SeparateArrowBlocks { get; set; }                   // DIMSAH 173
    public bool TextInsideExtensions { get; set; }                  // DIMTIX 174
    public bool SuppressOutsideExtensions { get; set; }             // DIMSOXD 175
    public Color DimensionLineColor { get; set; } = Color.ByBlock;  // DIMCLRD 176
    public Color ExtensionLineColor { get; set; } = Color.ByBlock;  // DIMCLRE 177
    public Color TextColor { get; set; } = Color.ByBlock;           // DIMCLRT 178
    public short AngularDimensionDecimalPlaces { get; set; }        // DIMADEC 179
    public short LinearUnitFormat { get; set; } = 2;                // DIMLUNIT 277
    public short DecimalPlaces { get; set; } = 4;                   // DIMDEC 271
    public short ToleranceDecimalPlaces { get; set; } = 4;          // DIMTDEC 272
    public short AlternateUnitFormat { get; set; } = 2;             // DIMALTU 273
    public short AngularUnit { get; set; }                          // DIMAUNIT 275
    public char DecimalSeparator { get; set; } = '.';               // DIMDSEP 278
    public short TextMovement { get; set; }                         // DIMTMOVE 279
    public short TextHorizontalAlignment { get; set; }              // DIMJUST 280
    public bool SuppressFirstDimensionLine { get; set; }            // DIMSD1 281
    public bool SuppressSecondDimensionLine { get; set; }           // DIMSD2 282
    public short DimensionFit { get; set; } = 3;                    // DIMATFIT 289
    public bool CursorUpdate { get; set; }                          // DIMUPT 288
    public TextStyle Style { get; set; }                            // DIMTXSTY 340
    public BlockRecord LeaderArrow { get; set; }                    // DIMLDRBLK 341
    public BlockRecord ArrowBlock { get; set; }                     // DIMBLK 342
    public BlockRecord DimArrow1 { get; set; }                      // DIMBLK1 343
    public BlockRecord DimArrow2 { get; set; }                      // DIMBLK2 344
    public LineType LineType { get; set; }                          // DIMLTYPE 345
    public LineType LineTypeExt1 { get; set; }                      // DIMLTEX1 346
    public LineType LineTypeExt2 { get; set; }                      // DIMLTEX2 347
    public LineWeightType DimensionLineWeight { get; set; } = LineWeightType.ByBlock;  // DIMLWD 371
    public LineWeightType ExtensionLineWeight { get; set; } = LineWeightType.ByBlock;  // DIMLWE 372
}
