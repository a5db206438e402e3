/*
 * Immutable records hold subdivision settings, resulting lot pieces and a circular arc whose angle
 * test wraps angles into [0, 2π).
 */
using System;
using System.Collections.Generic;
using NetTopologySuite.Geometries;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

public sealed record QuadraRules(
    double FrontMin,
    double AreaMin,
    double Depth,
    bool EqualAreas,
    double CornerExtra,
    bool Incorporate,
    Vector3d? Direction,
    string FrontSide,
    Geometry? StreetSide = null,
    double FixedFront = 0,
    bool Align = false);

public sealed record LotPiece(
    List<Vector3d> Shell,
    double Area,
    double Front,
    int Row,
    bool Corner,
    bool BelowMinimum);

public sealed record CornerArc(
    Vector3d Center,
    double Radius,
    double Start,
    double Sweep)
{
    /// <summary>
    /// The % operator keeps the sign of a, so negative remainders get 2π added; for example, -π/2
    /// becomes 3π/2.
    /// </summary>
    public static double Normalize(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }

    public bool Contains(double angle)
    {
        double d = Normalize(angle - Start);
        // Accepts d up to Sweep plus 1e-7, and also d just under 2π, which is an angle a hair
        // before Start after wrapping.
        return d <= Sweep + 1e-7 || d >= 2 * Math.PI - 1e-7;
    }
}

public sealed record QuadraSplit(
    List<LotPiece> Lots,
    Vector3d U,
    int Rows);
