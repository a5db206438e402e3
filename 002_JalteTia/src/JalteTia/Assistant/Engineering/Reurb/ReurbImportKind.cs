namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>What an imported ficha does in relation to lot already in the drawing, by which of
/// numbers agree.</summary>
public enum ReurbImportKind
{
    /// <summary>
    /// No lot in the drawing has that number.
    /// </summary>
    New,

    /// <summary>
    /// A lot has the number but another area &mdash; the import refreshes the data and keeps the
    /// figure, and what the geometry now says is put against it as a note.
    /// </summary>
    Changed,

    /// <summary>
    /// A lot has the number and the same area &mdash; referenced again without touching it.
    /// </summary>
    Same,

    /// <summary>
    /// A lot in the drawing has the number, but the confrontante belongs under another one &mdash;
    /// two parcels reusing one number. The import does not resolve this on its own: the user
    /// decides which one keeps it and the other is renumbered by hand.
    /// </summary>
    Conflict
}
