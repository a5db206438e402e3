using JalteTia.Geo;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>One committed route-draft edit: its kind, route number, plan points and join count.</summary>
public sealed record RouteEdit(
    RouteEditKind Kind, int Number,
    System.Collections.Generic.IReadOnlyList<(double X, double Y)> Plan, int Joins);
