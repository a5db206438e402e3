using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// The lot-label style a nucleus keeps (<see cref="ReurbNucleus.Label"/>): what
/// <see cref="LotLabelStyle"/> writes, plus the text heights and whether a shared side is
/// measured once. Editable in place, so the style window works on a <see cref="Clone"/>.
/// </summary>
public sealed class ReurbLabelStyle
{
    public string Kind { get; set; } = LotLabelStyle.Simple;
    public string QuadraForm { get; set; } = new LotLabelStyle().QuadraForm;
    public bool Area { get; set; } = true;
    public bool Perimeter { get; set; }
    public bool Quadra { get; set; }
    public bool Occupant { get; set; }
    public bool SquareSign { get; set; } = true;
    public int AreaDecimals { get; set; } = 2;
    public bool ZeroPad { get; set; } = true;
    public int NumberColor { get; set; }
    public int AreaColor { get; set; }
    public bool Sides { get; set; } = true;
    public int SideDecimals { get; set; } = 2;
    public bool SideUnit { get; set; }

    /// <summary>A side shared by two lots is measured once.</summary>
    public bool SharedOnce { get; set; } = true;

    /// <summary>Text heights in paper millimetres; 0 keeps the drawing's default.</summary>
    public double NumberMm { get; set; }
    public double AreaMm { get; set; }
    public double SideMm { get; set; }

    /// <summary>Where <see cref="SaveAsCompany"/> keeps the company's style.</summary>
    public static string CompanyPath => Path.Combine(DocModels.UserFolder, "rotulo-lotes.json");

    /// <summary>The nucleus' style; else the company's saved one; else the default.</summary>
    public static ReurbLabelStyle Of(ReurbNucleus? nucleus)
    {
        if (nucleus?.Label is { } own) return own.Clone();
        var company = File.Exists(CompanyPath) ? ReurbJson.Parse<ReurbLabelStyle>(File.ReadAllText(CompanyPath)) : null;
        return company ?? new ReurbLabelStyle { Quadra = nucleus?.ShowQuadraOnLabel ?? false };
    }

    public ReurbLabelStyle Clone() => (ReurbLabelStyle)MemberwiseClone();

    /// <summary>A copy with another kind and that kind's content defaults; sizes and colours stay.</summary>
    public ReurbLabelStyle WithKind(string kind)
    {
        var d = LotLabelStyle.Of(kind);
        var copy = Clone();
        copy.Kind = d.Kind;
        copy.Area = d.Area;
        copy.Perimeter = d.Perimeter;
        copy.Quadra = d.Quadra;
        return copy;
    }

    public LotLabelStyle ToStyle() => new()
    {
        Kind = Kind, QuadraForm = QuadraForm, Area = Area, Perimeter = Perimeter, Quadra = Quadra,
        Occupant = Occupant, SquareSign = SquareSign, AreaDecimals = AreaDecimals, ZeroPad = ZeroPad,
        NumberColor = NumberColor, AreaColor = AreaColor, Sides = Sides, SideDecimals = SideDecimals, SideUnit = SideUnit,
    };

    /// <summary>Keeps this style as the company's, for nuclei that have none of their own.</summary>
    public void SaveAsCompany()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CompanyPath)!);
        File.WriteAllText(CompanyPath, ReurbJson.Write(this));
    }
}
