namespace JalteTia.Geo.Points;

public static partial class PointDetector
{
	/// <summary>Whether a word reads as a number with the given decimal mark.</summary>
	private static bool IsNumber(string word, char decimal_) => PointParser.Number(word, decimal_) != null;
}
