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
    /// <summary>Window title, labels and buttons.</summary>
    public const string Titre = nameof(Titre);
    public const string Genre = nameof(Genre);
    public const string NomLabel = nameof(NomLabel);
    public const string SeuilLabel = nameof(SeuilLabel);
    public const string Automatique = nameof(Automatique);
    public const string Ajouter = nameof(Ajouter);
    public const string Retirer = nameof(Retirer);
    public const string Recommencer = nameof(Recommencer);
    public const string TrouLabel = nameof(TrouLabel);
    public const string SurfaceLabel = nameof(SurfaceLabel);
    public const string LissageLabel = nameof(LissageLabel);
    public const string Adoucir = nameof(Adoucir);
    public const string Hachurer = nameof(Hachurer);
    public const string Confirmer = nameof(Confirmer);
    public const string Annuler = nameof(Annuler);
}
