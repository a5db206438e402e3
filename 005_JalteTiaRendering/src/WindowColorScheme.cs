/*
 * Keeps a static table of color contexts, each listing elements with a default color and, in the
 * first context only, an optional classic color, plus a per-instance dictionary of user overrides
 * keyed by context and element joined with a separator. Reads try the override first, then the
 * element's default, then WindowColor.FromAci(7) when the element is not in the table. Set stores
 * only colors that differ from the default, so the override map, its string dictionary form and
 * clones built from it hold only real changes. Static helpers tint gizmo axis colors by brightness
 * and compute a contrast ratio between two colors.
 */
using System.Linq;
using JalteTia.Core.Colors;

namespace JalteTia.Rendering;

/// <summary>The user-editable colors, per context and element.</summary>
public sealed class WindowColorScheme
{
    // ---------------------------------------------------------------------------------------- contexts

    public const string Model2D = "model2d";
    public const string Layout = "layout";
    public const string Parallel3D = "parallel3d";
    public const string Perspective3D = "perspective3d";
    public const string BlockEditor = "blockEditor";
    public const string CommandLine = "commandLine";
    public const string PlotPreview = "plotPreview";
    public const string Background = "background";
    public const string Crosshair = "crosshair";
    public const string GridMajor = "gridMajor";
    public const string GridMinor = "gridMinor";
    public const string GridAxis = "gridAxis";
    public const string AutoTrack = "autoTrack";
    public const string AutoSnap = "autoSnap";
    public const string TipBackground = "tipBackground";
    public const string TipBorder = "tipBorder";
    public const string TipText = "tipText";
    public const string WindowSelection = "windowSelection";
    public const string CrossingSelection = "crossingSelection";
    public const string Paper = "paper";
    public const string PaperShadow = "paperShadow";
    public const string PrintableArea = "printableArea";
    public const string Text = "text";
    public const string GripCold = "gripCold";
    public const string GripHover = "gripHover";
    public const string GripHot = "gripHot";
    /// <summary>
    /// These shared rows are spread into several contexts; every context except the first copies
    /// them with Classic cleared, so classic colors survive only in the first context.
    /// </summary>
    private static readonly WindowColorElement[] TipElements =
    {
        new WindowColorElement(fa.gx.Bc(), fa.gx.BD(), Rgb(153, 153, 153), Rgb(236, 233, 216)),
        new WindowColorElement(fa.gx.Bd(), fa.gx.BE(), Rgb(0, 0, 0), Rgb(128, 128, 128)),
        new WindowColorElement(fa.gx.Be(), fa.gx.BF(), Rgb(0, 0, 0), Rgb(0, 0, 0)),
    };

    private static readonly WindowColorElement[] SelectionElements =
    {
        new WindowColorElement(fa.gx.Bf(), fa.gx.BG(), Rgb(0, 100, 248), WindowColor.FromAci(150)),
        new WindowColorElement(fa.gx.Bg(), fa.gx.BH(), Rgb(0, 244, 52), WindowColor.FromAci(100)),
    };

    private static readonly WindowColorElement[] GridElements =
    {
        new WindowColorElement(fa.gx.Bh(), fa.gx.BI(), Rgb(48, 54, 70), Rgb(64, 64, 64)),
        new WindowColorElement(fa.gx.Bi(), fa.gx.BJ(), Rgb(38, 45, 55), Rgb(38, 38, 38)),
        new WindowColorElement(fa.gx.Bj(), fa.gx.BK(), Rgb(42, 49, 61), Rgb(110, 110, 110)),
    };

