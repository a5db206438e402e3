using System.Globalization;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>High-level surface design operations kept UI-side to avoid a Core → Editor dependency.</summary>
public static class SurfaceWarnings
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Proactive warning + model-area auto-label. Large estimate → keyword prompt: Area / Skip.
    /// Returns the visible extent (min X, min Y, max X, max Y) when Area is chosen; empty when skipped or not needed; null when cancelled.
    /// </summary>
    public static async Task<IReadOnlyList<double>> AutoLabelAreaAsync(EditorSession s, TerrainSurface surface,
        TerrainLabels next)
    {
        var model = TerrainSurfaces.Model(s.Document, surface.Insert).Model;
        if (model is null) return Array.Empty<double>();
        // The estimate uses the proposed labels, not the ones on the surface now.
        var def = surface.Definition with {Labels = next};
        var est = await s.WorkAsync("Estimating label thinning…", _ => TerrainLabeler.EstimateAuto(s, def, model), true);
        // An estimate of up to 20,000 labels goes ahead without asking and returns empty. Only a
        // larger count prompts.
        if (est <= 20_000) return Array.Empty<double>();

        var bounds = s.Ui.ViewBounds;
        var pr = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = string.Create(Inv, $"Dense contours (≈{est:N0} labels). Auto-thin the model area? "),
            Keywords = KeywordList.Parse("Area/Skip"),
            Default = bounds is null ? "Skip" : "Area"
        });
        if (pr.IsCancel) return null;
        // Returns the extent only when Area is picked and the view has bounds. Choosing Area with
        // no view bounds falls back to the empty result, the same as Skip.
        return !pr.IsKeyword("Skip") && bounds is { } b
            ? [b.MinX, b.MinY, b.MaxX, b.MaxY]
            : Array.Empty<double>();
    }
}
