using SkiaSharp;
using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// Builds a <see cref="GeoRaster"/> covering a drawing from on-the-fly web map tiles.
/// <br /><b>Nondeterministic:</b> the pixels are fetched over the network at a zoom chosen from the drawing's scale
/// and latitude.
/// <br /><b>Cost is bounded regardless of how much of the world the drawing shows:</b> the tile zoom is stepped down
/// from the native zoom until the tile block covers no more than <see cref="MaxTiles"/>, and downloads are capped at
/// <see cref="Downloads"/> concurrent.
/// </summary>
public sealed class TileImagery(ITileSource tiles, MapKind kind = MapKind.Aerial) : IImagerySource
{
	/// <summary>Output pixels between two points of the coarse projection lattice.</summary>
	public const int Lattice = 16;

	/// <summary>Concurrent tile downloads.</summary>
	public const int Downloads = 6;

	/// <summary>Upper bound on tiles fetched for one raster. Above it the zoom is stepped down, so the cost of a query
	/// never depends on how large the drawing is.</summary>
	public const int MaxTiles = 14 * 14;

	/// <inheritdoc />
	public string Name
		=> tiles.Name + kind switch
		{
			MapKind.Topographic => " Topographic",
			MapKind.Hybrid => " Hybrid",
			MapKind.Street => " Street",
			_ => " Aerial",
		};

	/// <inheritdoc />
	public string Attribution
		=> tiles.Attribution;

	/// <summary>Which imagery theme this source renders (passed to the tile source with every tile key).</summary>
	public MapKind Kind
		=> kind;

