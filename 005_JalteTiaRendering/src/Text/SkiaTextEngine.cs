using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SkiaSharp;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Fonts.Shx;

namespace JalteTia.Rendering.Text
{
    /// <summary>
    /// The default <see cref="ITextMeasurer"/>: lays out text either as SHX strokes from a
    /// shape font or as filled TrueType glyph outlines.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A style resolves, in order, to its located <c>.shx</c> (with its big font), to a
    /// TrueType face it names by file or family, to <see cref="FontOptions.AlternateShx"/>,
    /// to the embedded stroke font, and finally to <see cref="FontOptions.FallbackFamily"/>.
    /// </para>
    /// <para>
    /// <see cref="MissingGlyphs"/> names the characters the resolved font cannot draw.
    /// </para>
    /// <para>
    /// TrueType text is vector-filled: each glyph's outline comes from SkiaSharp at a nominal
    /// size and is rescaled so the face's cap height reads out as the requested one, and the
    /// result lands in the caller's path through the same affine the stroke fonts take — so
    /// obliquing, width factors, scaling and output rotation are applied once.
    /// </para>
    /// <para>
    /// Resolved fonts, shaped stroke runs and glyph outlines are cached, so one instance is
    /// meant to be shared and disposed once.
    /// </para>
    /// </remarks>
    public sealed class SkiaTextEngine : ITextMeasurer, System.IDisposable
    {
        /// <summary>Nominal em size glyph outlines are cut at before rescaling to fit.</summary>
        private const float NominalEm = 100f;

        /// <summary>
        /// Bound for the finished-shape memo; reaching it clears the memo. Every key
        /// carries its font, so clearing is always safe.
        /// </summary>
        private const int MaxCachedShapes = 8000;

        /// <summary>
        /// Per-thread memo of the last resolved style and shaped run, so repeated calls from one
        /// thread skip the lock. Being thread-static, it is shared by every engine on that thread,
        /// which is why each hit also checks Engine.
        /// </summary>
        [ThreadStatic]
        private static ThreadMemo? _threadMemo;

        private readonly object _gate = new object();
        private readonly Dictionary<string, ResolvedFont> _fonts = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(TrueTypeFace, ushort), SKPath?> _glyphCache = new();
        private readonly Dictionary<(ShxPair, string), ShxTextShape> _strokeCache = new();
        private readonly Dictionary<string, TrueTypeFace> _trueTypeFaces = new(System.StringComparer.OrdinalIgnoreCase);

        public SkiaTextEngine(FontOptions? options = null)
        {
            Options = options ?? new FontOptions();
            ShxLibrary = new ShxFontLibrary(Options.ShxSearchPaths);
            ShapeLibrary = new ShxFontLibrary(Options.ShxSearchPaths.Concat(Options.ShapeSearchPaths));
        }

        public FontOptions Options { get; }

        public ShxFontLibrary ShxLibrary { get; }

        /// <summary>The catalogue searched over both the SHX and the shape search paths.</summary>
        public ShxFontLibrary ShapeLibrary { get; }

        /// <summary>A resolved font: a stroke pair (shx or the embedded stand-in) or a TrueType face.</summary>
        private ResolvedFont FontFor(TextStyle? style)
        {
            ThreadMemo memo = _threadMemo ??= new ThreadMemo();
            ResolvedFont? cached = memo.Font;
            // A memo hit needs the same engine, the same style instance, and the same field
            // references and flags as when it was stored. A style object mutated in place after
            // resolution therefore misses and resolves again instead of returning a stale font.
            if (cached is not null && ReferenceEquals(memo.Engine, this) && memo.HasStyle && ReferenceEquals(memo.Style, style)
                && (style is null
                    || (ReferenceEquals(memo.FontFile, style.FontFile)
                        && ReferenceEquals(memo.BigFontFile, style.BigFontFile)
                        && ReferenceEquals(memo.TrueTypeFamily, style.TrueTypeFamily)
                        && memo.Bold == style.Bold
                        && memo.Italic == style.Italic)))
                return cached;

            ResolvedFont resolved;
            lock (_gate)
                resolved = FontForLocked(style);

            // The memo is rewritten only after the locked resolution returns. The Text and Shape
            // entries are reset because they belong to the previous font.
            memo.Engine = this;
            memo.Style = style;
            memo.HasStyle = true;
            memo.FontFile = style?.FontFile;
            memo.BigFontFile = style?.BigFontFile;
            memo.TrueTypeFamily = style?.TrueTypeFamily;
            memo.Bold = style?.Bold ?? false;
            memo.Italic = style?.Italic ?? false;
            memo.Font = resolved;
            memo.Text = null;
            memo.Shape = null;
            return resolved;
        }

