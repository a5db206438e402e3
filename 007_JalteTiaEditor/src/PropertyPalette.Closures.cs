/*
 * Holds the state that property-palette row callbacks capture and act on when a typed value is
 * accepted. Builder creates a DimensionScope, or one of the smaller state objects, fills in its
 * fields, then adds rows whose parsers and setters are methods of that object. A dimension row
 * shows a value read from the effective style and writes changes into the dimension's Overrides,
 * keyed by variable name. A parser returns a pair: a null message with a deferred Action when the
 * text is accepted, or default when it is not, so nothing changes until the returned action runs.
 */
using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Editor;

public static partial class PropertyPalette
{
    private sealed partial class Builder
    {
        /// <summary>An integer row; a typed whole number is applied through <paramref name="set"/>.</summary>
        private void IntRow(string category, string name, int value, Action<int>? set) =>
            AddRow(category, name, value.ToString(CultureInfo.InvariantCulture),
                set is null ? null : text => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? Apply(() => set(v)) : default);

        /// <summary>The state the dimension rows share: the dimension, its effective style and the text position.</summary>
        private sealed class DimensionScope
        {
            /// <summary>
            /// These start as null! and must be assigned by the creator before any row method or
            /// setter runs.
            /// </summary>
            public Dimension dimension = null!;
            public Builder builder = null!;
            public DimensionStyle effectiveStyle = null!;
            /// <summary>
            /// The text position is captured when rows are built: SetTextX and SetTextY keep the
            /// other two coordinates from this value, not from the dimension's current
            /// TextLocation.
            /// </summary>
            public Vector3d textPosition;
            /// <summary>
            /// The bit setters below start from these captured values: each writes the value with
            /// bit 4 or 8 set or cleared, under the field's own name as the override key.
            /// </summary>
            public int bpq;
            public int bpQ;

            /// <summary>
            /// The effective style value is converted with the invariant culture, so decimals show
            /// with a dot; it becomes empty when the conversion yields null.
            /// </summary>
            private string Value(string variable) => Convert.ToString(effectiveStyle[variable], CultureInfo.InvariantCulture) ?? string.Empty;

            /// <summary>
            /// Only builds the deferred write. The value is stored as given (string, int or
            /// double), and the dimension is untouched until the action runs.
            /// </summary>
            private (string, Action) Set(string variable, object value) => (null!, () => dimension.Overrides[variable] = value);

            /// <summary>
            /// Returns no parser for read-only rows, so the row cannot be edited; otherwise the
            /// typed text is trimmed and stored as a string.
            /// </summary>
            private Func<string, (string, Action)>? Setter(string variable, bool readOnly) =>
                readOnly ? null : text => Set(variable, text.Trim());

            /// <summary>An on/off variable row; nothing when hidden.</summary>
            public void OnOffRow(string category, string name, string variable, bool readOnly, bool hidden)
            {
                // A hidden row adds nothing at all, not even a read-only entry.
                if (hidden) return;
                // Shows the first option label when the style has the variable on, otherwise the
                // second. Typed text equal to the first label, ignoring case, stores 1; any other
                // text stores 0.
                builder.AddRow(category, name, effectiveStyle.On(variable) ? aho.aqe.Bx() : aho.aqe.BX(),
                    readOnly ? null : text => Set(variable, string.Equals(text.Trim(), aho.aqe.Bx(), StringComparison.OrdinalIgnoreCase) ? 1 : 0),
                    new[] { aho.aqe.Bx(), aho.aqe.BX() }, false);
            }

            /// <summary>A variable chosen from <paramref name="options"/> (stored by position); nothing when hidden.</summary>
            public void ChoiceRow(string category, string name, string variable, IReadOnlyList<string> options, bool readOnly, bool hidden)
            {
                // Options are stored by position, so their order must match the stored integer
                // codes.
                if (hidden) return;
                int index = effectiveStyle.Int(variable);
                // An out-of-range index falls back to the raw value: with three options, index 5
                // shows "5". Typed text must equal an option exactly (trimmed, case-sensitive);
                // any other text gives default.
                builder.AddRow(category, name, index >= 0 && index < options.Count ? options[index] : Value(variable),
                    readOnly ? null : text => options.ToList().IndexOf(text.Trim()) is var i and >= 0 ? Set(variable, i) : default,
                    options, false);
            }

