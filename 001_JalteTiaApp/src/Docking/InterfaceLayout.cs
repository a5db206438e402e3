/*
 * Holds a docking layout as JSON-serialisable data. Each PanelPlacement records one panel's state,
 * dock side, group, order, weight and floating rectangle. InterfaceLayout gathers these placements
 * with per-side extents and a version number. Enum members are written as their names rather than
 * numbers.
 */
using System.Text.Json.Serialization;

namespace JalteTia.App.Docking;

/// <summary>Per-panel placement, serialised (camelCase member names).</summary>
public sealed class PanelPlacement
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("state")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PanelState State { get; set; }

    [JsonPropertyName("side")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DockSide Side { get; set; } = DockSide.Right;

    [JsonPropertyName("group")]
    public int Group { get; set; }

    [JsonPropertyName("order")]
    public int Order { get; set; }

    [JsonPropertyName("weight")]
    public double Weight { get; set; } = 1;

    [JsonPropertyName("lastState")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PanelState LastState { get; set; }

    /// <summary>
    /// NaN marks a position that was never set; KeepVisible in the layout store then centres the
    /// rectangle on the first working area.
    /// </summary>
    [JsonPropertyName("x")]
    public double X { get; set; } = double.NaN;

    [JsonPropertyName("y")]
    public double Y { get; set; } = double.NaN;

    [JsonPropertyName("width")]
    public double Width { get; set; } = 320;

    [JsonPropertyName("height")]
    public double Height { get; set; } = 420;

    [JsonPropertyName("opacity")]
    public double Opacity { get; set; } = 1;

    [JsonPropertyName("allowDocking")]
    public bool AllowDocking { get; set; } = true;

    [JsonPropertyName("floatAutoHide")]
    public bool FloatAutoHide { get; set; }

    /// <summary>
    /// A shallow copy is enough because every member is a value type or an immutable string.
    /// </summary>
    public PanelPlacement Clone() => (PanelPlacement)MemberwiseClone();
}

/// <summary>The user's current interface layout: panel placements plus per-side
/// dock extents. Workspaces store the same shape.</summary>
public sealed class InterfaceLayout
{
    /// <summary>
    /// LoadCurrent discards a saved layout whose Version differs from this value.
    /// </summary>
    public const int CurrentVersion = 1;

    [JsonPropertyName("version")]
    public int Version { get; set; } = CurrentVersion;

    [JsonPropertyName("panels")]
    public List<PanelPlacement> Panels { get; set; } = [];

    /// <summary>Extent per side: width for Left/Right, height for Top/Bottom.</summary>
    [JsonPropertyName("sides")]
    public Dictionary<DockSide, double> Sides { get; set; } = new();

    /// <summary>
    /// Not serialised; returns the first placement with the id, or null when none matches.
    /// </summary>
    [JsonIgnore]
    public PanelPlacement? this[string id] => Panels.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Copies each placement and the side map, so edits to the clone leave this layout unchanged.
    /// </summary>
    public InterfaceLayout Clone() => new()
    {
        Version = Version,
        Panels = Panels.Select(p => p.Clone()).ToList(),
        Sides = new Dictionary<DockSide, double>(Sides),
    };
}
