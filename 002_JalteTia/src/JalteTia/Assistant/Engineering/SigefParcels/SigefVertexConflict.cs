namespace JalteTia.Assistant.Engineering.SigefParcels;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Geo;
using JalteTia.Geo.Sigef;

/// <summary>A point the drawing already has under a SIGEF corner's code, where the two do not
/// agree — `DistanceM` in metres.</summary>
public sealed record SigefVertexConflict(
    string Code, Insert Point, Vector3d Sigef, double DistanceM, double Lat, double Lon)
{
    /// <summary>The one line a question table shows.</summary>
    public string Text =>
        Code + " · " + SigefParcelImport.Meters(DistanceM) + " do que está na planta";
}
