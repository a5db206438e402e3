/*
 * Draws a sample REURB block inside one document transaction that is committed at the end. The 160
 * × 124 outline is drawn first and registered as the nucleus. Then four rows of six rectangular
 * lots are drawn on the default layer and registered as REURB lots. Street-name texts and curb
 * polylines are added only when their flags are set. Each lot's street-facing edge is set back
 * from the curb by one entry of Sidewalks.
 */
using System.Globalization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Amostra de REURB: uma quadra de 160 m × 124 m com seis lotes em cada um dos quatro trechos,
/// recortados por recuos de calçada variados e registrados como lotes do REURB, além de nomes de
/// ruas e meio-fio opcionais.
/// </summary>
public static class ReurbStreetSample
{
    public const string NameLayer = "NOMES-DAS-RUAS";

    /// <summary>Recuos das calçadas usados para recortar os lotes da quadra.</summary>
    public static IReadOnlyList<double> Sidewalks { get; } =
        [0.8, 3.5, 1.2, 2.4, 1.0, 3.0, 1.75, 0.9, 2.2, 1.5, 2.8, 1.3];

    private static Vector3d A(double x, double y) => new(x, y, 0);

    /// <summary>Desenha a quadra de REURB no documento, numa única transação.</summary>
    public static void Build(JalteTia.Core.Model.Document doc, JalteTia.Core.Text.ITextMeasurer? measurer, bool curbs = true, bool names = true)
    {
        using var tx = doc.StartTransaction("Amostra de REURB");
        var nucleus = new LotOutline([A(0, 0), A(160, 0), A(160, 124), A(0, 124)]).ToPolyline(ReurbStore.EnsureLayer(doc, tx, "REURB-QUADRA", color: 6));
        tx.Add(nucleus);
        ReurbOps.SetNucleus(doc, tx, nucleus, new ReurbNucleus { Name = "Quadra C-04", Municipality = "Maceió", State = "AL" });
        // West lots run from 0 to 74 and east lots from 86 to 160, so the vertical street between
        // curbs 76 and 84 stays clear; one lot in each row is 14 m wide instead of 12.
        double[] x0 = [0, 12, 24, 36, 48, 60], x1 = [12, 24, 36, 48, 60, 74];
        double[] x2 = [86, 100, 112, 124, 136, 148], x3 = [100, 112, 124, 136, 148, 160];
        var settings = new LotLabelSettings(500, new LotLabelOptions(), true);
        for (int i = 0; i < 6; i++)
        {
            // The horizontal street lies between curbs at y = 57 and 67. For i = 0, bottom = 57 −
            // 0.8 = 56.2, zN = 57 − 1.75 = 55.25, top = 67 + 1.3 = 68.3 and left = 67 + 3.0 = 70.
            double zS = 57 - Sidewalks[i], zN = 57 - Sidewalks[i + 6];
            double bottom = zS, top = 67 + Sidewalks[11 - i], left = 67 + Sidewalks[5 - i];
            // The label is anchored at the lot's horizontal midpoint on the edge passed as z,
            // which is its street-facing edge.
            void Lot(double x0, double x1, double y0, double y1, string street, int index, double z)
            {
                var outline = new LotOutline([A(x0, y0), A(x1, y0), A(x1, y1), A(x0, y1)]);
                var entity = outline.ToPolyline(doc.DefaultLayer);
                tx.Add(entity);
                ReurbOps.RegisterLot(doc, tx, measurer, settings, outline, entity, street, index.ToString(CultureInfo.InvariantCulture), A((x0 + x1) / 2, z));
            }
            Lot(x0[i], x1[i], 0, bottom, "Rua Benjamim Calheiros", i + 1, bottom);
            Lot(x2[i], x3[i], 0, zN, "Rua Benjamim Calheiros", i + 1, zN);
            Lot(x0[i], x1[i], top, 124, "Rua das Alamedas", i + 1, top);
            Lot(x2[i], x3[i], left, 124, "Rua das Alamedas", i + 1, left);
        }
        if (names)
        {
            var layer = ReurbStore.EnsureLayer(doc, tx, NameLayer, color: 7);
            tx.Add(new Text(layer, "RUA BENJAMIM CALHEIROS", A(14, 61.3), 1.5));
            // The rotation by π/2 runs this text along the vertical street at x = 80.7.
            tx.Add(new Text(layer, "RUA DAS ALAMEDAS", A(80.7, 14), 1.5) { Rotation = Math.PI / 2 });
        }
        if (curbs)
        {
            var curbLayer = ReurbStore.EnsureLayer(doc, tx, "MEIO-FIO", color: 9);
            // Each curb is an L along one corner, joining a horizontal curb line with a vertical
            // one.
            Vector3d[][] curbLines =
            [
                [A(0, 57), A(76, 57), A(76, 0)],
                [A(160, 57), A(84, 57), A(84, 0)],
                [A(0, 67), A(76, 67), A(76, 124)],
                [A(160, 67), A(84, 67), A(84, 124)],
            ];
            foreach (var vs in curbLines)
            {
                var polyline = new Polyline(curbLayer);
                foreach (var v in vs) polyline.Vertices.Add(new PolylineVertex(v));
                tx.Add(polyline);
            }
        }
        tx.Commit();
    }
}
