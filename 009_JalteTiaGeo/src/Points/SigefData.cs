namespace JalteTia.Geo.Points;

/// <summary>
/// Metodo de posicionamento de um vertice (codigo e descricao).
/// Catalogo em <see cref="SigefCatalog"/>.
/// </summary>
public sealed record PositioningMethod(string Code, string Description)
{
    /// <summary>
    /// Code and description are joined by an em dash, as in "PG1 — POSICIONAMENTO GLOBAL ...".
    /// </summary>
    public override string ToString()
        => Code + " — " + Description;
}

/// <summary>
/// Limite/confrontante de um vertice. <see cref="IsArtificial"/>
/// marca os limites sem confrontante real. Catalogo em
/// <see cref="SigefCatalog"/>.
/// </summary>
public sealed record BoundaryLimit(string Code, string Name, bool IsArtificial)
{
    /// <summary>
    /// An empty code shows the name alone; otherwise the code follows in parentheses, as in
    /// "ESTRADA DE TERRA (PNCT_POX4_2)".
    /// </summary>
    public override string ToString()
        => Code.Length == 0 ? Name : Name + " (" + Code + ")";
}
