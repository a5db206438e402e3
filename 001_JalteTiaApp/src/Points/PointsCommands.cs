using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Geo.Points;

namespace JalteTia.App;

/// <summary>The survey points a drawing holds, as the point commands see them.</summary>
public static class PointsCommands
{
    /// <summary>The drawing's point set; <see cref="Cloud"/> is null when it holds no survey points.</summary>
    public sealed record CapturedSet(CapturedCloud? Cloud);

    /// <summary>A set of survey points with the scale they were captured at and a title.</summary>
    public sealed record CapturedCloud(IReadOnlyList<SurveyPoint> Points, double ScaleFactor, string Title)
    {
        public int Count => Points.Count;
    }

    /// <summary>The drawing's survey points (its point blocks), at scale 1, titled after the drawing.</summary>
    public static CapturedSet CapturedPoints(this Document document)
    {
        List<SurveyPoint> points = [.. PointSurvey.Points(document).Select(p => p.Point)];
        return new CapturedSet(points.Count == 0 ? null : new CapturedCloud(points, 1.0, document.Title));
    }

    extension(Document document)
    {
        /// <summary>The drawing's title: its file name without extension, or empty while unsaved.</summary>
        public string Title => Path.GetFileNameWithoutExtension(document.FilePath) ?? string.Empty;

        /// <summary>The name of the base point the exported coordinates refer to, when the project names one.</summary>
        public string? BasePointName => document.Settings.Project["PONTO_BASE"] is { Length: > 0 } name ? name : null;

        /// <summary>The survey points' records written beside the coordinates.</summary>
        public IReadOnlyList<SurveyPoint> PointRecords => [.. PointSurvey.Points(document).Select(p => p.Point)];
    }
}
