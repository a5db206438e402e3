using JalteTia.Core.Geometry;
using JalteTia.Geo.Points;

namespace JalteTia.App;

/// <summary>A point file format.</summary>
public interface IPointDataCodec
{
    string FormatName { get; }

    /// <summary>Why this format cannot be written, or null when it can.</summary>
    string? CanSave { get; }

    void Save(string path, PointSurveyData data, Vector3d insertionBase, string? basePointName, IReadOnlyList<SurveyPoint> records);
}

/// <summary>The point file formats, chosen by file extension.</summary>
public static class PointCodecs
{
    /// <summary>The format for <paramref name="path"/>: delimited text for the text kinds, else a format that refuses to write.</summary>
    public static IPointDataCodec ForPath(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".csv" => new TextCodec("CSV", PointProfile.Templates[0]),
        ".txt" or ".pnt" or ".xyz" => new TextCodec("TXT", PointProfile.Templates[0]),
        var other => new Unwritable(other),
    };

    /// <summary>Delimited text in a point profile's layout (name, north, east, elevation, description).</summary>
    private sealed class TextCodec(string name, PointProfile profile) : IPointDataCodec
    {
        public string FormatName => name;

        public string? CanSave => null;

        public void Save(string path, PointSurveyData data, Vector3d insertionBase, string? basePointName, IReadOnlyList<SurveyPoint> records) =>
            File.WriteAllBytes(path, PointWriter.Encode(PointWriter.Write(data.Points, profile), profile));
    }

    private sealed class Unwritable(string extension) : IPointDataCodec
    {
        public string FormatName => extension;

        public string? CanSave => "no writer for " + extension;

        public void Save(string path, PointSurveyData data, Vector3d insertionBase, string? basePointName, IReadOnlyList<SurveyPoint> records) =>
            throw new NotSupportedException(CanSave);
    }
}
