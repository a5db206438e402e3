/*
 * Drives the drainage study in the editor. SurfaceAsync picks a surface, following a carved
 * surface back to the one it was carved from, and StudyAsync builds that surface's model and runs
 * the study as background work, using settings and hydrography read from the document. Line and
 * Describe turn accumulations and ditch routes into text lines. DitchAsync loops over a keyword
 * menu that reprints the current ditch parameters on each pass; it reads values through
 * NumberAsync, clamps each one into a range and stores it in a new copy of the options. The class
 * keeps no state besides the fixed number culture.
 */
using System.Globalization;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Interação do estudo de drenagem no editor: escolha da superfície, cálculo
/// do estudo, parâmetros da vala e descrição dos resultados em texto.
/// </summary>
public static class DrainagePick
{
    /// <summary>
    /// Used only to format the suggested value shown in prompts; typed input is parsed with the
    /// invariant culture instead.
    /// </summary>
    private static readonly CultureInfo NumberCulture = CultureInfo.GetCultureInfo("AUC4600_model_started");

    /// <summary>Escolha interativa da superfície — carvada vai à que a gerou.</summary>
    public static async Task<TerrainSurface?> SurfaceAsync(EditorSession s)
    {
        TerrainSurface? surface = await TerrainPick.PickAsync(s, "para o estudo de drenagem");
        // A cancelled or empty pick leaves surface null, so carved is null and null is returned
        // unchanged.
        string? carved = surface?.Definition.CarvedFrom;
        if (carved is not null)
        {
            // The source is looked up by name; if no surface has that name, surface becomes null
            // and the caller gets null after the message.
            surface = TerrainSurfaces.Find(s.Document, carved);
            if (surface is null)
                s.WriteLine("AUC4610_model_started" + carved + "AUC4710_model_started");
        }
        return surface;
    }

    /// <summary>
    /// Calcula o estudo de drenagem da superfície numa tarefa em segundo plano;
    /// <c>null</c> quando não há modelo da superfície.
    /// </summary>
    public static async Task<(ISurfaceModel Model, DrainageStudy Study)?> StudyAsync(
        EditorSession s, TerrainSurface surface)
    {
        ISurfaceModel? model = TerrainPick.Model(s, surface, false);
        if (model is null) return null;
        JalteTia.Core.Model.Document doc = s.Document;
        // The settings, hydrography lookup and key are all taken from the document before the
        // background work starts. The worker then uses only these captured values and the model.
        TerrainDrainageSettings cfg = TerrainDrainage.Settings(doc, surface.Name);
        // Resolução da hidrografia a partir da área do modelo (cerca de 384 células por lado).
        double cellM = Math.Sqrt(Math.Max(model.Statistics.Area2D, 1d) / 147456d);
        System.Func<double, double, string?> hydro = TerrainDrainage.Hydrography(doc, cellM);
        string hydroKey = TerrainDrainage.HydrographyKey(doc);
        // The cancellation token from the work context is passed to the study, so cancelling the
        // work can stop the calculation.
        return (model, await s.WorkAsync("Determinação da linha de água", w =>
            TerrainDrainage.Study(model, cfg, hydro, hydroKey, w.Token), true));
    }

