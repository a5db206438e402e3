using SkiaSharp;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// A drawing-space raster grid: the pixel lattice the <see cref="GeoRaster"/> is resampled onto. One pixel is square,
/// and row 0 is the <b>north</b> (maximum Y) edge — the usual raster orientation.
/// </summary>
public sealed record RasterGrid(double MinX, double MaxY, double PixelSize, int Width, int Height)
{
	/// <summary>East edge (maximum X).</summary>
	public double MaxX
		=> MinX + (Width * PixelSize);

	/// <summary>South edge (minimum Y).</summary>
	public double MinY
		=> MaxY - (Height * PixelSize);

	/// <summary>The 3-D bounding box a georeferenced entity must declare to carry this raster.</summary>
	public BoundingBox3d Box
		=> new(new Vector3d(MinX, MinY, 0), new Vector3d(MaxX, MaxY, 0));

	/// <summary>The drawing point at pixel (<paramref name="col"/>, <paramref name="row"/>), both fractional.</summary>
	public Vector3d ToDrawing(double col, double row)
		=> new(MinX + (col * PixelSize), MaxY - (row * PixelSize), 0);

	/// <summary>The (<c>col</c>, <c>row</c>) fractional coordinate of a drawing point.</summary>
	public (double Col, double Row) ToPixel(Vector3d p)
		=> ((p.X - MinX) / PixelSize, (MaxY - p.Y) / PixelSize);

	/// <summary>
	/// A raster grid covering <paramref name="box"/> plus a proportional standoff, <b>square-pixel</b> (non-square
	/// pixels would skew north). The pixel size is coarsened until the grid fits <paramref name="maxPixels"/>, so the
	/// cost is bounded regardless of how large the view is.
	/// </summary>
	public static RasterGrid Around(BoundingBox3d box, double margin, double pixelSize, int maxPixels)
	{
		// Floored at 1e-9 so a degenerate box, a point or a line, still gives a positive extent
		// and the divisions below stay finite.
		double w = Math.Max(box.Max.X - box.Min.X, 1e-9);
		double h = Math.Max(box.Max.Y - box.Min.Y, 1e-9);
		// The standoff is proportional to the longer side and added on every edge; a negative
		// margin counts as zero.
		double standoff = Math.Max(w, h) * Math.Max(0.0, margin);
		w += 2 * standoff;
		h += 2 * standoff;
		// The requested pixel size is only ever coarsened. Example: with a 1000-unit span and
		// maxPixels 500, px is at least 2; maxPixels below 16 is treated as 16.
		double px = Math.Max(pixelSize, Math.Max(w, h) / Math.Max(16, maxPixels));
		int cols = Math.Max(1, (int)Math.Ceiling(w / px));
		int rows = Math.Max(1, (int)Math.Ceiling(h / px));

		double cx = (box.Min.X + box.Max.X) / 2.0;
		double cy = (box.Min.Y + box.Max.Y) / 2.0;
		// The grid is centred on the original box, and rounding the pixel count up spreads the
		// extra half-pixels evenly to both sides.
		return new RasterGrid(cx - (cols * px / 2.0), cy + (rows * px / 2.0), px, cols, rows);
	}
}

/// <summary>
/// An imagery raster bound to drawing space: RGBA8 pixels laid on a north-up <see cref="RasterGrid"/>, plus the
/// provenance a surface must display (source, attribution) and an honest account of how well it filled.
/// <br /><b>Nondeterministic by construction:</b> the same drawing read twice can yield different bytes, because the
/// pixels come off the network.
/// </summary>
public sealed class GeoRaster(RasterGrid grid, byte[] rgba)
{
	/// <summary>The underlying pixel grid.</summary>
	public RasterGrid Grid { get; } = grid;

	/// <summary>RGBA8 pixels, row-major, row 0 north, 4 bytes per pixel (unpremultiplied alpha).</summary>
	public byte[] Rgba { get; } = rgba;

	/// <summary>Pixel columns.</summary>
	public int Width
		=> Grid.Width;

	/// <summary>Pixel rows.</summary>
	public int Height
		=> Grid.Height;

	/// <summary>Imagery source name, for the surface's source banner.</summary>
	public string Source { get; init; } = string.Empty;

	/// <summary>Attribution string a map surface must show with the imagery.</summary>
	public string Attribution { get; init; } = string.Empty;

	/// <summary>The native tile zoom actually used (-1 when nothing was sampled).</summary>
	public int Zoom { get; init; } = -1;

	/// <summary>Source imagery resolution at the map's mean latitude, in metres per pixel — so the surface can warn the
	/// audience when magnification makes the imagery softer than the drawing.</summary>
	public double SourceMetersPerPixel { get; init; }

	/// <summary>Fraction of the output pixels that received a real sample, 0..1. Below 1 the map did not fully cover the
	/// drawing.</summary>
	public double Coverage { get; init; } = 1;

	/// <summary>Tiles fetched from the network.</summary>
	public int TilesLoaded { get; init; }

	/// <summary>Tiles that failed to fetch or decode (their area stays transparent).</summary>
	public int TilesFailed { get; init; }

	/// <summary>Last error from the tile service, when tiles failed.</summary>
	public string? Error { get; init; }

	/// <summary>RGBA of one output pixel.</summary>
	public (byte R, byte G, byte B, byte A) At(int col, int row)
	{
		// There is no bounds check; col and row are expected in 0..Width-1 and 0..Height-1, and
		// values outside that fail on the array or read another pixel.
		int i = ((row * Width) + col) * 4;
		return (Rgba[i], Rgba[i + 1], Rgba[i + 2], Rgba[i + 3]);
	}

	/// <summary>Wraps the RGBA buffer in a <see cref="SKBitmap"/> for SVG / GPU / PNG output. The bytes are copied, so
	/// the bitmap owns its pixels.</summary>
	public SKBitmap ToBitmap()
	{
		// Unpremul matches the stored alpha; a premultiplied type would darken the pixels that are
		// not fully opaque.
		var bitmap = new SKBitmap(new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
		// The copy assumes the bitmap rows are packed at Width * 4 bytes, the same as the RGBA
		// buffer.
		System.Runtime.InteropServices.Marshal.Copy(Rgba, 0, bitmap.GetPixels(), Rgba.Length);
		return bitmap;
	}

	/// <summary>PNG bytes of the raster (for snapshots and off-device output).</summary>
	public byte[] ToPng()
	{
		using var bitmap = ToBitmap();
		using var image = SKImage.FromBitmap(bitmap);
		using var data = image.Encode(SKEncodedImageFormat.Png, 100);
		return data.ToArray();
	}
}
