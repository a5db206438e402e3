namespace JalteTia.Rendering.Gpu;

/// <summary>
/// Directional "sun" used for terrain shading. Default mirrors classic hillshade-azimuth 315.
/// Altitude is degrees above the horizon.
/// </summary>
public sealed record SunLight(float Azimuth = 315f, float Altitude = 45f, float Ambient = 0.35f);
