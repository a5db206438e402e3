using System.Linq;

namespace JalteTia.Assistant.Engineering;

/// <summary>Prancha concreta de um selo: as tabelas que o selo ocuparia se fosse o dono do canto (com o
/// orçamento ficando fora da planta), a tira do selo deslocada da borda do formato a compor e o fator pelo
/// qual as áreas locais se ajustam a ela.
/// </summary>
public sealed record GeoSheetScheme(
    GeoSchemeKind Kind, // a figura — Coluna fecha a planta; Faixa deixa o pé inteiro para ela
    JalteTia.Core.Geometry.Rect2d Column,
    JalteTia.Core.Geometry.Rect2d Left,
    JalteTia.Core.Geometry.Rect2d? Text,
    JalteTia.Core.Geometry.Rect2d Band,
    JalteTia.Core.Geometry.Rect2d Stamp,
    double StampFactor)
{
    public bool IsColumn => Kind == GeoSchemeKind.Coluna;
}

/// <summary>Desenhos auxiliares da prancha — a disposição do selo, a grade e as marcas de dobra.</summary>
public static class GeoSheetSchemes
{
    /// <summary>A coluna lateral que o próprio selo fornece e repete a cada folha do conjunto.</summary>
    public const string ColumnName = "Coluna lateral Umbrella";

    public const double NormWidth = 180.0;
    public const double FrontPanel = 190.0;
    public const double FoldPanel = 190.0;
    public const double FoldFlap = 20.0;
    public const double FrontHeight = 287.0;
    public const double Gap = 3.0;
    /// <summary>O texto visa à fração da coluna que fica de fora da planta; onde não cabe, o que sobra vai
    /// para o espaço entre o selo e a planta.</summary>
    public const double TextShare = 0.225;
    /// <summary>Planta de situação — largura sobre altura —, as duas primeiras faixas de leitura com seu
    /// respiro (15 mm) e a legenda do norte em formato fixo.</summary>
    public const double SituationAspect = 0.512;
    public const double SituationBars = 15.0;
    public const double NorthLegendAspect = 0.254;
    public const double NorthShare = 0.41;
    /// <summary>Nada sobre a coluna abaixo de 120 — o que restaria de planta sob esse ponto vira faixa.</summary>
    public const double MinLeft = 120.0;
    public const double MaxStampShare = 0.62;
    public const double FoldedHeight = 297.0;
    public const int FoldMarkWeight = 18;
    public const double GridStrip = 5.0;
    public const double GridField = 50.0;
    public const double GridTextHeight = 3.5;
    public const int GridWeight = 35;

    /// <summary>Marca do centro do papel, para ajuste de plotagem.</summary>
    public const int CenterMarkWeight = 70;

    /// <summary>
    /// Only a positive model width marks a lateral stamp, so zero or negative widths span the full
    /// frame.
    /// </summary>
    public static bool IsLateral(GeoStampModel model) => model.Width > 0;

    /// <summary>
    /// The column never exceeds NormWidth and never exceeds the frame.
    /// </summary>
    public static double ColumnWidth(JalteTia.Core.Geometry.Rect2d frame) => System.Math.Min(frame.Width, NormWidth);

    public static double StampWidth(GeoStampModel model, JalteTia.Core.Geometry.Rect2d frame)
        => IsLateral(model) ? ColumnWidth(frame) : frame.Width;

    // O pé tem de caber as duas faixas de testemunho mais seus respiros — entre 35 e 60 de altura cabe qualquer
    // formato sem a faixa ficar alta a ponto de disputar a área do desenho com a planta de situação acima dela.
    public static double FootBand(JalteTia.Core.Geometry.Rect2d frame) => System.Math.Clamp(frame.Height * 0.17, 35, 60);

