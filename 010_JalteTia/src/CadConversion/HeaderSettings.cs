using System.Runtime.CompilerServices;
using ACadSharp;
using ACadSharp.Header;
using JalteTia.IO;

namespace CadConversion;

/// <summary>Header values a new drawing starts with, and the header clean-up around reading and writing.</summary>
internal static class HeaderSettings
{
    /// <summary>Line weights a header held before <see cref="NormalizeHeader"/> moved them to a DWG weight.</summary>
    private static readonly ConditionalWeakTable<CadHeader, StrongBox<LineWeightType>> savedLineWeights = new();

    /// <summary>Units of a new drawing: millimetres and metric, or inches and imperial.</summary>
    public static void ApplyDefaults(CadHeader header, bool imperial)
    {
        header.MeasurementUnits = imperial ? MeasurementUnits.English : MeasurementUnits.Metric;
        header.InsUnits = imperial ? ACadSharp.Types.Units.UnitsType.Inches : ACadSharp.Types.Units.UnitsType.Millimeters;
        header.TextHeightDefault = imperial ? 0.2 : 2.5;
        header.ModelSpaceLimitsMax = imperial ? new CSMath.XY(12, 9) : new CSMath.XY(420, 297);
        header.CreateDateTime = DateTime.Now;
        header.UpdateDateTime = header.CreateDateTime;
    }

    /// <summary>
    /// Header values the reader passes over are taken from the file itself. The DXF reader stand-in
    /// reads every header variable the converter uses, so nothing is left to take.
    /// </summary>
    public static void ApplyHeaderOverrides(string path, CadDocument document)
    {
    }

    /// <summary>
    /// Before a write: current table names that name no entry fall back to the defaults, and for DWG
    /// a current line weight outside the DWG weights is moved to the nearest one (kept for
    /// <see cref="RestoreLineWeight"/>).
    /// </summary>
    public static void NormalizeHeader(CadHeader header, CadFileKind kind)
    {
        CadDocument document = header.Document;
        if (document is not null)
        {
            if (!document.Layers.Contains(header.CurrentLayerName)) header.CurrentLayerName = ACadSharp.Tables.Layer.DefaultName;
            if (!document.TextStyles.Contains(header.CurrentTextStyleName)) header.CurrentTextStyleName = ACadSharp.Tables.TextStyle.DefaultName;
            if (!document.DimensionStyles.Contains(header.CurrentDimensionStyleName)) header.CurrentDimensionStyleName = ACadSharp.Tables.DimensionStyle.DefaultName;
            if (!document.LineTypes.Contains(header.CurrentLineTypeName)) header.CurrentLineTypeName = ACadSharp.Tables.LineType.ByLayerName;
        }
        header.UpdateDateTime = DateTime.Now;
        if (kind != CadFileKind.Dwg) return;
        LineWeightType weight = header.CurrentEntityLineWeight;
        if (Enum.IsDefined(weight)) return;
        savedLineWeights.AddOrUpdate(header, new StrongBox<LineWeightType>(weight));
        header.CurrentEntityLineWeight = Enum.GetValues<LineWeightType>().Where(w => w >= 0)
            .OrderBy(w => Math.Abs((int)w - (int)weight)).First();
    }

    /// <summary>Puts back the current line weight <see cref="NormalizeHeader"/> moved, if it moved one.</summary>
    public static void RestoreLineWeight(CadHeader header)
    {
        if (savedLineWeights.TryGetValue(header, out StrongBox<LineWeightType>? saved))
        {
            header.CurrentEntityLineWeight = saved.Value;
            savedLineWeights.Remove(header);
        }
    }
}
