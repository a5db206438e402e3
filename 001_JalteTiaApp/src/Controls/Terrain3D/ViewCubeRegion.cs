/*
 * Record pairing a view-cube part with an east/north/up integer triple and outline points; Face
 * defaults to false and Turn to zero.
 */
using Avalonia;

namespace JalteTia.App.Controls.Terrain3D;

public sealed record ViewCubeRegion(ViewCubePart Part,
    (int East, int North, int Up) From, Point[] Outline,
    bool Face = false, int Turn = 0);