    /// <summary>A prancha como o projeto a quer neste formato.</summary>
    public static GeoSheetScheme Of(GeoStampModel model, JalteTia.Core.Geometry.Rect2d frame, bool blocks)
    {
        bool lateral = IsLateral(model);
        double stampWidth = StampWidth(model, frame);
        model = GeoStamp.WithSignatureAreas(model, stampWidth);
        double available = System.Math.Min(FrontHeight - frame.MinY, frame.Height * MaxStampShare);
        // Signature-area stamps were already sized to the column, so only stamps without them are
        // scaled. The height available is the lesser of the space up to FrontHeight and 62% of the
        // frame. For example, with MinY 10, a frame height of 400 and a model height of 300,
        // available is min(277, 248) = 248, so shrink is about 0.827. The factor is never above 1,
        // and a zero-height model keeps 1.
        double shrink = model.Height > 0 && !GeoStamp.HasSignatureAreas(model) ? System.Math.Min(1, available / model.Height) : 1;
        // A área dos testemunhos já vem ajustada à coluna. Sem áreas de assinatura, o antigo encolhimento pelo fator.
        var stamp = new JalteTia.Core.Geometry.Rect2d(frame.MaxX - stampWidth, frame.MinY, frame.MaxX, frame.MinY + model.Height * shrink);

        // The column layout is used only when the drawing left of it keeps at least MinLeft after
        // the 5 mm separation. Otherwise the code falls through to the band layout.
        if (lateral && frame.Width - stampWidth - 5 >= MinLeft)
        {
            // A planta fica ao lado da coluna do selo, que vai da base ao topo da moldura.
            var column = new JalteTia.Core.Geometry.Rect2d(stamp.MinX, frame.MinY, frame.MaxX, frame.MaxY);
            (double text, double legend) = Natural(stampWidth);
            double situationSpace = frame.Height - stamp.Height - 2 * Gap;
            double textMax = frame.Height * TextShare;
            // Text, legend and gap must fit in the height above the stamp. When they don't, only
            // the text share is scaled down proportionally, and a negative space reduces it to
            // zero.
            if (textMax + text + legend + Gap > situationSpace)
            {
                textMax *= System.Math.Max(0, situationSpace) / (textMax + text + legend + Gap);
            }

            var textArea = new JalteTia.Core.Geometry.Rect2d(column.MinX, frame.MaxY - textMax, column.MaxX, frame.MaxY);
            // The top is clamped to the bottom so the band's height is never negative when the
            // text area reaches down to the stamp.
            var band = new JalteTia.Core.Geometry.Rect2d(column.MinX, stamp.MaxY + Gap, column.MaxX, System.Math.Max(stamp.MaxY + Gap, textArea.MinY - Gap));
            // This 5 mm separation matches the one checked against MinLeft above.
            var left = new JalteTia.Core.Geometry.Rect2d(frame.MinX, frame.MinY, column.MinX - 5, frame.MaxY);
            return new GeoSheetScheme(GeoSchemeKind.Coluna, column, left, textArea, band, stamp, shrink);
        }

        // FAIXA: o selo lê a tira de baixo por inteiro, de ponta a ponta, e as áreas que sobram vão empilhadas na
        // frente dele para cima. Vai lado a lado só onde o restante é mais largo que a sua faixa, de um lado só.
        double footBand = blocks ? FootBand(frame) : 0;
        // The bands sit beside the stamp only if at least 60 mm of width remains after the gap.
        // Otherwise they stack above the stamp across the full width.
        bool beside = lateral && frame.Width - stampWidth - Gap >= 60;
        // Without blocks the band has zero height and sits on the stamp top, so spill ends at the
        // stamp.
        var bands = !blocks
            ? new JalteTia.Core.Geometry.Rect2d(frame.MinX, stamp.MaxY, frame.MaxX, stamp.MaxY)
            : beside
                ? new JalteTia.Core.Geometry.Rect2d(frame.MinX, frame.MinY, stamp.MinX - Gap, System.Math.Max(stamp.MaxY, frame.MinY + footBand))
                : new JalteTia.Core.Geometry.Rect2d(frame.MinX, stamp.MaxY + Gap, frame.MaxX, stamp.MaxY + Gap + footBand);
        double spillMax = System.Math.Max(stamp.MaxY, bands.MaxY);
        var spill = new JalteTia.Core.Geometry.Rect2d(frame.MinX, frame.MinY, frame.MaxX, spillMax);
        // The drawing starts 5 mm above whichever is higher, the stamp or the bands.
        var overflow = new JalteTia.Core.Geometry.Rect2d(frame.MinX, spillMax + 5, frame.MaxX, frame.MaxY);
        return new GeoSheetScheme(GeoSchemeKind.Faixa, spill, overflow, null, bands, stamp, shrink);
    }

