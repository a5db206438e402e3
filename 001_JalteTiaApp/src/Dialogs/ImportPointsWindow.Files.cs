using JalteTia.Core.Model;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs;

public sealed partial class ImportPointsWindow
{
    /// <summary>The wizard over files already chosen: opened on the first file's profile
    /// (<paramref name="resolve"/>, else <paramref name="defaultProfile"/>), the files loaded.</summary>
    public ImportPointsWindow(Document document, PointProfileLibrary library, Func<string, PointProfile> resolve, IReadOnlyList<string> files,
        PointProfile defaultProfile, IReadOnlyDictionary<string, PointProfile> groups)
        : this(document, library)
    {
        PointProfile first = files.Count > 0 ? groups.GetValueOrDefault(files[0]) ?? resolve(files[0]) : defaultProfile;
        if (Library.Find(first.Name) is null) Sources.Add(first);
        SelectProfile(first.Name);
        LoadFiles(files);
    }
}
