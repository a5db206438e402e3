namespace JalteTia.App.Dialogs;

/// <summary>The texts and theme keys of <see cref="ImageTraceWindow"/>. No text table ships with
/// them, so each reads as its own name (the culture is the one its name spells).</summary>
internal static class ImageTraceStrings
{
    /// <summary>The culture the threshold is shown in.</summary>
    public const string frFR = "fr-FR";
    public const string Projection = nameof(Projection);
    public const string MesuréCaption = nameof(MesuréCaption);
    public const string Révisé = nameof(Révisé);
    /// <summary>Theme brush keys of the preview's red, yellow and green marks.</summary>
    public const string Croisière = nameof(Croisière);
    public const string Prudence = nameof(Prudence);
    public const string Custodial = nameof(Custodial);
}