	/// <inheritdoc />
	public async Task<GeoRaster> RenderAsync(GeoToLatLong toLatLong, RasterGrid grid, CancellationToken ct = default)
	{
		int width = grid.Width;
		int height = grid.Height;

		// 1. Project the drawing's window onto the globe on a coarse lattice.
		int cols = (width / Lattice) + 2;
		int rows = (height / Lattice) + 2;
		double[] lats = new double[cols * rows];
		double[] lons = new double[cols * rows];
		double latSum = 0;
		int latCount = 0;
		for (int j = 0; j < rows; j++)
		{
			for (int i = 0; i < cols; i++)
			{
				(double lat, double lon) = toLatLong(grid.ToDrawing(i * Lattice, j * Lattice));
				lats[(j * cols) + i] = lat;
				lons[(j * cols) + i] = lon;
				if (double.IsFinite(lat))
				{
					latSum += lat;
					latCount++;
				}
			}
		}

		if (latCount == 0)
		{
			return new GeoRaster(grid, new byte[width * height * 4])
			{
				Source = Name,
				Attribution = Attribution,
				Coverage = 0,
				Error = "The drawing could not be placed on the globe (corrupt or out-of-range coordinates).",
			};
		}

		// The zoom to render at — the ground size of one output pixel at the lattice centre over the mean latitude,
		// clamped to what the source has.
		int centre = ((rows / 2) * cols) + Math.Min(cols / 2, cols - 2);
		double groundPerPixel = GeoMapPlanner.Distance(lats[centre], lons[centre], lats[centre + 1], lons[centre + 1]) / Lattice;
		double degrees = latSum / latCount;
		// 156543.03 is the metres per pixel of a 256-pixel tile at zoom 0 on the equator, scaled
		// by cos(latitude); the ceiling picks the first zoom at least as fine as the output pixel.
		// Example: 1 m per pixel at 0° gives log2(156543) ≈ 17.26, so zoom 18.
		int zoom = groundPerPixel > 0 ? (int)Math.Clamp(Math.Ceiling(Math.Log2((156543.03392804097 * Math.Cos(degrees * Math.PI / 180.0)) / groundPerPixel)), 0, tiles.MaxZoom) : 0;

		double[] srcX = new double[cols * rows];
		double[] srcY = new double[srcX.Length];
		int minTileX, minTileY, maxTileX, maxTileY;

		// Step the zoom down until the tile block this raster needs asks for no more than MaxTiles.
		while (true)
		{
			double minPx = double.PositiveInfinity, minPy = double.PositiveInfinity, maxPx = double.NegativeInfinity, maxPy = double.NegativeInfinity;
			for (int i = 0; i < srcX.Length; i++)
			{
				(srcX[i], srcY[i]) = WebMercator.ToPixel(lats[i], lons[i], zoom);
				if (double.IsFinite(srcX[i]) && double.IsFinite(srcY[i]))
				{
					minPx = Math.Min(minPx, srcX[i]);
					maxPx = Math.Max(maxPx, srcX[i]);
					minPy = Math.Min(minPy, srcY[i]);
					maxPy = Math.Max(maxPy, srcY[i]);
				}
			}

			// 2. The tile block that covers those samples. Pixel space is absolute in Web Mercator, so the block spans
			//    integer tile columns/rows regardless of where the drawing sits.
			minTileX = (int)Math.Floor(minPx / 256);
			maxTileX = (int)Math.Floor(maxPx / 256);
			minTileY = (int)Math.Floor(minPy / 256);
			maxTileY = (int)Math.Floor(maxPy / 256);
			// Zoom 0 always ends the loop, even if the block still exceeds MaxTiles, so the loop
			// cannot run below the coarsest level.
			if (((long)(maxTileX - minTileX + 1) * (maxTileY - minTileY + 1)) <= MaxTiles || zoom == 0)
			{
				break;
			}

			zoom--;
		}

		int mosaicStride = (maxTileX - minTileX + 1) * 256;
		int mosaicHeight = (maxTileY - minTileY + 1) * 256;
		// Sized as a long product so a wide block is computed without int overflow; the block is
		// 256 times the tile count on each side, at most 14 × 14 tiles or 3584 × 3584 pixels,
		// unless zoom 0 was reached first.
		byte[] mosaic = new byte[(long)mosaicStride * mosaicHeight * 4];

		// 3. Fetch every tile in the block, at most Downloads at a time. A failed or missing tile is just left
		//    transparent and counted — never a hard failure.
		var work = new List<(int X, int Y)>();
		for (int y = minTileY; y <= maxTileY; y++)
			for (int x = minTileX; x <= maxTileX; x++)
				work.Add((x, y));

		int tilesLoaded = 0, tilesFailed = 0;
		using var gate = new SemaphoreSlim(Downloads, Downloads);
		int tilesPerSide = 1 << zoom;
		async Task FetchTile((int X, int Y) t)
		{
			// Wait happens before the try, so Release runs only for a slot that was actually
			// acquired; cancellation here throws out of WhenAll.
			await gate.WaitAsync(ct).ConfigureAwait(false);
			try
			{
				byte[]? png = null;
				// Rows outside 0..2^zoom have no tile, so they are counted as failed without a
				// request; columns wrap around the antimeridian instead.
				if (t.Y >= 0 && t.Y < tilesPerSide)
				{
					int wrappedX = ((t.X % tilesPerSide) + tilesPerSide) % tilesPerSide;
					png = await tiles.GetTileAsync(new TileKey(kind, zoom, wrappedX, t.Y), ct).ConfigureAwait(false);
				}

				using SKBitmap? decoded = png == null ? null : SKBitmap.Decode(png);
				if (decoded == null)
				{
					Interlocked.Increment(ref tilesFailed);
					return;
				}

				// Copy once into a known RGBA layout, so the blit below knows the channel order of the bytes it reads
				// regardless of the codec's native format.
				using SKBitmap tile = decoded.Copy(SKColorType.Rgba8888) ?? decoded;
				int left = (t.X - minTileX) * 256;
				int top = (t.Y - minTileY) * 256;
				// Clamped to 256 so an oversized tile cannot spill into its neighbour's slot; a
				// smaller tile leaves the rest of its slot transparent.
				int copyW = Math.Min(tile.Width, 256);
				int copyH = Math.Min(tile.Height, 256);
				byte[] src = tile.Bytes;
				for (int row = 0; row < copyH; row++)
				{
					// Each tile writes only its own slot in the mosaic, so concurrent fetches
					// never overlap and need no lock beyond the counters.
					Buffer.BlockCopy(src, row * tile.RowBytes, mosaic, (int)((((long)(top + row) * mosaicStride) + left) * 4), copyW * 4);
				}

				Interlocked.Increment(ref tilesLoaded);
			}
			finally
			{
				gate.Release();
			}
		}

		await Task.WhenAll(work.Select(FetchTile)).ConfigureAwait(false);

		// 4. Resample block → drawing pixels: each output pixel takes the bilinear tile sample at its Web Mercator
		//    position, interpolated from the projection lattice.
		var rgba = new byte[width * height * 4];
		long covered = 0;
		double blockOriginX = minTileX * 256.0;
		double blockOriginY = minTileY * 256.0;
		for (int row = 0; row < height; row++)
		{
			double fy = (row + 0.5) / Lattice;
			// Clamped to rows - 2 so the bottom rows reuse the last cell, extrapolating with v
			// above 1 rather than reading past the lattice.
			int j0 = Math.Min((int)fy, rows - 2);
			double v = fy - j0;
			for (int col = 0; col < width; col++)
			{
				double fx = (col + 0.5) / Lattice;
				int i0 = Math.Min((int)fx, cols - 2);
				double u = fx - i0;
				int corner = (j0 * cols) + i0;
				// The -0.5 moves from tile pixel edges to pixel centres, matching the centre-based
				// sampling in TrySample.
				double bx = Bilerp(srcX[corner], srcX[corner + 1], srcX[corner + cols], srcX[corner + cols + 1], u, v) - blockOriginX - 0.5;
				double by = Bilerp(srcY[corner], srcY[corner + 1], srcY[corner + cols], srcY[corner + cols + 1], u, v) - blockOriginY - 0.5;
				if (TrySample(mosaic, mosaicStride, mosaicHeight, bx, by, rgba, ((row * width) + col) * 4))
				{
					covered++;
				}
			}
		}

		return new GeoRaster(grid, rgba)
		{
			Source = Name,
			Attribution = Attribution,
			Zoom = zoom,
			SourceMetersPerPixel = (156543.03392804097 * Math.Cos(degrees * Math.PI / 180.0)) / tilesPerSide,
			Coverage = covered / (double)Math.Max(1L, ((long)width) * height),
			TilesLoaded = tilesLoaded,
			TilesFailed = tilesFailed,
			Error = tilesFailed > 0 ? tiles.LastError ?? "some tiles failed to load" : null,
		};
	}

