using System;
using System.Collections.Generic;

namespace JalteTia.Core.Terrain;

/// <summary>
/// Linha de quebra planimetrica do terreno.
/// </summary>
public sealed record TerrainBreakline
{
    /// <summary>
    /// Quebra padrao.
    /// </summary>
    public const string Standard = "padrao";

    /// <summary>
    /// Quebra de proximidade.
    /// </summary>
    public const string Proximity = "proximidade";

    /// <summary>
    /// Quebra de curva.
    /// </summary>
    public const string Contour = "curva";

    /// <summary>
    /// Quebra de pontos soltos (não conta como linha de quebra).
    /// </summary>
    public const string PointsKind = "pontos";

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Kind is a free string; the constants above are the known values but any text is accepted.
    /// </summary>
    public string Kind { get; init; } = Standard;

    public IReadOnlyList<double> Vertices { get; init; } = Array.Empty<double>();

    public bool Closed { get; init; }

    /// <summary>
    /// Handle has no default, so it stays null unless set, unlike Name.
    /// </summary>
    public string Handle { get; init; }

    /// <summary>
    /// Quantidade de vertices na linha.
    /// </summary>
    public int VertexCount
    {
        // Vertices is a flat list read as three numbers per vertex, so 9 values give 3 vertices; a
        // trailing 1 or 2 values is dropped by the integer division.
        get { return Vertices.Count / 3; }
    }
}

/// <summary>
/// Linha de contorno ou divisa do terreno.
/// </summary>
public sealed record TerrainBoundary
{
    /// <summary>
    /// Linha externa de contorno.
    /// </summary>
    public const string Outer = "externo";

    /// <summary>
    /// Linha que deve ocultar a curva.
    /// </summary>
    public const string Hide = "ocultar";

    /// <summary>
    /// Linha que deve mostrar a curva.
    /// </summary>
    public const string Show = "mostrar";

    public string Name { get; init; } = string.Empty;

    public string Kind { get; init; } = Outer;

    public IReadOnlyList<double> Vertices { get; init; } = Array.Empty<double>();

    public string Handle { get; init; }

    /// <summary>
    /// Quantidade de vertices na linha.
    /// </summary>
    public int VertexCount
    {
        // Boundary vertices are read as two numbers each, unlike breaklines, so 8 values give 4
        // vertices; an odd leftover value is ignored.
        get { return Vertices.Count / 2; }
    }
}

/// <summary>
/// Estilo de curvas de nivel e ocultacao.
/// </summary>
public sealed record TerrainStyle
{
    /// <summary>
    /// Interval has no default, so a new style starts at zero and must be set before contours can
    /// be spaced.
    /// </summary>
    public double Interval { get; init; }

    /// <summary>
    /// With the default of 5 and an Interval of 1.0, every fifth contour, at 5, 10 and so on, is a
    /// major one.
    /// </summary>
    public int MajorEvery { get; init; } = 5;

    public bool ShowContours { get; init; } = true;

    public bool ShowBorder { get; init; } = true;

    public bool ShowTriangles { get; init; }

    public bool ShowPoints { get; init; }

    public bool Smooth { get; init; } = true;

    /// <summary>
    /// Default threshold in millimetres; HideMinorBelowMm is kept in drawing units, not terrain
    /// units.
    /// </summary>
    public double HideMinorBelowMm { get; init; } = 1.5;
}

/// <summary>
/// Configuracao de cotas e elementos planos.
/// </summary>
public sealed record TerrainLabels
{
    public bool AutoContours { get; init; }

    public IReadOnlyList<double> AutoArea { get; init; } = Array.Empty<double>();

    public double SpacingMm { get; init; } = 150.0;

    public double HeightMm { get; init; } = 2.0;

    public IReadOnlyList<double> ContourLines { get; init; } = Array.Empty<double>();

    public IReadOnlyList<double> Spots { get; init; } = Array.Empty<double>();

    public IReadOnlyList<double> Slopes { get; init; } = Array.Empty<double>();

    public IReadOnlyList<double> SlopeLines { get; init; } = Array.Empty<double>();

    /// <summary>
    /// Indica se nao existe cota.
    /// </summary>
    public bool IsEmpty
    {
        get
        {
            // AutoArea, SpacingMm and HeightMm are not checked, so a label set with only an
            // AutoArea still counts as empty.
            return !AutoContours
                && ContourLines.Count == 0
                && Spots.Count == 0
                && Slopes.Count == 0
                && SlopeLines.Count == 0;
        }
    }
}

/// <summary>
/// Referencia vertical do terreno.
/// </summary>
public sealed record TerrainReference
{
    /// <summary>
    /// Altitude ortometrica.
    /// </summary>
    public const string Orthometric = "ortometrica";

    /// <summary>
    /// Altitude elipsoidal.
    /// </summary>
    public const string Ellipsoidal = "elipsoidal";

    /// <summary>
    /// Altitude normal.
    /// </summary>
    public const string Normal = "normal";

    /// <summary>
    /// Altitude starts empty rather than at one of the constants above.
    /// </summary>
    public string Altitude { get; init; } = string.Empty;

    public string Geoid { get; init; } = string.Empty;

    public string Benchmark { get; init; } = string.Empty;

    public string Purpose { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string Date { get; init; } = string.Empty;
}
