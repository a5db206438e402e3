using System.Collections;

namespace JalteTia.Core.Model;

/// <summary>
///     An insertion-ordered collection of named symbol-table records, indexed by name ignoring case.
/// </summary>
public sealed class NamedCollection<T> : IReadOnlyList<T> where T : class
{
    private readonly Func<T, string> _nameOf;
    private readonly List<T> _order = [];
    private readonly Dictionary<string, T> _byName = new(StringComparer.OrdinalIgnoreCase);

    public NamedCollection(Func<T, string> nameOf) =>
        _nameOf = nameOf;

    public int Count =>
        _order.Count;

    public T this[int index] =>
        _order[index];

    public T this[string name] =>
        _byName.GetValueOrDefault(name);

    public bool Contains(string name) =>
        _byName.ContainsKey(name);

    public bool TryGet(string name, out T item)
    {
        if (_byName.TryGetValue(name, out var found))
        {
            item = found;
            return true;
        }

        item = null;
        return false;
    }

    /// <summary>Adds a record unless its name is taken, and returns the record that owns the name afterwards.</summary>
    public T Add(T item)
    {
        var name = _nameOf(item);

        // A duplicate name, in any case, leaves the collection unchanged and hands back the record
        // already holding it.
        if (_byName.TryGetValue(name, out var existing))
            return existing;

        _byName[name] = item;
        _order.Add(item);

        return item;
    }

    /// <summary>
    /// Returns the removed record's former position, or -1 when it was not present.
    /// </summary>
    public int Remove(T item)
    {
        var at = _order.IndexOf(item);

        if (at < 0)
            return -1;
        
        _order.RemoveAt(at);
        // The key is taken from the record's current name, so a rename must be re-keyed first or
        // the old key stays.
        if (_byName.TryGetValue(_nameOf(item), out var owner) && ReferenceEquals(owner, item))
            _byName.Remove(_nameOf(item));

        return at;
    }

    /// <summary>
    ///     Re-keys a record whose name changed in place. The old key is only dropped while it still maps to this
    ///     record — renaming onto a name another record holds must not evict that other record.
    /// </summary>
    public void Rekey(T item, string oldName)
    {
        if (_byName.TryGetValue(oldName, out var owner) && ReferenceEquals(owner, item))
            _byName.Remove(oldName);

        _byName[_nameOf(item)] = item;
    }

    /// <summary>Inserts a record at <paramref name="index" />, clamped to the collection's bounds.</summary>
    public void Insert(int index, T item)
    {
        // The record takes over its name key even if another record already holds that name.
        _byName[_nameOf(item)] = item;
        _order.Insert(Math.Clamp(index, 0, _order.Count), item);
    }

    public IEnumerator<T> GetEnumerator() =>
        _order.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() =>
        GetEnumerator();

    /// <summary>Whether entities on <paramref name="layer"/> may be edited: the layer is not locked.</summary>
    public bool CanEdit(Layer layer) => !layer.IsLocked;
}
