// Resource classes the command names, prompts and messages come from. No table in the project holds
// these entries, so each getter returns its own name (a keyed lookup returns its key, a lookup with a
// fallback returns the fallback): command names stay unique and findable.

namespace JalteTia.Editor;

partial class PropertyEdits
{
    private static class Strings
    {
        public static string Angle => nameof(Angle);
        public static string ArrowSize => nameof(ArrowSize);
        public static string ArrowSizeOverrideKey => nameof(ArrowSizeOverrideKey);
        public static string ArrowsCategory => nameof(ArrowsCategory);
        public static string Associative => nameof(Associative);
        public static string Blank => nameof(Blank);
        public static string ByBlock => nameof(ByBlock);
        public static string ByBlockKeyword => nameof(ByBlockKeyword);
        public static string ByBlockKeywordAlt => nameof(ByBlockKeywordAlt);
        public static string ByLayer => nameof(ByLayer);
        public static string ByLayerKeyword => nameof(ByLayerKeyword);
        public static string ByLayerKeywordAlt => nameof(ByLayerKeywordAlt);
        public static string CannotMakeAssociative => nameof(CannotMakeAssociative);
        public static string Center => nameof(Center);
        public static string ChangePropertiesUndo => nameof(ChangePropertiesUndo);
        public static string Color => nameof(Color);
        public static string Contents => nameof(Contents);
        public static string CustomScale => nameof(CustomScale);
        public static string DefaultTextOverride => nameof(DefaultTextOverride);
        public static string Diameter => nameof(Diameter);
        public static string DimensionStyle => nameof(DimensionStyle);
        public static string DimensionStyleNotFoundPrefix => nameof(DimensionStyleNotFoundPrefix);
        public static string Disabled => nameof(Disabled);
        public static string DisabledKeyword => nameof(DisabledKeyword);
        public static string DisplayLocked => nameof(DisplayLocked);
        public static string DoubleHatch => nameof(DoubleHatch);
        public static string Enabled => nameof(Enabled);
        public static string EnabledKeyword => nameof(EnabledKeyword);
        public static string EndPoint => nameof(EndPoint);
        public static string Format2 => nameof(Format2);
        public static string Format5 => nameof(Format5);
        public static string GeneralCategory => nameof(GeneralCategory);
        public static string GeometryCategory => nameof(GeometryCategory);
        public static string HatchCategory => nameof(HatchCategory);
        public static string Height => nameof(Height);
        public static string IgnoreKeyword => nameof(IgnoreKeyword);
        public static string IgnoreKeywordAlt => nameof(IgnoreKeywordAlt);
        public static string IgnoreStyle => nameof(IgnoreStyle);
        public static string InvalidAngle => nameof(InvalidAngle);
        public static string InvalidColor => nameof(InvalidColor);
        public static string InvalidColorValue => nameof(InvalidColorValue);
        public static string InvalidEnabledValue => nameof(InvalidEnabledValue);
        public static string InvalidHatchStyle => nameof(InvalidHatchStyle);
        public static string InvalidLineTypeScale => nameof(InvalidLineTypeScale);
        public static string InvalidLineWeight => nameof(InvalidLineWeight);
        public static string InvalidPoint => nameof(InvalidPoint);
        public static string InvalidScale => nameof(InvalidScale);
        public static string InvalidThickness => nameof(InvalidThickness);
        public static string InvalidTransparency => nameof(InvalidTransparency);
        public static string InvalidYesNo => nameof(InvalidYesNo);
        public static string IslandDetection => nameof(IslandDetection);
        public static string Layer => nameof(Layer);
        public static string LayerFrozen => nameof(LayerFrozen);
        public static string LayerNotFoundPrefix => nameof(LayerNotFoundPrefix);
        public static string LineType => nameof(LineType);
        public static string LineTypeGeneration => nameof(LineTypeGeneration);
        public static string LineTypeNotFoundPrefix => nameof(LineTypeNotFoundPrefix);
        public static string LineTypeNotFoundSuffix => nameof(LineTypeNotFoundSuffix);
        public static string LineTypeScale => nameof(LineTypeScale);
        public static string LineWeight => nameof(LineWeight);
        public static string MiscCategory => nameof(MiscCategory);
        public static string MissingSuffix => nameof(MissingSuffix);
        public static string No => nameof(No);
        public static string NoKeyword => nameof(NoKeyword);
        public static string NoKeywordAccented => nameof(NoKeywordAccented);
        public static string NoKeywordAlt => nameof(NoKeywordAlt);
        public static string NonNegativeNumberRequired => nameof(NonNegativeNumberRequired);
        public static string NormalKeyword => nameof(NormalKeyword);
        public static string NormalStyle => nameof(NormalStyle);
        public static string NotFoundSuffix => nameof(NotFoundSuffix);
        public static string OuterKeyword => nameof(OuterKeyword);
        public static string OuterKeywordAlt => nameof(OuterKeywordAlt);
        public static string OuterStyle => nameof(OuterStyle);
        public static string PatternName => nameof(PatternName);
        public static string PatternNotFoundPrefix => nameof(PatternNotFoundPrefix);
        public static string PatternScale => nameof(PatternScale);
        public static string PatternSpacing => nameof(PatternSpacing);
        public static string PointSeparator => nameof(PointSeparator);
        public static string Position => nameof(Position);
        public static string PositiveNumberRequired => nameof(PositiveNumberRequired);
        public static string Radius => nameof(Radius);
        public static string Rotation => nameof(Rotation);
        public static string SolidPattern => nameof(SolidPattern);
        public static string SolidPatternAlt => nameof(SolidPatternAlt);
        public static string StandardScale => nameof(StandardScale);
        public static string StartPoint => nameof(StartPoint);
        public static string StylesCategory => nameof(StylesCategory);
        public static string TextCategory => nameof(TextCategory);
        public static string TextHeight => nameof(TextHeight);
        public static string TextHeightOverrideKey => nameof(TextHeightOverrideKey);
        public static string TextOverride => nameof(TextOverride);
        public static string TextStyle => nameof(TextStyle);
        public static string TextStyleNotFoundPrefix => nameof(TextStyleNotFoundPrefix);
        public static string Thickness => nameof(Thickness);
        public static string Transparency => nameof(Transparency);
        public static string UserPattern => nameof(UserPattern);
        public static string UserPatternAlt => nameof(UserPatternAlt);
        public static string Varies => nameof(Varies);
        public static string ViewportOn => nameof(ViewportOn);
        public static string Width => nameof(Width);
        public static string Yes => nameof(Yes);
        public static string YesKeyword => nameof(YesKeyword);
        public static string YesKeywordAlt => nameof(YesKeywordAlt);
    }
}
