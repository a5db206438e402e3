namespace JalteTia.App.ViewModels;

/// <summary>One line of the chat.</summary>
/// <param name="Kind">request, answer, note or action</param>
public sealed record ChatItem(string Kind, string Text)
{
    public const string User = "pedido";
    public const string Answer = "resposta";
    public const string Note = "nota";
    public const string Action = "acao";
}

/// <summary>
/// Conversation currently shown in the panel: an empty one until the user writes
/// the first message, then being taken from the history.
/// </summary>
public sealed class ChatConversation
{
    /// <summary>
    /// Also the file name (Id + ".json") under AssistantHistory.Folder, so it must be valid in a
    /// file name.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>Drawing key the conversation belongs to.</summary>
    public required string Drawing { get; set; }

    /// <summary>Title shown in the panel, initially the first request.</summary>
    public string Title { get; set; } = "";

    /// <summary>When it began (UTC); it keeps the creation moment.</summary>
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>When it was last touched (UTC); orders the panel.</summary>
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Session Gallebex Code started (null before the first message).</summary>
    public string? SessionId { get; set; }

    /// <summary>Model chosen in the panel at the moment.</summary>
    public string? Model { get; set; }

    public List<ChatItem> Items { get; } = [];

    /// <summary>Conversation that has not been sent to any assistant.</summary>
    public static ChatConversation Create(string drawing) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Drawing = drawing,
    };

    /// <summary>Title from the first request (a few words only).</summary>
    public static string TitleFrom(string request)
    {
        // Only the first line is used. The limit is 60 characters: a longer line keeps 57,
        // trailing spaces are trimmed and "…" is appended, giving at most 58 characters.
        var line = request.Trim().Split('\n')[0].Trim();
        return line.Length <= 60 ? line : line[..57].TrimEnd() + "…";
    }
}

/// <summary>
/// Durable history of the chat: every conversation grouped by the drawing it
/// belongs to, one JSON file each in <see cref="Folder"/>,
/// keeping the <see cref="MaxPerDrawing"/> most recent per drawing and the
/// <see cref="MaxItems"/> most recent lines per conversation.
///
/// Nothing leaves the machine through this class: it only keeps text and results
/// in local files.
/// </summary>
public sealed class AssistantHistory(string folder)
{
    /// <summary>Conversations kept per drawing (the oldest are deleted).</summary>
    public const int MaxPerDrawing = 50;

    /// <summary>Lines kept per conversation (the oldest are discarded on save).</summary>
    public const int MaxItems = 400;

    /// <summary>Folder the conversations live in.</summary>
    public string Folder => folder;

    /// <summary>
    /// Key a drawing's conversations are filed under: the full path when it is
    /// saved (compared pure-ordinally, the way Windows compares paths in practice),
    /// the name in upper case otherwise.
    /// </summary>
    public static string DrawingKey(string? filePath, string name) =>
        !string.IsNullOrEmpty(filePath)
            ? System.IO.Path.GetFullPath(filePath).ToUpperInvariant()
            : name.ToUpperInvariant();

    /// <summary>
    /// The id is used as given; Create makes a 32-character hexadecimal Guid.
    /// </summary>
    private string Path(string id) => System.IO.Path.Combine(Folder, id + ".json");

    /// <summary>Conversations of a drawing, most recent first.</summary>
    public IReadOnlyList<ChatConversation> List(string drawing)
    {
        if (!Directory.Exists(Folder))
        {
            return [];
        }
        var found = new List<ChatConversation>();
        // Every file in the folder is parsed on each call, so the cost grows with all
        // conversations, not only this drawing's. Unreadable files give null and are skipped by
        // OfType.
        found.AddRange(
            Directory.EnumerateFiles(Folder, "*.json")
                .Select(Read)
                .OfType<ChatConversation>()
                .Where(conversation =>
                    string.Equals(conversation.Drawing, drawing, StringComparison.Ordinal))
                .OrderByDescending(conversation => conversation.UpdatedUtc));
        return found;
    }

    /// <summary>A conversation by identifier, null when it is gone.</summary>
    public ChatConversation? Load(string id) =>
        !File.Exists(Path(id)) ? null : Read(Path(id));

