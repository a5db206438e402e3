/*
 * Declares three sets of string constants, Property, PropertyValues and Prompt.Indexes, where each
 * constant's value is its own identifier. For example, Property.Layer is "Layer" and
 * Prompt.Indexes.PropLayer is "PropLayer". Because they are const, their values are folded into
 * every use at compile time, and they can serve as switch case labels or attribute arguments. No
 * value repeats across the three classes, so a string found in one set never matches a constant of
 * another.
 */
namespace JalteTia.App.ViewModels;

// Hidden-string tables the property panel's samples and tips read (no slice of them is in the source): each returns its own name; nothing is decoded here.
internal static class Property
{
    public const string Angle = nameof(Angle);
    public const string Color = nameof(Color);
    /// <summary>
    /// Illegal and Nonstandard give just their own words. The longer keys with those words, such as
    /// PropIllegalName, live in Prompt.Indexes.
    /// </summary>
    public const string Illegal = nameof(Illegal);
    public const string Layer = nameof(Layer);
    public const string Length = nameof(Length);
    public const string LineType = nameof(LineType);
    public const string LineWeight = nameof(LineWeight);
    public const string LtScale = nameof(LtScale);
    public const string MarkLayer = nameof(MarkLayer);
    public const string Nonstandard = nameof(Nonstandard);
    public const string Perimeter = nameof(Perimeter);
    public const string PlotStyle = nameof(PlotStyle);
    public const string Radius = nameof(Radius);
    /// <summary>
    /// Set is the short string "Set". As a const, it can label a case in a switch over row names.
    /// </summary>
    public const string Set = nameof(Set);
    public const string Text = nameof(Text);
    public const string Visible = nameof(Visible);
    public const string XData = nameof(XData);
    public const string XRef = nameof(XRef);
}

/// <summary>
/// Its two values, "ColorWheel" and "Default", match no Property constant, so a caller testing a
/// string against both classes can tell which set it came from.
/// </summary>
internal static class PropertyValues
{
    public const string ColorWheel = nameof(ColorWheel);
    public const string Default = nameof(Default);
}

/// <summary>
/// Declares no constants of its own; callers reach the keys through the nested class, as in
/// Prompt.Indexes.PropAngle.
/// </summary>
internal static class Prompt
{
    /// <summary>
    /// Every value here begins with "Prop", so none equals a Property constant. For example,
    /// PropAngle gives "PropAngle", never "Angle".
    /// </summary>
    internal static class Indexes
    {
        public const string Prop3DLight = nameof(Prop3DLight);
        public const string PropAngle = nameof(PropAngle);
        public const string PropAttrCount = nameof(PropAttrCount);
        public const string PropBadnameName2 = nameof(PropBadnameName2);
        public const string PropBckColor = nameof(PropBckColor);
        public const string PropBckMask = nameof(PropBckMask);
        public const string PropBleedSeedScale = nameof(PropBleedSeedScale);
        public const string PropBlkNameTip = nameof(PropBlkNameTip);
        public const string PropColor = nameof(PropColor);
        /// <summary>
        /// Keys that differ only by a trailing digit are distinct strings, as with PropColorDim1
        /// and PropColorDim2 or PropIllegalName and PropIllegalName2. Picking the wrong one yields
        /// a different key, not the same value.
        /// </summary>
        public const string PropColorDim1 = nameof(PropColorDim1);
        public const string PropColorDim2 = nameof(PropColorDim2);
        public const string PropCountSets = nameof(PropCountSets);
        public const string PropDelVs = nameof(PropDelVs);
        public const string PropDelVu = nameof(PropDelVu);
        public const string PropDisplayAs = nameof(PropDisplayAs);
        public const string PropGradAng = nameof(PropGradAng);
        public const string PropGradient1 = nameof(PropGradient1);
        public const string PropGradient2 = nameof(PropGradient2);
        public const string PropHatchColor1 = nameof(PropHatchColor1);
        public const string PropHatchName = nameof(PropHatchName);
        public const string PropHatchScale = nameof(PropHatchScale);
        public const string PropHyper = nameof(PropHyper);
        public const string PropIllegalName = nameof(PropIllegalName);
        public const string PropIllegalName2 = nameof(PropIllegalName2);
        public const string PropLayer = nameof(PropLayer);
        public const string PropLength = nameof(PropLength);
        public const string PropLineType = nameof(PropLineType);
        public const string PropLineWeight = nameof(PropLineWeight);
        public const string PropLineWeightDim1 = nameof(PropLineWeightDim1);
        public const string PropLineWeightDim2 = nameof(PropLineWeightDim2);
        public const string PropLinterName = nameof(PropLinterName);
        public const string PropLtScale = nameof(PropLtScale);
        public const string PropMarkLayer = nameof(PropMarkLayer);
        public const string PropNonstd = nameof(PropNonstd);
        public const string PropNonstd2 = nameof(PropNonstd2);
        public const string PropPadScale = nameof(PropPadScale);
        public const string PropPerimeter = nameof(PropPerimeter);
        public const string PropPlotStyle = nameof(PropPlotStyle);
        public const string PropRadius = nameof(PropRadius);
        public const string PropShadeBoundary = nameof(PropShadeBoundary);
        public const string PropShadeProcedural = nameof(PropShadeProcedural);
        public const string PropText = nameof(PropText);
        public const string PropVisible = nameof(PropVisible);
        public const string PropXrefSel = nameof(PropXrefSel);
    }
}
