using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// The urban property's plan as a drawing inside its documents folder, with the
/// sheet images in a folder beside it.
/// </summary>
public sealed class UrbanDwgCommand : EditorCommand
{
    public override string Name => Strings.cmd_urbdwg;
    public override string LocalName => Strings.cmdloc_urbdwg;
    public override string Description => Strings.desc_urbdwg;

    /// <summary>The file written by the last run.</summary>
    public static IReadOnlyList<string> LastFiles { get; private set; } = [];

    public override Task RunAsync(EditorSession session)
    {
        LastFiles = Write(session.Document, false, session.Ui.WriteLine);
        return Task.CompletedTask;
    }

    /// <summary>Writes the active urban scene's DWG and returns its path (empty: none).</summary>
    public static IReadOnlyList<string> Write(Document d, bool forRegistry, Action<string> say)
    {
        var item = UrbanStore.Active(d);
        if (item is null) { say(Strings.reurb_none); return []; }

        var folder = Path.Combine(UrbanExport.Folder(d), Strings.urbdwg_folder);
        var info = ReurbSheetInfo.Of(DocBrand.Of(d), DateTime.Today.ToString(Strings.reurb_date_format,
            CultureInfo.GetCultureInfo(Strings.reurb_date_culture)));
        var options = new PlanDwgOptions(Strings.planwrite_version2018);
        var dwg = PlanDwgFiles.Urban(d, item, info, forRegistry, options, PlanDwgFiles.ImageFolder(folder));
        if (dwg is null) { say(Strings.urbdwg_empty); return []; }

        var path = Path.Combine(folder,
            PlanDwgFiles.FileName(PlanDwgFiles.UrbanName(item.Data), new HashSet<string>()));
        PlanDwgFiles.Save(dwg, path, options.Version);
        say(Strings.reurb_wrote + path);
        return [path];
    }
}

/// <summary>
/// How a DWG of a plan is written: the format, and whether it covers the whole nucleus.
/// </summary>
public sealed record PlanDwgOptions(string Version = "2018", bool WholeNucleus = false);

/// <summary>The plan's DWG: one file per lot, and the urban property's.</summary>
public static class PlanDwgFiles
{
    public const string Version2018 = "2018";
    public const string Version2013 = "2013";

    /// <summary>
    /// What writes the DWG: it receives the drawing, the target path and the version,
    /// and returns the problem it found (<c>null</c>: written).
    /// </summary>
    public static Func<Document, string, string, string?>? Writer { get; set; }

    /// <summary>One lot's.</summary>
    public static Document ReurbLot(ReurbContext ctx, ReurbLot lot,
        ReurbMemorialData memorial, ReurbSheetInfo info, PlanDwgOptions options, string imageFolder) =>
        PlanDwg.Build(ctx.Document, ReurbPlans.LotSheets(ctx, lot, memorial, info),
            Strings.planlot_title + LotName(lot), ctx.Document.ModelSpace.Entities,
            imageFolder, options.WholeNucleus);

    /// <summary>The urban property's, for the active scene; <c>null</c> when there is none.</summary>
    public static Document? Urban(Document d, global::JalteTia.Assistant.Engineering.Urban.UrbanItem item,
        ReurbSheetInfo info, bool forRegistry, PlanDwgOptions options, string imageFolder)
    {
        var scene = global::JalteTia.Assistant.Engineering.Urban.UrbanScene.Of(d, item);
        // No scene means no drawing. The caller reports the empty case and writes nothing.
        return scene is null ? null
            : PlanDwg.Build(d, ReurbPlans.UrbanSheets(scene, info, forRegistry),
                Strings.planlot_title + UrbanName(item.Data), d.ModelSpace.Entities, imageFolder,
                options.WholeNucleus);
    }

    /// <summary>One lot's file stem: its quadra and number — its whole identification.</summary>
    public static string LotName(ReurbLot lot)
    {
        // This drops the first five characters of the title that LotTitle builds, keeping only the
        // number part.
        var number = ReurbStore.LotTitle(null, lot.Number)[5..];
        return lot.Quadra.Length > 0 ? Strings.planlot_quadra + lot.Quadra + Strings.urbdwg_quadra_lote + number
                                     : Strings.planlot_naoloteada + number;
    }

