namespace JalteTia.Assistant.Engineering;

// The roles a person holds on a property of the database: hidden strings no table holds, each
// returning its own name.
internal static class CadPersonRole
{
    public const string Owner = nameof(Owner);
}

/// <summary>The free fields of a technician of the database.</summary>
public static class CadTechnicianFields
{
    /// <summary>The value of a free field; empty when the technician has none.</summary>
    public static string Get(this JalteTia.Geo.Cadastro.CadTechnician t, string key) =>
        t.Fields.TryGetValue(key, out var v) ? v : string.Empty;
}
