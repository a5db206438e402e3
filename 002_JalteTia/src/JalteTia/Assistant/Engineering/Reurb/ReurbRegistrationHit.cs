using JalteTia.Assistant.Engineering.Reurb;

using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Um registro da derivação e quanto dele (em m²) cai sobre a poligonal do núcleo.</summary>
/// <param name="Registration">O registro.</param>
/// <param name="TotalArea">A área inteira da derivação, em m².</param>
/// <param name="HitArea">O pedaço dela que está dentro da poligonal do núcleo, em m².</param>
/// <param name="LabelAt">O ponto onde o rótulo vai.</param>
public sealed record ReurbRegistrationHit( ReurbRegistration Registration, double TotalArea, double HitArea, Vector3d LabelAt ) {
    /// <summary>O número do registro.</summary>
    public string Number => this.Registration.Data.Registration;

    /// <summary>O título do <see cref="ReurbRegistration"/>.</summary>
    public string Title => this.Registration.Title;
}

/// <summary>Os registros que uma poligonal de núcleo cobre, com as somas de área.</summary>
public sealed record ReurbRegistrationReport( IReadOnlyList<ReurbRegistrationHit> Hits, double NucleusArea, double HitSum, double Covered, double Without, double Overlap );
