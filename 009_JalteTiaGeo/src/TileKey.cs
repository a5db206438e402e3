namespace JalteTia.Geo;

/// <summary>One map tile in the XYZ scheme — source, zoom level and grid position.</summary>
public readonly record struct TileKey(MapKind Kind, int Z, int X, int Y);
