namespace JalteTia.Core.Model;

/// <summary>
/// Estilo de texto do DWG do usuário que todos os
/// textos injetados (DIMLDRBLKLDR, rampa, plano, descarte, BIM)
/// passam a referenciar, para responderem ao aliança "Letra" e
/// serem codificados como fonte Unicode em qualquer configuração
/// do AutoCAD. O que era REFERENCIADO (FontFile etc.) não é
/// alterado: nunca se cria nem sobrepõe um estilo do usuário.
/// </summary>
public sealed class TextStyle
{
    /// <summary>
    /// The name is fixed for the style's lifetime and is what ToString returns.
    /// </summary>
    public TextStyle(string name)
    {
        Name = name;
    }

    public string Name { get; }
    /// <summary>
    /// New styles default to an SHX font, so IsShx is true until FontFile or TrueTypeFamily is
    /// changed.
    /// </summary>
    public string FontFile { get; set; } = "romans.shx";
    public string BigFontFile { get; set; } = string.Empty;
    public string TrueTypeFamily { get; set; } = string.Empty;
    /// <summary>
    /// Zero here is a valid value, not a missing one, since the property has no default besides
    /// zero.
    /// </summary>
    public double FixedHeight { get; set; }
    public double WidthFactor { get; set; } = 1.0;
    public double ObliqueAngle { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool IsBackward { get; set; }
    public bool IsUpsideDown { get; set; }
    public bool IsVertical { get; set; }

    /// <summary>
    /// Estilo EMBUTIDO E FECHADO na cópia (nfApp_txt): espelho do
    /// STANDARD de um .dwg dentro do arquivo nos campos que o
    /// motor reconhece. Nunca é inserido como símbolo no DWG do
    /// usuário; durante o mergesym seu nome é mapeado para o estilo
    /// Standard do DWG destino (registrado só se faltar).
    /// </summary>
    public bool IsInline { get; init; }

    /// <summary>
    /// A font file with no extension counts as SHX only when no TrueType family is set; "arial.ttf"
    /// is not SHX, while "txt" with an empty family is.
    /// </summary>
    public bool IsShx =>
        FontFile.EndsWith(".shx", System.StringComparison.OrdinalIgnoreCase)
        || (!FontFile.Contains('.', System.StringComparison.Ordinal)
            && string.IsNullOrEmpty(TrueTypeFamily));

    /// <summary>Cópia (ex.: forçar o Standard em modo CompatTextStyles).</summary>
    public void CopyFrom(TextStyle from)
    {
        // Name and IsInline are deliberately left out, so the target keeps its identity and only
        // takes on the source's appearance.
        FontFile = from.FontFile;
        BigFontFile = from.BigFontFile;
        TrueTypeFamily = from.TrueTypeFamily;
        FixedHeight = from.FixedHeight;
        WidthFactor = from.WidthFactor;
        ObliqueAngle = from.ObliqueAngle;
        Bold = from.Bold;
        Italic = from.Italic;
        IsBackward = from.IsBackward;
        IsUpsideDown = from.IsUpsideDown;
        IsVertical = from.IsVertical;
    }

    public override string ToString() => Name;
}