    /// <summary>Saves a conversation, keeping only its recent lines.</summary>
    public void Save(ChatConversation conversation, bool touch = true)
    {
        Directory.CreateDirectory(Folder);
        if (touch)
        {
            // touch is false for a rename, so renaming does not move the conversation up in the
            // panel order.
            conversation.UpdatedUtc = DateTime.UtcNow;
        }
        var items = new System.Text.Json.Nodes.JsonArray();
        // Only the saved copy is trimmed to the newest MaxItems lines; the Items list in memory
        // keeps all of them.
        foreach (var item in conversation.Items.TakeLast(MaxItems))
        {
            items.Add(new System.Text.Json.Nodes.JsonObject
            {
                [nameof(ChatItem.Kind)] = item.Kind,
                [nameof(ChatItem.Text)] = item.Text,
            });
        }
        var root = new System.Text.Json.Nodes.JsonObject
        {
            [nameof(ChatConversation.Id)] = conversation.Id,
            ["Drawing"] = conversation.Drawing,
            [nameof(ChatConversation.Title)] = conversation.Title,
            ["CreatedUtc"] = conversation.CreatedUtc.ToString("O",
                System.Globalization.CultureInfo.InvariantCulture),
            ["UpdatedUtc"] = conversation.UpdatedUtc.ToString("O",
                System.Globalization.CultureInfo.InvariantCulture),
            [nameof(ChatConversation.SessionId)] = conversation.SessionId,
            [nameof(ChatConversation.Model)] = conversation.Model,
            ["Items"] = items,
        };
        // Writing to a temporary file and then moving it over the target means a crash leaves
        // either the old file or the new one, never half a file.
        var temporary = Path(conversation.Id) + ".tmp";
        File.WriteAllText(temporary,
            root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, Path(conversation.Id), overwrite: true);
        // Runs after the move, so the conversation just saved counts toward the limit; being the
        // most recently updated, it is not removed unless touch was false.
        Prune(conversation.Drawing);
    }

    /// <summary>Renames a conversation; false when it is gone.</summary>
    public bool Rename(string id, string title)
    {
        var conversation = Load(id);
        // A blank title is rejected rather than saved as empty.
        if (conversation is null || string.IsNullOrWhiteSpace(title))
        {
            return false;
        }
        conversation.Title = title.Trim();
        Save(conversation, touch: false);
        return true;
    }

    /// <summary>Removes a conversation; false when it was already gone.</summary>
    public bool Delete(string id)
    {
        if (!File.Exists(Path(id)))
        {
            return false;
        }
        File.Delete(Path(id));
        return true;
    }

    /// <summary>Removes a drawing's conversations over <see cref="MaxPerDrawing"/>.</summary>
    private void Prune(string drawing)
    {
        // List is ordered newest first, so Skip drops the oldest conversations beyond 50.
        foreach (var surplus in List(drawing).Skip(MaxPerDrawing))
        {
            Delete(surplus.Id);
        }
    }

    /// <summary>A conversation from its file (null when it is unreadable).</summary>
    private static ChatConversation? Read(string path)
    {
        try
        {
            // A file without a string Id or Drawing is treated as unreadable. A property of the
            // wrong JSON type makes the cast throw InvalidOperationException, which the catch
            // turns into null.
            if ((System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)) as
                    System.Text.Json.Nodes.JsonObject) is not { } root
                || (string?)root[nameof(ChatConversation.Id)] is not { } id
                || (string?)root["Drawing"] is not { } drawing)
            {
                return null;
            }
            var conversation = new ChatConversation
            {
                Id = id,
                Drawing = drawing,
                Title = (string?)root[nameof(ChatConversation.Title)] ?? "",
                CreatedUtc = Stamp(root["CreatedUtc"]),
                UpdatedUtc = Stamp(root["UpdatedUtc"]),
                SessionId = (string?)root[nameof(ChatConversation.SessionId)],
                Model = (string?)root[nameof(ChatConversation.Model)],
            };
            if (root["Items"] is System.Text.Json.Nodes.JsonArray items)
            {
                foreach (var node in items.OfType<System.Text.Json.Nodes.JsonObject>())
                {
                    // Lines missing Kind or Text are dropped one by one instead of rejecting the
                    // whole conversation.
                    if ((string?)node[nameof(ChatItem.Kind)] is { } kind
                        && (string?)node[nameof(ChatItem.Text)] is { } text)
                    {
                        conversation.Items.Add(new ChatItem(kind, text));
                    }
                }
            }
            return conversation;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing or unparsable stamp becomes the current time, so such a conversation sorts as if
    /// it had just been updated.
    /// </summary>
    private static DateTime Stamp(System.Text.Json.Nodes.JsonNode? node) =>
        DateTime.TryParse((string?)node, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var value)
            ? value
            : DateTime.UtcNow;
}
