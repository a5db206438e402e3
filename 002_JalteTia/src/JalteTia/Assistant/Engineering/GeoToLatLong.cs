using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>Converte uma posição do desenho em latitude e longitude.</summary>
public delegate (double, double) GeoToLatLong(Vector3d position);
