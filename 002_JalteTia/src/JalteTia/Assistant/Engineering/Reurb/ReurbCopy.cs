namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// The fixed words a side link and a confrontant are stored with: the link modes of
/// <see cref="ReurbSideLink.Mode"/> and the confrontant kind that names a lot.
/// </summary>
public static class ReurbCopy
{
    /// <summary>Modes of <see cref="ReurbSideLink"/>.</summary>
    public static class Mode
    {
        /// <summary>Linked to a confrontant of the book (by <see cref="ReurbSideLink.Id"/>); the confrontants window writes it.</summary>
        public const string Confrontante = "auto";

        /// <summary>Typed by hand (<see cref="ReurbSideLink.Text"/>).</summary>
        public const string Manual = "manual";

        /// <summary>The lot found on that side, taken as the automatic neighbour.</summary>
        public const string Lote = "lote";
    }

    /// <summary>Confrontant kinds.</summary>
    public static class Kind
    {
        /// <summary>A confrontant that is a lot of the nucleus.</summary>
        public const string LotKind = ReurbConfrontant.KindLot;
    }
}
