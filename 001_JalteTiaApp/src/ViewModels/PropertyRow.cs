using System.ComponentModel;

namespace JalteTia.App.ViewModels;

/// <summary>
/// One row of the properties table: a name and its value as text, or a section header. An
/// editable row carries <see cref="Apply"/>, which writes a new text to the selection and returns
/// an error text, or null when the value was taken (or nothing changed).
/// </summary>
public sealed class PropertyRow : INotifyPropertyChanged
{
    private string _value;
    private bool _isMine;

    public PropertyRow(string name, string value, bool isMine = false, Func<string, string?>? apply = null)
    {
        Name = name;
        _value = value;
        OriginalValue = value;
        _isMine = isMine;
        Apply = apply;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>A section header: a name without value or editor.</summary>
    public static PropertyRow Header(string title) => new(title, string.Empty) { IsHeader = true };

    public string Name { get; }

    /// <summary>The value as shown (and as typed, while it is edited).</summary>
    public string Value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    /// <summary>The value the row was built with.</summary>
    public string OriginalValue { get; }

    public bool IsHeader { get; private init; }

    /// <summary>Whether the row is in the user's own list of properties.</summary>
    public bool IsMine
    {
        get => _isMine;
        set
        {
            if (_isMine == value) return;
            _isMine = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsMine)));
        }
    }

    /// <summary>Writes a new value; null when the row is read-only.</summary>
    public Func<string, string?>? Apply { get; private set; }

    /// <summary>The values offered in a list, when the row has a fixed set.</summary>
    public IReadOnlyList<string>? Options { get; init; }

    public bool IsReadOnly => Apply is null;

    /// <summary>How this row's options are drawn in a drop-down list.</summary>
    public Avalonia.Controls.Templates.IDataTemplate OptionTemplate =>
        JalteTia.App.Controls.PropertyOptionItems.Template(PropertySamples.KindOf(Name), () => new PropertyRowContext(null, null));

    /// <summary>The layer every entity is on; the current layer with none, null when they differ.</summary>
    public static JalteTia.Core.Model.Layer? CommonLayer(IReadOnlyList<JalteTia.Core.Entities.Entity> entities, JalteTia.Core.Model.Document? document) =>
        entities.Count == 0 ? document?.CurrentLayer
        : entities.All(e => ReferenceEquals(e.Layer, entities[0].Layer)) ? entities[0].Layer : null;
    /// <summary>A row for a palette field; an editable field gets its writer from <see cref="Attach"/>.</summary>
    public PropertyRow(JalteTia.Editor.PaletteField field) : this(field.Name, field.Value)
    {
        Field = field;
        Options = field.Options;
    }

    /// <summary>The palette field the row was built from, if any.</summary>
    public JalteTia.Editor.PaletteField? Field { get; }

    /// <summary>Gives the rows built from editable palette fields their writer.</summary>
    public static void Attach(IEnumerable<PropertyRow> rows, Func<JalteTia.Editor.PaletteField, Func<string, string?>> commit)
    {
        foreach (var row in rows)
        {
            if (row.Field is { IsReadOnly: false } field)
            {
                row.Apply = commit(field);
            }
        }
    }
}
