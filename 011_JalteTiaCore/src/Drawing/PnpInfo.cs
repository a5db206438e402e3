using JalteTia.Core.Model;

namespace JalteTia.Core.Drawing;

/// <summary>
/// What a plan drawn natively into a drawing's paper space uses: the plot device of its sheets,
/// the sheet that stands in for a size the ABNT series lacks, the plan font's family and files,
/// and the solid fill pattern's name.
/// </summary>
public static class PnpInfo
{
    /// <summary>The sheets plot to PDF.</summary>
    public const string SkiaPdfDevice = PageSetup.PdfDevice;

    /// <summary>The ABNT sheet used when a plan's page matches none of the series (the lot page, A3).</summary>
    public const string FolhaNnnn = "A3";

    /// <summary>The plan font.</summary>
    public const string FontFamilyName = "Poppins";
    public const string FontRegularFileName = "Poppins-Regular.ttf";
    public const string FontBoldFileName = "Poppins-Bold.ttf";
    public const string FontItalicFileName = "Poppins-Italic.ttf";
    public const string FontBoldItalicFileName = "Poppins-BoldItalic.ttf";

    /// <summary>The predefined solid hatch pattern.</summary>
    public const string PatternSolid = "SOLID";
}