            /// <summary>A variable chosen from numbered <paramref name="choices"/>.</summary>
            public void NumberedChoiceRow(string category, string name, string variable, (int Value, string Label)[] choices, bool readOnly = false, bool hidden = false)
            {
                if (hidden) return;
                int current = effectiveStyle.Int(variable);
                // FirstOrDefault on a tuple array yields (0, null) when nothing matches, so a null
                // Label falls back to the raw value. The parser's { Label: not null } pattern
                // rejects that same default, so unknown text is refused.
                builder.AddRow(category, name, choices.FirstOrDefault(c => c.Value == current).Label ?? Value(variable),
                    readOnly ? null : text => choices.FirstOrDefault(c => c.Label == text.Trim()) is { Label: not null } c ? Set(variable, c.Value) : default,
                    choices.Select(c => c.Label).ToList(), false);
            }

            /// <summary>A distance variable.</summary>
            public void DistanceRow(string category, string name, string variable) =>
                builder.DistanceRow(category, name, effectiveStyle.Real(variable), v => dimension.Overrides[variable] = v, false);

            /// <summary>A scale variable.</summary>
            public void ScaleRow(string category, string name, string variable) =>
                builder.ScaleRow(category, name, effectiveStyle.Real(variable), v => dimension.Overrides[variable] = v, false);

            /// <summary>A text variable.</summary>
            public void TextRow(string category, string name, string variable) =>
                builder.AddRow(category, name, Value(variable), Setter(variable, false), null, false);

            /// <summary>A text variable shown under another's name (or its own when none).</summary>
            public void OptionalTextRow(string category, string name, string? variable) =>
                builder.AddRow(category, name, variable is null ? string.Empty : Value(variable), variable is null ? null : Setter(variable, false), null, false);

            /// <summary>A text variable with a fallback shown when empty.</summary>
            public void TextRowWithFallback(string category, string name, string variable, string fallback, bool readOnly) =>
                builder.AddRow(category, name, Value(variable) is { Length: > 0 } v ? v : fallback, Setter(variable, readOnly), null, false);

            /// <summary>A prefix/suffix pair of a variable.</summary>
            public void AffixedTextRow(string category, string name, string variable, string fallback, string? prefix, string? suffix, bool readOnly) =>
                builder.AddRow(category, name, (prefix ?? string.Empty) + (Value(variable) is { Length: > 0 } v ? v : fallback) + (suffix ?? string.Empty), Setter(variable, readOnly), null, false);

            /// <summary>An integer variable from <paramref name="min"/> to <paramref name="max"/>.</summary>
            public void IntRow(string category, string name, string variable, int min, int max, bool readOnly, string format) =>
                builder.AddRow(category, name, effectiveStyle.Int(variable).ToString(CultureInfo.InvariantCulture),
                    readOnly ? null : text => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v >= min && v <= max ? Set(variable, v) : default,
                    null, false);

            // Setters the dimension's own rows use.
            public (string, Action) ParseStyleName(string text) =>
                builder.document.DimensionStyles[text.Trim()] is { } style ? (null!, () => dimension.StyleName = style.Name) : default;
            /// <summary>
            /// These single-variable parsers write under the key named by the method itself, e.g. a
            /// writes the trimmed text under "a".
            /// </summary>
            public (string, Action) a(string text) => Set(nameof(a), text.Trim());
            public (string, Action) B(string text) => Set(nameof(B), text.Trim());
            public (string, Action) b(string text) => Set(nameof(b), text.Trim());
            /// <summary>
            /// The override text is kept untrimmed, so leading and trailing spaces survive, as they
            /// do for D and d.
            /// </summary>
            public (string, Action) ParseTextOverride(string text) => (null!, () => dimension.TextOverride = text);
            public (string, Action) D(string text) => Set(nameof(D), text);
            public (string, Action) E(string text) => Set(nameof(E), text.Trim());
            /// <summary>
            /// Accepts exactly one character after trimming and stores its character code: ","
            /// stores 44. Empty or longer text gives default.
            /// </summary>
            public (string, Action) c(string text) => text.Trim().Length == 1 ? Set(nameof(c), (int)text.Trim()[0]) : default;
            public (string, Action) d(string text) => Set(nameof(d), text);
            /// <summary>A flag row with its own setter; read-only when <paramref name="readOnly"/>.</summary>
            public void FlagRow(string category, string name, bool value, Action<bool> set, bool readOnly) =>
                builder.BoolRow(category, name, value, readOnly ? null : set);