        /// <summary>The shaped outline of one stroke-drawn run, built once per distinct string.</summary>
        private ShxTextShape ShapeOf(ShxPair pair, string text)
        {
            ThreadMemo memo = _threadMemo ??= new ThreadMemo();
            ShxTextShape? shape = memo.Shape;
            // This is a memo hit only while the memo's font is this very pair. Text is compared
            // ordinally, so runs that differ only in case are shaped separately.
            if (shape is not null && ReferenceEquals(memo.Engine, this) && ReferenceEquals(memo.Font?.Shx, pair)
                && string.Equals(memo.Text, text, System.StringComparison.Ordinal))
                return shape;

            bool found;
            lock (_gate)
                found = _strokeCache.TryGetValue((pair, text), out shape);

            if (!found)
            {
                // Built outside the lock. A racing duplicate is discarded, keeping the
                // established instance.
                ShxTextShape built = ShxTextLayout.Layout(text, pair.Main, pair.Big, 1, 1, 0);
                // The cache is checked again under the lock, since another thread may have stored
                // the same key while this one was laying out. The first stored instance wins, so
                // every caller sees one object per key.
                lock (_gate)
                {
                    if (!_strokeCache.TryGetValue((pair, text), out shape))
                    {
                        // Reaching the bound drops every shaped run at once rather than evicting
                        // one. Later calls rebuild on demand, because each key still carries its
                        // pair.
                        if (_strokeCache.Count >= MaxCachedShapes)
                            _strokeCache.Clear();
                        _strokeCache[(pair, text)] = shape = built;
                    }
                }
            }

            // The memo is filled only if this thread's memo still belongs to this engine and pair.
            // After a run shaped for a different font it is left alone, so it never pairs text
            // with the wrong font.
            if (ReferenceEquals(memo.Engine, this) && ReferenceEquals(memo.Font?.Shx, pair))
            {
                memo.Text = text;
                memo.Shape = shape;
            }

            return shape!;
        }

        /// <inheritdoc />
        public bool IsStrokeFont(TextStyle? style) => FontFor(style).Shx is not null;

        /// <inheritdoc />
        public string DescribeFont(TextStyle? style)
        {
            // This resolves under the lock and bypasses the thread memo, so it always reflects the
            // style's current fields.
            lock (_gate)
            {
                ResolvedFont resolved = FontForLocked(style);
                return resolved.Shx is { } pair
                    ? pair.Big is null
                        ? UiText.RenderFonts.Shx + pair.Main.FileName
                        : UiText.RenderFonts.Shx + pair.Main.FileName + UiText.RenderFonts.BigSeparator + pair.Big.FileName
                    : UiText.RenderFonts.TrueType + resolved.TrueType!.Typeface.FamilyName;
            }
        }
        /// <inheritdoc />
        public string EffectiveFont(TextStyle? style) => DescribeFont(style);