	private static double Bilerp(double a, double b, double c, double d, double u, double v)
		=> (a * (1 - u) * (1 - v)) + (b * u * (1 - v)) + (c * (1 - u) * v) + (d * u * v);

	/// <summary>
	/// Bilinear sample of the block at <c>(px, py)</c> written opaque into <paramref name="rgba"/> at
	/// <paramref name="outIndex"/>. False (pixel left transparent) outside the block or where the interpolated alpha
	/// is below half.
	/// </summary>
	private static bool TrySample(byte[] block, int blockW, int blockH, double px, double py, byte[] rgba, int outIndex)
	{
		// Written as a negated conjunction so NaN coordinates from unprojectable lattice points
		// fail the test and leave the pixel transparent.
		if (!(px >= -0.5 && py >= -0.5 && px <= blockW - 0.5 && py <= blockH - 0.5))
		{
			return false;
		}

		int x0 = Math.Clamp((int)Math.Floor(px), 0, blockW - 1);
		int y0 = Math.Clamp((int)Math.Floor(py), 0, blockH - 1);
		int x1 = Math.Min(x0 + 1, blockW - 1);
		int y1 = Math.Min(y0 + 1, blockH - 1);
		double u = Math.Clamp(px - x0, 0, 1);
		double v = Math.Clamp(py - y0, 0, 1);
		long i00 = (((long)y0 * blockW) + x0) * 4;
		long i01 = (((long)y0 * blockW) + x1) * 4;
		long i10 = (((long)y1 * blockW) + x0) * 4;
		long i11 = (((long)y1 * blockW) + x1) * 4;

		double alpha = Bilerp(block[i00 + 3], block[i01 + 3], block[i10 + 3], block[i11 + 3], u, v);
		// Mostly transparent sources, including empty mosaic slots from failed tiles, count as
		// uncovered instead of being drawn as dark pixels.
		if (alpha < 128)
		{
			return false;
		}

		for (int c = 0; c < 3; c++)
		{
			rgba[outIndex + c] = (byte)Math.Clamp(Math.Round(Bilerp(block[i00 + c], block[i01 + c], block[i10 + c], block[i11 + c], u, v)), 0, 255);
		}

		// Any accepted sample is written fully opaque; the source alpha only decides whether the
		// pixel is covered at all.
		rgba[outIndex + 3] = 255;
		return true;
	}
}
