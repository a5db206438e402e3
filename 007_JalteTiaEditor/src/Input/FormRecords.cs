namespace JalteTia.Editor.Input;

/// <summary>
/// One block attribute prompt: the attribute's tag, its prompt line and its value.
/// </summary>
public sealed record AttributeField(string Tag, string Prompt, string Value);

/// <summary>
/// One row of a small keyword menu: the key token and the label shown beside it.
/// </summary>
public sealed record FormOption(string Key, string Label);

/// <summary>
/// A <c>new-…</c> sub-prompt of a form: the heading, the label, the suggestion offered,
/// the instant validation, and <see cref="Create"/>, which turns a clean value into the
/// ready row.
/// </summary>
public sealed record FormNewOption(
    string Key,
    string Title,
    string Label,
    Func<string> Suggest,
    Func<string, string?> Problem,
    Func<string, FormOption?> Create)
{
    /// <summary>The notice for a clean value that already exists.</summary>
    public Func<string, string?> Existing { get; init; } = _ => null;
}

/// <summary>
/// A change to one of a form's values: a new <see cref="Value"/>, optionally with a
/// <see cref="Note"/> and the <see cref="Warning"/> flag, or <see cref="Key"/> alone to drop
/// the value so the form falls back to its default.
/// </summary>
public sealed record FormUpdate(string Key)
{
    /// <summary>
    /// When null, the update drops the value so the form uses its default; Note and Warning then
    /// have nothing to attach to.
    /// </summary>
    public string? Value { get; init; }

    public string? Note { get; init; }

    /// <summary>
    /// False by default, so an update only flags a warning when it sets this explicitly.
    /// </summary>
    public bool Warning { get; init; }
}