    /// <summary>
    /// Element lookups take the first case-insensitive key match, so a duplicate key within one
    /// context would hide the later entry.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<WindowColorContext> AllContexts =
    [
        new WindowColorContext(fa.gx.BC(), fa.gx.Bk(), true,
        [
            new WindowColorElement(fa.gx.BL(), fa.gx.Bl(), Rgb(33, 40, 48), Rgb(0, 0, 0)),
            new WindowColorElement(fa.gx.BM(), fa.gx.Bm(), WindowColor.FromAci(7), WindowColor.FromAci(7)),
            .. GridElements,
            new WindowColorElement(fa.gx.BN(), fa.gx.Bn(), Rgb(56, 210, 56), WindowColor.FromAci(2)),
            new WindowColorElement(fa.gx.BO(), fa.gx.Bo(), Rgb(0, 165, 0), WindowColor.FromAci(2)),
            .. TipElements,
            .. SelectionElements,
        ]),
        new WindowColorContext(fa.gx.BP(), fa.gx.Bp(), true,
        [
            new WindowColorElement(fa.gx.BL(), fa.gx.Bl(), WindowColor.FromAci(8), null),
            new WindowColorElement(fa.gx.BQ(), fa.gx.Bq(), WindowColor.FromAci(7), null),
            new WindowColorElement(fa.gx.BR(), fa.gx.Br(), Rgb(40, 40, 40), null),
            new WindowColorElement(fa.gx.BS(), fa.gx.Bs(), Rgb(110, 110, 110), null),
            new WindowColorElement(fa.gx.BM(), fa.gx.Bm(), Rgb(0, 0, 0), null),
            new WindowColorElement(fa.gx.BN(), fa.gx.Bn(), Rgb(0, 128, 0), null),
            new WindowColorElement(fa.gx.BO(), fa.gx.Bo(), Rgb(160, 100, 0), null),
            .. TipElements.Select(e => e with { Classic = null }),
            new WindowColorElement(fa.gx.Bf(), fa.gx.BG(), Rgb(70, 110, 230), null),
            new WindowColorElement(fa.gx.Bg(), fa.gx.BH(), Rgb(30, 130, 50), null),
            new WindowColorElement(fa.gx.BT(), fa.gx.Bt(), Rgb(0, 90, 200), null),
            new WindowColorElement(fa.gx.BU(), fa.gx.Bu(), Rgb(200, 40, 40), null),
            new WindowColorElement(fa.gx.BV(), fa.gx.Bv(), Rgb(200, 0, 0), null),
        ]),
        new WindowColorContext(fa.gx.BW(), fa.gx.Bw(), false,
        [
            new WindowColorElement(fa.gx.BL(), fa.gx.Bl(), Rgb(33, 40, 48), null),
            new WindowColorElement(fa.gx.BM(), fa.gx.Bm(), WindowColor.FromAci(7), null),
            .. GridElements.Select(e => e with { Classic = null }),
        ]),
        new WindowColorContext(fa.gx.BX(), fa.gx.Bx(), false,
        [
            new WindowColorElement(fa.gx.BL(), fa.gx.Bl(), Rgb(33, 40, 48), null),
            new WindowColorElement(fa.gx.BM(), fa.gx.Bm(), WindowColor.FromAci(7), null),
            .. GridElements.Select(e => e with { Classic = null }),
        ]),
        new WindowColorContext(fa.gx.BY(), fa.gx.By(), true,
        [
            new WindowColorElement(fa.gx.BL(), fa.gx.Bl(), Rgb(33, 40, 48), null),
            new WindowColorElement(fa.gx.BM(), fa.gx.Bm(), WindowColor.FromAci(7), null),
            .. GridElements.Select(e => e with { Classic = null }),
            new WindowColorElement(fa.gx.BN(), fa.gx.Bn(), Rgb(56, 210, 56), null),
            new WindowColorElement(fa.gx.BO(), fa.gx.Bo(), Rgb(0, 165, 0), null),
            .. TipElements.Select(e => e with { Classic = null }),
            .. SelectionElements.Select(e => e with { Classic = null }),
        ]),
        new WindowColorContext(fa.gx.BZ(), fa.gx.Bz(), true,
        [
            new WindowColorElement(fa.gx.BL(), fa.gx.bA(), Rgb(52, 60, 74), null),
            new WindowColorElement(fa.gx.ba(), fa.gx.bB(), Rgb(215, 219, 224), null),
        ]),
        new WindowColorContext(fa.gx.bb(), fa.gx.bC(), true,
        [
            new WindowColorElement(fa.gx.BL(), fa.gx.Bl(), WindowColor.FromAci(8), null),
            new WindowColorElement(fa.gx.BM(), fa.gx.Bm(), Rgb(0, 0, 0), null),
        ]),
    ];

    // ---------------------------------------------------------------------------------------- state

