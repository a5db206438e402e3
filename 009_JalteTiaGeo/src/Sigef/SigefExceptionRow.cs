/*
 * Immutable record of three strings (method, limit and vertex type), compared by value.
 */
namespace JalteTia.Geo.Sigef;

public sealed record SigefExceptionRow(
    string Method,
    string Limit,
    string VertexType);
