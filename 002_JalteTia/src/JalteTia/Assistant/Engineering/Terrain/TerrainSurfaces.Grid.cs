using JalteTia.Core.Model;
using JalteTia.Core.Raster;
using JalteTia.Core.Terrain;
using JalteTia.Geo.Raster;

namespace JalteTia.Assistant.Engineering.Terrain;

public static partial class TerrainSurfaces
{
	/// <summary>The text style the surface labels and tables look up (absent: the drawing's default).</summary>
	public const string TextStyleName = "Arial";

	/// <summary>
	/// Opens the height raster of a grid surface: the file resolved next to the drawing, placed by
	/// its georeference, cut to the stored boundary (x, y pairs, three points or more).
	/// </summary>
	static GridModel OpenGrid(Document d, TerrainRasterSource stored, List<string> warnings)
	{
		string path = ResolvePath(d, stored.Path);
		OrthoImageInfo info = OrthoImage.Read(path);
		if (info.SystemProblem is { Length: > 0 } problem)
		{
			warnings.Add(problem);
		}
		IReadOnlyList<(double X, double Y)> clip = stored.Clip is { Count: >= 6 } c
			? [.. Enumerable.Range(0, c.Count / 2).Select(i => (c[2 * i], c[2 * i + 1]))]
			: null;
		return new GridModel(TiffDemSource.Open(path, info.Transform), clip, TiffDemSource.GuessKind(path, null));
	}
}