    private readonly System.Collections.Generic.Dictionary<string, WindowColor> overrides =
        new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shorthand that keeps the table compact; each channel is a byte, so components are limited to
    /// 0 to 255.
    /// </summary>
    private static WindowColor Rgb(byte r, byte g, byte b) => WindowColor.FromRgb(r, g, b);

    /// <summary>
    /// Exposes the one shared static table; every instance reads the same contexts and differs only
    /// in its overrides.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<WindowColorContext> Contexts => AllContexts;

    /// <summary>Whether the gizmo colors are blended with <see cref="Tint"/>. Off by default.</summary>
    public bool TintXyz { get; set; } = false;

    /// <summary>
    /// Linear, case-insensitive search over the table that returns null for an unknown key rather
    /// than throwing.
    /// </summary>
    public static WindowColorContext? FindContext(string context)
        => Contexts.FirstOrDefault(c => string.Equals(c.Key, context, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Null when either the context or the element is missing; the null-conditional skips the
    /// element search when the context lookup fails.
    /// </summary>
    public static WindowColorElement? FindElement(string context, string element)
        => FindContext(context)?.Elements
            .FirstOrDefault(e => string.Equals(e.Key, element, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// RestoreContext relies on every override key starting with the context followed by this same
    /// separator.
    /// </summary>
    public static string KeyOf(string context, string element) => context + fa.gx.BB() + element;

    /// <summary>The user's override for an element, or its built-in default.</summary>
    public WindowColor Get(string context, string element)
        => GetOverride(context, element) ?? FindElement(context, element)?.Default ?? WindowColor.FromAci(7);

    /// <summary>The user's override, or null while the element still uses its built-in default.</summary>
    public System.Nullable<WindowColor> GetOverride(string context, string element) =>
        overrides.TryGetValue(KeyOf(context, element), out var color) ? color : default(System.Nullable<WindowColor>);

    /// <summary>Set a color. Setting it to the built-in default clears the override, so the file
    /// only ever records what the user has actually changed.</summary>
    public void Set(string context, string element, System.Nullable<WindowColor> color)
    {
        // Unknown pairs are rejected with an ArgumentException naming the combined key, so the
        // override map can only hold keys that exist in the table.
        var def = FindElement(context, element)
            ?? throw new System.ArgumentException(fa.gx.Bb() + KeyOf(context, element));
        var key = KeyOf(context, element);

        // Null and the default both clear the entry: setting an element back to its default after
        // changing it leaves no override, and IsDefault then reports true.
        if (color is null || color.Value == def.Default)
        {
            overrides.Remove(key);
            return;
        }

        // Indexer assignment replaces any earlier override for the same key.
        overrides[key] = color.Value;
    }

    /// <summary>
    /// Goes through Set's null path, so it also throws for an element that is not in the table.
    /// </summary>
    public void RestoreElement(string context, string element) => Set(context, element, null);

    public void RestoreContext(string context)
    {
        // The prefix includes the separator, so context "a" would not clear keys of a context
        // named "ab"; the keys are copied with ToList first because removing from a Dictionary
        // while enumerating its Keys throws.
        foreach (var key in overrides.Keys.Where(k => k.StartsWith(context + fa.gx.BB(), System.StringComparison.OrdinalIgnoreCase)).ToList())
            overrides.Remove(key);
    }

    /// <summary>
    /// Only the overrides are cleared; TintXyz keeps its value.
    /// </summary>
    public void RestoreAll() => overrides.Clear();

    /// <summary>Applies each element's classic color, or its default where it has none.</summary>
    public void RestoreClassic()
    {
        // Sets each element of the first context to its classic color; where that equals the
        // default, Set drops the override instead. The null-forgiving lookup assumes that context
        // is present in the static table.
        foreach (var element in FindContext(fa.gx.BC())!.Elements)
            Set(fa.gx.BC(), element.Key, element.Classic ?? element.Default);
    }

    /// <summary>
    /// True while no override is stored, in which case Get returns the table default.
    /// </summary>
    public bool IsDefault(string context, string element) => GetOverride(context, element) is null;

    // ---------------------------------------------------------------------------------------- serialization

    /// <summary>Override-only dictionary, keyed by context and element.</summary>
    public System.Collections.Generic.Dictionary<string, string> ToDictionary()
        => overrides.ToDictionary(kv => kv.Key, kv => kv.Value.ToString(), System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A null dictionary yields an empty scheme, and every entry goes through Set, so stored values
    /// equal to the default are dropped again.
    /// </summary>
    public static WindowColorScheme FromDictionary(
        System.Collections.Generic.IReadOnlyDictionary<string, string>? values, bool tintXyz = false)
    {
        var scheme = new WindowColorScheme { TintXyz = tintXyz };
        foreach (var (key, text) in values ?? new System.Collections.Generic.Dictionary<string, string>())
        {
            // Splits at the first dot only, so anything after it, further dots included, becomes
            // the element key; "ctx.elem" gives split 3, then "ctx" and "elem".
            var split = key.IndexOf('.', System.StringComparison.Ordinal);
            // split is -1 when there is no dot and 0 when the key starts with one; both are
            // skipped, as are unknown elements and colors that WindowColor.TryParse rejects.
            if (split <= 0
                || FindElement(key.Substring(0, split), key.Substring(split + 1)) is null
                || !WindowColor.TryParse(text, out var color))
            {
                continue; // a corrupt or unknown entry is ignored rather than failing the whole scheme
            }
            scheme.Set(key.Substring(0, split), key.Substring(split + 1), color);
        }
        // Clone builds on this by round-tripping through ToDictionary's strings and passing
        // TintXyz separately, since the flag is not part of the dictionary.
        return scheme;
    }

    /// <summary>A deep copy.</summary>
    public WindowColorScheme Clone() => FromDictionary(ToDictionary(), TintXyz);

    // ---------------------------------------------------------------------------------------- gizmo blend

    /// <summary>
    /// Blend a gizmo axis color with the brightness of the given color. The returned color is opaque.
    /// </summary>
    public static RgbColor Tint(RgbColor color, int axis)
    {
        // Weighted brightness of the color.
        var luminance = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
        // luminance lies between 0 and 1, so lift runs from 0.35 for black up to 1.0 for white.
        var lift = 0.35 + 0.65 * luminance; // ≥ 0.35 so nothing disappears
        // The result depends only on lift, not on the channel passed in: black gives round(0.35 ×
        // 255) = round(89.25) = 89 and white gives 255.
        byte Channel(int c) => (byte)System.Math.Round(System.Math.Clamp(lift, 0, 1) * 255.0);
        // The other two channels get half the luminance; white gives round(127.5) = 128 under
        // Math.Round's round-half-to-even, so white on axis 0 becomes (255, 128, 128), while black
        // becomes (89, 0, 0).
        var b = (byte)System.Math.Round(System.Math.Clamp(luminance * 0.5, 0, 1) * 255.0);

        // Any axis value other than 0 or 1, including negatives, falls to the last arm and tints
        // the blue channel.
        return axis switch
        {
            0 => new(Channel(color.R), b, b), // X
            1 => new(b, Channel(color.G), b), // Y
            _ => new(b, b, Channel(color.B)),
        };
    }

    /// <summary>Contrast ratio between two colors, WCAG style.</summary>
    public static double Contrast(RgbColor a, RgbColor b)
    {
        // Linearizes one sRGB channel: values at or below 0.03928 are divided by 12.92, and the
        // rest follow the 2.4 power curve.
        double Luminance(byte channel)
        {
            var c = channel / 255.0;
            return c <= 0.03928 ? c / 12.92 : System.Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        // Relative luminance with weights 0.2126, 0.7152 and 0.0722 that sum to 1, so la and lb
        // each lie between 0 and 1.
        var la = 0.2126 * Luminance(a.R) + 0.7152 * Luminance(a.G) + 0.0722 * Luminance(a.B);
        var lb = 0.2126 * Luminance(b.R) + 0.7152 * Luminance(b.G) + 0.0722 * Luminance(b.B);
        // The lighter luminance goes on top and 0.05 is added to each side, so argument order does
        // not matter and the ratio runs from 1 for equal colors up to 21 for black against white
        // (1.05 / 0.05).
        return (System.Math.Max(la, lb) + 0.05) / (System.Math.Min(la, lb) + 0.05);
    }
}
