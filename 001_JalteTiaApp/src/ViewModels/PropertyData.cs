/*
 * Turns property-panel rows into small drawn samples and hover tips. PropertySamples.KindOf maps a
 * field name to a list kind. For then takes that kind, the row's text and an optional context
 * (document, layer, background) and passes them to a color, line-weight or line-type helper,
 * giving null when nothing should be drawn. PropertyTips.Describe first looks a row name up in a
 * case-insensitive table, then falls back to ordered prefix, suffix and substring rules. The only
 * shared state is that table, which is filled once at static initialization and only read
 * afterwards.
 */
using System;
using System.Collections.Generic;

using JalteTia.Assistant;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace JalteTia.App.ViewModels;

//属性面板上的样板与提示文字集中放在这里。
/// <summary>属性面板值样板的种类</summary>
public enum PropertySampleKind
{
    /// <summary>没有样板框</summary>
    None,
    /// <summary>纯色框</summary>
    Color,
    /// <summary>ByLayer 样板</summary>
    ByLayer,
    /// <summary>ByBlock 样板</summary>
    ByBlock,
    /// <summary>颜色选择轮</summary>
    ColorWheel,
    /// <summary>线型：样板框内画出该线型的虚线</summary>
    LineType,
    /// <summary>线宽：按毫米画出粗细</summary>
    LineWeight,
    /// <summary>按图层取色的样板</summary>
    LayerByColor,
    /// <summary>按块取色的样板</summary>
    BlockByColor,
}
/// <summary>属性面板上彩框的取值；记录用值相等来比较</summary>
/// <param name="Kind">样板的种类</param>
public sealed record PropertySampleInfo(PropertySampleKind Kind)
{
    /// <summary>样板的颜色；种类为 <see cref="PropertySampleKind.Color" /> 时用</summary>
    public Avalonia.Media.Color Fill { get; init; }

    /// <summary>样板是不是画成对半（索引色 7 时）</summary>
    public bool Split { get; init; }

    /// <summary>线宽样板的粗细（毫米）；种类为 <see cref="PropertySampleKind.LineWeight" /> 时用</summary>
    public double Millimeters { get; init; }

    /// <summary>线型样板的虚线节奏；种类为 <see cref="PropertySampleKind.LineType" /> 时用</summary>
    public IReadOnlyList<double> Pattern { get; init; } = [];
}
/// <summary>属性面板给一行算样板时要知道的情况；记录用值相等来比较</summary>
/// <param name="Document">所在的文档</param>
/// <param name="Layer">这个元素所在的图层</param>
/// <param name="DarkBackground">背景是深色</param>
/// <param name="Interactive">行是否可交互</param>
/// <param name="Report">报告一条消息；可为空</param>
public sealed record PropertyRowContext(
    Document? Document,
    Layer? Layer,
    bool DarkBackground = true,
    bool Interactive = false,
    Action<string>? Report = null);
/// <summary>把属性行算成它的样板</summary>
public static class PropertySamples
{
    /// <summary>按字段名判断它的取值画成哪种样板；不认得的名字为 Plain。</summary>
    public static PropertyListKind KindOf(string field) => field switch
    {
        Property.Layer => PropertyListKind.Layer,
        Property.Color => PropertyListKind.Color,
        { } name when name.StartsWith("Color ", System.StringComparison.Ordinal) => PropertyListKind.Color,
        { } name when name.StartsWith(Property.LineType, System.StringComparison.Ordinal) => PropertyListKind.LineType,
        { } name when name.StartsWith(Property.LineWeight, System.StringComparison.Ordinal)
                  || name.StartsWith("Lineweight ", System.StringComparison.Ordinal) => PropertyListKind.LineWeight,
        _ => PropertyListKind.Plain,
    };

    /// <summary>算一行的样板；不是这种取值或不用画样板时给 null。ByLayer 颜色按图层的颜色画。</summary>
    public static PropertySampleInfo? For(PropertyListKind kind, string text, PropertyRowContext? context)
    {
        switch (kind)
        {
            case PropertyListKind.Color:
                // With no context, the layer is null and the background counts as dark.
                return ColorSample(text, context?.Layer, context?.DarkBackground ?? true);
            case PropertyListKind.LineWeight:
                // Text that does not parse gets no sample. A parsed value that is zero or negative
                // is drawn at 0 mm, so only positive weights get a visible thickness.
                return LineWeight.TryParse(text, out var lw)
                    ? new PropertySampleInfo(PropertySampleKind.LineWeight)
                    {
                        Millimeters = lw.Value > 0 ? lw.Millimeters : 0,
                    }
                    : null;
            case PropertyListKind.LineType:
                // A null context gives a null document, so the line-type lookup is skipped and the
                // pattern comes out empty.
                return LineTypeSample(text, context?.Document);
            // Layer, Plain and any other kind get no sample.
            default:
                return null;
        }
    }

