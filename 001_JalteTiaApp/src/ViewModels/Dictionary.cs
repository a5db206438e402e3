/*
 * Answers each text request with the requested property's own identifier as a string, so
 * Dictionary.Scale reads "Scale" and Dictionary.OnOffValues reads "OnOffValues". No state is kept
 * and the order of calls does not matter. Each getter returns the same compile-time constant on
 * every read, and no two getters return equal strings, because every identifier differs.
 */
namespace JalteTia.App.ViewModels;

/// <summary>The texts the sheet-block rows read by name. No text table ships with them, so each
/// getter gives its own name.</summary>
internal static class Dictionary
{
    public static string AvailableSeparator => nameof(AvailableSeparator);
    public static string AvailableValues => nameof(AvailableValues);
    public static string Background => nameof(Background);
    public static string BackgroundValues => nameof(BackgroundValues);
    /// <summary>
    /// An Alternative getter returns its full name, for example "ColorColor0Alternative". That
    /// string is distinct from the base getter's "ColorColor0", not a copy of it.
    /// </summary>
    public static string ColorColor0 => nameof(ColorColor0);
    public static string ColorColor0Alternative => nameof(ColorColor0Alternative);
    public static string ColorColor9 => nameof(ColorColor9);
    public static string ColorLayer0 => nameof(ColorLayer0);
    public static string ColorValues => nameof(ColorValues);
    public static string Denominator => nameof(Denominator);
    public static string Dimensions => nameof(Dimensions);
    /// <summary>
    /// False and True give the strings "False" and "True". These equal bool.FalseString and
    /// bool.TrueString, so they match a bool's ToString() output. They are text, not boolean
    /// values.
    /// </summary>
    public static string False => nameof(False);
    public static string FeatureFields => nameof(FeatureFields);
    public static string FeatureLabel => nameof(FeatureLabel);
    public static string FillLot => nameof(FillLot);
    public static string Format => nameof(Format);
    public static string GebaModel => nameof(GebaModel);
    public static string Information => nameof(Information);
    public static string InformationColor => nameof(InformationColor);
    public static string Layer0 => nameof(Layer0);
    public static string MapColor => nameof(MapColor);
    public static string Model => nameof(Model);
    public static string Models => nameof(Models);
    /// <summary>
    /// Not and NotAccented are separate strings, and an ordinal comparison between them never
    /// matches.
    /// </summary>
    public static string Not => nameof(Not);
    public static string NotAccented => nameof(NotAccented);
    public static string Off => nameof(Off);
    public static string OffFullAlternative => nameof(OffFullAlternative);
    public static string On => nameof(On);
    public static string OnFullAlternative => nameof(OnFullAlternative);
    public static string OnOff => nameof(OnOff);
    public static string OnOffValues => nameof(OnOffValues);
    public static string ReferenceVertex => nameof(ReferenceVertex);
    public static string Scale => nameof(Scale);
    public static string SheetModel => nameof(SheetModel);
    public static string Transparency => nameof(Transparency);
    public static string TransparencyValues => nameof(TransparencyValues);
    public static string True => nameof(True);
    public static string VertexPrompt => nameof(VertexPrompt);
    public static string VertexPromptAlternative => nameof(VertexPromptAlternative);
    public static string Yes => nameof(Yes);
    public static string Zoom => nameof(Zoom);
    public static string ZoomValues => nameof(ZoomValues);
}
