/*
 * Map display modes; None, Topographic and Street are aliases of Off, Terrain and Road.
 */
namespace JalteTia.Geo;

public enum MapKind { Off, Aerial, Road, Hybrid, Terrain, None = Off, Topographic = Terrain, Street = Road }
