/*
 * Immutable record of vertex parameters: integer character and digit counts, string separator and
 * type fields, and min/max double bounds for E, N, longitude and latitude.
 */
namespace JalteTia.Geo.Sigef;

/// <summary>
/// Positional record, so callers must pass all eighteen values in declaration order.
/// </summary>
public sealed record SigefVertexParams(
    int    NumCharTec,
    string SepField,
    string TypesVertices,
    string TypesLimites,
    string TypesPosicionamentos,
    int    NumCharSeq,
    int    NumDigitUtm,
    int    NumDigitGeo,
    int    NumDigitSigma,
    int    NumDigitSecond,
    double MaxE,
    double MinE,
    double MaxLong,
    double MinLong,
    double MaxN,
    double MinN,
    double MaxLat,
    double MinLat);
