using System.Globalization;

namespace JalteTia.App.Commands;

/// <summary>
/// A system variable: wraps live state plus a validating setter and reports
/// failures as a message.
/// </summary>
public sealed class SystemVariable
{
    private readonly Func<string> _get;
    /// <summary>
    /// The setter returns null on success or an error message; it must never throw for bad input.
    /// </summary>
    private readonly Func<string, string?> _set;

    /// <summary>Creates a variable from its getter and validating setter.</summary>
    public SystemVariable(string name, string description, Func<string> get, Func<string, string?> set)
    {
        _get = get;
        _set = set;
        Name = name;
        Description = description;
    }

    public string Name { get; }
    public string Description { get; }
    public string Value => _get();
    /// <summary>
    /// Only the ReadOnly factory sets this, through its object initializer.
    /// </summary>
    public bool IsReadOnly { get; private init; }

    /// <summary>Validate and apply; returns null on success or an error message.</summary>
    public string? TrySet(string value) => _set(value);

    /// <summary>A read-only variable: every set is refused with a message that shows
    /// the current value.</summary>
    public static SystemVariable ReadOnly(string name, string description, Func<string> get) =>
        new(name, description, get, _ => $"{name} is read-only (value: {get()}).") { IsReadOnly = true };

    // Convenience factories for the common shapes.
    public static SystemVariable Integer(string name, string description, int min, int max,
        Func<int> get, Action<int> set) =>
        new(name, description, () => get().ToString(CultureInfo.InvariantCulture), v =>
        {
            // Parsed with the invariant culture, and the range is inclusive at both ends; e.g.
            // with min 0 and max 1, "2" or "1.0" is refused.
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) || n < min || n > max)
                return $"Expected an integer from {min} to {max}.";
            set(n); return null;
        });

    public static SystemVariable PositiveReal(string name, string description, Func<double> get, Action<double> set) =>
        new(name, description, () => get().ToString("0.####", CultureInfo.InvariantCulture), v =>
        {
            // Commas become dots, so "0,5" parses as 0.5; zero and negatives are refused.
            if (!double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double n) || n <= 0)
                return "Expected a positive number.";
            set(n); return null;
        });

    public static SystemVariable Real(string name, string description, Func<double> get, Action<double> set) =>
        new(name, description, () => get().ToString("0.####", CultureInfo.InvariantCulture), v =>
        {
            // Any finite or signed value is accepted; only text that does not parse is refused.
            if (!double.TryParse(v.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                return "Expected a number.";
            set(n); return null;
        });

    public const string ImageFrame = "IMAGEFRAME";
    public const string PaletteRefreshOnOpen = "PALETTEREFRESHONOPEN";
    public const string RibbonState = "RIBBONSTATE";
    public const string RibbonState_Help = "Ribbon display: Full, PanelButtons, PanelTitles or Tabs.";
}
