using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTia.Rendering.Settings;

/// <summary>
/// The named profiles the display, drafting and option settings are saved under: a
/// <c>Profiles</c> section remembering the current profile's name and the stored
/// values of every other profile, keyed by profile name. Pure data, so the settings
/// dialog acts on profiles without a Windows Forms reference.
/// </summary>
/// <remarks>
/// Switching profiles moves every section (display, drafting and options) to the new
/// profile's values at once.
/// </remarks>
public sealed class ProfileStore
{
    private JalteTiaSettings _settings;

    private const string DisplayKey = "display", DraftingKey = "drafting", OptionsKey = "options";

    private static readonly JsonSerializerOptions JsonOptions = new()
    { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public ProfileStore(JalteTiaSettings settings) => _settings = settings;

    /// <summary>
    /// A settings file without a Profiles section gets an empty one on first use, so the store
    /// never works on null.
    /// </summary>
    private JalteTiaSettings.ProfilesSection Section => _settings.Profiles ??= new();

    public string Current => Section.Current;

    // Every profile name once (case-blind), the current one included, sorted by name.
    public IReadOnlyList<string> Names
    {
        get
        {
            var order = new List<string>();
            order.AddRange(Section.Stored.Keys
                .Append(Section.Current)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.CurrentCultureIgnoreCase));
            return order;
        }
    }

    /// <summary>
    /// The current profile is never in Stored, so both places must be checked; Stored's own
    /// comparer decides case for the rest.
    /// </summary>
    public bool Exists(string name)
        => string.Equals(name, Section.Current, StringComparison.OrdinalIgnoreCase)
            || Section.Stored.ContainsKey(name);

    /// <summary>
    /// New, empty profile. The error text on a failed attempt, null on success.
    /// </summary>
    public string? Create(string name)
    {
        var err = Error(name);
        if (err is not null) return err;
        // The name is trimmed here as in Error, so the stored key matches the name that was
        // checked.
        Section.Stored[name.Trim()] = new JsonObject();
        Save(true);
        return null;
    }

    /// <summary>The error text for a new or renamed-to name, null when the name is free.</summary>
    private string? Error(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "A profile needs a name.";
        if (!Exists(name.Trim())) return null;
        return "There is already a profile named '" + name.Trim() + "'.";
    }

    /// <summary>Copy of a profile. The error text on a problem, null on success.</summary>
    public string? Copy(string source, string name)
    {
        if (!Exists(source)) return "There is no profile named '" + source + "'.";
        if (Error(name) is { } err) return err;
        // The current profile's stored copy would be stale, so its live values are captured
        // instead; other profiles are deep-cloned so the two never share nodes.
        Section.Stored[name.Trim()] = IsCurrent(source)
            ? Capture()
            : (JsonObject)Section.Stored[source].DeepClone()!;
        Save(true);
        return null;
    }

    /// <summary>Rename a profile. The error text on a problem, null on success.</summary>
    public string? Rename(string name, string newName)
    {
        if (!Exists(name)) return "There is no profile named '" + name + "'.";
        newName = newName.Trim();
        // Renaming to the same name in another case skips the taken-name check, since that name is
        // the profile's own.
        if (!string.Equals(name, newName, StringComparison.OrdinalIgnoreCase) && Error(newName) is { } err)
        {
            return err;
        }

        // Checked after the taken-name test because the same-name case above skips Error, which
        // would otherwise catch an empty name.
        if (string.IsNullOrWhiteSpace(newName)) return "A profile needs a name.";
        // The current profile has no stored entry, so renaming it only changes the remembered
        // current name.
        if (IsCurrent(name)) Section.Current = newName;
        else
        {
            var doc = Section.Stored[name];
            Section.Stored.Remove(name);
            Section.Stored[newName] = doc;
        }
        Save(true);
        return null;
    }

    /// <summary>
    /// Remove a profile; the current one is refused. The error text on a problem, null on success.
    /// </summary>
    public string? Delete(string name)
    {
        if (IsCurrent(name)) return "The current profile cannot be deleted.";
        if (!Section.Stored.Remove(name)) return "There is no profile named '" + name + "'.";
        Save(true);
        return null;
    }