    /// <summary>The urban property's file stem: its service and address.</summary>
    public static string UrbanName(UrbanProperty data)
    {
        var address = data.Address.Trim().Length > 0 ? data.Address.Trim() : data.Title;
        // The first two comma-separated parts are used when there are two or more. Otherwise the
        // whole address or title is used as it is.
        var parts = address.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        return UrbanServices.Label(data.Service) + Strings.dll_6 + (parts.Length > 1 ? parts[0] + Strings.app_bullet + parts[1] : address);
    }

    /// <summary>A safe file name for <paramref name="name"/>, unique within <paramref name="used"/>.</summary>
    public static string FileName(string name, ISet<string> used)
    {
        var stem = new string([.. name.Trim().Select(c =>
            System.Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) >= 0 ? '-' : c)]).Trim().TrimEnd('.');
        // A name made only of spaces, dots or nothing falls back to the folder name.
        stem = stem.Length == 0 ? Strings.urbdwg_folder : stem;
        var candidate = stem;
        // Set.Add returns false when the name is taken, so the suffixes go " (2)", " (3)" and so
        // on. Comparison is case-insensitive because the lower-cased name is what gets stored.
        for (int n = 2; !used.Add(candidate.ToLowerInvariant()); n++) candidate = $"{stem} ({n})";
        return candidate + Strings.urb_ext_dxf;
    }

    /// <summary>Writes with the boundary layer's exporter, atomically.</summary>
    public static void Save(Document dwg, string path, string version)
    {
        var write = Writer ?? throw new System.InvalidOperationException(Strings.planwrite_no_writer);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The drawing is written to a side file first and moved into place only on success, so a
        // failed write never replaces an existing file.
        var tmp = path + Strings.planwrite_partial_ext;
        try
        {
            var problem = write(dwg, tmp, version);
            if (problem is not null) throw new System.IO.IOException(problem);
            System.IO.File.Move(tmp, path, overwrite: true);
        }
        finally { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); }
    }

    /// <summary>The folder of the plan's sheet images, next to the DWG.</summary>
    public static string ImageFolder(string folder) => System.IO.Path.Combine(folder, Strings.urbdwg_images);
}

/// <summary>
/// How the plan is drawn: the model (<c>padrao</c>, <c>classico</c>, <c>tecnico</c>,
/// <c>moderno</c>, <c>minimalista</c>) and the accent colour. A colour is <c>""</c>
/// (the drawing's own), <c>logo</c> (the dominant colour of the title block's logo),
/// <c>cinza</c>, or a hex triple (<c>#rgb</c> or <c>#rrggbb</c>).
/// </summary>
public sealed class PlanStyle
{
    public const string Standard = "padrao";
    public const string Classic = "classico";
    public const string Technical = "tecnico";
    public const string Modern = "moderno";
    public const string Minimal = "minimalista";

    /// <summary>The drawing's own colour.</summary>
    public const string ColorOfModel = "";
    public const string ColorGray = "cinza";
    public const string ColorLogo = "logo";

    /// <summary>The models, in the order the palette offers them.</summary>
    public static IReadOnlyList<ReurbOption> Models { get; } =
    [
        new(Standard, Strings.planstyle_standard_label),
        new(Classic, Strings.planstyle_classic_label),
        new(Technical, Strings.planstyle_technical_label),
        new(Modern, Strings.planstyle_modern_label),
        new(Minimal, Strings.planstyle_minimal_label),
    ];

    /// <summary>Normalised <c>model</c> (the argument may arrive with the case of the input).</summary>
    public static string NormalizeModel(string key) =>
        Models.FirstOrDefault(o => string.Equals(o.Key, key?.Trim(), System.StringComparison.OrdinalIgnoreCase))?.Key
        ?? Standard;

    /// <summary>A colour's key: <c>logo</c>, <c>cinza</c>, a hex triple — else the drawing's own.</summary>
    public static string NormalizeColor(string key)
    {
        var k = (key ?? string.Empty).Trim().ToLowerInvariant();
        if (k == ColorLogo || k == ColorGray) return k;
        var hex = ParseColor(k);
        return hex is null ? ColorOfModel : Hex(hex.Value);
    }

