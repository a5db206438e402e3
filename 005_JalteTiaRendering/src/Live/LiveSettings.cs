/*
 * Holds the live drawing animation's timings and limits as an init-only record whose defaults
 * serve Normal. For builds mode presets by overriding some of these values, so fields not listed
 * keep their defaults. Off also falls to plain defaults there. Parse turns text into a mode and
 * Name turns a mode back into text.
 */
namespace JalteTia.Rendering.Live;

/// <summary>
/// Canlı çizim animasyonunun süreleri ve sınırları; varsayılanlar Normal kipine karşılık gelir.
/// </summary>
public sealed record LiveSettings
{
    /// <summary>Kalemin şekil boyunca gidiş hızı.</summary>
    public double StrokeSpeed { get; init; } = 1800;
    public double ItemFloorMs { get; init; } = 140;
    public double ItemCeilingMs { get; init; } = 700;
    public double ItemHardFloorMs { get; init; } = 45;
    public double CallCapMs { get; init; } = 1800;
    public double FadeMs { get; init; } = 240;
    public int OneByOneLimit { get; init; } = 24;
    public int MaxWaves { get; init; } = 10;
    public double WaveMs { get; init; } = 320;
    public double WaveStaggerMs { get; init; } = 190;
    public double WaveCapMs { get; init; } = 2500;
    public double CameraMinMs { get; init; } = 260;
    public double CameraMaxMs { get; init; } = 900;
    public double GlowMs { get; init; } = 520;
    public double IdleEndMs { get; init; } = 10_000;
    public int NoAnimationFrom { get; init; } = 1500;

    /// <summary>Kipe göre varsayılan ayarlar: Fast daha kısa, Presentation daha uzun süreler kullanır.</summary>
    public static LiveSettings For(LiveMode mode) => mode switch
    {
        LiveMode.Fast => new LiveSettings()
        {
            StrokeSpeed = 3600, ItemFloorMs = 70, ItemCeilingMs = 350, ItemHardFloorMs = 30,
            CallCapMs = 900, FadeMs = 140, WaveMs = 200, WaveStaggerMs = 110, WaveCapMs = 1200,
            CameraMinMs = 180, CameraMaxMs = 500, GlowMs = 360,
        },
        LiveMode.Presentation => new LiveSettings()
        {
            StrokeSpeed = 800, ItemFloorMs = 320, ItemCeilingMs = 1600, ItemHardFloorMs = 110,
            CallCapMs = 6000, FadeMs = 480, WaveMs = 620, WaveStaggerMs = 400, WaveCapMs = 5500,
            CameraMinMs = 480, CameraMaxMs = 1500, GlowMs = 800,
        },
        _ => new LiveSettings(),
    };

    /// <summary>
    /// Trims and lowercases with the invariant culture first, so " Fast " gives Fast; null, empty
    /// or unknown text gives Normal rather than failing.
    /// </summary>
    public static LiveMode Parse(string? text) => (text ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "off" => LiveMode.Off,
        "fast" => LiveMode.Fast,
        "presentation" => LiveMode.Presentation,
        _ => LiveMode.Normal,
    };

    /// <summary>
    /// Any mode outside the three named ones maps to "normal", and each returned name parses back
    /// to Normal or to that same mode.
    /// </summary>
    public static string Name(LiveMode mode) => mode switch
    {
        LiveMode.Off => "off",
        LiveMode.Fast => "fast",
        LiveMode.Presentation => "presentation",
        _ => "normal",
    };
}