    private static PropertySampleInfo? ColorSample(string text, Layer? layer, bool darkBackground)
    {
        // The wheel value is checked before parsing, so it yields a wheel sample instead of going
        // through color parsing.
        if (text == PropertyValues.ColorWheel) return new PropertySampleInfo(PropertySampleKind.ColorWheel);
        // Text that is not a color gives null rather than a blank sample.
        if (!PropertyPalette.TryParseColor(text, out var color)) return null;

        // ByLayer is resolved only when the layer's own color is concrete. A layer that is itself
        // ByLayer or ByBlock falls through to the white sample below.
        if (color.Method == ColorMethod.ByLayer && layer is not null
            && !layer.Color.IsByLayer && !layer.Color.IsByBlock)
        {
            // The layer color is converted with the background flag, unlike the plain color below,
            // which uses the parameterless ToRgb.
            var rgb = layer.Color.ToRgb(darkBackground);
            return new PropertySampleInfo(PropertySampleKind.Color)
            {
                Fill = Avalonia.Media.Color.FromRgb(rgb.R, rgb.G, rgb.B),
            };
        }

        // Reached by ByBlock, and by ByLayer when there is no layer or the layer color cannot be
        // resolved. Both draw as white.
        if (color.Method is ColorMethod.ByLayer or ColorMethod.ByBlock)
            return new PropertySampleInfo(PropertySampleKind.Color) { Fill = Avalonia.Media.Colors.White };

        var c = color.ToRgb();
        // Split is set only for index color 7. For example, an index 7 color gets Split true,
        // while an RGB color with the same components gets false.
        return new PropertySampleInfo(PropertySampleKind.Color)
        {
            Fill = Avalonia.Media.Color.FromRgb(c.R, c.G, c.B),
            Split = color.Method == ColorMethod.Index && color.Index == 7,
        };
    }

    private static PropertySampleInfo? LineTypeSample(string text, Document? document)
    {
        // Trimming means text made only of spaces becomes empty and gets no sample.
        var name = text.Trim();
        if (name.Length == 0 || name == PropertyValues.Default) return null;

        // ByLayer and ByBlock names get an empty pattern. Otherwise the name is looked up in the
        // document's line types, and only a non-continuous type supplies its pattern. A continuous
        // type or a null lookup result gives an empty pattern.
        IReadOnlyList<double> pattern =
            (name == LineType.ByLayerName || name == LineType.ByBlockName) ? []
            : document?.LineTypes[name] is { IsContinuous: false } type ? type.Pattern
            : [];
        // Unlike an empty or default name, an unresolved name still returns a LineType sample,
        // just with no pattern.
        return new PropertySampleInfo(PropertySampleKind.LineType) { Pattern = pattern };
    }
}
/// <summary>属性面板上的提示</summary>
public static class PropertyTips
{
    /// <summary>
    /// Keys compare case-insensitively, so "color 1" finds the "Color 1" entry. Most of the
    /// fallback rules in Describe compare case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, string> Known = new(System.StringComparer.OrdinalIgnoreCase)
    {
        [Property.Color] = Prompt.Indexes.PropColor,
        [Property.Layer] = Prompt.Indexes.PropLayer,
        ["Color 1"] = Prompt.Indexes.PropColorDim1,
        ["Color 2"] = Prompt.Indexes.PropColorDim2,
        [Property.LineType] = Prompt.Indexes.PropLineType,
        [Property.LtScale] = Prompt.Indexes.PropLtScale,
        [Property.LineWeight] = Prompt.Indexes.PropLineWeight,
        ["Lineweight 1"] = Prompt.Indexes.PropLineWeightDim1,
        ["Lineweight 2"] = Prompt.Indexes.PropLineWeightDim2,
        ["Padding scale"] = Prompt.Indexes.PropPadScale,
        [Property.PlotStyle] = Prompt.Indexes.PropPlotStyle,
        [Property.Visible] = Prompt.Indexes.PropVisible,
        ["Background mask"] = Prompt.Indexes.PropBckMask,
        ["Hatch name"] = Prompt.Indexes.PropHatchName,
        ["Hatch background color"] = Prompt.Indexes.PropBckColor,
        ["Hatch color 1"] = Prompt.Indexes.PropHatchColor1,
        ["Hatch scale"] = Prompt.Indexes.PropHatchScale,
        ["Gradient 1"] = Prompt.Indexes.PropGradient1,
        ["Gradient 2"] = Prompt.Indexes.PropGradient2,
        ["Gradient angle"] = Prompt.Indexes.PropGradAng,
        [Property.Radius] = Prompt.Indexes.PropRadius,
        [Property.Perimeter] = Prompt.Indexes.PropPerimeter,
        [Property.Length] = Prompt.Indexes.PropLength,
        [Property.Text] = Prompt.Indexes.PropText,
        [Property.Angle] = Prompt.Indexes.PropAngle,
        ["Linter name"] = Prompt.Indexes.PropLinterName,
        ["Display as"] = Prompt.Indexes.PropDisplayAs,
        [Property.MarkLayer] = Prompt.Indexes.PropMarkLayer,
        ["3D lighting"] = Prompt.Indexes.Prop3DLight,
        ["Bleed seed scale"] = Prompt.Indexes.PropBleedSeedScale,
        ["Shading boundary"] = Prompt.Indexes.PropShadeBoundary,
        ["Shading procedural"] = Prompt.Indexes.PropShadeProcedural,
    };