    /// <summary>Uma folha inteira só cabe se os testemunhos também a percorrerem todinha.</summary>
    public static bool SignaturesShort(GeoStampModel model, JalteTia.Core.Geometry.Rect2d frame)
    {
        double stampWidth = StampWidth(model, frame);
        model = GeoStamp.WithSignatureAreas(model, stampWidth);
        if (!GeoStamp.HasSignatureAreas(model))
        {
            return false;
        }

        // This is the height the stamp must leave free. In a column it is the north legend plus
        // two gaps, and otherwise it is 35% of the frame. The layout is computed again with blocks
        // on, whatever the caller will use.
        double overflow = Of(model, frame, true).IsColumn ? Natural(stampWidth).Legend + 2 * Gap : frame.Height * 0.35;
        // The 1e-6 tolerance keeps a stamp that exactly fills the allowance from counting as too
        // tall.
        return model.Height > frame.Height - overflow + 1e-6;
    }

    public static (double Text, double Legend) Natural(double width)
        => (width * SituationAspect + SituationBars, width * NorthLegendAspect);

    public static (double Text, double Legend) BandHeights(GeoSheetScheme scheme)
    {
        (double text, double legend) = Natural(scheme.Column.Width);
        // The text and legend shrink by the same factor to fit the band less one gap. The factor
        // is never above 1 and is 0 when the band is shorter than the gap.
        double share = System.Math.Min(1, System.Math.Max(0, scheme.Band.Height - Gap) / (text + legend));
        return (text * share, legend * share);
    }

    /// <summary>As verticais de dobra, a cada 190 a partir da direita, até a aba de 20.</summary>
    public static System.Collections.Generic.List<double> Folds(double paperWidth)
    {
        var folds = new System.Collections.Generic.List<double>();
        // Folds are placed every 190 from the right edge and stop before the 20 mm flap. For a
        // width of 841 they fall at 651, 461, 271 and 81. The list is empty for widths up to 210.
        for (double position = paperWidth - FrontPanel; position > FoldFlap + 1e-6; position -= FrontPanel)
        {
            folds.Add(position);
        }

        return folds;
    }

    /// <summary>As horizontais de dobra, a cada 297 a partir de baixo.</summary>
    public static System.Collections.Generic.List<double> HorizontalFolds(double paperHeight)
    {
        var folds = new System.Collections.Generic.List<double>();
        // A fold placed exactly at the top edge is excluded. A height of 594 gives a single fold
        // at 297, and heights up to 297 give none.
        for (double position = FoldedHeight; position < paperHeight - 1e-6; position += FoldedHeight)
        {
            folds.Add(position);
        }
        return folds;
    }

