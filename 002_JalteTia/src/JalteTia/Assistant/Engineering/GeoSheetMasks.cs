using System.Text.Json.Nodes;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// As máscaras do fundo da prancha. Uma hachura SÓLIDA branca fica por trás de cada peça do papel: a tabela,
/// o bloco da prancha e o carimbo. Ela esconde o traço da vista principal que passaria por baixo da peça.
/// </summary>
public static class GeoSheetMasks
{
    /// <summary>Whether a polyline is the frame that marks a sheet.</summary>
    public static bool IsSheetFrame(Polyline p) => GeoSheet.IsFrame(p);

    /// <summary>Marca a hachura como máscara.</summary>
    public const string Mark = "{\"mascara\":true}";
    /// <summary>A camada das máscaras.</summary>
    public const string LayerName = "UMB-PRANCHA-MASCARA";
    /// <summary>Quanto cada máscara sobra, além da extensão da peça que ela cobre.</summary>
    public const double PadMm = 1;

    static string AppData => global::Localization.StringTable.GetString6946();
    static string AreaKey => global::Localization.StringTable.GetString6996();

    /// <summary>A máscara é a hachura que leva a marca de máscara.</summary>
    public static bool IsMask(Entity e)
        => e is Hatch && e.GetAppData(AppData) == Mark;

    /// <summary>O retângulo de cada máscara que teria que existir.</summary>
    public static List<Rect2d> Wanted(Document d)
    {
        var exatos = Targets(d);
        return exatos.Select(c => c.Rect).ToList();
    }

    /// <summary>
    /// Cada peça do papel que pede máscara, emparelhada com o retângulo dela. O retângulo é a extensão da
    /// peça com <see cref="PadMm"/> de folga, recortada pelo retângulo da vista principal.
    /// </summary>
    private static List<(Entity Seal, Rect2d Rect)> Targets(Document d)
    {
        var saida = new List<(Entity, Rect2d)>();
        var layout = GeoSheet.Pages(d).FirstOrDefault(); if (layout is null) return saida;
        var main = GeoSheet.MainViewport(d); if (main is null) return saida;
        var miolo = main.Bounds;
        var ctx = new GeometryContext(d, (ITextMeasurer?)null);
        foreach (var e in layout.Layout.Block.Entities)
        {
            if (!NeedsMask(e)) continue;
            var ext = d.ComputeExtents(new[] { e }, ctx);
            if (ext.IsEmpty) continue;
            // The padded extent is clipped to the main view's rectangle, so a mask never covers
            // paper outside the view. Example: a stamp spanning 10 to 50 with a view from 20 to
            // 100 gives a mask from 20 to 51.
            var r = new Rect2d(Math.Max(miolo.MinX, ext.Min.X - PadMm), Math.Max(miolo.MinY, ext.Min.Y - PadMm),
                Math.Min(miolo.MaxX, ext.Max.X + PadMm), Math.Min(miolo.MaxY, ext.Max.Y + PadMm));
            // A piece lying wholly outside the view gives a zero or inverted rectangle and needs
            // no mask.
            if (r.Width > 1e-6 && r.Height > 1e-6) saida.Add((e, r));
        }
        return saida;
    }

    /// <summary>
    /// Rectangles match within 1e-6 on each side, so a mask read back from its loop still matches
    /// the rectangle it was built from.
    /// </summary>
    static bool SameRect(Rect2d e, Rect2d f)
        => Math.Abs(e.MinX - f.MinX) < 1e-6 && Math.Abs(e.MinY - f.MinY) < 1e-6
           && Math.Abs(e.MaxX - f.MaxX) < 1e-6 && Math.Abs(e.MaxY - f.MaxY) < 1e-6;

    /// <summary>O retângulo de uma máscara (a extensão do seu primeiro contorno).</summary>
    static Rect2d RectOf(Hatch e)
    {
        // A hatch with no loops yields the default rectangle, which matches no wanted rectangle,
        // so it is treated as a stray.
        if (e.Loops.Count == 0) return default;
        var ext = e.Loops[0].GetExtents();
        return new Rect2d(ext.Min.X, ext.Min.Y, ext.Max.X, ext.Max.Y);
    }

    /// <summary>A peça do papel que pede máscara: a tabela analítica, o bloco da prancha ou o carimbo.</summary>
    static bool NeedsMask(Entity e)
        => GeoAnalyticTable.Read(e) is not null
           || e is Insert && GeoSheetBlocks.Read(e) is { Part: null } placed && placed.Kind != 0
           || e is Insert && GeoPropertyInfo.Read(e) is GeoInfoData carimbo && carimbo.Part == GeoPropertyInfo.PartBlock;

    /// <summary>As hachuras-máscara da prancha, na ordem em que o bloco as guarda.</summary>
    public static List<Hatch> Current(Document d)
    {
        var layout = GeoSheet.Pages(d).FirstOrDefault();
        if (layout is null) return new();
        return layout.Layout.Block.Entities.OfType<Hatch>().Where(IsMask).ToList();
    }

