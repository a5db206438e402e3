using System.Runtime.CompilerServices;

namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>
/// Optionale Darstellungs-Optionen des 3D-Terrains. Jede Eigenschaft ist
/// nullable bzw. hat einen Default, der per Init-Setter ueberschrieben werden kann.
/// </summary>
public sealed record TerrainLook
{
    /// <summary>Relief-Ueberhoehung. Default 1.0.</summary>
    public double Exaggeration { get; init; } = 1.0;

    /// <summary>Licht-Azimut in Grad. Default 315.</summary>
    public double SunAzimuth { get; init; } = 315.0;

    /// <summary>Licht-Hoehenwinkel in Grad. Default 45.</summary>
    public double SunAltitude { get; init; } = 45.0;

    /// <summary>Schattenfuell-Anteil. Default 0.35.</summary>
    public double Ambient { get; init; } = 0.35;

    /// <summary>Luftbild-Textur auflegen. Default false.</summary>
    public bool Draped { get; init; } = false;

    /// <summary>Kotenabstand. Default 5.</summary>
    public double ContourInterval { get; init; } = 5.0;

    /// <summary>Jede N-te Linie kraeftiger. Default 5.</summary>
    public int ContourMajorEvery { get; init; } = 5;

    /// <summary>Himmel und Horizontnebel. Default true.</summary>
    public bool SkyAndFog { get; init; } = true;

    /// <summary>Hintergrund-Farbe (R,G,B). Default (0.13, 0.15, 0.18).</summary>
    public (float R, float G, float B) Background { get; init; } = (0.13f, 0.15f, 0.18f);

    /// <summary>Wasserstand. Default null.</summary>
    public double? WaterLevel { get; init; } = null;

    /// <summary>Zeigt Regenwasser. Default false.</summary>
    public bool ShowRainWater { get; init; } = false;

    /// <summary>Zeigt Wasserlaeufe. Default false.</summary>
    public bool ShowWaterPaths { get; init; } = false;

    /// <summary>Uhrzeit-Wert fuer den Wassereffekt. Default 0.0.</summary>
    public double WaterClock { get; init; } = 0.0;

    /// <summary>Schaltet die Gelaende-Studie ein. Default false.</summary>
    public bool ShowStudy { get; init; } = false;
}