            // Zero-suppression bits of the tolerance values (4 and 8), of the primary and the alternate units.
            public void A(bool on) => dimension.Overrides[nameof(bpQ)] = on ? bpQ | 4 : bpQ & ~4;
            /// <summary>
            /// Same as A but with bit 8: with bpQ = 3, on writes 11; with bpQ = 11, off writes 3.
            /// </summary>
            public void a(bool on) => dimension.Overrides[nameof(bpQ)] = on ? bpQ | 8 : bpQ & ~8;
            public void B(bool on) => dimension.Overrides[nameof(bpq)] = on ? bpq | 4 : bpq & ~4;
            public void b(bool on) => dimension.Overrides[nameof(bpq)] = on ? bpq | 8 : bpq & ~8;
            /// <summary>
            /// TextLocation is replaced whole, so X and Y edits each rebuild it from the captured
            /// position.
            /// </summary>
            public void SetTextX(double x) => dimension.TextLocation = new Vector3d(x, textPosition.Y, textPosition.Z);
            public void SetTextY(double y) => dimension.TextLocation = new Vector3d(textPosition.X, y, textPosition.Z);
            public void SetTextRotation(double rotation) => dimension.TextRotation = rotation;
        }

        /// <summary>The radial rows' state: the shared scope and the signed centre-mark size.</summary>
        private sealed class z
        {
            /// <summary>
            /// Must be assigned before either parser runs; centerMark is the captured signed size.
            /// </summary>
            public DimensionScope scope = null!;
            public double centerMark;
            /// <summary>
            /// Writes the trimmed text under the key "z".
            /// </summary>
            public (string, Action) ParseMarkKind(string text) => (null!, () => scope.dimension.Overrides[nameof(z)] = text.Trim());
            /// <summary>
            /// Keeps the sign of the captured size and takes only the magnitude from the text. With
            /// centerMark -2.5, typing 4 or -4 writes -4; with centerMark 0, the sign counts as
            /// positive, so -3 writes 3.
            /// </summary>
            public (string, Action) ParseMarkSize(string text) => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                ? (null!, () => scope.dimension.Overrides[nameof(z)] = Math.Sign(centerMark == 0 ? 1 : centerMark) * Math.Abs(v)) : default;
        }

        /// <summary>The alternate-unit rows' state: the shared scope and the zero-suppression bits.</summary>
        private sealed class aD
        {
            public DimensionScope scope = null!;
            public int zeroSuppression;
            /// <summary>
            /// Writes zeroSuppression with bit 4 set or cleared under the key "aD"; a does the same
            /// with bit 8.
            /// </summary>
            public void A(bool on) => scope.dimension.Overrides[nameof(aD)] = on ? zeroSuppression | 4 : zeroSuppression & ~4;
            public void a(bool on) => scope.dimension.Overrides[nameof(aD)] = on ? zeroSuppression | 8 : zeroSuppression & ~8;
        }

