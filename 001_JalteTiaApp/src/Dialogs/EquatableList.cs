namespace JalteTia.App.Dialogs;

/// <summary>A list that equals another list with the same items in the same order, so a record
/// holding one compares by its contents.</summary>
public sealed class EquatableList<T> : List<T>, IEquatable<EquatableList<T>>
{
    public EquatableList(IEnumerable<T> items) : base(items) { }

    public bool Equals(EquatableList<T>? other) => other is not null && this.SequenceEqual(other);

    public override bool Equals(object? obj) => Equals(obj as EquatableList<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (T item in this) hash.Add(item);
        return hash.ToHashCode();
    }
}
