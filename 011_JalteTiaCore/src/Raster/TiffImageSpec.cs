using System;

namespace JalteTia.Core.Raster {
	/// <summary>
	/// Describes the layout and metadata of a raster TIFF image.
	/// </summary>
	public sealed record TiffImageSpec
	{
		/// <summary>
		/// Image width in pixels.
		/// </summary>
		public int Width { get; init; }

		/// <summary>
		/// Image height in pixels.
		/// </summary>
		public int Height { get; init; }

		/// <summary>
		/// Number of samples (bands) per pixel.
		/// </summary>
		public int Samples { get; init; } = 3;

		/// <summary>
		/// Bits per sample.
		/// </summary>
		public int Bits { get; init; } = 8;

		/// <summary>
		/// Sample format value.
		/// </summary>
		public int SampleFormat { get; init; } = 1;

		/// <summary>
		/// Compression scheme.
		/// </summary>
		public int Compression { get; init; } = 8;

		/// <summary>
		/// Predictor value.
		/// </summary>
		public int Predictor { get; init; } = 1;

		/// <summary>
		/// True when the image is stored as tiles instead of strips.
		/// </summary>
		public bool Tiled { get; init; } = true;

		/// <summary>
		/// Tile dimension in pixels when <see cref="Tiled"/> is true.
		/// </summary>
		public int TileSize { get; init; } = 256;

		/// <summary>
		/// Rows per strip when tiles are not used.
		/// </summary>
		public int RowsPerStrip { get; init; } = 16;

		/// <summary>
		/// Photometric interpretation value.
		/// </summary>
		public int? Photometric { get; init; }

		/// <summary>
		/// True when an extra alpha band is present.
		/// </summary>
		public bool Alpha { get; init; }

		/// <summary>
		/// New subfile type flag.
		/// </summary>
		public int SubfileType { get; init; }

		/// <summary>
		/// Palette mapping for paletted images.
		/// </summary>
		public ushort[] ColorMap { get; init; }

		/// <summary>
		/// JPEG quality level when using JPEG compression.
		/// </summary>
		public int JpegQuality { get; init; } = 85;

		/// <summary>
		/// Geographic transform to map raster pixels to coordinates.
		/// </summary>
		public GeoTransform? Transform { get; init; }

		/// <summary>
		/// Forces the use of model transformation metadata.
		/// </summary>
		public bool ForceModelTransformation { get; init; }

		/// <summary>
		/// EPSG code for the image's coordinate reference system.
		/// </summary>
		public int? Epsg { get; init; }

		/// <summary>
		/// True when the coordinate system is geographic (lat/lon).
		/// </summary>
		public bool Geographic { get; init; }

		/// <summary>
		/// Human readable citation describing the coordinate system.
		/// </summary>
		public string Citation { get; init; }

		/// <summary>
		/// No-data value for raster cells.
		/// </summary>
		public double? NoData { get; init; }

		/// <summary>
		/// GDAL metadata text.
		/// </summary>
		public string GdalMetadata { get; init; }

		/// <summary>
		/// Name of the software that created the file.
		/// </summary>
		public string Software { get; init; } = $"JalteTia/{1.0}";

		/// <summary>
		/// Resolved photometric value for the image.
		/// </summary>
		internal int PhotometricValue {
			// Checks run in a fixed order: explicit value, then the compression 7 case, then
			// sample count, then color map.
			get {
				// An explicit Photometric always wins, even when it disagrees with Samples,
				// Compression or ColorMap.
				if (Photometric != null)
					return Photometric.GetValueOrDefault();
				// Compression 7 with exactly three samples resolves to 6 instead of 2; four
				// samples, such as RGB plus alpha, skip this branch and resolve to 2.
				if (Compression == 7 && Samples == 3)
					return 6;
				// With no explicit value and no color map, three or more samples resolve to 2 and
				// fewer resolve to 1; a color map only matters when there are fewer than three
				// samples.
				return Samples >= 3 ? 2 : (ColorMap != null ? 3 : 1);
			}
		}

		/// <summary>
		/// Width of a tile or strip block in pixels.
		/// </summary>
		internal int BlockWidth => Tiled ? TileSize : Width;

		/// <summary>
		/// Height of a tile or strip block in pixels.
		/// </summary>
		internal int BlockHeight => Tiled ? TileSize : Math.Min(RowsPerStrip, Math.Max(1, Height));

		/// <summary>
		/// Number of blocks across the width of the image.
		/// </summary>
		internal int BlocksAcross => (Width + BlockWidth - 1) / BlockWidth;

		/// <summary>
		/// Number of blocks down the height of the image.
		/// </summary>
		internal int BlocksDown => (Height + BlockHeight - 1) / BlockHeight;
	}
}
