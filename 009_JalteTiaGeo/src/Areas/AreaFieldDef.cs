namespace JalteTia.Geo.Areas;

/// <summary>Definição de um atributo de um esquema: campo, rótulo, tipo e legenda do código.</summary>
public sealed record AreaFieldDef(string Field, string Label, AreaFieldKind Kind, IReadOnlyDictionary<string, string> Values);
