namespace JalteTia.App.Services;

/// <summary>
/// A file or image attached to a chat message: the name shown, the copy kept in the
/// conversation's attachments folder, and a short kind mark for the thumbnail placeholder.
/// </summary>
public sealed record AssistantAttachment(string Name, string? StoredPath, string Kind, bool IsImage);

/// <summary>
/// The attachments store: every attached file is copied under
/// <c>folder/&lt;conversation id&gt;/</c>, the folder the assistant is allowed to read, and the
/// prompt names those copies.
/// </summary>
public sealed class AssistantAttachments(string folder)
{
    /// <summary>Image extensions; these are shown as thumbnails.</summary>
    public static readonly IReadOnlyList<string> ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"];

    /// <summary>Every extension that can be attached.</summary>
    public static readonly IReadOnlyList<string> Extensions =
        [.. ImageExtensions, ".pdf", ".txt", ".csv", ".json", ".xml", ".dxf", ".kml", ".docx", ".xlsx"];

    public string Folder => folder;

    public static bool IsSupported(string path) =>
        Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private static bool IsImagePath(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private string ConversationFolder(string conversationId)
    {
        var dir = Path.Combine(folder, conversationId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A name not yet taken in the folder: the given one, else with " (2)", " (3)"...</summary>
    private static string FreePath(string dir, string fileName)
    {
        var path = Path.Combine(dir, fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(dir, $"{stem} ({n}){ext}");
        return path;
    }

    /// <summary>Copies a file into the conversation's folder; unsupported or missing files are refused.</summary>
    public AssistantAttachment Add(string conversationId, string path)
    {
        if (!IsSupported(path))
            throw new InvalidOperationException("File type not supported: " + Path.GetFileName(path));
        if (!File.Exists(path))
            throw new FileNotFoundException("File not found: " + path, path);
        var stored = FreePath(ConversationFolder(conversationId), Path.GetFileName(path));
        File.Copy(path, stored);
        return Make(stored);
    }

    /// <summary>Stores PNG bytes (a pasted or captured image) named by the given time.</summary>
    public AssistantAttachment AddImage(string conversationId, byte[] png, DateTime time)
    {
        if (png is not { Length: > 0 })
            throw new InvalidOperationException("Empty image.");
        var stored = FreePath(ConversationFolder(conversationId),
            "image-" + time.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".png");
        File.WriteAllBytes(stored, png);
        return Make(stored);
    }

    /// <summary>Deletes the stored copy (only copies inside this store's folder).</summary>
    public void Remove(AssistantAttachment attachment)
    {
        if (attachment.StoredPath is { } stored
            && Path.GetFullPath(stored).StartsWith(Path.GetFullPath(folder), StringComparison.Ordinal)
            && File.Exists(stored))
            File.Delete(stored);
    }

    private static AssistantAttachment Make(string stored) =>
        new(Path.GetFileName(stored), stored,
            Path.GetExtension(stored).TrimStart('.').ToUpperInvariant(), IsImagePath(stored));

    /// <summary>The text appended to a prompt so the assistant reads the attached copies.</summary>
    public static string PromptSuffix(IReadOnlyList<AssistantAttachment> attachments)
    {
        if (attachments.Count == 0)
            return string.Empty;
        var text = new System.Text.StringBuilder("\n\nAttached files:");
        foreach (var attachment in attachments)
            text.Append("\n- ").Append(attachment.StoredPath ?? attachment.Name);
        return text.ToString();
    }
}
