namespace JalteTia.Core.Raster;

/// <summary>Open resource streaming source. Callers must bound every read to Width/Height.</summary>
public interface IRasterSource : IDisposable
{
	string Path { get; }

	int Width { get; }

	int Height { get; }

	/// <summary>
	/// Levels indexes the level argument of ReadRgba, so level must stay below its count.
	/// </summary>
	IReadOnlyList<RasterLevel> Levels { get; }

	bool HasTransparency { get; }

	/// <summary>Reads a straight RGBA8 rectangle from one level.</summary>
	byte[] ReadRgba(int level, int x, int y, int width, int height);
}