    /// <summary>
    /// As máscaras SOLTAS: as hachuras marcadas ou na camada de máscara que não casam com uma máscara devida,
    /// ou que repetem uma já encontrada.
    /// </summary>
    public static List<Hatch> Strays(Document d)
    {
        var layout = GeoSheet.Pages(d).FirstOrDefault();
        if (layout is null) return new();
        var wanted = Wanted(d);                               // a máscara de CADA peça é devida
        var encontrada = new List<Rect2d>();                  // e CADA retângulo vale uma — a segunda no mesmo retângulo é SOLTA
        var strays = new List<Hatch>();
        foreach (var h in layout.Layout.Block.Entities.OfType<Hatch>().Where(h => IsMask(h) || string.Equals(h.Layer.Name, LayerName, StringComparison.OrdinalIgnoreCase)))
        {
            var r = RectOf(h);
            // Only a marked hatch can count as a wanted mask. A hatch that is merely on the mask
            // layer is always a stray, and so is a second mask on a rectangle already taken.
            if (IsMask(h) && wanted.Any(w => SameRect(w, r)) && !encontrada.Any(x => SameRect(x, r))) encontrada.Add(r);
            else strays.Add(h);
        }
        return strays;
    }

    /// <summary>
    /// Se as máscaras da prancha estão em dia: nenhuma solta, uma por peça, cada uma depois da vista
    /// principal e antes da sua peça.
    /// </summary>
    public static bool IsClean(Document d)
    {
        var layout = GeoSheet.Pages(d).FirstOrDefault();
        if (layout is null) return true;
        var main = GeoSheet.MainViewport(d); if (main is null) return true;
        var wanted = Targets(d);
        var hatches = Current(d);
        // When the count differs, there is a missing or extra mask, so the order is not checked.
        if (Strays(d).Count > 0 || hatches.Count != wanted.Count) return false;
        var ordem = layout.Layout.Block.DrawOrder().ToList();
        var miolo = ordem.IndexOf(main);
        return wanted.All(a =>
        {
            var m = hatches.FirstOrDefault(h => SameRect(RectOf(h), a.Rect));
            // A mask counts only when it is drawn above the main view and below its piece. IndexOf
            // gives -1 for anything missing from the order, which fails the first test.
            return m is not null && ordem.IndexOf(m) > miolo && ordem.IndexOf(m) < ordem.IndexOf(a.Seal);
        });
    }

    /// <summary>Apaga as máscaras SOLTAS e refaz as demais. Devolve quantas apagou.</summary>
    public static int Clean(Transaction tr, Document d)
    {
        var soltas = Strays(d);
        if (soltas.Count > 0)
        {
            var layout = GeoSheet.Pages(d).FirstOrDefault();
            if (layout is not null) tr.Erase(soltas.ToArray(), layout.Layout.Block);
        }
        // Refresh runs even when nothing was erased, so the order and any missing masks are
        // repaired anyway.
        Refresh(tr, d);
        return soltas.Count;
    }

    /// <summary>O texto com o número de máscaras soltas apagadas.</summary>
    public static string CleanedText(int count)
        => count == 1 ? "apaguei 1 máscara solta" : $"{count} máscaras soltas apagadas";

    /// <summary>
    /// Casa cada peça com a sua máscara e recria todas quando não casam. Depois põe cada peça depois da vista
    /// principal e a sua máscara logo antes dela.
    /// </summary>
    public static void Refresh(Transaction tr, Document d)
    {
        var layout = GeoSheet.Pages(d).FirstOrDefault();
        if (layout is null) return;
        var main = GeoSheet.MainViewport(d); if (main is null) return;
        var block = layout.Layout.Block;
        var wanted = Targets(d);
        var hatches = Current(d);

        // Casa cada peça com a máscara do seu retângulo.
        var pares = new List<(Entity Seal, Hatch H)>();
        var livres = hatches.ToList();
        foreach (var (Seal, Rect) in wanted)
        {
            var h = livres.FirstOrDefault(x => SameRect(RectOf(x), Rect));
            if (h is not null) { pares.Add((Seal, h)); livres.Remove(h); }
        }
        // If any piece lacks a matching mask or any mask is left over, every mask is erased and
        // all are recreated. Partial repair is never attempted, so the block never holds a mix of
        // old and new masks.
        if (pares.Count != wanted.Count || livres.Count > 0)
        {
            if (hatches.Count > 0) tr.Erase(hatches.ToArray(), block);
            pares.Clear();
            // The layer is created only when at least one mask will be added.
            var cama = wanted.Count > 0 ? MaskLayer(d, tr) : null;
            foreach (var (Seal, Rect) in wanted)
            {
                // Zero line weight and white solid fill make the mask hide what lies under it
                // without drawing an outline of its own.
                var m = new Hatch(cama) { IsSolid = true, PatternName = "SOLID", PatternType = HatchPatternType.Predefined, LineWeight = new LineWeight(0), Color = CadColor.FromRgb(255, 255, 255) };
                m.SetLoops(new[] { CurvePath.FromPoints(new[] { new Vector3d(Rect.MinX, Rect.MinY, 0), new Vector3d(Rect.MaxX, Rect.MinY, 0), new Vector3d(Rect.MaxX, Rect.MaxY, 0), new Vector3d(Rect.MinX, Rect.MaxY, 0) }, true) });
                m.SetAppData(AppData, Mark);
                tr.Add(m, block);
                pares.Add((Seal, m));
            }
        }
        if (pares.Count == 0) return;
        var ordem = block.DrawOrder().ToList();
        // The order is rebuilt without the masks first, so each mask is reinserted exactly once,
        // right before its piece, whether it was kept or just created.
        var do_miolo = ordem.Where(e => !pares.Any(p => p.H == e)).ToList();
        var atras = pares.Where(p => do_miolo.IndexOf(p.Seal) < do_miolo.IndexOf(main)).Select(p => p.Seal).ToList();
        do_miolo.RemoveAll(atras.Contains);
        // Pieces that sat behind the main view are pulled out and put back right after it, in
        // their old relative order; pieces already in front keep their place. Without this, a mask
        // would be drawn under the view and the view's lines would cross the piece again.
        do_miolo.InsertRange(do_miolo.IndexOf(main) + 1, atras);  // a peça que estava atrás da vista principal passa para logo depois dela
        // Each insert puts the mask at its piece's current index, which pushes the piece one step
        // later, so the mask always ends directly behind it. Example: order view, A, B becomes
        // view, mA, A, mB, B.
        foreach (var (Seal, H) in pares) do_miolo.Insert(do_miolo.IndexOf(Seal), H);  // a máscara fica logo atrás da sua peça
        if (!do_miolo.SequenceEqual(ordem)) tr.SetDrawOrder(do_miolo, block);
    }

