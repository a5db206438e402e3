using ACadSharp.Objects;
using JalteTia.Core.Model;

namespace CadConversion;

/// <summary>Copies page setups between ACadSharp plot settings and the model's <see cref="PageSetup"/>.</summary>
internal static class PageSetupMapper
{
    public static void LoadPageSetup(PlotSettings source, PageSetup target)
    {
        target.Name = source.PageName ?? string.Empty;
        // An empty printer name maps to PageSetup.NoDevice. SavePageSetup writes Device back
        // unchanged.
        target.Device = string.IsNullOrEmpty(source.SystemPrinterName) ? PageSetup.NoDevice : source.SystemPrinterName;
        // Paper name and size keep the target's current values unless the source gives a non-empty
        // name or positive sizes.
        if (!string.IsNullOrEmpty(source.PaperSize)) target.PaperName = source.PaperSize;
        if (source.PaperWidth > 0) target.PaperWidth = source.PaperWidth;
        if (source.PaperHeight > 0) target.PaperHeight = source.PaperHeight;
        target.MarginLeft = source.UnprintableMargins.Left;
        target.MarginBottom = source.UnprintableMargins.Bottom;
        target.MarginRight = source.UnprintableMargins.Right;
        target.MarginTop = source.UnprintableMargins.Top;
        // These casts carry numeric values across unchanged, so the model's enums must share
        // ACadSharp's numbering.
        target.Rotation = (int)source.PaperRotation;
        target.Inches = source.PaperUnits == PlotPaperUnits.Inches;
        target.Area = (PlotArea)(int)source.PlotType;
        target.OriginX = source.PlotOrigin.X;
        target.OriginY = source.PlotOrigin.Y;
        // Numerator is paper units and denominator is drawing units. For example, 1 and 100 mean
        // one paper unit per 100 drawing units.
        target.PaperUnits = source.NumeratorScale;
        target.DrawingUnits = source.DenominatorScale;
        target.StandardScaleType = source.StandardScale;
        target.StandardScale = source.ScaleFactor;
        target.StyleSheet = source.StyleSheet ?? string.Empty;
        target.ViewName = source.PlotViewName ?? string.Empty;
        target.WindowMinX = source.WindowLowerLeft.X;
        target.WindowMinY = source.WindowLowerLeft.Y;
        target.WindowMaxX = source.WindowUpperRight.X;
        target.WindowMaxY = source.WindowUpperRight.Y;
        target.Flags = (int)source.Flags;
    }

    public static void SavePageSetup(PageSetup source, PlotSettings target)
    {
        target.PageName = source.Name;
        target.SystemPrinterName = source.Device;
        target.PaperSize = source.PaperName;
        target.PaperWidth = source.PaperWidth;
        target.PaperHeight = source.PaperHeight;
        target.UnprintableMargins = new PaperMargin { Left = source.MarginLeft, Bottom = source.MarginBottom, Right = source.MarginRight, Top = source.MarginTop };
        // Masking with 3 keeps rotation in 0 to 3. For example, 5 becomes 1.
        target.PaperRotation = (PlotRotation)(source.Rotation & 3);
        target.PaperUnits = source.Inches ? PlotPaperUnits.Inches : PlotPaperUnits.Millimeters;
        target.PlotType = (PlotType)(int)source.Area;
        target.PlotOrigin = new CSMath.XY(source.OriginX, source.OriginY);
        target.NumeratorScale = source.PaperUnits;
        target.DenominatorScale = source.DrawingUnits;
        target.StandardScale = (short)source.StandardScaleType;
        target.ScaleFactor = source.StandardScale;
        // Strings are written as given, whereas loading turns a null StyleSheet or view name into
        // an empty string.
        target.StyleSheet = source.StyleSheet;
        target.PlotViewName = source.ViewName;
        target.WindowLowerLeft = new CSMath.XY(source.WindowMinX, source.WindowMinY);
        target.WindowUpperRight = new CSMath.XY(source.WindowMaxX, source.WindowMaxY);
        target.Flags = (PlotFlags)source.Flags;
    }
}
