namespace JalteTia.Geo.Cadastro;

/// <summary>One field on which the register and the project differ: Before is the register's
/// value, After the project's.</summary>
public sealed record CadDiff(string Key, string Label, string Before, string After);
