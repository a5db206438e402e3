using JalteTia.Editor;
using JalteTia.Geo.Projections;

namespace JalteTia.App.Commands;

/// <summary>
/// Wording shared by the GEO* commands: the situations in which the association
/// with real world does not exist or cannot be followed any further.
/// </summary>
internal static class GeoMessages
{
    public const string NotGeolocated = "O desenho não está geolocalizado: use o GEOGRAPHICLOCATION.";

    public const string UnknownCoordinateSystem = "O sistema de coordenadas do desenho não está na biblioteca do Umbrella.";

    /// <summary>
    /// The georeferencing of the current drawing; a message and null when there is
    /// no association, or when its CRS is no longer recognised.
    /// </summary>
    public static DrawingGeoreference? Resolve(JalteTia.Editor.EditorSession session)
    {
        // Null here means the drawing was never located; a non-null location can still fail to
        // resolve below.
        JalteTia.Core.Model.GeoLocation? location = session.Document.Settings.Geo;
        if (location is null)
        {
            session.WriteLine(cpk.iqh.atc());
            return null;
        }

        // Create returns null when the stored CRS cannot be recognised, which is reported
        // separately from "not located".
        var georeference = DrawingGeoreference.Create(location);
        if (georeference is null)
        {
            session.WriteLine(cpk.iqh.atD());
            return null;
        }

        return georeference;
    }
}
