/*
 * Distinguishes CSV layouts; Generic is first, so it is the default value.
 */
namespace JalteTia.Geo.Sigef;

public enum SigefCsvKind { Generic, Vertices, Limits, Pair }
