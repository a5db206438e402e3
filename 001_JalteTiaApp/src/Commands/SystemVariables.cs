namespace JalteTia.App.Commands;

/// <summary>Registro de variáveis de sistema, pesquisadas pelo nome sem diferenciar maiúsculas.</summary>
public sealed class SystemVariables
{
    /// <summary>
    /// Keys compare case-insensitively, so "Abc" and "ABC" share one entry.
    /// </summary>
    private readonly Dictionary<string, SystemVariable> _variables = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The listing is sorted by ordinal, case-sensitive name, so its order does not depend on
    /// registration order.
    /// </summary>
    public IEnumerable<SystemVariable> All => _variables.Values.OrderBy(v => v.Name, StringComparer.Ordinal);

    /// <summary>
    /// The indexer overwrites, so registering a name again replaces the earlier variable instead of
    /// throwing.
    /// </summary>
    public void Register(SystemVariable variable) => _variables[variable.Name] = variable;

    public bool TryGet(string name, out SystemVariable variable) => _variables.TryGetValue(name, out variable);
}
