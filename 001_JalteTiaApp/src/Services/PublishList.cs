using System.Text.Json;

namespace JalteTia.App.Services;

/// <summary>
/// The sheets the Publish dialog plots, in order, with the output (a folder, or one file for a
/// multi-page PDF). Saved to and loaded from a JSON file.
/// </summary>
public sealed class PublishList
{
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public List<PublishEntry> Sheets { get; set; } = [];

    /// <summary>True to put every sheet in one multi-page PDF named by <see cref="Output"/>.</summary>
    public bool MultiPage { get; set; }

    public string Output { get; set; } = string.Empty;

    /// <summary>
    /// Moves the sheet at <paramref name="index"/> by <paramref name="delta"/> rows, clamped to the
    /// list; an index outside the list moves nothing.
    /// </summary>
    public void Move(int index, int delta)
    {
        if (index < 0 || index >= Sheets.Count)
            return;
        int target = Math.Clamp(index + delta, 0, Sheets.Count - 1);
        if (target == index)
            return;
        PublishEntry entry = Sheets[index];
        Sheets.RemoveAt(index);
        Sheets.Insert(target, entry);
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));

    /// <summary>The list in the file, or null when the file can't be read or holds no list.</summary>
    public static PublishList? Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<PublishList>(File.ReadAllText(path), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }
}
