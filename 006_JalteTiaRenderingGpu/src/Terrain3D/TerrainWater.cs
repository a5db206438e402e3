using System;

namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>
/// Raster eines Wasserstandes und der daraus abgeleiteten Flaechen.
/// </summary>
public sealed class TerrainWater
{
    /// <summary>Anzahl Spalten.</summary>
    public required int Columns { get; init; }

    /// <summary>Anzahl Zeilen.</summary>
    public required int Rows { get; init; }

    /// <summary>Minimale X-Koordinate des Rasters.</summary>
    public required double MinX { get; init; }

    /// <summary>Minimale Y-Koordinate des Rasters.</summary>
    public required double MinY { get; init; }

    /// <summary>Rasterzellen-Groesse.</summary>
    public required double Cell { get; init; }

    /// <summary>Wassertiefe pro Zelle.</summary>
    public required float[] Depth { get; init; }

    /// <summary>Fliessweg-Daten pro Zelle.</summary>
    public required float[] Path { get; init; }

    /// <summary>Distanz-Daten pro Zelle.</summary>
    public required float[] Distance { get; init; }

    /// <summary>Strichlaenge im Lauf-Effekt. Default 100.</summary>
    public double DashLength { get; init; } = 100.0;

    /// <summary>Tiefe fuer maximale Deep-Intensitaet. Default 1.0.</summary>
    public double DeepDepth { get; init; } = 1.0;

    /// <summary>Version der Wasser-Lage. Vom Aufrufer veraenderbar.</summary>
    public int Version { get; set; }

    /// <summary>
    /// Nutzungstyp pro Zelle oder null.
    /// </summary>
    public byte[]? Classes { get; set; }

    /// <summary>
    /// Version der Nutzungs-Lage, getrennt von Version.
    /// </summary>
    public int ClassVersion { get; set; }
}