    /// <summary>O retângulo acordado da prancha, gravado no registro da página.</summary>
    public static Rect2d? Area(Document d)
    {
        var r = GeoSheet.Pages(d).FirstOrDefault()?.Record[AreaKey] as JsonArray;
        // Any record that is not exactly four numbers gives no area, and no clamping then happens.
        return r is null || r.Count != 4 ? null : new Rect2d((double)r[0], (double)r[1], (double)r[2], (double)r[3]);
    }

    /// <summary>Mantém a vista principal dentro da área acordada quando ela acabou de ser mexida.</summary>
    public static void Clamp(Transaction tr, EditorSession s)
    {
        var d = s.Document;
        if (d.Layouts.All(l => !GeoSheet.IsSheet(l))) return;
        var main = GeoSheet.MainViewport(d); if (main is null) return;
        var area = Area(d); if (area is null) return;
        // The view is only adjusted when this transaction changed it, so one placed by other means
        // is left alone.
        if (!tr.TouchedEntities.Contains(main)) return;        // só refaz quando a vista acabou de ser mexida
        var moldura = main.Bounds;
        var c = new Rect2d(Math.Max(moldura.MinX, area.Value.MinX), Math.Max(moldura.MinY, area.Value.MinY),
            Math.Min(moldura.MaxX, area.Value.MaxX), Math.Min(moldura.MaxY, area.Value.MaxY));
        // The frame is applied only when the clipped rectangle is at least 1 in each direction and
        // differs from the current frame. A view lying almost wholly outside the area is therefore
        // kept as it is, and no change is made when nothing moved.
        if (c.Width >= 1 && c.Height >= 1
            && (Math.Abs(c.MinX - moldura.MinX) >= 1e-9 || Math.Abs(c.MinY - moldura.MinY) >= 1e-9
                || Math.Abs(c.MaxX - moldura.MaxX) >= 1e-9 || Math.Abs(c.MaxY - moldura.MaxY) >= 1e-9))
            main.SetFrame(c);
    }

    /// <summary>Refaz as máscaras quando a transação mexeu em peças do papel.</summary>
    public static void Follow(Transaction tr, EditorSession s)
    {
        var d = s.Document;
        if (d.Layouts.All(l => !GeoSheet.IsSheet(l))) return;
        var layout = GeoSheet.Pages(d).FirstOrDefault(); if (layout is null) return;
        var block = layout.Layout.Block;
        // Mask changes alone never trigger a refresh, so a refresh's own additions and erasures do
        // not feed back into this check.
        if (tr.TouchedEntities.Concat(tr.AddedEntities).Any(e => !IsMask(e) && (e is Insert || e is PaperViewport || block.Entities.Contains(e))))
            Refresh(tr, d);
    }

    /// <summary>A camada das máscaras, criada quando ainda não existe.</summary>
    static Layer MaskLayer(Document d, Transaction tr)
    {
        var layer = d.Layers[GeoSheetMasks.LayerName];
        if (layer is not null) return layer;
        var nova = new Layer(GeoSheetMasks.LayerName) { Color = CadColor.FromIndex(7), IsPlottable = true };
        Subdivision2.ToolCatalog3.AddNamedItem(tr, d.Layers, nova);
        return nova;
    }
}
