using System;

namespace JalteTia.Core.Raster;

/// <summary>
///   A <see cref="IDemSource"/> backed by a float array in memory, for callers holding a raster already.
/// </summary>
/// <param name="width">The number of columns in <paramref name="values"/>.</param>
/// <param name="height">The number of rows in <paramref name="values"/>.</param>
/// <param name="nodeTransform">The transform from a node position to the point the node represents.</param>
/// <param name="values">The elevations, <paramref name="width"/> times <paramref name="height"/>, row-major.</param>
public sealed class ArrayDemSource(int width, int height, GeoTransform nodeTransform, float[] values)
    : IDemSource
{
    /// <summary>
    ///   Gets the number of columns.
    /// </summary>
    public int Width { get; } = width;

    /// <summary>
    ///   Gets the number of rows.
    /// </summary>
    public int Height { get; } = height;

    /// <summary>
    ///   Gets the transform from a node position to the point a node represents.
    /// </summary>
    public GeoTransform NodeTransform { get; } = nodeTransform;

    /// <summary>
    ///   Gets the elevations, <see cref="Width"/> times <see cref="Height"/>, row-major.
    /// </summary>
    public float[] Values { get; } = values;

    /// <inheritdoc/>
    public float Value(int col, int row) => Values[(row * Width) + col];

    /// <inheritdoc/>
    public void ReadRow(int row, int x0, Span<float> values)
        => Values.AsSpan(row * Width + x0, values.Length).CopyTo(values);

    /// <summary>
    ///   Releases nothing; the array is the caller's.
    /// </summary>
    public void Dispose() { }
}
