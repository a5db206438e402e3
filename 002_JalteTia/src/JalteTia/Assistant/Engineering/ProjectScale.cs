using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Escala numérica do projeto: o denominador da escala que os rótulos consultam quando a etiqueta não traz escala
/// própria. Vive em <c>Document.Settings.Project.ScaleDenominator</c>.
/// <para/>Mudar a escala acontece em <b>troca transacional</b> (desfaz/refaz). Ao enquadrar a 1ª vez (sem escala
/// ainda), o passo é o menor da série <c>{100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000, 20000, 25000, 50000,
/// 100000}</c>, a partir de 1:250, em que o desenho cabe na folha física (SheetWidthMm × SheetHeightMm).
/// </summary>
public static class ProjectScale
{
    /// <summary>A série de escalas oferecida (1:100 … 1:100000).</summary>
    public static IReadOnlyList<int> Standard { get; } = [100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000, 20000,
        25000, 50000, 100000];

    /// <summary>A "folha física" usada para decidir se um desenho cabe nela: 801 × 554 mm.</summary>
    public const double SheetWidthMm = 801.0;
    public const double SheetHeightMm = 554.0;

    // Agrupamento de milhar pt-BR ("." a cada três dígitos): "1.000" em vez de "1,000".
    private static readonly System.Globalization.CultureInfo sPt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Formata a escala para rótulo PT-BR ("1.250").</summary>
    public static string Format(int denominator) => denominator.ToString("N0", sPt);

    /// <summary>O denominador da escala do projeto (<c>Settings.Project.ScaleDenominator</c>; 0 = não definida).</summary>
    public static int Stored(Document d) => d.Settings.Project.ScaleDenominator;

    /// <summary>O denominador vigente do projeto (o armazenado; na falta, a escala dos textos; na falta desta, 1000).</summary>
    public static double Current(Document d)
    {
        var s = Stored(d);
        if (s > 0) return s;
        // Used only when no project scale is stored; a non-positive result falls back to 1:1000.
        var atual = LotLabeling.DefaultPlotScale(d);
        return atual > 0 ? atual : 1000;
    }

    /// <summary>O passo da série para que a extensão do desenho caiba na folha (SheetWidthMm × SheetHeightMm), em
    /// papel: o menor denominador, a partir de 1:250, em que o desenho cabe na folha; se nenhum, o maior da série.
    /// Sem extensão, 1:1000.</summary>
    public static int Fit(Document d, BoundingBox3d box)
    {
        // An empty box has no size, so the default 1:1000 is returned instead of scanning the
        // series.
        if (box.IsEmpty) return 1000;
        var mpu = JalteTia.Editor.PaperUnits.MetersPerUnit(d);
        // The extent is converted from drawing units to paper millimeters before dividing by each
        // denominator.
        double w = (box.Max.X - box.Min.X) * mpu * 1000.0, h = (box.Max.Y - box.Min.Y) * mpu * 1000.0;
        // The longer side is checked against the sheet width and the shorter against the height,
        // so a tall drawing is judged as if the sheet were rotated.
        double major = w >= h ? w : h, minor = w >= h ? h : w;
        // The scan starts at 1:250, so 1:100 and 1:200 are never picked here. Example: a 300 m by
        // 150 m drawing in meters is 300000 by 150000 mm; at 1:250 that is 1200 by 600 mm, which
        // is too big, while at 1:500 it is 600 by 300 mm, which fits.
        foreach (var denom in Standard.Where(d => d >= 250))
            if (major / denom <= SheetWidthMm && minor / denom <= SheetHeightMm) return denom;
        // Nothing in the series fits, so the largest scale is used and the drawing may still
        // overflow the sheet.
        return Standard[^1];
    }

    /// <summary>Fixa <paramref name="denominator"/> (positivo) na escala do projeto e retorna o denominador anterior.
    /// Transacional (desfaz/refaz) — troca o registro inteiro.</summary>
    public static int Set(Document d, Transaction tr, int denominator)
    {
        // Zero is rejected here, so this method can never clear the scale back to "no scale".
        if (denominator <= 0) throw new ArgumentOutOfRangeException(nameof(denominator),
            "A escala do projeto tem que ser um denominador positivo (1:N). 0 limpa vira sem escala.");
        // Settings are cloned before and after the change so that undo and redo each restore a
        // whole record, rather than changing a shared instance in place.
        var antes = d.Settings.Project.Clone();
        var anterior = antes.ScaleDenominator;
        // Returning early records nothing, so an unchanged value leaves no empty undo step.
        if (anterior == denominator) return anterior; // nada a desfazer
        var depois = antes.Clone();
        depois.ScaleDenominator = denominator;
        d.Settings.Project = depois;
        tr.Record(() => d.Settings.Project = antes, () => d.Settings.Project = depois);
        return anterior;
    }

