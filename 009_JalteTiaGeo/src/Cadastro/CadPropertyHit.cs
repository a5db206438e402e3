namespace JalteTia.Geo.Cadastro;

/// <summary>One property surfaced by a cadastro search.</summary>
public sealed record CadPropertyHit(
    long Id, string Name, string Municipality, string Number, string Certification,
    double AreaHa, string Owners, string Project, DateTime SavedAt);
