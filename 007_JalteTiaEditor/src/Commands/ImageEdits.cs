using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Comandos de imagem raster: seleção, show/hide e recorte (clip) retangular ou poligonal.
/// Resultados entram na Undostack.
/// </summary>
public static class ImageEdits
{
    public const string SelectImages = "Selecionar imagem(ns):";
    public const string NoImages = "Nenhuma imagem selecionada.";

    /// <summary>Seleção interativa com filtro apenas de RasterImage.</summary>
    public static async Task<List<RasterImage>?> SelectAsync(EditorSession s)
    {
        // Pick-first antes da pergunta interna.
        List<RasterImage> prior = [.. s.Ui.TakePickFirstSelection().OfType<RasterImage>()];
        // A non-empty pick-first selection is used without prompting.
        if (prior.Count > 0) return prior;

        s.WriteLine(SelectImages);
        var sel = await ObjectSelector.SelectAsync(s);
        if (sel is null) return null;
        var imgs = sel.OfType<RasterImage>().ToList();
        // Null means the selection was cancelled; an empty list means nothing matched.
        if (imgs.Count == 0) s.WriteLine(NoImages);
        return imgs;
    }

    /// <summary>Aplica uma mudança em cada imagem, em uma transação com undo.</summary>
    public static void Apply(EditorSession s, string undoName, IReadOnlyList<RasterImage> images,
                             Action<RasterImage> change)
    {
        using var t = s.StartTransaction(undoName);
        // Modify must precede the change so the undo step records the prior state.
        foreach (RasterImage im in images) { t.Modify(im); change(im); }
        t.Commit();
    }

    public static void SetShow(EditorSession s, IReadOnlyList<RasterImage> images, bool show)
        => Apply(s, show ? "Tornar imagem visível" : "Ocultar imagem", images, im => im.ShowImage = show);

    /// <summary>
    /// Retângulo em coordenadas do mundo, convertido pelo próprio modelo da imagem.
    /// Com UVector/VVector alinhados à tela, devolve os cantos mínimo e máximo em pixels;
    /// caso contrário, o retângulo é convertido como polígono de quatro vértices.
    /// </summary>
    public static List<(double, double)>? RectangleClip(RasterImage image, Vector3d a, Vector3d b)
    {
        // Tolerance 1e-12: any rotation or skew sends the rectangle through Polygon as four
        // corners instead of two min/max pixels.
        bool screenAligned = Math.Abs(image.UVector.Y) < 1e-12 && Math.Abs(image.VVector.X) < 1e-12;
        if (!screenAligned)
            return Polygon(image, [a, new(b.X, a.Y, 0), b, new(a.X, b.Y, 0)]);

        (double U, double V)? p0 = image.WorldToPixel(a);
        (double U, double V)? p1 = image.WorldToPixel(b);
        // Either corner failing to convert makes the whole rectangle null.
        if (p0 is null || p1 is null) return null;
        return
        [
            (Math.Min(p0.Value.U, p1.Value.U), Math.Min(p0.Value.V, p1.Value.V)),
            (Math.Max(p0.Value.U, p1.Value.U), Math.Max(p0.Value.V, p1.Value.V)),
        ];
    }

    /// <summary>Polígono (ex.: polilinha) convertido pelo próprio modelo da imagem.</summary>
    public static List<(double, double)>? Polygon(RasterImage image, IReadOnlyList<Vector3d> points)
    {
        var pts = new List<(double, double)>();
        foreach (Vector3d w in points)
        {
            // If any vertex cannot be converted, the whole boundary is null, and passing that to
            // SetClip turns clipping off.
            if (image.WorldToPixel(w) is not { } p) return null;
            pts.Add(p);
        }
        // Only a boundary of three or more points is closed by repeating the first one, so a
        // 4-corner rectangle yields 5 entries; one or two points come back unclosed.
        if (pts.Count >= 3) pts.Add(pts[0]);
        return pts;
    }

    public static void SetClip(EditorSession s, RasterImage image, List<(double, double)>? boundary,
                               bool inverted = false)
        => Apply(s, "Recortar imagem", [image], b =>
        {
            // Clearing first keeps an old boundary from mixing with the new one.
            b.ClipBoundary.Clear();
            // A null boundary removes clipping and resets inversion too.
            if (boundary is null) { b.ClippingOn = false; b.ClipInverted = false; return; }
            b.ClipBoundary.AddRange(boundary);
            b.ClippingOn = true;
            b.ClipInverted = inverted;
        });
}
