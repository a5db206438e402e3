namespace JalteTia.Assistant.Engineering;

/// <summary>As variáveis que um documento usa: nome → valor, em
/// cascata — o escopo filho manda no de onde herda.</summary>
public sealed class DocVars
{
    /// <summary>
    /// Null at the root scope; lookups stop there.
    /// </summary>
    private readonly DocVars? _parent;
    private readonly Dictionary<string, string> _values
        = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DocPerson> _people
        = new(StringComparer.Ordinal);

    public DocVars(DocVars? parent = null) => _parent = parent;

    /// <summary>Um escopo aninhado: o desenho sobre a empresa.</summary>
    public DocVars Child() => new(this);

    public DocVars Set(string name, string? value)
    {
        // Null is stored as empty, so setting a name always shadows the parent, even with no
        // value.
        _values[name] = value ?? string.Empty;
        return this;
    }

    public DocVars Person(string name, DocPerson person)
    {
        _people[name] = person;
        return this;
    }

    /// <summary>
    /// Returns null only when no scope in the chain defines the name, which distinguishes it from a
    /// value set to empty.
    /// </summary>
    public string? Get(string name)
        => _values.TryGetValue(name, out var value) ? value : _parent?.Get(name);

    public DocPerson? PersonOf(string name)
        => _people.TryGetValue(name, out var person) ? person : _parent?.PersonOf(name);

    /// <summary>Os nomes que este escopo e os de onde ele herda definem,
    /// sem repetição.</summary>
    public IEnumerable<string> Names
        => _values.Keys.Concat(_parent?.Names ?? []).Distinct(StringComparer.Ordinal);
}