    /// <summary>按行名给提示；不认得的名字给 null。</summary>
    public static string? Describe(string name)
    {
        // An exact table hit wins before any pattern rule runs.
        if (Known.TryGetValue(name, out var tip)) return tip;
        // The kinds are tried in this order, and the first one found at either end of the name
        // decides the tip.
        foreach (var kind in (string[])["LAYER", "LTYPE", "STYLE"])
        {
            // The kind must be a whole, case-sensitive word at the start or end. For example,
            // "Nonstandard LTYPE" matches LTYPE by its suffix, while "ltype x" matches nothing.
            if (name.StartsWith(kind + " ", System.StringComparison.Ordinal)
                || name.EndsWith(" " + kind, System.StringComparison.Ordinal))
            {
                // The prefix checks run in order, and each builds its tip as a leading index, then
                // the kind, then a trailing index.
                if (name.StartsWith(Property.Set, System.StringComparison.Ordinal)) return Prompt.Indexes.PropDelVu + kind + Prompt.Indexes.PropDelVs;
                if (name.StartsWith(Property.Nonstandard, System.StringComparison.Ordinal)) return Prompt.Indexes.PropNonstd + kind + Prompt.Indexes.PropNonstd2;
                if (name.StartsWith(Property.Illegal, System.StringComparison.Ordinal)) return Prompt.Indexes.PropNonstd + kind + Prompt.Indexes.PropBadnameName2;
                // A name that has the kind word but none of the three prefixes gets this tip.
                return Prompt.Indexes.PropIllegalName + kind + Prompt.Indexes.PropIllegalName2;
            }
        }
        // Checked only after the kind rules. So "Block LAYER" is caught above by its " LAYER"
        // suffix and never reaches the count tip.
        if (name.StartsWith("Block ", System.StringComparison.Ordinal) || name.EndsWith(" Set", System.StringComparison.Ordinal)
            || name.Contains("points count", System.StringComparison.OrdinalIgnoreCase))
            return Prompt.Indexes.PropCountSets;
        // XData and XRef prefixes share a single tip.
        if (name.StartsWith(Property.XData, System.StringComparison.Ordinal) || name.StartsWith(Property.XRef, System.StringComparison.Ordinal))
            return Prompt.Indexes.PropXrefSel;
        // This and the following substring checks ignore case and run in order. A name containing
        // both "symbol" and "attribute" therefore gets the block-name tip.
        if (name.Contains("hyperlink", System.StringComparison.OrdinalIgnoreCase))
            return Prompt.Indexes.PropHyper;
        if (name.Contains("symbol", System.StringComparison.OrdinalIgnoreCase) || name.Contains("blockname", System.StringComparison.OrdinalIgnoreCase))
            return Prompt.Indexes.PropBlkNameTip;
        if (name.Contains("attribute", System.StringComparison.OrdinalIgnoreCase))
            return Prompt.Indexes.PropAttrCount;
        // Reached only when neither the table nor any rule matched.
        return null;
    }
}
