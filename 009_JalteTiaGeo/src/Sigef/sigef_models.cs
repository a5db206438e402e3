
/*
 * Parcel formats, check areas and severities; unlike CheckSeverity, Error here is zero.
 */
namespace JalteTia.Geo.Sigef;

public enum SigefParcelFormat { Unknown, Csv, Ods, Kml, Kmz, Shapefile, GeoJson }
public enum SigefArea { Structure, Identification, Perimeter }
public enum SigefSeverity { Error, Warning }
