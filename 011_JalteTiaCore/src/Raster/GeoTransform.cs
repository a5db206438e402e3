using System;
using System.Collections.Generic;
using System.Globalization;

namespace JalteTia.Core.Raster;

/// <summary>
///   An affine map from a raster's column and row to projected world coordinates, as GDAL's six-number
///   <c>GeoTransform</c> and a world file express it.
/// </summary>
/// <remarks>
///   <para>The six values, in order: the World x of the raster's corner at column zero and row zero, the X
///     world distance per column, the X distance per row (zero for a north-up raster), the World y of that corner,
///     the Y world distance per column (zero for a north-up raster), and the Y distance per row, which for a
///     north-up raster is negative, since World y falls as the row index rises.</para>
///   <para>The corner is of the raster, not of its first pixel: a pixel-centred transform is the same map
///     shifted by half a world step on each axis, and a world file stores pixel-centred values, so converting
///     between the two is this type's job rather than each caller's, where off-by-a-half is how a hillshade comes
///     out half a pixel off. <see cref="FromWorldFile"/> and <see cref="ToWorldFile"/> bridge that specific pairing;
///     for a corner-convention file there is no shift and the transform is taken as stored.</para>
/// </remarks>
public readonly record struct GeoTransform(double C, double A, double B, double F, double D, double E)
{
    /// <summary>
    ///   Gets the World x of the raster's corner at column zero and row zero.
    /// </summary>
    public double C { get; init; } = C;

    /// <summary>
    ///   Gets the X world distance a step of one column takes.
    /// </summary>
    public double A { get; init; } = A;

    /// <summary>
    ///   Gets the X world distance a step of one row takes: zero on a north-up raster, non-zero when the grid is
    ///   rotated in world space.
    /// </summary>
    public double B { get; init; } = B;

    /// <summary>
    ///   Gets the World y of the raster's corner at column zero and row zero.
    /// </summary>
    public double F { get; init; } = F;

    /// <summary>
    ///   Gets the Y world distance a step of one column takes: zero on a north-up raster.
    /// </summary>
    public double D { get; init; } = D;

    /// <summary>
    ///   Gets the Y world distance a step of one row takes; negative on a north-up raster whose rows run downwards
    ///   while World y rises.
    /// </summary>
    public double E { get; init; } = E;

    /// <summary>
    ///   Applies the transform to a column and row, giving the World position that position maps to.
    /// </summary>
    /// <param name="col">The sample column, fractional to address a sub-pixel position.</param>
    /// <param name="row">The sample row, fractional to match <paramref name="col"/>.</param>
    /// <returns>The World position.</returns>
    public (double X, double Y) Apply(double col, double row) =>
        (C + (A * col) + (B * row), F + (D * col) + (E * row));

    /// <summary>
    ///   Gets the determinant of the transform's linear part; zero makes the transform uninvertible.
    /// </summary>
    public double Determinant => (this.A * this.E) - (this.B * this.D);

    /// <summary>
    ///   Gets a value asserting the translation and determinant are finite and the transform is invertible, so
    ///   <see cref="Invert"/> and <see cref="Apply"/> are meaningful.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(this.C)
        && double.IsFinite(this.F)
        && double.IsFinite(this.Determinant)
        && Math.Abs(this.Determinant) > 1e-30;

    /// <summary>
    ///   Gets a value asserting the raster is north-up: both rotation terms are zero, so columns advance only
    ///   along World x and rows only along World y.
    /// </summary>
    public bool IsNorthUp => this.B == 0 && this.D == 0;

    /// <summary>
    ///   Gets the ground distance one column takes and one row takes; for a north-up raster these are
    ///   <see cref="A"/> and the magnitude of <see cref="E"/>, and for a rotated one they fold the
    ///   rotation back in.
    /// </summary>
    public (double X, double Y) PixelSize =>
        (Math.Sqrt((this.A * this.A) + (this.D * this.D)), Math.Sqrt((this.B * this.B) + (this.E * this.E)));

    /// <summary>
    ///   Maps a world position back to a fractional column and row, inverting <see cref="Apply"/>; null when
    ///   the transform is singular, so a caller probing a default or uninitialised transform is told rather than
    ///   handed infinities.
    /// </summary>
    /// <param name="x">The World x position.</param>
    /// <param name="y">The World y position.</param>
    /// <returns>The column and row, fractional; null for a singular transform.</returns>
    public (double ColIdx, double RowIdx)? Invert(double x, double y)
    {
        // The same tiny threshold IsValid uses, so a transform that fails IsValid on its
        // determinant inverts to null.
        double determinant = this.Determinant;
        if (Math.Abs(determinant) < 1e-30)
        {
            return null;
        }
        double dx = x - this.C;
        double dy = y - this.F;
        // Cramer's rule on the 2x2 linear part; for a north-up transform with A 2, E -2 and the
        // corner at 0, 0, point 4, -6 gives column 2 and row 3.
        return ((this.E * dx - this.B * dy) / determinant, (this.A * dy - this.D * dx) / determinant);
    }

    /// <summary>
    ///   Converts a world file's six values, pixel-centred, into a GDAL-style corner-referenced transform.
    /// </summary>
    /// <param name="a">Line 1's x world distance per column, the world file's <c>A</c>.</param>
    /// <param name="d">Line 2's y world distance per column, the world file's <c>D</c>, typically 0.</param>
    /// <param name="b">Line 3's x world distance per row, the world file's <c>B</c>, typically 0.</param>
    /// <param name="e">Line 4's y world distance per row, the world file's <c>E</c>, negative for a north-up
    ///   file.</param>
    /// <param name="c">Line 5's World x of the <em>centre</em> of the world file's first pixel.</param>
    /// <param name="f">Line 6's World y of the centre of the world file's first pixel.</param>
    /// <returns>The equivalent corner-referenced transform.</returns>
    public static GeoTransform FromWorldFile(double a, double d, double b, double e, double c, double f) =>
        new(c - (0.5 * a) - (0.5 * b), a, b, f - (0.5 * d) - (0.5 * e), d, e);

    /// <summary>
    ///   Converts back to a world file's six values; a lossless round trip partner of <see cref="FromWorldFile"/>,
    ///   up to floating-point rounding.
    /// </summary>
    /// <returns>The world file's six values, in order.</returns>
    public (double A, double D, double B, double E, double C, double F) ToWorldFile() =>
        (
            this.A,
            this.D,
            this.B,
            this.E,
            this.C + (0.5 * this.A) + (0.5 * this.B),
            this.F + (0.5 * this.D) + (0.5 * this.E));

    /// <summary>
    ///   Builds one from the six-value array a GDAL dataset reports.
    /// </summary>
    /// <param name="gt">The dataset's six-place transform, exactly as <c>GetGeoTransform</c> returns it.</param>
    /// <returns>The transform.</returns>
    public static GeoTransform FromGdal(IReadOnlyList<double> gt) => new(gt[0], gt[1], gt[2], gt[3], gt[4], gt[5]);

    /// <inheritdoc/>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{this.C:0.###}, {this.A}, {this.B}, {this.F:0.###}, {this.D}, {this.E}");
}