    /// <summary>The "#rrggbb" of <paramref name="c"/>.</summary>
    public static string Hex(SkiaSharp.SKColor c) => $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}";

    /// <summary>A <c>#rgb</c>/<c>#rrggbb</c> colour, or <c>null</c> when it is no such thing.</summary>
    public static SkiaSharp.SKColor? ParseColor(string text)
    {
        var t = (text ?? string.Empty).Trim().TrimStart('#');
        // A three-digit form doubles each digit, so "#f80" becomes "ff8800".
        if (t.Length == 3) t = string.Concat(t.Select(c => new string(c, 2)));
        // TryParse with HexNumber still accepts a leading or trailing space and a sign-free hex.
        // The length check keeps only six digits.
        if (t.Length != 6 || !uint.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return null;
        return new SkiaSharp.SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    /// <summary>The drawing's own style.</summary>
    public static PlanStyle Default { get; } = new(Standard, null);

    private PlanStyle(string model, SkiaSharp.SKColor? accent) { Model = model; Accent = accent; }

    /// <summary>The plan's model.</summary>
    public string Model { get; }

    /// <summary>The plan's single colour (<c>null</c> — each hue keeps its own) — strokes and areas alike.</summary>
    public SkiaSharp.SKColor? Accent { get; }

    /// <summary>A style out of the options' values (unknown keys take the defaults).</summary>
    public static PlanStyle Of(string model, string color, byte[]? logo)
    {
        var m = NormalizeModel(model);
        var key = NormalizeColor(color);
        // With no usable colour given, moderno defaults to its logo colour and every other model
        // defaults to gray, which means no accent.
        if (key == ColorOfModel) key = m == Modern ? ColorLogo : ColorGray;   // a bare moderno takes its logo; the others are gray.
        // A logo colour that cannot be found, including when there is no logo, also leaves the
        // accent null.
        var accent = key == ColorLogo ? (logo is null ? null : LogoColor(logo)) : key == ColorGray ? null : ParseColor(key);
        // A plain padrao with no accent reuses the shared Default instance.
        return m == Standard && accent is null ? Default : new PlanStyle(m, accent);
    }

    /// <summary>The style in effect now (a plain <c>padrao</c> one off the command).</summary>
    public static PlanStyle Current => current ?? Default;

    /// <summary>
    /// Being ThreadStatic, a style installed on one thread is not seen by work running on another
    /// thread.
    /// </summary>
    [System.ThreadStatic] private static PlanStyle? current;

    /// <summary>Installs <paramref name="style"/> until the returned scope is disposed.</summary>
    public static System.IDisposable Use(PlanStyle style)
    {
        // Use calls nest. Disposing a scope restores the style that was in effect before it, not
        // Default. Scopes must be disposed in reverse order.
        var outer = current;
        current = style;
        return new ActionDisposable(() => current = outer);
    }

    /// <summary>Draw right angles (<c>tecnico</c>).</summary>
    public bool Square => Model == Technical;

    /// <summary>The strong colour: the configured one readable on white, else near-black.</summary>
    public SkiaSharp.SKColor Strong => Accent is { } c ? PlanStyle.Readable(c) : new SkiaSharp.SKColor(58, 58, 58);

    /// <summary>Fill tint (the accent at <paramref name="alpha"/>), black when colourless.</summary>
    public SkiaSharp.SKColor Tone(byte alpha) => Accent is { } c
        ? PlanStyle.Readable(c).WithAlpha((byte)System.Math.Min(255, alpha * 1.7)) : new SkiaSharp.SKColor(0, 0, 0, alpha);

    /// <summary>The relative luminance's linear converter (IEC 61966-2-1).</summary>
    internal static double ToLinear(double v) { v /= 255.0; return v <= 0.03928 ? v / 12.92 : System.Math.Pow((v + 0.055) / 1.055, 2.4); }

    /// <summary>
    /// A colour that reads on the page: many logos are pale (off-white, mustard, gold)
    /// and would vanish — darkened toward keeping their hue until the WCAG contrast
    /// against white clears 4.5:1.
    /// </summary>
    public static SkiaSharp.SKColor Readable(SkiaSharp.SKColor c)
    {
        static double L(double v) => PlanStyle.ToLinear(v);
        double r = c.Red, g = c.Green, b = c.Blue;
        // WCAG contrast against white is (1 + 0.05) / (L + 0.05); each pass scales all channels by
        // 0.94, which keeps the hue. The loop stops at 40 passes even if 4.5:1 is not yet reached;
        // 0.94^40 is about 0.084, so pure white ends near 21 per channel.
        for (int i = 0; i < 40 && 1.05 / (0.2126 * L(r) + 0.7152 * L(g) + 0.0722 * L(b) + 0.05) < 4.5; i++)
        { r *= 0.94; g *= 0.94; b *= 0.94; }
        return new SkiaSharp.SKColor((byte)System.Math.Round(r), (byte)System.Math.Round(g), (byte)System.Math.Round(b));
    }

    /// <summary>
    /// The dominant colour of a logo's RGBA bytes: the hue with the greatest weight,
    /// saturation-and-brightness-weighted, averaged over that hue and its two neighbours
    /// — so a two-tone mark reads as its blend. <c>null</c> when the image is unreadable
    /// or has no chromatic pixel; the caller keeps the drawing's own colour then.
    /// </summary>
    public static SkiaSharp.SKColor? LogoColor(byte[] logo)
    {
        SkiaSharp.SKBitmap? bitmap;
        // Decode can throw on bad input or return null. Both cases fall back to the drawing's own
        // colour.
        try { bitmap = SkiaSharp.SKBitmap.Decode(logo); } catch (System.ArgumentException) { return null; }
        if (bitmap is null) return null;
        using (bitmap)
        {
            const int Hues = 24;
            var weight = new double[Hues];
            var sum = new double[Hues, 3];
            // About 96 samples along the longer side, whatever the logo's size. A 960-pixel-wide
            // logo is sampled every 10th pixel, and anything under 192 pixels is sampled at every
            // pixel.
            var stride = System.Math.Max(1, System.Math.Max(bitmap.Width, bitmap.Height) / 96);
            for (int y = 0; y < bitmap.Height; y += stride)
                for (int x = 0; x < bitmap.Width; x += stride)
                {
                    var px = bitmap.GetPixel(x, y);
                    // Pixels that are mostly transparent are background, not part of the mark.
                    if (px.Alpha < 128) continue;
                    px.ToHsv(out var hue, out var sat, out var val);
                    if (sat < 25 || val < 18) continue;   // whites, blacks, anti-aliasing.
                    // Saturation counts fully and brightness only by its square root. A pixel at
                    // 100/100 weighs 1, and one at 100/25 still weighs 0.5.
                    var w = sat / 100d * System.Math.Sqrt(val / 100d);
                    // Each bin spans 15 degrees, so hue 0 to under 15 falls in bin 0. The modulo
                    // folds a hue of exactly 360 back into bin 0.
                    var bin = (int)(hue / 360 * Hues) % Hues;
                    weight[bin] += w;
                    sum[bin, 0] += px.Red * w; sum[bin, 1] += px.Green * w; sum[bin, 2] += px.Blue * w;
                }
            int best = 0;
            for (int h = 1; h < Hues; h++) if (weight[h] > weight[best]) best = h;
            if (weight[best] <= 0) return null;
            double r = 0, g = 0, b = 0, total = 0;
            // Red sits at both ends of the hue circle, so the neighbours wrap: when best is 0 they
            // are bins 23 and 1.
            foreach (var bin in new[] { (best + Hues - 1) % Hues, best, (best + 1) % Hues })
            { r += sum[bin, 0]; g += sum[bin, 1]; b += sum[bin, 2]; total += weight[bin]; }
            // Total is positive here because the best bin's weight is above zero and the other
            // weights are never negative.
            return new SkiaSharp.SKColor((byte)System.Math.Round(r / total), (byte)System.Math.Round(g / total), (byte)System.Math.Round(b / total));
        }
    }

    /// <summary>Runs an action when disposed.</summary>
    private sealed class ActionDisposable(System.Action dispose) : System.IDisposable
    {
        public void Dispose() => dispose();
    }
}
