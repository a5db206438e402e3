using JalteTia.Core.Colors;

namespace JalteTia.Core.Model;

/// <summary>
/// A drawing layer. <see cref="IsVisible"/> accounts for both the on/off and the frozen state so
/// callers can ignore the distinction.
/// </summary>
public sealed class Layer
{
    private string name;
    /// <summary>
    /// This field backs IsOn, not IsVisible. IsVisible combines it with isFrozen.
    /// </summary>
    private bool isVisible = true;
    private bool isFrozen;
    private bool isLocked;
    private bool isPlottable = true;
    private int transparency;
    private bool frozenInNewViewports;

    public Layer(string name)
    {
        this.name = name;
    }

    public string Name
    {
        get => name;
        // Assigning the name bypasses Set, so no event fires. The owner can call RaiseChanged
        // afterwards.
        internal set => name = value;
    }

    /// <summary>
    /// Name the layer was loaded under, so a renamed layer can be written back under its original name.
    /// </summary>
    public string? LoadedName { get; set; }

    /// <summary>
    /// Layer color. Layers default to white; set its
    /// <see cref="CadColor.Rgb"/> to work with true color.
    /// </summary>
    public CadColor Color
    {
        get => color;
        set => Set(ref color, value, appearance: true);
    }

    private CadColor color = CadColor.White;

    /// <summary>Name of the layer's linetype (DXF table entry name, e.g. "Continuous").</summary>
    public string LineTypeName
    {
        get => lineTypeName;
        set => Set(ref lineTypeName, value, appearance: true);
    }

    private string lineTypeName = Linetype.Continuous;

    /// <summary>The name of the standard layer every drawing has.</summary>
    public const string StandardLayerName = "0";

    /// <summary>Plotted line weight of the layer.</summary>
    public LineWeight LineWeight
    {
        get => lineWeight;
        set => Set(ref lineWeight, value, appearance: true);
    }

    private LineWeight lineWeight = LineWeight.Default;

    /// <summary>
    /// Whether the layer is switched on. An "off" layer is never drawn, regardless of
    /// <see cref="IsFrozen"/>. Combined with <see cref="IsFrozen"/> in <see cref="IsVisible"/>.
    /// </summary>
    public bool IsOn
    {
        get => isVisible;
        set => Set(ref isVisible, value);
    }

    public bool IsFrozen
    {
        get => isFrozen;
        set => Set(ref isFrozen, value);
    }

    public bool IsLocked
    {
        get => isLocked;
        set => Set(ref isLocked, value);
    }

    /// <summary>Whether the layer is plotted at all.</summary>
    public bool IsPlottable
    {
        get => isPlottable;
        set => Set(ref isPlottable, value);
    }

    /// <summary>Layer transparency, 0 (opaque) to 90.</summary>
    public int Transparency
    {
        get => transparency;
        // Clamping happens before the equality check. For example, setting 120 stores 90, and
        // setting 95 when the value is already 90 raises no event.
        set => Set(ref transparency, Math.Clamp(value, 0, 90));
    }

    public bool FrozenInNewViewports
    {
        get => frozenInNewViewports;
        set => Set(ref frozenInNewViewports, value);
    }

    /// <summary>
    /// Whether entities on this layer are actually drawn: switched on and not frozen.
    /// </summary>
    public bool IsVisible => isVisible && !isFrozen;

    /// <summary>
    /// Raised when any layer property changes.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Raised in addition to <see cref="Changed"/> when an appearance property (color, line type or
    /// line weight) changes, so the caller can simply repaint.
    /// </summary>
    public event EventHandler? AppearanceChanged;

    /// <summary>
    /// Lets internal code announce changes made without Set, such as a rename.
    /// </summary>
    internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private void Set<T>(ref T field, T value, bool appearance = false)
    {
        // A no-op assignment raises neither event, so handlers only see real changes.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        // The field is assigned before the events fire, so handlers read the new value.
        field = value;
        Changed?.Invoke(this, EventArgs.Empty);
        if (appearance)
        {
            // This fires after Changed, and only for color, line type and line weight. Visibility,
            // lock and plot changes raise Changed alone.
            AppearanceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override string ToString() => Name;
}
