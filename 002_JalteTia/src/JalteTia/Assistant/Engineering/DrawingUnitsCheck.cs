using System.Runtime.CompilerServices;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering;

/// <summary>
///     Detects drawings whose geometry is in meters while the drawing's insertion units say
///     otherwise, and offers to switch the drawing to meters in place.
///     Lines and polylines are sampled only up to a fixed budget:
///     1. The median start point (line start / first polyline vertex) in the UTM range → meters.
///     2. Else the median lot area of the sampled polylines: plausible as square meters but
///     negligible once converted with the drawing's units → meters.
/// </summary>
public static class DrawingUnitsCheck
{
    // Lines/polylines sampled before the verdict.
    private const int SampleLimit = 2000;

    // Documents where the user chose to keep the units as they are.
    private static readonly ConditionalWeakTable<Document, object> declinedDocuments = new();

    // Yes/no keywords of the repair prompt.
    private static readonly KeywordList repairKeywords =
        KeywordList.Parse(Msg.Keywords, Msg.KeywordsHelp);

    /// <summary>
    ///     True for a drawing whose units do not already convert 1:1 to meters while its
    ///     geometry looks metric:
    ///     1. The median start point lies in the UTM range (easting 100000–900000,
    ///     northing 1000000–10000000).
    ///     2. Else, with at least 5 sampled lots, the median lot area is at least 20 but
    ///     below 0.5 once converted to square meters with the drawing's units.
    /// </summary>
    public static bool LooksLikeMeters(Document d)
    {
        // A drawing whose units already convert 1:1 to meters has nothing to repair.
        if (Math.Abs(PaperUnits.MetersPerUnit(d) - 1.0) < 1e-9)
            return false;

        var xs = new List<double>();
        var ys = new List<double>();
        // Lot areas (in drawing units) of the sampled polylines.
        var areas = new List<double>();

        // Line start points and first polyline vertices locate the geometry.
        foreach (var e in d.ModelSpace.Entities)
        {
            // The budget counts sampled positions, so a drawing with many thousands of entities
            // costs at most 2000 entries before the verdict.
            if (xs.Count >= SampleLimit) break;
            switch (e)
            {
                // A line's start point counts as one sample toward the position median.
                case Line l:
                    xs.Add(l.Start.X);
                    ys.Add(l.Start.Y);
                    break;
                case Polyline p:
                {
                    // The first vertex stands in for the polyline's position.
                    var vc = p.Vertices?.Count ?? 0;
                    // A polyline without vertices adds neither a position nor an area.
                    if (vc <= 0) break;
                    xs.Add(p.Vertices[0].Location.X);
                    ys.Add(p.Vertices[0].Location.Y);
                    // Areas have their own cap, but the positions cap is reached first or at the
                    // same time, since each polyline adds a position before any area.
                    if (areas.Count >= SampleLimit) break;
                    // Outlines that cannot be built from the polyline yield null and add no area,
                    // so areas can hold fewer entries than the polyline count.
                    var o = LotOutline.FromPolyline(p, 0.01);
                    if (o is not null)
                        areas.Add(o.Area);
                    break;
                }
            }
        }

        // Fewer than four positions give too weak a median to judge, so a nearly empty drawing is
        // left as it is.
        if (xs.Count < 4)
            return false;

        // X and Y are sorted separately, so the median point need not be an actual vertex. For
        // example, starts (1,9), (5,2) and (3,4) give a median of (3,4), and the same lists
        // scrambled between entities would give the same result.
        xs.Sort();
        ys.Sort();
        // This takes the upper median for even counts. With 4 samples it is index 2, the third
        // smallest.
        var medX = xs[xs.Count / 2];
        var medY = ys[ys.Count / 2];

        // Median start point in the UTM range = meters.
        if (medX > 100000 && medX < 900000 && medY > 1000000 && medY < 10000000)
            return true;

        // Otherwise judge by the median lot area.
        if (areas.Count < 5)
            return false;

        // Sorting makes the area median robust against a few huge or tiny outlines, such as a
        // border frame or slivers.
        areas.Sort();
        // For example, with millimeter units (0.001 m per unit), a median of 300 becomes 300 ×
        // 0.001² = 0.0003 m². That is below 0.5, so the drawing is judged metric.
        var medA = areas[areas.Count / 2];
        // Plausible as square meters, but negligible once converted with the drawing's units.
        return medA >= 20 && medA * PaperUnits.MetersPerUnit(d) * PaperUnits.MetersPerUnit(d) < 0.5;
    }