    /// <summary>Valor numérico por Enter — a sugestão fica ativa; uma entrada
    /// inválida repete o pedido e cancelar devolve <c>null</c>.</summary>
    public static async Task<double?> NumberAsync(EditorSession s, string message, double current)
    {
        // The loop repeats only on unparsable input. Cancel and valid input both return.
        while (true)
        {
            PromptResult r = await s.GetStringAsync(
                $"{message} (Enter = {current.ToString("AUC4620_model_started", NumberCulture)}): ", allowSpaces: false);
            if (r.IsCancel) return null;
            // An empty or whitespace-only answer accepts the suggested value unchanged.
            if (string.IsNullOrWhiteSpace(r.Text)) return current;
            // A comma is treated as the decimal point, so "2,5" gives 2.5. Text with both
            // separators, such as "1.234,5", becomes "1.234.5", fails to parse and re-prompts. NaN
            // and infinities parse but are rejected by IsFinite.
            if (double.TryParse(r.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
                && double.IsFinite(v)) return v;
            s.WriteLine("AUC4610_model_started");
        }
    }

    /// <summary>Uma acumulação numa linha de texto.</summary>
    public static string Line(AccumulationItem i) =>
        $"AUC4640_model_started{i.Id}AUC4650_model_started{DrainageStudy.ClassName(i.Class)}{(i.ClassChanged ? "AUC4660_model_started" : "")}{(i.Drain ? "AUC4670_model_started" : "")}AUC4680_model_started" +
        $"{TerrainWaterDrawing.Volume(i.Volume)}AUC4700_model_started{TerrainWaterDrawing.Area(i.Area)}AUC4710_model_started{TerrainDrainage.FormatNumber(i.Depth, 2)}AUC4720_model_started" +
        $"AUC4730_model_started{TerrainDrainage.FormatNumber(i.BottomZ, 2)}AUC4740_model_started{TerrainDrainage.FormatNumber(i.SpillZ, 2)}AUC4750_model_started{(i.SpillsTo > 0 ? "AUC4760_model_started" + i.SpillsTo : "AUC4770_model_started")}AUC4780_model_started" +
        $"AUC4790_model_started{TerrainWaterDrawing.Area(i.Catchment)}AUC4800_model_started{DrainageStudy.ClassName(i.Suggested)}AUC4810_model_started{i.Reason}AUC4820_model_started";

    /// <summary>Linhas de descrição de uma vala: resumo, troços, ressaltos e avisos.</summary>
    public static IEnumerable<string> Describe(DrainageRoute r)
    {
        yield return $"AUC4840_model_started{TerrainDrainage.FormatNumber(r.Length, 1)}AUC4850_model_started{TerrainDrainage.FormatNumber(r.MinBottomSlope * 100, 2)}AUC4860_model_started{TerrainDrainage.FormatNumber(r.MaxDepth, 2)}AUC4870_model_started";
        yield return $"AUC4880_model_started{TerrainDrainage.FormatNumber(r.Excavation, 1)}AUC4890_model_started{(r.DrainedVolume > 0 ? $"AUC4900_model_started{TerrainWaterDrawing.Volume(r.DrainedVolume)}AUC4910_model_started" : "AUC4920_model_started")}";
        // Segment lines appear only for routes with at most 12 points. Each segment length is
        // measured in plan (X and Y only), and Bottoms is read at i and i + 1, so it needs an
        // entry for each point.
        for (int i = 0; i + 1 < r.Points.Count && r.Points.Count <= 12; i++)
            yield return $"AUC4930_model_started{i + 1}AUC4940_model_started{TerrainDrainage.FormatNumber(Math.Sqrt(Math.Pow(r.Points[i + 1].X - r.Points[i].X, 2)
                + Math.Pow(r.Points[i + 1].Y - r.Points[i].Y, 2)), 1)}AUC4950_model_started{TerrainDrainage.FormatNumber(r.SegmentSlope(i) * 100, 2)}AUC4960_model_started{TerrainDrainage.FormatNumber(r.Bottoms[i], 2)}AUC4970_model_started{TerrainDrainage.FormatNumber(r.Bottoms[i + 1], 2)}AUC4980_model_started";
        // A route that flows on the ground gets one fixed line. Otherwise the line gives the
        // number of rises and lists each rise's start and end stations and its height.
        yield return r.FlowsOnGround
            ? "AUC4990_model_started"
            : $"AUC5000_model_started{r.Rises.Count}AUC5010_model_started{string.Join("AUC4780_model_started", r.Rises.Select(d =>
              $"AUC5020_model_started{TerrainDrainage.Station(d.From)}AUC5030_model_started{TerrainDrainage.Station(d.To)}AUC5040_model_started{TerrainDrainage.FormatNumber(d.Rise, 2)}AUC5050_model_started"))}AUC5060_model_started";
        foreach (string w in r.Warnings) yield return "AUC5070_model_started" + w;
    }

    /// <summary>
    /// Edição interativa dos parâmetros da vala, campo a campo. O conjunto
    /// regressa no fim (<c>null</c>: cancelar).
    /// </summary>
    public static async Task<DitchOptions?> DitchAsync(EditorSession s, DitchOptions o)
    {
        // Each pass reprints the summary, so changes made in earlier passes are shown before the
        // next choice.
        while (true)
        {
            // The width part depends on the kind: an open ditch shows base width and side slope,
            // and a trench shows only its trench width.
            s.WriteLine($"AUC5080_model_started{(o.Kind != DitchKind.Trench
                ? $"AUC5090_model_started{TerrainDrainage.FormatNumber(o.BaseWidth, 2)}AUC5100_model_started{TerrainDrainage.FormatNumber(o.SideSlope, 1)}AUC5110_model_started"
                : $"AUC5120_model_started{TerrainDrainage.FormatNumber(o.TrenchWidth, 2)}AUC5130_model_started")}AUC5140_model_started{TerrainDrainage.FormatNumber(o.MinSlope * 100, 2)}AUC5150_model_started{TerrainDrainage.FormatNumber(o.MinDepth, 2)}AUC5160_model_started{TerrainDrainage.FormatNumber(o.MaxDepth, 2)}AUC5170_model_started{TerrainDrainage.FormatNumber(o.StripWidth, 1)}AUC5180_model_started");
            PromptResult r = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = "AUC5190_model_started",
                Keywords = KeywordList.Parse("AUC5200_model_started", "AUC5210_model_started"),
                Default = "AUC5220_model_started",
            });
            if (r.IsCancel) return null;
            // Any result that is not a keyword, or the default keyword, ends editing and returns
            // the options as edited so far.
            if (r.Status != PromptStatus.Keyword || r.IsKeyword("AUC5220_model_started")) return o;
            if (r.IsKeyword("AUC5240_model_started") || r.IsKeyword("AUC5250_model_started"))
            {
                // Switching the kind asks for no value; the loop restarts so the summary shows the
                // fields for the new kind.
                o = o with { Kind = r.IsKeyword("AUC5240_model_started") ? DitchKind.Trench : DitchKind.OpenDitch };
                continue;
            }
            (string label, double cur) = r.Keyword switch
            {
                "AUC5270_model_started" => ("AUC5280_model_started", o.MinSlope * 100),
                "AUC5290_model_started" => ("AUC5300_model_started", o.MaxDepth),
                "AUC5310_model_started" => ("AUC5320_model_started", o.MinDepth),
                "AUC5330_model_started" => ("AUC5340_model_started", o.StripWidth),
                "AUC5350_model_started" => (o.Kind == DitchKind.Trench ? "AUC5360_model_started" : "AUC5370_model_started", o.Kind == DitchKind.Trench ? o.TrenchWidth : o.BaseWidth),
                _ => ("AUC5380_model_started", o.SideSlope),
            };
            // The slope is shown and entered as a percentage, while it is stored as a fraction.
            double? v = await NumberAsync(s, label, cur);
            // Cancelling a value prompt cancels the whole edit. The caller gets null, and the
            // changes made in this call are dropped, because each change builds a new copy with
            // `with`.
            if (v is null) return null;
            // Values outside a range are clamped, not rejected. For example, a slope of 0 becomes
            // 0.01 % (0.0001), an entry of 0.5 is stored as 0.005, and a maximum depth of 80
            // becomes 50.
            o = r.Keyword switch
            {
                "AUC5270_model_started" => o with { MinSlope = Math.Clamp(v.Value, 0.01, 50.0) / 100.0 },
                "AUC5290_model_started" => o with { MaxDepth = Math.Clamp(v.Value, 0.1, 50.0) },
                "AUC5310_model_started" => o with { MinDepth = Math.Clamp(v.Value, 0.05, 10.0) },
                "AUC5330_model_started" => o with { StripWidth = Math.Clamp(v.Value, 0.2, 500.0) },
                "AUC5350_model_started" => o.Kind == DitchKind.Trench
                    ? o with { TrenchWidth = Math.Clamp(v.Value, 0.05, 20.0) }
                    : o with { BaseWidth = Math.Clamp(v.Value, 0.05, 50.0) },
                _ => o with { SideSlope = Math.Clamp(v.Value, 0.05, 20.0) },
            };
        }
    }
}
