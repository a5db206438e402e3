using SkiaSharp;

namespace JalteTia.Rendering.Text;

public static partial class SystemFonts
{
    /// <summary>
    /// Scans <see cref="Folders"/> for TrueType/OpenType files and reads each one's family name:
    /// family → file name and file name → family, both case-blind. The first file of a family wins;
    /// unreadable files are skipped.
    /// </summary>
    private static (Dictionary<string, string> ByFamily, Dictionary<string, string> FamilyByFile) BuildIndex()
    {
        var byFamily = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var familyByFile = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in Folders())
        {
            if (!Directory.Exists(folder)) continue;
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories)
                    .Where(f => System.IO.Path.GetExtension(f).ToLowerInvariant() is ".ttf" or ".otf" or ".ttc").ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var file in files)
            {
                try
                {
                    using var face = SKTypeface.FromFile(file);
                    var family = face?.FamilyName?.Trim();
                    if (string.IsNullOrEmpty(family)) continue;
                    var name = System.IO.Path.GetFileName(file);
                    byFamily.TryAdd(family, name);
                    familyByFile.TryAdd(name, family);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    // Not a readable font: left out of the index.
                }
            }
        }
        return (byFamily, familyByFile);
    }
}