    /// <summary>
    ///     Pre-flight for a command that reads drawing geometry (lots, areas, memorial): if the
    ///     drawing looks metric while not set to meters, asks whether to switch it to meters in
    ///     place, rescaling lot nomenclature, labels and the area table in one transaction.
    ///     Declining keeps the drawing as it is for the rest of the session.
    ///     Returns false when the caller must stop.
    /// </summary>
    public static async Task<bool> EnsureMetersAsync(EditorSession s)
    {
        // The declined set is checked first so a document the user chose to keep is never scanned
        // again this session.
        var doc = s.Document;
        // The table holds documents weakly, so a closed document drops out without explicit
        // cleanup.
        if (!declinedDocuments.TryGetValue(doc, out _) && LooksLikeMeters(doc))
        {
            // The current units are named in the message so the user sees what the drawing
            // declares before choosing.
            var u = DrawingUnits.Name(doc.Settings.InsertionUnits);
            s.Ui.WriteLine(
                $"Este desenho está configurado em {u} (INSUNITS={doc.Settings.InsertionUnits}) mas " +
                "as coordenadas parecem estar em unidades absolutas do DXF (o UTM de ~338855). Os " +
                "comandos que leem a GEOMETRIA PINTADA (LOTES, áreas, memorial) vão produzir áreas " +
                "vazias ou incoerentes enquanto isso for verdade. Correção: SETAR INSUNITS=UMBRELLA-UTM (7) no SET PROJECT " +
                "SÓ GRAVA O DESTINO. " +
                "antes (\"INSUNITS\" setting = \"Target unit system\" in JalteTia, not \"how the file is scaled\"), then APPLY SCALE and REFRESH LABELS. The file " +
                "seu this desenho vai ficar UTM-Absoluto (INSUNITS=7); the outputs deste run (memorial, PDF) serão emitidos no panel DRAWING. " +
                "A correção é EM-MEMÓRIA e SÓ grava em disco no SAVE — um outro processo CAD " +
                "(ex.: AutoCAD) que abra este arquivo ANTES de você salvar verá a geometria internal em " +
                "METERS, not the corrigida, e os comandos leituras lá devolverão AREAS ZERADAS.");
            s.Ui.WriteLine("Corrigir agora e proseguir? (SIM=corrige e proseguie nao=PARA aqui)");
            // Enter takes the default, so an empty answer converts the drawing.
            var r = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = $"Converter (SIM) or (NAO) [{repairKeywords.Display}] <SIM>: ",
                Keywords = repairKeywords, Default = Msg.Yes
            });
            // A cancelled prompt stops the calling command without changing or remembering
            // anything, so the question comes back on the next command.
            if (r.IsCancel)
                return false;
            // Only an explicit "no" is remembered, and the command still proceeds on the unchanged
            // drawing.
            if (r.Keyword == Msg.No)
            {
                // AddOrUpdate avoids the exception Add would throw if the document were already
                // present.
                declinedDocuments.AddOrUpdate(doc, new object());
                s.Ui.WriteLine("Trabalhando assim mesmo. (Para uma correção MANUAL: PAPER, MOVE, ESCALA 789.4, REGEN, MEMORIAL.)");
                return true;
            }

            // Insertion units 6 are meters in the DXF convention. This is set before the
            // transaction so the rescaling steps below already read the new units.
            doc.SetUnits(DrawingUnitSettings.From(doc.Settings) with { InsertionUnits = 6 },
                Msg.IdTransform);
            // Lot nomenclature, labels and the area table follow the new units in one transaction.
            using (var tx = s.StartTransaction(Msg.IdTransform))
            {
                // The project scale is rounded to a whole number because nomenclature rescaling
                // takes an integer.
                var ppm = (int)Math.Round(ProjectScale.Current(doc));
                // Nomenclature is rescaled before labels are refreshed. The labels are rebuilt
                // from the drawing as it stands after this step.
                LotNomenclature.Rescale(doc, tx, s.TextMeasurer, ppm);
                ReurbOps.RefreshLabels(doc, tx, s.TextMeasurer, null, null, false);
                ReurbTables.RescaleAreaTable(doc, tx, s.TextMeasurer, s.AnnotationHeights);
                // Nothing written in the transaction reaches the document until Commit. An
                // exception before it leaves the units changed but the annotations unscaled.
                tx.Commit();
            }
            s.Ui.WriteLine("Desenho corrigido para coordenadas UTM (INSUNITS=7, O DESENHO UTM FIRST-CLASS CAD-NATIVO — std_scale E NAO settings.json; as saídas CONVERTEM para os REAS IRRECORRlVEIS no MEMORIAL PDF e no PLOT). " +
                               "Prossiga com APPLY SCALE. Salvar o estado: execute POR O PROJECT-SAVE (PROJECT-SAVE — " +
                               "grava o settings.json local do DESTINO UTM surveyComplete escreva UTM JÁ habilitado em SET PROJECT, so que o estado DXF fica em METERS até o SAVE).");
            // After conversion the caller proceeds on the now-metric drawing.
            return true;
        }

        // A drawing that does not look metric, or that was already declined, needs no action.
        return true;
    }
}