    /// <summary>Onde a linha de dobra corta a moldura — tracejadas, marcando a dobra para cima e para baixo
    /// da folha.</summary>
    public static System.Collections.Generic.List<(JalteTia.Core.Geometry.Vector3d Start, JalteTia.Core.Geometry.Vector3d End)> FoldMarks(
        double paperWidth, double paperHeight, JalteTia.Core.Geometry.Rect2d frame, bool grid = false)
    {
        var marks = new System.Collections.Generic.List<(JalteTia.Core.Geometry.Vector3d Start, JalteTia.Core.Geometry.Vector3d End)>();
        // With a grid, the marks stop short of the grid strip instead of touching the frame.
        double overhang = grid ? GridStrip : 0;
        foreach (double edge in Folds(paperWidth))
        {
            Dash(0, frame.MinY - overhang, position => new JalteTia.Core.Geometry.Vector3d(edge, position, 0));
            Dash(frame.MaxY + overhang, paperHeight, position => new JalteTia.Core.Geometry.Vector3d(edge, position, 0));
        }

        foreach (double edge in HorizontalFolds(paperHeight))
        {
            Dash(0, frame.MinX - overhang, position => new JalteTia.Core.Geometry.Vector3d(position, edge, 0));
            Dash(frame.MaxX + overhang, paperWidth, position => new JalteTia.Core.Geometry.Vector3d(position, edge, 0));
        }

        return marks;

        void Dash(double from, double to, System.Func<double, JalteTia.Core.Geometry.Vector3d> point)
        {
            // Each dash is 3 long with a 2 gap, repeating every 5. The last dash is clipped at the
            // end point, and a remainder under 0.5 is dropped.
            for (double at = from; at < to - 0.5; at += 5)
            {
                marks.Add((point(at), point(System.Math.Min(to, at + 3))));
            }
        }
    }

    /// <summary>Campos por lado do papel, sempre em número par.</summary>
    public static int GridFields(double side)
        => 2 * System.Math.Max(1, (int)System.Math.Round(side / 2 / GridField));

    public static string GridLetter(int index) => index >= GridLetters.Length
        ? GridLetters[index / GridLetters.Length - 1].ToString() + GridLetters[index % GridLetters.Length]
        : GridLetters[index].ToString();

    /// <summary>As divisões de um eixo de papel: campos iguais a partir do centro, e os das pontas terminam
    /// nos limites do desenho.</summary>
    public static System.Collections.Generic.List<double> GridBounds(double paper, double min, double max)
    {
        // Inner bounds step 50 from the paper centre, while the first and last bounds are the
        // frame limits. The end fields therefore absorb the remainder. For example, paper 420 with
        // limits 20 and 410 gives 20, 160, 210, 260, 410.
        int half = GridFields(paper) / 2;
        double centre = paper / 2;
        var bounds = new System.Collections.Generic.List<double> { min };
        for (int index = half - 1; index >= 1; index--)
        {
            bounds.Add(centre - index * GridField);
        }

        bounds.Add(centre);
        for (int index = 1; index <= half - 1; index++)
        {
            bounds.Add(centre + index * GridField);
        }

        bounds.Add(max);
        return bounds;
    }

