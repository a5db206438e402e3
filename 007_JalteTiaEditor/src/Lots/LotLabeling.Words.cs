namespace JalteTia.Editor.Lots;

public static partial class LotLabeling
{
    /// <summary>The plain number display, the lot record's default number format.</summary>
    public const string NumberDisplayAuto = "number";

    /// <summary>The number drawn in a corner box; no table holds its word, so it is its own name.</summary>
    public const string NumberDisplayCornered = nameof(NumberDisplayCornered);

    /// <summary>Whether the lot's labels were made for another outline than <paramref name="outline"/>.</summary>
    public static bool LabelIsStale(LotRecord lot, LotOutline outline) =>
        lot.Signature != outline.Signature();
}

public sealed partial record LotLabelOptions
{
    /// <summary>The centre text laid along the lot; no table holds the word, so it is its own name.</summary>
    public const string Along = nameof(Along);
}

public sealed partial record LotLabelSettings
{
    /// <summary>The layer the labelled lot outlines are on.</summary>
    public const string Layer = LotLabeling.OutlineLayer;
}

public static partial class LotStreets
{
    /// <summary>The base layer of the street axes an annotation scale colours; no table holds its name, so it is its own.</summary>
    public const string Layer = nameof(LotStreets) + "." + nameof(Layer);
}
