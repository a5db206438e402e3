namespace JalteTia.Core.Raster;

/// <summary>
///   One GeoTIFF key from the GeoKey directory: its id and its raw value, which is held inline in the directory,
///   among the file's <c>GeoDoubleParams</c>, or among its <c>GeoAsciiParams</c>.
/// </summary>
/// <param name="Id">The key's id, exactly as the file names it.</param>
/// <param name="Short">
///   The value when the key's value is inline in the directory; <see langword="null"/> for a key whose value lives
///   in a params block instead.
/// </param>
/// <param name="Doubles">
///   The floating-point values when the key's value is in the file's <c>GeoDoubleParams</c> block;
///   <see langword="null"/> otherwise.
/// </param>
/// <param name="Text">
///   The text when the key's value is in the file's <c>GeoAsciiParams</c> block; <see langword="null"/>
///   otherwise.
/// </param>
public sealed record GeoKey(int Id, int? Short, double[]? Doubles, string? Text);