    /// <summary>Define a escala do projeto e reaplica a escala vigente na cena (cards das outras glebas, planta de
    /// pontos, tabela de marcos, linhas de confrontantes, nomenclaturas, rótulos, tabelas e figuras), em uma transação
    /// desfazível, sob progresso (LongWork por fase).</summary>
    public static ProjectScaleChange Apply(EditorSession s, Transaction tr, int denominator, bool cards = true)
    {
        using (JalteTia.Core.Work.LongWork.Enter($"EDITING|Área|Consultas|Definição da escala do projeto 1:{denominator.ToString(System.Globalization.CultureInfo.InvariantCulture)}"))
        {
            var d = s.Document;
            var anterior = Set(d, tr, denominator);
            JalteTia.Core.Work.LongWork.Step("Cartões das glebas");
            LabelArrangeResult? card = null;
            if (cards)
            {
                var g = GeoPerimeter.Read(d);
                if (g is not null)
                    foreach (var other in GeoGlebas.All(d).Where(gg => gg.State.Settings.Id != g.Settings.Id
                        && GeoConfrontanteCard.Cards(d, gg.State).Any()))
                        PointLabels.Arrange(s, tr, new LabelArrangeOptions { Scale = denominator,
                            Cards = true, State = other.State, Resize = false });
            }
            // The main arrangement runs only when there are survey points or cards to place;
            // otherwise card stays null in the result.
            if (PointSurvey.Points(d).Any() || (cards && GeoConfrontanteCard.Cards(d).Any()))
                card = PointLabels.Arrange(s, tr, new LabelArrangeOptions { Scale = denominator, Cards = cards });
            // Rescaling happens only when the denominator actually changed; card arrangement above
            // still runs even when it did not.
            int tabela = anterior == denominator ? 0 : PointSurvey.RescaleTable(s, tr, denominator);
            if (anterior != denominator)
            {
                // Every rescale step runs inside the same transaction, so a single undo reverts
                // both the scale and the rescaled annotations.
                GeoPerimeter.RescaleConfrontanteLines(d, tr);
                JalteTia.Core.Work.LongWork.Step("Nomenclaturas, mapas e tabelas");
                JalteTia.Assistant.Engineering.Terrain.TerrainAnnotation.Rescale(s, tr);
                JalteTia.Core.Work.LongWork.Step("Rótulos e anotações");
                LotNomenclature.Rescale(d, tr, s.TextMeasurer, denominator);
                Reurb.ReurbOps.RefreshLabels(d, tr, s.TextMeasurer, null, null);
                Reurb.ReurbTables.RescaleAreaTable(d, tr, s.TextMeasurer, s.AnnotationHeights);
                JalteTia.Core.Work.LongWork.Step("Figuras (escalas)");
                Areas.AreaImport.RescaleLabels(s, tr);
            }
            return new ProjectScaleChange(anterior, denominator, card, tabela);
        }
    }

    /// <summary>Define a escala do projeto pela 1ª vez (sem escala ainda): o passo de <see cref="Fit"/> para a extensão
    /// de <c>positions</c> somada aos pontos da planta de pontos. Se a escala do projeto já é conhecida, não toca nada;
    /// sem pontos, também não. Registra no <paramref name="tr"/> e retorna o denominador definido (0 se nenhum).</summary>
    public static int EnsureFor(Document d, Transaction tr, IEnumerable<Vector3d> positions)
    {
        // Once a project scale exists this never overrides it, and 0 means nothing was set.
        if (Stored(d) > 0) return 0;
        // Caller positions and survey points are combined so the fitted scale covers both.
        var pontos = positions.Concat(PointSurvey.Points(d).Select(p => p.Item1.InsertPoint)).ToList();
        // With no points the scale stays unset, and no transaction record is made.
        if (pontos.Count == 0) return 0;
        var melhor = Fit(d, BoundingBox3d.FromPoints(pontos));
        Set(d, tr, melhor);
        return melhor;
    }

    /// <summary>Mensagem de confirmação da escala do projeto definida.</summary>
    public static string DefinedMessage(int denominator) => $"A escala do projeto ({Format(denominator)}) foi definida — pontos da planta de pontos em lote, os "
        + "cartões de cada ponto no desenho (Script [area], gleba), o texto que sobra do lado sem cartão nas passagens, a numeração das quadras (e nas quadras onde "
        + "toda ela, que passou a caber em uma área), os rótulos de informação dos mapas (e do jeito que ela reorganizou as entradas)."
        + " É uma definição única da base; as escalas individuais dos textos continuam.";
}