        /// <summary>The raster image rows' state.</summary>
        private sealed class ImageState
        {
            public Builder builder = null!;
            public RasterImage image = null!;
            /// <summary>
            /// Width, height and rotation are captured when rows are built; the setters below work
            /// relative to them, not to the image's live values.
            /// </summary>
            public double currentWidth, currentHeight, currentRotation;
            public void IntRow(string name, int value, Action<int> set) => builder.IntRow(builder.owner is RasterImage ? aho.aqe.BW() : aho.aqe.BW(), name, value, set);
            public void SetBrightness(int brightness) => image.Brightness = brightness;
            public void SetContrast(int contrast) => image.Contrast = contrast;
            public void SetFade(int fade) => image.Fade = fade;
            public void SetInsertPoint(Vector3d at) => image.InsertPoint = at;
            public void SetRotation(double rotation)
            {
                // Turns both vectors by the difference from the captured rotation: going from 0.5
                // to 1.5 radians turns them by 1.0.
                double turn = rotation - currentRotation;
                image.UVector = Rotate(image.UVector, turn);
                image.VVector = Rotate(image.VVector, turn);
            }
            /// <summary>
            /// Scales the U vector by new width over captured width (10 to 25 multiplies it by
            /// 2.5). Nothing happens when the pixel width or the captured width is zero, which
            /// avoids dividing by zero.
            /// </summary>
            public void SetWidth(double width) { if (image.PixelWidth > 0 && currentWidth > 0) image.UVector = image.UVector * (width / currentWidth); }
            public void SetHeight(double height) { if (image.PixelHeight > 0 && currentHeight > 0) image.VVector = image.VVector * (height / currentHeight); }
            /// <summary>
            /// Both vectors get the same factor, scale over captured width, so their ratio is kept;
            /// nothing happens when that width is zero.
            /// </summary>
            public void SetScale(double scale) { if (currentWidth > 0) { image.UVector = image.UVector * (scale / currentWidth); image.VVector = image.VVector * (scale / currentWidth); } }
            public void SetShowImage(bool show) => image.ShowImage = show;
            public void SetClipping(bool clip) => image.ClippingOn = clip;
            public void SetTransparent(bool transparent) => image.Transparent = transparent;
            /// <summary>
            /// A counterclockwise turn about the Z axis by a radians; Z is left unchanged.
            /// </summary>
            private static Vector3d Rotate(Vector3d v, double a) => new(v.X * Math.Cos(a) - v.Y * Math.Sin(a), v.X * Math.Sin(a) + v.Y * Math.Cos(a), v.Z);
        }

        /// <summary>The paper viewport rows' state.</summary>
        private sealed class ViewportState
        {
            public PaperViewport viewport = null!;
            public void SetCenter(Vector3d center) => viewport.Center = center;
            public void SetHeight(double height) => viewport.Height = height;
            public void SetWidth(double width) => viewport.Width = width;
            public void SetOn(bool on) => viewport.IsOn = on;
            public void SetDisplayLocked(bool locked) => viewport.DisplayLocked = locked;
            /// <summary>
            /// Scales count as equal within 1e-9, so a stored 0.5 still matches its listed choice
            /// after round-off.
            /// </summary>
            public bool IsCurrentScale((string DisplayName, double Value) choice) => Math.Abs(choice.Value - viewport.Scale) < 1e-9;
            /// <summary>
            /// The trimmed text must equal a display name exactly. When nothing matches, the
            /// default tuple has a null DisplayName, so the pattern rejects it.
            /// </summary>
            public (string, Action) ParseScaleChoice(string text) =>
                ScaleChoices.FirstOrDefault(c => c.DisplayName == text.Trim()) is { DisplayName: not null } c ? (null!, () => viewport.Scale = c.Value) : default;
            /// <summary>
            /// Only positive numbers parse, with the invariant culture: "0.5" is accepted, while
            /// "0" and "-1" give default.
            /// </summary>
            public (string, Action) ParseScale(string text) =>
                double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0 ? (null!, () => viewport.Scale = v) : default;
        }
    }

    /// <summary>Axis captions of the raster and viewport position rows.</summary>
    private static class AxisCaptions
    {
        public static class Rows
        {
            /// <summary>
            /// The caption is the type name plus the axis, e.g. "RasterImage X".
            /// </summary>
            public static string Image(string axis) => nameof(RasterImage) + " " + axis;
            public static string Viewport(string axis) => nameof(PaperViewport) + " " + axis;
        }
    }
}