    public static GeoGridReference Grid(string format, double paperWidth, double paperHeight, JalteTia.Core.Geometry.Rect2d frame)
    {
        var segments = new System.Collections.Generic.List<(JalteTia.Core.Geometry.Vector3d Start, JalteTia.Core.Geometry.Vector3d End)>();
        var main = new System.Collections.Generic.List<(JalteTia.Core.Geometry.Vector3d Start, JalteTia.Core.Geometry.Vector3d End)>();
        var labels = new System.Collections.Generic.List<(string Text, JalteTia.Core.Geometry.Vector3d Position)>();
        // Format "1189" is drawn with only the top and right strips.
        bool portrait = format == "1189";
        System.Collections.Generic.List<double> rows = GridBounds(paperWidth, frame.MinX, frame.MaxX);
        System.Collections.Generic.List<double> columns = GridBounds(paperHeight, frame.MinY, frame.MaxY);

        // O desenho fica no retângulo de «frame»; a grade marca uma faixa em volta dele.
        var box = new JalteTia.Core.Geometry.Rect2d(frame.MinX - GridStrip, frame.MinY - GridStrip,
            frame.MaxX + GridStrip, frame.MaxY + GridStrip);
        bool top = true;
        bool bottom = !portrait;
        bool left = !portrait;
        bool right = true;

        if (top)
        {
            // In portrait the top line starts at the frame corner, because there is no left strip
            // to join.
            segments.Add((PointAt(portrait ? frame.MinX : box.MinX, box.MaxY), PointAt(box.MaxX, box.MaxY)));
        }

        if (bottom)
        {
            segments.Add((PointAt(box.MinX, box.MinY), PointAt(box.MaxX, box.MinY)));
        }

        if (right)
        {
            // In portrait the right line likewise starts at the frame bottom, because there is no
            // bottom strip.
            segments.Add((PointAt(box.MaxX, portrait ? frame.MinY : box.MinY), PointAt(box.MaxX, box.MaxY)));
        }

        if (left)
        {
            segments.Add((PointAt(box.MinX, box.MinY), PointAt(box.MinX, box.MaxY)));
        }

        // These close the open ends of the two portrait strips against the frame.
        if (portrait)
        {
            segments.Add((PointAt(frame.MinX, frame.MaxY), PointAt(frame.MinX, box.MaxY)));
            segments.Add((PointAt(frame.MaxX, frame.MinY), PointAt(box.MaxX, frame.MinY)));
        }

        // The first and last bounds are the frame edges, which the strip outline already draws.
        foreach (double x in rows.Skip(1).SkipLast(1))
        {
            if (top)
            {
                segments.Add((PointAt(x, frame.MaxY), PointAt(x, box.MaxY)));
            }

            if (bottom)
            {
                segments.Add((PointAt(x, box.MinY), PointAt(x, frame.MinY)));
            }
        }

        foreach (double y in columns.Skip(1).SkipLast(1))
        {
            if (left)
            {
                segments.Add((PointAt(box.MinX, y), PointAt(frame.MinX, y)));
            }

            if (right)
            {
                segments.Add((PointAt(frame.MaxX, y), PointAt(box.MaxX, y)));
            }
        }

        for (int i = 0; i < rows.Count - 1; i++)
        {
            double center = (rows[i] + rows[i + 1]) / 2;
            string label = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (top)
            {
                labels.Add((label, PointAt(center, frame.MaxY + GridStrip / 2)));
            }

            if (bottom)
            {
                labels.Add((label, PointAt(center, frame.MinY - GridStrip / 2)));
            }
        }

        // Letters count from the top, so "A" labels the highest field.
        for (int i = columns.Count - 1; i >= 1; i--)
        {
            double center = (columns[i] + columns[i - 1]) / 2;
            string label = GridLetter(columns.Count - 1 - i);
            if (left)
            {
                labels.Add((label, PointAt(frame.MinX - GridStrip / 2, center)));
            }

            if (right)
            {
                labels.Add((label, PointAt(frame.MaxX + GridStrip / 2, center)));
            }
        }

        // As marcas de centro do papel, de cada borda até o desenho.
        double gauge = paperWidth / 2;
        double datum = paperHeight / 2;
        main.Add((PointAt(gauge, paperHeight), PointAt(gauge, frame.MaxY)));
        main.Add((PointAt(gauge, 0), PointAt(gauge, frame.MinY)));
        main.Add((PointAt(0, datum), PointAt(frame.MinX, datum)));
        main.Add((PointAt(paperWidth, datum), PointAt(frame.MaxX, datum)));

        // The gauge label sits in the bottom strip near the right when that strip exists, and
        // otherwise in the right strip near the bottom.
        JalteTia.Core.Geometry.Vector3d gaugeLabel = bottom
            ? PointAt(frame.MaxX - 1, frame.MinY - GridStrip / 2)
            : PointAt(frame.MaxX + GridStrip / 2, frame.MinY + 1);
        return new GeoGridReference(segments, main, labels, rows, columns, box, format, gaugeLabel, !bottom);
    }

    internal static JalteTia.Core.Geometry.Vector3d PointAt(double x, double y) => new JalteTia.Core.Geometry.Vector3d(x, y, 0);

    private const string GridLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ";
}