        /// <inheritdoc />
        public IReadOnlyList<string> MissingGlyphs(string text, TextStyle? style)
        {
            var missing = new List<string>();
            lock (_gate)
            {
                ResolvedFont resolved = FontForLocked(style);
                // A glyph stands when either pair member carries it.
                foreach (Rune rune in text.EnumerateRunes())
                {
                    string cell = rune.ToString();
                    // Whitespace and control characters are never reported, and each missing
                    // character is listed once, in order of first appearance.
                    if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune) || missing.Contains(cell))
                        continue;

                    // For a stroke pair, the big font is consulted when the main font lacks the
                    // shape. With no big font the null-conditional comparison is false, so the
                    // main font alone decides.
                    bool present = resolved.Shx is { } pair
                        ? pair.Main.ShapeNumberFor(rune.Value) >= 0
                          || pair.Big?.ShapeNumberFor(rune.Value) >= 0
                        : resolved.TrueType!.Font.ContainsGlyph(rune.Value);
                    if (!present)
                        missing.Add(cell);
                }
            }
            return missing;
        }

        /// <inheritdoc />
        public double MeasureWidth(string text, TextStyle? style, double height, double widthFactor)
        {
            if (string.IsNullOrEmpty(text))
                return 0;

            ResolvedFont font = FontFor(style);
            if (font.Shx is { } pair)
                return ShapeOf(pair, text).JustificationWidth * height * widthFactor;

            // The SKFont is shared across threads, so TrueType measuring is serialised on _gate.
            lock (_gate)
            {
                TrueTypeFace truetype = font.TrueType!;
                float advance = truetype.Font.MeasureText(GlyphsOf(truetype, text));
                // Advances are in nominal-em units and are rescaled so the face's cap height
                // equals the requested height. For example, with cap height 70 and height 3.5, an
                // advance of 140 gives 140 × 0.05 = 7, before the width factor.
                return advance * (height / truetype.CapHeight) * widthFactor;
            }
        }

        /// <inheritdoc />
        public double DescentRatio(TextStyle? style)
        {
            ResolvedFont font = FontFor(style);
            if (font.Shx is { } pair)
                return pair.Main.Above > 0 ? (double)pair.Main.Below / pair.Main.Above : 1.0 / 3;

            TrueTypeFace truetype = font.TrueType!;
            // Both metrics are in the same nominal-em units, so the ratio does not depend on size.
            return truetype.Descent / truetype.CapHeight;
        }

        // Stroke fonts only; TrueType text yields null.
        /// <inheritdoc />
        public TextInkBounds? MeasureInk(string text, TextStyle? style, double height, double widthFactor, double obliqueAngle)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            if (FontFor(style).Shx is not { } pair)
                return null;

            ShxTextShape shape = ShapeOf(pair, text);
            if (!shape.HasInk)
                return null;

            // x' = x·w + y·tan(angle): the same shear the strokes are drawn with.
            double slant = System.Math.Tan(obliqueAngle);
            // The extents start inverted so that the first ink point sets both edges. A shape
            // without ink has already returned null.
            double left = double.PositiveInfinity, right = double.NegativeInfinity;
            foreach (ShxPoint[] stroke in shape.Strokes)
                foreach (ShxPoint point in stroke)
                {
                    double x = point.X * widthFactor + point.Y * slant;
                    left = System.Math.Min(left, x);
                    right = System.Math.Max(right, x);
                }

            // Only the horizontal extent is sheared. Vertical ink comes straight from the
            // unsheared shape bounds, because the shear moves x only.
            return new TextInkBounds(
                left * height, shape.InkMin.Y * height,
                right * height, shape.InkMax.Y * height);
        }

        // The TrueType twin of MeasureInk: the face's own glyph bounds at its advances;
        // stroke fonts defer to MeasureInk.
        /// <inheritdoc />
        public TextInkBounds? MeasureGlyphBounds(string text, TextStyle? style, double height, double widthFactor)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            // Stroke fonts have no glyph bounds of their own, so they fall back to stroke ink with
            // no oblique angle.
            if (FontFor(style).TrueType is not { } face)
                return MeasureInk(text, style, height, widthFactor, 0);

            lock (_gate)
            {
                // SkiaSharp bounds are y-down, so Bottom and Top are negated and swapped to give
                // y-up bottom and top.
                face.Font.MeasureText(GlyphsOf(face, text), out SKRect bounds);
                if (bounds.IsEmpty)
                    return null;
                double scale = height / face.CapHeight;
                return new TextInkBounds(
                    bounds.Left * scale * widthFactor, -bounds.Bottom * scale,
                    bounds.Right * scale * widthFactor, -bounds.Top * scale);
            }
        }

        /// <inheritdoc />
        public IReadOnlyList<(double, double)>? MeasureInkPoints(
            string text, TextStyle? style, double height, double widthFactor, double obliqueAngle)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            if (FontFor(style).Shx is not { } pair)
                return null;

            ShxTextShape shape = ShapeOf(pair, text);
            if (!shape.HasInk)
                return null;

            // The exact stroke vertices through the same shear as the drawn strokes.
            double slant = System.Math.Tan(obliqueAngle);
            var points = new List<(double X, double Y)>();
            foreach (ShxPoint[] stroke in shape.Strokes)
                foreach (ShxPoint point in stroke)
                    points.Add(((point.X * widthFactor + point.Y * slant) * height, point.Y * height));
            return points;
        }

        /// <summary>
        /// Lays one run into <paramref name="target"/>: stroke fonts as polylines, TrueType
        /// faces as filled glyph outlines, through advance → width factor → oblique shear →
        /// height → the caller's local→target affine.
        /// </summary>
        public void AppendText(SKPath target, TextRun run, SKMatrix localToTarget)
        {
            ResolvedFont font = FontFor(run.Style);
            if (font.Shx is { } pair)
            {
                AppendStrokes(target, pair, run, localToTarget);
                return;
            }

            lock (_gate)
                AppendOutlines(target, font.TrueType!, run, localToTarget);
        }

        /// <inheritdoc />
        public bool TryGetStrokes(TextRun run, SKMatrix localToTarget, List<SKPoint[]> strokes)
        {
            if (FontFor(run.Style).Shx is not { } pair)
                return false;

            ShxTextShape shape = ShapeOf(pair, run.Text);
            double height = run.Height;
            double width = height * run.WidthFactor;
            // The shear is premultiplied by height, so the per-point maths below stays x·width +
            // y·slant, with no further scaling.
            double slant = height * System.Math.Tan(run.ObliqueAngle);
            SKMatrix t = localToTarget;
            // Without perspective the mapping reduces to the affine below.
            bool affine = t.Persp0 == 0 && t.Persp1 == 0 && t.Persp2 == 1;

            foreach (ShxPoint[] raw in shape.Strokes)
            {
                // Empty strokes are skipped, so each added array holds at least one point.
                if (raw.Length == 0)
                    continue;

                var stroke = new SKPoint[raw.Length];
                for (int j = 0; j < raw.Length; j++)
                {
                    float px = (float)(raw[j].X * width + raw[j].Y * slant);
                    float py = (float)(raw[j].Y * height);
                    stroke[j] = affine
                        ? new SKPoint(t.ScaleX * px + t.SkewX * py + t.TransX,
                                      t.SkewY * px + t.ScaleY * py + t.TransY)
                        : t.MapPoint(px, py);
                }

                strokes.Add(stroke);
            }

            return true;
        }

        private void AppendStrokes(SKPath target, ShxPair pair, TextRun run, SKMatrix localToTarget)
        {
            ShxTextShape shape = ShapeOf(pair, run.Text);

            double height = run.Height;
            double width = height * run.WidthFactor;
            double slant = height * System.Math.Tan(run.ObliqueAngle);

            foreach (ShxPoint[] stroke in shape.Strokes)
            {
                for (int j = 0; j < stroke.Length; j++)
                {
                    SKPoint point = localToTarget.MapPoint(
                        (float)(stroke[j].X * width + stroke[j].Y * slant),
                        (float)(stroke[j].Y * height));
                    // Each stroke begins a new contour, so separate strokes are never joined by a
                    // connecting line.
                    if (j == 0)
                        target.MoveTo(point);
                    else
                        target.LineTo(point);
                }
            }
        }

        private void AppendOutlines(SKPath target, TrueTypeFace face, TextRun run, SKMatrix localToTarget)
        {
            ushort[] glyph_ids = GlyphsOf(face, run.Text);
            if (glyph_ids.Length == 0)
                return;

            var advances = new float[glyph_ids.Length];
            // The advances come from the same glyph ids that are drawn, so the pen position stays
            // in step with the outlines.
            face.Font.GetGlyphWidths(glyph_ids, advances, Span<SKRect>.Empty);

            float nominal_scale = (float)(run.Height / face.CapHeight);
            float x_scale = nominal_scale * (float)run.WidthFactor;
            float slant = (float)System.Math.Tan(run.ObliqueAngle);

            float advance = 0;
            for (int i = 0; i < glyph_ids.Length; i++)
            {
                SKPath? outline = OutlineOf(face, glyph_ids[i]);
                if (outline is not null)
                {
                    // Scale to the cap height, shear, and flip Y out of the outline's
                    // y-down space.
                    var glyph_to_unit = new SKMatrix(
                        x_scale, -slant * nominal_scale, advance * x_scale,
                        0, -nominal_scale, 0,
                        0, 0, 1);
                    // The local-to-target transform is applied after the glyph transform, so
                    // target rotation and scale act on the finished, sheared glyph.
                    var cut = SKMatrix.Concat(localToTarget, glyph_to_unit);
                    target.AddPath(outline, ref cut);
                }

                // Blank glyphs still move the pen, since the advance is added whether or not an
                // outline exists.
                advance += advances[i];
            }
        }

        /// <summary>
        /// Glyph ids of a run in a TrueType face; a diameter sign (U+2300) the face lacks
        /// is drawn as <c>Ø</c> instead.
        /// </summary>
        private static ushort[] GlyphsOf(TrueTypeFace face, string text)
        {
            // The substitution happens only when the face lacks U+2300, so faces that carry the
            // sign draw it themselves.
            if (text.Contains('⌀', System.StringComparison.Ordinal) && !face.Font.ContainsGlyph('⌀'))
                text = text.Replace('⌀', 'Ø');

            var glyph_ids = new ushort[face.Font.CountGlyphs(text)];
            face.Font.GetGlyphs(text, glyph_ids);
            return glyph_ids;
        }

        /// <summary>Outline of a glyph, cut at <see cref="NominalEm"/>; null for blanks.</summary>
        private SKPath? OutlineOf(TrueTypeFace face, ushort glyph_id)
        {
            // Callers hold _gate, since this dictionary is not guarded here. Blank glyphs are
            // cached as null, so they are not fetched again.
            if (!_glyphCache.TryGetValue((face, glyph_id), out SKPath? outline))
            {
                outline = face.Font.GetGlyphPath(glyph_id);
                // Empty paths are disposed at once and replaced by null, so AppendOutlines never
                // adds an empty outline.
                if (outline is not null && outline.IsEmpty)
                {
                    outline.Dispose();
                    outline = null;
                }

                _glyphCache[(face, glyph_id)] = outline;
            }

            return outline;
        }

        // --- resolution (FontForLocked and TrueTypeFor expect _gate held) ---

        /// <summary>
        /// Resolves the style to a stroke pair or a TrueType face: the named <c>.shx</c>,
        /// a TrueType face the style names, the alternate <c>.shx</c>, the embedded stroke
        /// font, then the TrueType fallback. Results are kept per style key.
        /// </summary>
        private ResolvedFont FontForLocked(TextStyle? style)
        {
            // A blank font file falls back to the alternate SHX name. That substituted name also
            // enters the key, so it matches the name actually looked up.
            string? file = string.IsNullOrWhiteSpace(style?.FontFile) ? Options.AlternateShx : style.FontFile;
            string key = style is null
                ? UiText.RenderFonts.DefaultStyleKey
                : file + UiText.RenderFonts.KeySeparator + style.BigFontFile + UiText.RenderFonts.KeySeparator + style.TrueTypeFamily
                  + (style.Bold ? UiText.RenderFonts.BoldKey : string.Empty)
                  + (style.Italic ? UiText.RenderFonts.ItalicKey : string.Empty);
            // Styles with equal file, big font, family and flags share one resolved font, even
            // across different style objects.
            if (_fonts.TryGetValue(key, out ResolvedFont? hit))
                return hit;

            // The SHX library is consulted only when the style has no font file or marks itself as
            // SHX. A named TrueType file never resolves through the SHX search.
            bool force_shx = style is null || string.IsNullOrWhiteSpace(style.FontFile)
                || style.IsShx;
            ShxFont? partner = style is not null && !string.IsNullOrWhiteSpace(style.BigFontFile)
                ? ShxLibrary.Find(style.BigFontFile)
                : null;

            ResolvedFont resolved;
            // A file naming the embedded stroke font resolves to it directly, ignoring the search
            // paths. Only the file name is compared, so any directory matches.
            if (string.Equals(Path.GetFileName(file), EmbeddedStrokeFont.FileName, System.StringComparison.OrdinalIgnoreCase))
            {
                resolved = new ResolvedFont(new ShxPair(EmbeddedStrokeFont.Instance, partner), null);
            }
            else
            {
                ShxFont? located = force_shx ? ShxLibrary.Find(file) : null;
                if (located is not null)
                {
                    resolved = new ResolvedFont(new ShxPair(located, partner), null);
                }
                else if (IsBundledTrueTypeStyle(style))
                {
                    resolved = new ResolvedFont(null, TrueTypeFor(style));
                }
                else
                {
                    ShxFont? alternate = ShxLibrary.Find(Options.AlternateShx);
                    // The order after that is alternate SHX, then the embedded font (only for
                    // SHX-leaning styles and when allowed), then TrueType as the last resort.
                    resolved = alternate is not null
                        ? new ResolvedFont(new ShxPair(alternate, partner), null)
                        : force_shx && Options.UseEmbeddedStrokeFont
                            ? new ResolvedFont(new ShxPair(EmbeddedStrokeFont.Instance, partner), null)
                            : new ResolvedFont(null, TrueTypeFor(style));
                }
            }

            _fonts[key] = resolved;
            return resolved;
        }

        /// <summary>
        /// The style's TrueType face, else the fallback family, else the default typeface;
        /// one instance is kept per family, weight and slant.
        /// </summary>
        private TrueTypeFace TrueTypeFor(TextStyle? style)
        {
            // A name that Skia substitutes is still reached here through FallbackFamily or
            // Default, so a face is always returned.
            SKTypeface typeface = ResolveInstalledTrueType(style) ?? SKTypeface.FromFamilyName(Options.FallbackFamily) ?? SKTypeface.Default;
            string canonical = typeface.FamilyName + UiText.RenderFonts.KeySeparator + typeface.FontStyle.Weight + UiText.RenderFonts.KeySeparator + typeface.FontStyle.Slant;
            // Different style routes to the same family, weight and slant share one face. The
            // duplicate typeface just created is disposed, so only the cached one stays alive.
            if (_trueTypeFaces.TryGetValue(canonical, out TrueTypeFace? hit))
            {
                typeface.Dispose();
                return hit;
            }

            TrueTypeFace fresh = new(typeface);
            _trueTypeFaces[canonical] = fresh;
            return fresh;
        }

        /// <summary>
        /// True when <paramref name="style"/> resolves to an installed TrueType face, by
        /// file or by family name.
        /// </summary>
        private bool IsBundledTrueTypeStyle(TextStyle? style)
        {
            using SKTypeface? installed = ResolveInstalledTrueType(style);
            return installed is not null;
        }

        /// <summary>
        /// Style → installed <see cref="SKTypeface"/> (or <c>null</c>), honouring bold/italic
        /// when the family offers that style.
        /// </summary>
        private SKTypeface? ResolveInstalledTrueType(TextStyle? style)
        {
            SKTypeface? face = InstalledFace(style);
            if (face is null || style is null || (!style.Bold && !style.Italic))
                return face;

            // A synthesised bold or italic is asked for by family. A different family coming back
            // means the style is not offered, and the plain face is kept instead.
            SKTypeface styled = SKTypeface.FromFamilyName(
                face.FamilyName,
                (SKFontStyleWeight)(style.Bold ? (int)SKFontStyleWeight.Bold : face.FontStyle.Weight),
                SKFontStyleWidth.Normal,
                style.Italic ? SKFontStyleSlant.Italic : face.FontStyle.Slant);
            if (styled is null || !string.Equals(styled.FamilyName, face.FamilyName, System.StringComparison.OrdinalIgnoreCase))
            {
                styled?.Dispose();
                return face;
            }

            // The plain face is disposed only after the styled one is accepted, so exactly one
            // typeface is returned and owned by the caller.
            face.Dispose();
            return styled;
        }

        private SKTypeface? InstalledFace(TextStyle? style)
        {
            if (style is not null && !string.IsNullOrWhiteSpace(style.FontFile)
                && !style.IsShx && FindTrueTypePath(style.FontFile) is { } path)
            {
                // A file that exists but cannot be loaded falls through to the family lookup.
                if (SKTypeface.FromFile(path, 0) is { } face)
                    return face;
            }

            if (style is not null && !string.IsNullOrWhiteSpace(style.TrueTypeFamily))
            {
                // Only an exact family match counts; a substituted family is discarded.
                SKTypeface? named = SKTypeface.FromFamilyName(style.TrueTypeFamily);
                if (named is not null && string.Equals(named.FamilyName, style.TrueTypeFamily, System.StringComparison.OrdinalIgnoreCase))
                    return named;
                named?.Dispose();
            }

            return null;
        }

        /// <summary>
        /// A font file name resolved to a path: a rooted path as given, else the file name
        /// in the TrueType search paths or the system fonts folder; <c>null</c> when absent.
        /// </summary>
        private string? FindTrueTypePath(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            // A rooted path counts only if the file exists. Otherwise its file name is probed in
            // the search folders.
            if (Path.IsPathRooted(name) && File.Exists(name))
                return name;

            string file_name = Path.GetFileName(name);
            var probes = new List<string>(Options.TrueTypeSearchPaths);
            string system_fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(system_fonts))
                probes.Add(system_fonts);

            // Folders are probed in order, configured TrueType paths first and the system fonts
            // folder last.
            return probes.Select(directory => Path.Combine(directory, file_name)).FirstOrDefault(File.Exists);
        }

        public void Dispose()
        {
            // All cached paths and faces are released under the lock. Fonts resolved earlier and
            // held in thread memos still refer to faces disposed here.
            lock (_gate)
            {
                foreach (SKPath? outline in _glyphCache.Values)
                    outline?.Dispose();
                _glyphCache.Clear();
                foreach (TrueTypeFace face in _trueTypeFaces.Values)
                    face.Dispose();
                _trueTypeFaces.Clear();
                _fonts.Clear();
                _strokeCache.Clear();
            }
        }

        /// <summary>A TrueType face at the nominal em plus the two metrics text placement needs.</summary>
        private sealed class TrueTypeFace : System.IDisposable
        {
            public TrueTypeFace(SKTypeface typeface)
            {
                Typeface = typeface;
                Font = new SKFont(typeface, NominalEm) { Subpixel = true, LinearMetrics = true };

                SKFontMetrics metrics = Font.Metrics;
                // Faces reporting no cap height or descent fall back to 0.7 and 0.2 of the nominal
                // em, which is 70 and 20 at an em of 100.
                CapHeight = metrics.CapHeight > 0 ? metrics.CapHeight : NominalEm * 0.7f;
                Descent = metrics.Descent > 0 ? metrics.Descent : NominalEm * 0.2f;
            }

            public SKTypeface Typeface { get; }
            public SKFont Font { get; }
            public float CapHeight { get; }
            public float Descent { get; }

            public void Dispose()
            {
                // The font references the typeface, so it is released first.
                Font.Dispose();   // before the typeface
                Typeface.Dispose();
            }
        }

        /// <summary>A stroke font pair: the main shape font and its optional big font.</summary>
        private sealed record ShxPair(ShxFont Main, ShxFont? Big);

        /// <summary>A resolved font: exactly one of a stroke pair or a TrueType face.</summary>
        private sealed record ResolvedFont(ShxPair? Shx, TrueTypeFace? TrueType);

        /// <summary>Per-thread memo of the last style resolved and the last run shaped by one engine.</summary>
        private sealed class ThreadMemo
        {
            public SkiaTextEngine? Engine;
            public TextStyle? Style;
            public bool HasStyle;
            public string? FontFile;
            public string? BigFontFile;
            public string? TrueTypeFamily;
            public bool Bold;
            public bool Italic;
            public ResolvedFont? Font;
            public string? Text;
            public ShxTextShape? Shape;
        }
    }
}