    /// <summary>
    /// Switch profiles: the chosen profile's values become the current ones, and the
    /// outgoing profile is stored as it stood. The error text on a problem, null on success.
    /// </summary>
    public string? SetCurrent(string name)
    {
        if (!Exists(name)) return "There is no profile named '" + name + "'.";
        if (IsCurrent(name)) return null;
        // First with a case-blind match finds the stored key's own spelling, which then becomes
        // the current name.
        var store = Section.Stored.First(s => string.Equals(s.Key, name, StringComparison.OrdinalIgnoreCase));
        var target = store.Value;
        // The order matters: the target is taken out before the outgoing profile is stored, and
        // captured before Apply overwrites the live sections.
        Section.Stored.Remove(store.Key);
        Section.Stored[Section.Current] = Capture();
        Section.Current = store.Key;
        Apply(target);
        // A switch changes the live section values too, so all three sections are written, not
        // just the Profiles section.
        Save(false);
        return null;
    }

    /// <summary>Write a profile (the current one's live values when it is current) to a JSON file, with its name recorded.</summary>
    public void Export(string name, string path)
    {
        var values = IsCurrent(name) ? Capture() : (JsonObject)Section.Stored[name].DeepClone()!;
        var file = new JsonObject { [fa.gx.Ca()] = 1, [fa.gx.CB()] = name };
        foreach (var (key, value) in values)
        {
            file[key] = value?.DeepClone();
        }

        File.WriteAllText(path, file.ToJsonString(JsonOptions), new System.Text.UTF8Encoding(false));
    }

    /// <summary>Import an exported profile file, under the name it records or else the file's name
    /// - auto-numbered when it is taken. Returns the name added.</summary>
    public string Import(string path)
    {
        var text = File.ReadAllText(path);
        var root = (JsonNode.Parse(text, nodeOptions: null, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true
        }) as JsonObject)
            ?? throw new JsonException(fa.gx.Cb());
        var recorded = root[fa.gx.CB()]?.GetValue<string>();
        var baseName = recorded is { Length: > 0 } ? recorded.Trim() : Path.GetFileNameWithoutExtension(path);
        var name = baseName;
        // A taken name gets a counter from 2 upward between fixed text, repeated until the name is
        // free.
        for (var n = 2; Exists(name); n++) name = $"{baseName}{fa.gx.CC()}{n}{fa.gx.Cc()}";
        JsonObject values = new();
        // Only the three section objects are kept; the format and name entries and anything else
        // in the file are dropped.
        foreach (var s in new[] { fa.gx.CD(), fa.gx.Cd(), fa.gx.CE() })
        {
            if (root[s] is JsonObject o) values[s] = o.DeepClone();
        }

        Section.Stored[name] = values;
        Save(true);
        return name;
    }

    private bool IsCurrent(string name)
        => string.Equals(name, Section.Current, StringComparison.OrdinalIgnoreCase);

    private JsonObject Capture() => new()
    {
        [fa.gx.CD()] = JsonSerializer.SerializeToNode(
            _settings.Display ?? new JalteTiaSettings.DisplaySection(), JsonOptions),
        [fa.gx.Cd()] = JsonSerializer.SerializeToNode(
            _settings.Drafting ?? new JalteTiaSettings.DraftingSection(), JsonOptions),
        [fa.gx.CE()] = JsonSerializer.SerializeToNode(
            _settings.Options ?? new JalteTiaSettings.OptionsSection(), JsonOptions),
    };

    private void Apply(JsonObject source)
    {
        _settings.Display = source[fa.gx.CD()]?.Deserialize<JalteTiaSettings.DisplaySection>(JsonOptions)
            ?? new JalteTiaSettings.DisplaySection();
        _settings.Drafting = source[fa.gx.Cd()]?.Deserialize<JalteTiaSettings.DraftingSection>(JsonOptions)
            ?? new JalteTiaSettings.DraftingSection();
        _settings.Options = source[fa.gx.CE()]?.Deserialize<JalteTiaSettings.OptionsSection>(JsonOptions)
            ?? new JalteTiaSettings.OptionsSection();
    }

    private void Save(bool values)
    {
        // Every change stays in memory only while the settings file failed to load.
        if (_settings.LoadError is not null)
        {
            // Never overwrite a file we could not read - its unknown content is not
            // ours to replace.
            return;
        }

        var path = _settings.WritablePath;
        if (!values)
        {
            JalteTiaSettings.SaveSection<JalteTiaSettings.DisplaySection>(path, fa.gx.CD(), _settings.Display);
            JalteTiaSettings.SaveSection<JalteTiaSettings.DraftingSection>(path, fa.gx.Cd(), _settings.Drafting);
            JalteTiaSettings.SaveSection<JalteTiaSettings.OptionsSection>(path, fa.gx.CE(), _settings.Options);
        }

        JalteTiaSettings.SaveSection<JalteTiaSettings.ProfilesSection>(path, fa.gx.Cf(), Section);
    }
}
