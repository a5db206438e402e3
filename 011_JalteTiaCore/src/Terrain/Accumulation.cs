namespace JalteTia.Core.Terrain;

/// <summary>
/// Immutable, init-only settings. A with-expression copies them with one value changed, and any
/// value missing from saved data keeps the default written here.
/// </summary>
public sealed record AccumulationOptions
{
    /// <summary>
    /// Depressions holding at least this much water, in surface-units²×Z, count as
    /// real ponds. The same figure drives the classes and the 'Which Are Lakes'
    /// action, so their counts always agree. Raise it to ignore puddles in
    /// cultivation scars; lower it to catch the small natural ones too.
    /// </summary>
    public double MinVolume { get; init; } = 5.0;

    /// <summary>
    /// Depressions shallower than this are ignored as features — they are ripples
    /// in the ground, not lakes. Works with <see cref="MinVolume"/>.
    /// </summary>
    public double MinDepth { get; init; } = 0.05;

    /// <summary>
    /// What counts as a natural basin: a catchment at least this fraction of the
    /// site, however long it is. A catchment this big is always a real water body,
    /// so it is natural whatever its shape; below it the elongation test decides.
    /// </summary>
    public double NaturalCatchmentShare { get; init; } = 0.10;

    /// <summary>
    /// The longest half of a catchment, compared with the widest half of it.
    /// Beyond this elongation, and below <see cref="ElongatedCatchmentShare"/> of
    /// the site, the basin is a ditch.
    /// </summary>
    public double NaturalElongation { get; init; } = 5.0;

    /// <summary>
    /// What counts as a long side slope needs to be this fraction of the site —
    /// a slope a couple of surface-units wide is a typical ditch catchment, not a
    /// cult row.
    /// </summary>
    public double ElongatedCatchmentShare { get; init; } = 0.02;

    /// <summary>
    /// A catchment with a real channel is fed by a downstream that is at least
    /// this fraction of the whole catchment: a single cell is noise, and a river
    /// is not.
    /// </summary>
    public double StreamShare { get; init; } = 0.05;
}

/// <summary>
/// Settings for the whole drainage workflow — discover, predict, ditch, apply.
/// One record flows from the panel through to the document and into the saved
/// envelope, so what ran is what was shown and what is recorded. Adding a
/// setting is adding a field with its old value as the default; older saved
/// values keep deserializing, and an envelope saved without these settings
/// restores as the defaults that ran then.
/// </summary>
public sealed record TerrainDrainageSettings
{
    /// <summary>Which ponds count as natural.</summary>
    public AccumulationOptions Study { get; init; } = new();

    /// <summary>How the channel is cut.</summary>
    public DitchOptions Ditch { get; init; } = new();

    /// <summary>
    /// The per-pond classes as they were DISCOVERED. They are what lets the
    /// drain list be rebuilt after a load without touching the ground again —
    /// the discovered classes cannot be read back off the projected surface.
    /// Empty for an envelope saved before this existed.
    /// </summary>
    public IReadOnlyList<AccumulationDecision> Decisions { get; init; } = [];

    /// <summary>
    /// The layers that were blocking water like a wall when the control area was
    /// created — a building pad, a swimming pool — or when a prediction asked
    /// for that figure. The 'build' figure therefore survives a reload, and an
    /// envelope saved before this existed restores as the empty list that ran
    /// then: a legacy envelope has no recorded answer to give either way.
    /// </summary>
    public IReadOnlyList<string> BlockedLayers { get; init; } = [];

    /// <summary>
    /// Storm strength and duration, which drive the rain-depth field. Absent from
    /// an envelope saved before this record existed: the defaults are what ran then.
    /// </summary>
    public RainSettings Rain { get; init; } = new();

    /// <summary>how long the water had to collect</summary>
    public double AfterHours { get; init; } = 2.0;
}

/// <summary>
/// The class the designer picked for one pond, read off the control area.
/// </summary>
public sealed record AccumulationDecision
{
    /// <summary>
    /// The pond's position as recorded with the decision, which lets a saved pick be stored without
    /// the Depression it was made on.
    /// </summary>
    public double X { get; init; }
    public double Y { get; init; }
    /// <summary>
    /// Nullable, so a decision can carry no class at all, unlike AccumulationItem.Class, which
    /// always holds one.
    /// </summary>
    public AccumulationClass? Class { get; init; }

    /// <summary>Whether the designer asked for this pond to be drained.</summary>
    public bool Drain { get; init; }
}

/// <summary>
/// One pond as listed for the designer. Its geometry comes from the Depression and the rest is
/// fixed when the item is built.
/// </summary>
public sealed record AccumulationItem
{
    /// <summary>
    /// The required members must be set in the object initializer, so an item can never exist with
    /// these left at zero or null.
    /// </summary>
    public required int Id { get; init; }
    public required Depression Depression { get; init; }
    /// <summary>
    /// These forward to Depression rather than storing copies. They cannot drift from it, and a
    /// with-expression that replaces Depression moves all of them together.
    /// </summary>
    public double X => Depression.X;
    public double Y => Depression.Y;
    public double BottomZ => Depression.BottomZ;
    public double SpillZ => Depression.SpillZ;
    public double Depth => Depression.Depth;
    public double Area => Depression.Area;
    public double Volume => Depression.Volume;
    public required double Catchment { get; init; }
    public required double SpillX { get; init; }
    public required double SpillY { get; init; }
    public required int SpillsTo { get; init; }
    public required double Elongation { get; init; }

    /// <summary>
    /// What the shape says this is. Kept beside the designer's pick, so changing the
    /// pick is a recorded decision rather than a loss.
    /// </summary>
    public required AccumulationClass Suggested { get; init; }
    /// <summary>
    /// Required alongside Suggested, so every suggestion carries its explanation and is never left
    /// blank.
    /// </summary>
    public required string Reason { get; init; }

    /// <summary>What this pond will be: the designer's pick, or the suggestion above.</summary>
    public required AccumulationClass Class { get; init; }
    /// <summary>
    /// A separate field rather than computed from Class and Suggested. Whoever builds or copies an
    /// item must keep it consistent with them, because a with-expression that changes Class leaves
    /// this flag as it was.
    /// </summary>
    public bool ClassChanged { get; init; }

    /// <summary>Whether this pond is drained.</summary>
    public bool Drain { get; init; }
}
