using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>Converte latitude e longitude em uma posição do desenho.</summary>
public delegate Vector3d LatLongToGeo(double lat, double lon);
