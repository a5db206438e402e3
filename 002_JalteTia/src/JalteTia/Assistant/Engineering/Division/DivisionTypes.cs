using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

// CutDirectionKind: one copy, in CutDirectionKind.cs.

/// <summary>Pedido de divisão de um quarteirão em lotes.</summary>
/// <param name="Side">Indexa a polyline FECHADA CCW: lado i = ring[i]→ring[(i+1) mod n].</param>
/// <param name="FromEnd">A origem da contagem no lado é o m² (false) ou o fim (true).</param>
/// <param name="LineA">Para ParallelToLine: linha de referência (ponto +
/// ângulo ao final, em rad) e o ponto base de Pivot.</param>
public sealed record CutDirection
{
    public CutDirectionKind Kind { get; init; }
    /// <summary>
    /// -1 means no side was chosen. Describe then prints "lado 0" rather than failing.
    /// </summary>
    public int Side { get; init; } = -1;
    public bool FromEnd { get; init; }
    public Vector3d LineA { get; init; }
    public Vector3d LineB { get; init; }
    /// <summary>
    /// Nullable, unlike LineA and LineB, so an unset pivot stays distinguishable from the origin
    /// point.
    /// </summary>
    public Vector3d? Pivot { get; init; }
    /// <summary>
    /// An empty list rather than null, so readers can enumerate Free without a null check.
    /// </summary>
    public IReadOnlyList<Vector3d> Free { get; init; } = Array.Empty<Vector3d>();
    /// <summary>Aspecto alvo do lote (frente/fundo) — só afeta o atalho
    /// <see cref="CutDirectionKind.Block"/>.</summary>
    public double Aspect { get; init; } = 1.0;

    public string Describe(IReadOnlyList<string>? sideNames = null)
    {
        // Any index outside the name list, including the default Side of -1, and any null or empty
        // list fall back to a one-based label, so Side 0 reads "lado 1". The uint cast rejects
        // negative indexes in the same test.
        static string Name(int i, IReadOnlyList<string>? names) =>
            names is { Count: > 0 } && (uint)i < (uint)names.Count ? names[i] : $"lado {i + 1}";
        // Only the Block wording reads Aspect: above 1.5 it adds wide fronts, below 0.75 narrow
        // fronts, and 0.75 through 1.5 inclusive adds nothing. The default of 1.0 therefore adds
        // no suffix.
        return Kind switch
        {
            CutDirectionKind.ParallelToSide =>
                "Cortes paralelos ao " + Name(Side, sideNames) + (FromEnd ? " pelo fim" : ""),
            CutDirectionKind.PerpendicularToSide =>
                "Cortes perpendiculares ao " + Name(Side, sideNames) + (FromEnd ? " a partir do fim" : " a partir do m²"),
            CutDirectionKind.ParallelToLine => "Cortes paralelos à linha de referência",
            CutDirectionKind.Pivot => "Cortes leque a partir de um ponto",
            CutDirectionKind.Free => "Direções de corte livres",
            CutDirectionKind.Block => "Grade do bloco com testada "
                + Name(Side, sideNames)
                + Localization.StringTable.GetCachedString12444()
                + (Aspect > 1.5 ? ", frentes largas" : Aspect < 0.75 ? ", frentes estreitas" : ""),
            _ => Localization.StringTable.GetCachedString12446()
        };
    }
}

/// <summary>
/// Um ambiente a receber certo m² (ou % do resto). Os pontos são COORDENADAS DO MUNDO
/// do escopo dado ao Assistente (clamp por <see cref="BlockGeometry.Outline"/>) — o
/// Assistente NÃO apanha entidade por pick de interseção; o Código resolve a
/// coordenada aqui (= `FixedPoints` do knowledge.vistas_assistente §4.4).
/// </summary>
/// <param name="Rest">No máximo um por pedido: absorve o saldo de m² a cada coalescência.</param>
/// <param name="ByPoints">A divisão de rio do §5.7: a área vem das INTERSEÇÕES das linhas
/// de corte com o contorno, não da contagem do m². Os lotes saem TODOS com a mesma área
/// independente do lado — certo numa requalificação, NUNCA num lote urbano. <see cref="Rest"/>
/// e <see cref="Percent"/> (bases do m²) não se aplicam e o Código os rejeita junto.</param>
public sealed record ParcelSpec(
    string Name,
    double? AreaM2 = null,
    double? Percent = null,
    bool Rest = false)
{
    /// <summary>
    /// Defaults to an empty list, never null, so a spec without fixed points needs no null check.
    /// </summary>
    public IReadOnlyList<Vector3d> FixedPoints { get; init; } = Array.Empty<Vector3d>();
    public int? FixedSide { get; init; }
    public bool ByPoints { get; init; }
}

/// <summary>Área que o lote não pode invadir — no coalescer, na fixação e no trecho
/// (vista §4.3; solução 2: área protegida).</summary>
public sealed record ProtectedZone(
    string Name,
    IReadOnlyList<Vector3d> Ring,
    double ClearanceM,
    int Parcel = -1);

/// <summary>Lotes de esquina/ponta com testada na via do lado (vista §4.4).</summary>
public sealed record AccessRule(
    IReadOnlyList<int> Sides,
    double MinFrontageM,
    IReadOnlyList<int>? Parcels = null,
    string Name = "o acesso");
