using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Janela do conteúdo do bloco de planta: onde ele foi impresso
/// (<see cref="Box"/>, em pontos do PDF), qual metro da planta esse ponto
/// representa (<see cref="CenterX"/>/<see cref="CenterY"/>, em unidades de
/// desenho) e quantos pontos vale cada metro (<see cref="PointsPerUnit"/>).
/// Base do link verso-para-planta do painel: a caixa de um item traçado no
/// verso casa com a caixa da janela em que ele foi impresso e, transformada
/// por estes três valores, devolve o ponto do desenho.
/// </summary>
public sealed record PlanWindow(SKRect Box, double CenterX, double CenterY, double PointsPerUnit, string Kind);

/// <summary>
/// Faixa tingida sobre o bloco de planta na renderização, pelo seu tipo e
/// sua caixa de página.
/// </summary>
public sealed record PlanRegion(string Kind, SKRect Box);

/// <summary>
/// Campo/label de tabela escrito sobre a planta, com sua caixa de página.
/// </summary>
public sealed record PlanField(string Tag, string Value, SKRect Box);

/// <summary>
/// Coletor opcional da renderização do bloco de planta:
/// <para>
/// <list type="bullet">
/// <item><description><see cref="Windows"/>: onde cada pedaço do desenho foi impresso, pelo metro que cobre;</description></item>
/// <item><description><see cref="Regions"/>: faixas tingidas sobre o bloco.</description></item>
/// <item><description><see cref="Fields"/>: labels de tabela com sua caixa.</description></item>
/// </list>
/// </para>
/// </summary>
public sealed class PlanTrace
{
    // Ambient, por thread. Null desliga o coletor por completo.
    [ThreadStatic] private static PlanTrace? current;

    /// <summary>
    /// Thread-static, so a trace begun on one thread is not seen by rendering on another thread.
    /// </summary>
    public static PlanTrace? Current => current;

    public static IDisposable Begin(PlanTrace trace)
    {
        var previous = current;
        current = trace;
        // Restores the previous trace rather than null, so nested Begin calls unwind in order;
        // disposing out of order leaves the wrong trace active.
        return new ActionDisposable(() => current = previous);
    }

    internal static void AddWindow(SKRect box, double centerX, double centerY, double pointsPerUnit, string kind)
    {
        // Does nothing without an active trace; renderers can call it unconditionally.
        current?.Windows.Add(new PlanWindow(box, centerX, centerY, pointsPerUnit, kind));
    }

    internal static void AddRegion(string kind, SKRect box)
    {
        current?.Regions.Add(new PlanRegion(kind, box));
    }

    internal static void AddField(string tag, string value, SKRect box)
    {
        current?.Fields.Add(new PlanField(tag, value, box));
    }

    /// <summary>Bake de alfa contra o branco para cores de pintura na planta.</summary>
    internal static SKColor BlendOverWhite(SKColor color)
    {
        // Colours pass through unchanged when no trace is active or the colour is already opaque,
        // so blending only happens while a trace collects.
        if (current is null || color.Alpha == 255)
        {
            return color;
        }

        // Alpha as a fraction of 255; e.g. alpha 128 gives about 0.502, so a red channel of 200
        // blends to round(200*0.502 + 255*0.498) = 228.
        var alpha = color.Alpha / 255.0;
        static byte Blend(byte channel, double a) =>
            (byte)Math.Round((channel * a) + (255 * (1 - a)));

        // The result is always fully opaque.
        return new SKColor(Blend(color.Red, alpha), Blend(color.Green, alpha), Blend(color.Blue, alpha));
    }

    public List<PlanWindow> Windows { get; } = new();

    public List<PlanRegion> Regions { get; } = new();

    public List<PlanField> Fields { get; } = new();

    private sealed class ActionDisposable : IDisposable
    {
        private readonly Action onDispose;

        public ActionDisposable(Action onDispose) => this.onDispose = onDispose;

        public void Dispose() => onDispose();
    }
}
