/*
 * Immutable record of method, group and vertex type strings plus a double precision value.
 */
namespace JalteTia.Geo.Sigef;

public sealed record SigefPrecisionRow(
    string Method,
    string Group,
    string VertexType,
    double Precision);
