namespace JalteTia.Editor;

/// <summary>
/// One row of the properties manager: its category, its name, its current value as
/// text, and the callback that takes a new value typed by the operator.
///
/// The shape is kept to a string and a callback so that any host can build it.
/// </summary>
public sealed record EditableProperty(
    string                    Category,
    string                    Name,
    string                    Value,
    Func<string, string>      Apply);
