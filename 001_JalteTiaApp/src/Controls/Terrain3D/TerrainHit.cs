/*
 * Carries a terrain position as east and north coordinates with an elevation.
 */
namespace JalteTia.App.Controls.Terrain3D;

public sealed record TerrainHit(double East, double North, double Elevation);
