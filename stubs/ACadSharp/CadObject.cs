// Stands in for ACadSharp's object model root: CadObject, the document-bound base of every table entry,
// entity and non-graphical object, and the collections that own them.
using System.Collections;
using ACadSharp.Objects;
using ACadSharp.XData;

namespace ACadSharp;

/// <summary>Any object of a drawing: it has a handle, an owner and extended data.</summary>
public abstract class CadObject
{
    /// <summary>Handle inside the document; 0 until the document assigns one.</summary>
    public ulong Handle { get; set; }
    /// <summary>The object that holds this one (a table, a block record, a dictionary...).</summary>
    public CadObject Owner { get; internal set; }
    /// <summary>The document this object belongs to, or null while detached.</summary>
    public CadDocument Document { get; internal set; }
    /// <summary>Objects that react to changes of this one.</summary>
    public List<CadObject> Reactors { get; internal set; } = new();
    /// <summary>Extended data by application.</summary>
    public ExtendedDataDictionary ExtendedData { get; internal set; } = new();
    /// <summary>Extension dictionary, if any.</summary>
    public CadDictionary XDictionary { get; internal set; }
    /// <summary>True when any application attached extended data.</summary>
    public bool HasExtendedData => ExtendedData.Count > 0;

    public void AddReactor(CadObject reactor)
    {
        if (!Reactors.Contains(reactor)) Reactors.Add(reactor);
    }

    public bool RemoveReactor(CadObject reactor) => Reactors.Remove(reactor);

    /// <summary>DXF name of the object.</summary>
    public abstract string ObjectName { get; }

    /// <summary>Creates the extension dictionary when missing and returns it.</summary>
    public CadDictionary CreateExtendedDictionary()
    {
        if (XDictionary is null)
        {
            XDictionary = new CadDictionary { Owner = this };
            Document?.RegisterObject(XDictionary);
        }
        return XDictionary;
    }

    /// <summary>A detached copy: same values, handle 0, no owner, own reactor and data lists.</summary>
    public virtual CadObject Clone()
    {
        CadObject clone = (CadObject)MemberwiseClone();
        clone.Handle = 0;
        clone.Owner = null;
        clone.Document = null;
        clone.Reactors = new List<CadObject>();
        clone.ExtendedData = ExtendedData.Clone();
        clone.XDictionary = (CadDictionary)XDictionary?.Clone();
        return clone;
    }

    /// <summary>Registers the objects this one holds (attributes, vertices, block entities...).</summary>
    internal virtual IEnumerable<CadObject> Children() => XDictionary is null ? [] : [XDictionary];
}

/// <summary>An ordered set of objects owned by one object (block entities, attributes, vertices).</summary>
public class CadObjectCollection<T> : IEnumerable<T> where T : CadObject
{
    private readonly List<T> items = new();

    public CadObjectCollection(CadObject owner) { Owner = owner; }

    /// <summary>The object that owns the members.</summary>
    public CadObject Owner { get; }
    public int Count => items.Count;
    public T this[int index] => items[index];

    /// <summary>Adds an object; it may not belong to another owner.</summary>
    public virtual void Add(T item)
    {
        if (item.Owner is not null && !ReferenceEquals(item.Owner, Owner))
            throw new ArgumentException($"Object {item.Handle:X} already has an owner.", nameof(item));
        item.Owner = Owner;
        items.Add(item);
        Owner.Document?.RegisterObject(item);
    }

    public void AddRange(IEnumerable<T> range)
    {
        foreach (T item in range) Add(item);
    }

    /// <summary>Removes an object, detaching it from its owner and document. Null when it was not a member.</summary>
    public virtual T Remove(T item)
    {
        if (!items.Remove(item)) return null;
        item.Owner = null;
        Owner.Document?.UnregisterObject(item);
        return item;
    }

    public void Clear()
    {
        foreach (T item in items.ToList()) Remove(item);
    }

    /// <summary>
    /// Adds an object without the owner check of <see cref="Add"/>. It keeps the handle it carries
    /// when that handle is free; <paramref name="checkOwner"/> true refuses an object another owner holds.
    /// </summary>
    public void UmbrellaAttach(T item, bool checkOwner)
    {
        if (checkOwner && item.Owner is not null && !ReferenceEquals(item.Owner, Owner))
            throw new ArgumentException($"Object {item.Handle:X} already has an owner.", nameof(item));
        item.Owner = Owner;
        items.Add(item);
        Owner.Document?.RegisterObject(item);
    }

    /// <summary>Removes every member the predicate picks (visited in order) and answers how many went.</summary>
    public int UmbrellaDiscard(Func<T, bool> predicate)
    {
        List<T> gone = items.Where(predicate).ToList();
        foreach (T item in gone) Remove(item);
        return gone.Count;
    }

    /// <summary>Puts the members in the given order; members not named keep their place at the end.</summary>
    public void UmbrellaReorder(IEnumerable<T> order)
    {
        HashSet<T> members = new(items, ReferenceEqualityComparer.Instance);
        HashSet<T> placed = new(ReferenceEqualityComparer.Instance);
        List<T> ordered = order.Where(o => members.Contains(o) && placed.Add(o)).ToList();
        ordered.AddRange(items.Where(placed.Add));
        items.Clear();
        items.AddRange(ordered);
    }

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
