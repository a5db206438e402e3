/*
 * Immutable record pairing two text labels and a table name with a 3D point and a manual flag.
 */
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

public sealed record GeoInfoData(string Gleba, string Part, Vector3d Auto, bool Manual, string Table);
