// Resource classes the command names, prompts and messages come from. No table in the project holds
// these entries, so each getter returns its own name (a keyed lookup returns its key, a lookup with a
// fallback returns the fallback): command names stay unique and findable.

namespace JalteTia.Editor;

partial class PropertyEdits
{
    /// <summary>
    /// Nested and private, so only PropertyEdits can read these constants. Each value equals its
    /// member name and member names are unique, so every value here is distinct and none collides
    /// as a dictionary key or a switch label. Being const, the values can also serve in case labels
    /// and attribute arguments.
    /// </summary>
    private static class Strings
    {
        /// <summary>
        /// A caption reads exactly as its member name: Angle yields "Angle" and ArrowSize yields
        /// "ArrowSize".
        /// </summary>
        public const string Angle = nameof(Angle);
        public const string ArrowSize = nameof(ArrowSize);
        /// <summary>
        /// ArrowSizeOverrideKey and TextHeightOverrideKey are strings distinct from the ArrowSize
        /// and TextHeight captions, so they can't be mistaken for them.
        /// </summary>
        public const string ArrowSizeOverrideKey = nameof(ArrowSizeOverrideKey);
        /// <summary>
        /// The names ending in Category (Arrows, General, Geometry, Hatch, Misc, Styles, Text) each
        /// give their own name, so seven different group values.
        /// </summary>
        public const string ArrowsCategory = nameof(ArrowsCategory);
        public const string Associative = nameof(Associative);
        public const string Blank = nameof(Blank);
        public const string ByBlock = nameof(ByBlock);
        /// <summary>
        /// ByBlockKeyword and ByBlockKeywordAlt are two different strings, so an exact comparison
        /// against either one is needed to accept both spellings; the ByLayer, Ignore, Outer, Yes
        /// and No keyword pairs are built the same way.
        /// </summary>
        public const string ByBlockKeyword = nameof(ByBlockKeyword);
        public const string ByBlockKeywordAlt = nameof(ByBlockKeywordAlt);
        public const string ByLayer = nameof(ByLayer);
        public const string ByLayerKeyword = nameof(ByLayerKeyword);
        public const string ByLayerKeywordAlt = nameof(ByLayerKeywordAlt);
        /// <summary>
        /// Messages are single words too: CannotMakeAssociative shows as "CannotMakeAssociative",
        /// with no spaces.
        /// </summary>
        public const string CannotMakeAssociative = nameof(CannotMakeAssociative);
        public const string Center = nameof(Center);
        public const string ChangePropertiesUndo = nameof(ChangePropertiesUndo);
        public const string Color = nameof(Color);
        public const string Contents = nameof(Contents);
        public const string CustomScale = nameof(CustomScale);
        public const string DefaultTextOverride = nameof(DefaultTextOverride);
        public const string Diameter = nameof(Diameter);
        public const string DimensionStyle = nameof(DimensionStyle);
        /// <summary>
        /// The Prefix and Suffix values hold no spacing of their own. If
        /// DimensionStyleNotFoundPrefix is joined directly to a name X, the text is
        /// "DimensionStyleNotFoundPrefixX".
        /// </summary>
        public const string DimensionStyleNotFoundPrefix = nameof(DimensionStyleNotFoundPrefix);
        public const string Disabled = nameof(Disabled);
        public const string DisabledKeyword = nameof(DisabledKeyword);
        public const string DisplayLocked = nameof(DisplayLocked);
        public const string DoubleHatch = nameof(DoubleHatch);
        public const string Enabled = nameof(Enabled);
        public const string EnabledKeyword = nameof(EnabledKeyword);
        public const string EndPoint = nameof(EndPoint);
        /// <summary>
        /// Format2 and Format5 give "Format2" and "Format5", with no placeholders, so formatting a
        /// value into either leaves it unchanged.
        /// </summary>
        public const string Format2 = nameof(Format2);
        public const string Format5 = nameof(Format5);
        public const string GeneralCategory = nameof(GeneralCategory);
        public const string GeometryCategory = nameof(GeometryCategory);
        public const string HatchCategory = nameof(HatchCategory);
        public const string Height = nameof(Height);
        /// <summary>
        /// IgnoreKeyword, IgnoreKeywordAlt and IgnoreStyle are three distinct values, so a keyword
        /// typed at a prompt and the caption shown for that style never compare equal.
        /// </summary>
        public const string IgnoreKeyword = nameof(IgnoreKeyword);
        public const string IgnoreKeywordAlt = nameof(IgnoreKeywordAlt);
        public const string IgnoreStyle = nameof(IgnoreStyle);
        /// <summary>
        /// Each name starting with Invalid yields that name as its message, for example
        /// "InvalidColor" and "InvalidColorValue", which stay distinguishable.
        /// </summary>
        public const string InvalidAngle = nameof(InvalidAngle);
        public const string InvalidColor = nameof(InvalidColor);
        public const string InvalidColorValue = nameof(InvalidColorValue);
        public const string InvalidEnabledValue = nameof(InvalidEnabledValue);
        public const string InvalidHatchStyle = nameof(InvalidHatchStyle);
        public const string InvalidLineTypeScale = nameof(InvalidLineTypeScale);
        public const string InvalidLineWeight = nameof(InvalidLineWeight);
        public const string InvalidPoint = nameof(InvalidPoint);
        public const string InvalidScale = nameof(InvalidScale);
        public const string InvalidThickness = nameof(InvalidThickness);
        public const string InvalidTransparency = nameof(InvalidTransparency);
        public const string InvalidYesNo = nameof(InvalidYesNo);
        public const string IslandDetection = nameof(IslandDetection);
        public const string Layer = nameof(Layer);
        public const string LayerFrozen = nameof(LayerFrozen);
        public const string LayerNotFoundPrefix = nameof(LayerNotFoundPrefix);
        public const string LineType = nameof(LineType);
        public const string LineTypeGeneration = nameof(LineTypeGeneration);
        /// <summary>
        /// For a line type named X, LineTypeNotFoundPrefix, X and LineTypeNotFoundSuffix joined
        /// directly read "LineTypeNotFoundPrefixXLineTypeNotFoundSuffix".
        /// </summary>
        public const string LineTypeNotFoundPrefix = nameof(LineTypeNotFoundPrefix);
        public const string LineTypeNotFoundSuffix = nameof(LineTypeNotFoundSuffix);
        public const string LineTypeScale = nameof(LineTypeScale);
        public const string LineWeight = nameof(LineWeight);
        public const string MiscCategory = nameof(MiscCategory);
        public const string MissingSuffix = nameof(MissingSuffix);
        /// <summary>
        /// No, NoKeyword, NoKeywordAccented and NoKeywordAlt are four separate values, so four
        /// exact comparisons are needed to catch every form.
        /// </summary>
        public const string No = nameof(No);
        public const string NoKeyword = nameof(NoKeyword);
        public const string NoKeywordAccented = nameof(NoKeywordAccented);
        public const string NoKeywordAlt = nameof(NoKeywordAlt);
        public const string NonNegativeNumberRequired = nameof(NonNegativeNumberRequired);
        public const string NormalKeyword = nameof(NormalKeyword);
        public const string NormalStyle = nameof(NormalStyle);
        public const string NotFoundSuffix = nameof(NotFoundSuffix);
        public const string OuterKeyword = nameof(OuterKeyword);
        public const string OuterKeywordAlt = nameof(OuterKeywordAlt);
        public const string OuterStyle = nameof(OuterStyle);
        public const string PatternName = nameof(PatternName);
        public const string PatternNotFoundPrefix = nameof(PatternNotFoundPrefix);
        public const string PatternScale = nameof(PatternScale);
        public const string PatternSpacing = nameof(PatternSpacing);
        /// <summary>
        /// PointSeparator is the text "PointSeparator", not a punctuation mark, so points joined
        /// with it carry that whole word between them.
        /// </summary>
        public const string PointSeparator = nameof(PointSeparator);
        public const string Position = nameof(Position);
        public const string PositiveNumberRequired = nameof(PositiveNumberRequired);
        public const string Radius = nameof(Radius);
        public const string Rotation = nameof(Rotation);
        /// <summary>
        /// SolidPattern and SolidPatternAlt differ, as do UserPattern and UserPatternAlt, so each
        /// pattern has two values that must both be checked.
        /// </summary>
        public const string SolidPattern = nameof(SolidPattern);
        public const string SolidPatternAlt = nameof(SolidPatternAlt);
        public const string StandardScale = nameof(StandardScale);
        public const string StartPoint = nameof(StartPoint);
        public const string StylesCategory = nameof(StylesCategory);
        public const string TextCategory = nameof(TextCategory);
        public const string TextHeight = nameof(TextHeight);
        public const string TextHeightOverrideKey = nameof(TextHeightOverrideKey);
        public const string TextOverride = nameof(TextOverride);
        public const string TextStyle = nameof(TextStyle);
        public const string TextStyleNotFoundPrefix = nameof(TextStyleNotFoundPrefix);
        public const string Thickness = nameof(Thickness);
        public const string Transparency = nameof(Transparency);
        public const string UserPattern = nameof(UserPattern);
        public const string UserPatternAlt = nameof(UserPatternAlt);
        /// <summary>
        /// Varies gives "Varies"; it is distinct from every other entry here, including Blank.
        /// </summary>
        public const string Varies = nameof(Varies);
        public const string ViewportOn = nameof(ViewportOn);
        public const string Width = nameof(Width);
        /// <summary>
        /// Yes, YesKeyword and YesKeywordAlt are three distinct values, matching the shape of the
        /// No group.
        /// </summary>
        public const string Yes = nameof(Yes);
        public const string YesKeyword = nameof(YesKeyword);
        public const string YesKeywordAlt = nameof(YesKeywordAlt);
    }
}
