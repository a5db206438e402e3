/*
 * Holds the serializable data for an urban property job: the property record with its registry,
 * technician, plan and threshold settings, its drawn parts, its deed measures and its people. It
 * also has a helper that builds a person line with or without personal data. JSON names come from
 * JsonPropertyName, so changing one breaks reading of stored data. Applicant, Holders and
 * PeopleLocked are JsonIgnore and exist only in memory, while UrbanPeople carries the same people
 * in serializable form.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Imovel urbano processado pelo JalteTia.Assistant.
/// </summary>
public sealed class UrbanProperty
{
    // Consent keys no table holds: each is a constant of its own name (nothing is decoded).
    public const string ModeTerceiroInteressado = nameof(ModeTerceiroInteressado);
    public const string ModeAviso = nameof(ModeAviso);
    public const string ConsentNotify = nameof(ConsentNotify);
    [JsonPropertyName("id")]
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    [JsonPropertyName("servico")]
    public string Service { get; set; } = UrbanServices.Regularization;
    [JsonPropertyName("nome")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("endereco")]
    public string Address { get; set; } = string.Empty;
    [JsonPropertyName("municipio")]
    public string Municipality { get; set; } = string.Empty;
    [JsonPropertyName("uf")]
    public string State { get; set; } = string.Empty;
    [JsonPropertyName("tipo_registro")]
    public string RegistrationKind { get; set; } = UrbanRegistry.Matriculation;
    [JsonPropertyName("matricula")]
    public string Registration { get; set; } = string.Empty;
    [JsonPropertyName("cartorio")]
    public string Office { get; set; } = string.Empty;
    [JsonPropertyName("inscricao")]
    public string Inscription { get; set; } = string.Empty;
    [JsonPropertyName("sistema")]
    public string CoordinateSystem { get; set; } = JalteTia.Core.Coordinates.SirgasCoordinateSystems.Brasil2000UtmZone22;
    [JsonPropertyName("tecnico")]
    public string Technician { get; set; } = string.Empty;
    [JsonPropertyName("tecnico_titulo")]
    public string TechnicianTitle { get; set; } = string.Empty;
    [JsonPropertyName("art")]
    public string Art { get; set; } = string.Empty;
    [JsonPropertyName("numero")]
    public string LotNumber { get; set; } = "1";
    [JsonPropertyName("via")]
    public string Street { get; set; } = string.Empty;
    [JsonPropertyName("anuencia")]
    public string ConsentMode { get; set; } = UrbanConsent.HandlePerPolygon;
    [JsonPropertyName("assina_memorial")]
    public bool SignMemorial { get; set; }
    [JsonPropertyName("formato_planta")]
    public string PlanFormat { get; set; } = UrbanPlanFormat.A3;
    [JsonPropertyName("situacao_mapa")]
    public string SituationMap { get; set; } = string.Empty;
    [JsonPropertyName("situacao_imagem")]
    public string SituationImage { get; set; } = string.Empty;
    [JsonPropertyName("aviso_percentual")]
    public double AreaWarnPercent { get; set; } = 5.0;
    [JsonPropertyName("area_minima")]
    public double MinArea { get; set; } = 125.0;
    [JsonPropertyName("testada_minima")]
    public double MinFrontage { get; set; } = 5.0;
    [JsonPropertyName("matricula_texto")]
    public string DeedText { get; set; } = string.Empty;
    [JsonPropertyName("matricula_medidas")]
    public UrbanDeedMeasures? Deed { get; set; }
    [JsonPropertyName("cadastro")]
    public List<ReurbConfrontant> Book { get; set; } = new();
    [JsonPropertyName("lados")]
    public Dictionary<string, UrbanSideLink> Links { get; set; } = new(StringComparer.Ordinal);
    [JsonPropertyName("partes")]
    public List<UrbanPart> Parts { get; set; } = new();
    [JsonPropertyName("ativo")]
    public bool Active { get; set; }
    [JsonPropertyName("chave")]
    public ReurbKeyRing? Keys { get; set; }
    [JsonPropertyName("privado")]
    public string? Sealed { get; set; }
    /// <summary>
    /// JsonIgnore members are left out of saved JSON and out of Clone, so a clone gets an empty
    /// occupant, an empty list and false.
    /// </summary>
    [JsonIgnore]
    public ReurbOccupant Applicant { get; set; } = new();
    [JsonIgnore]
    public List<ReurbOccupant> Holders { get; set; } = new();
    [JsonIgnore]
    public bool PeopleLocked { get; set; }
    /// <summary>
    /// Falls back to the service label when Name is blank or only whitespace. For example, a Name
    /// of "  Lote 3 " gives "Lote 3".
    /// </summary>
    public string Title => Name.Trim().Length > 0 ? Name.Trim() : UrbanServices.Label(Service);
    /// <summary>
    /// "Curitiba" with "pr" gives "Curitiba/PR". A blank municipality gives an empty string even if
    /// State is set, and a blank State leaves the municipality alone.
    /// </summary>
    public string Place => Municipality.Trim().Length == 0 ? string.Empty
        : Municipality.Trim() + (State.Trim().Length > 0 ? "/" + State.Trim().ToUpperInvariant() : string.Empty);
    /// <summary>
    /// Any kind other than Tabulation, including an empty or unknown value, yields "Matricula".
    /// </summary>
    public string RegistrationLabel => RegistrationKind == UrbanRegistry.Tabulation
        ? "Tabulacao" : "Matricula";

    /// <summary>
    /// Deep-copies by writing to JSON and parsing it back. If Parse returns null, the result is a
    /// default instance with a new Id instead.
    /// </summary>
    public UrbanProperty Clone()
        => ReurbJson.Parse<UrbanProperty>(ReurbJson.Write(this)) ?? new UrbanProperty();
}

/// <summary>
/// One drawn part of the property, made of a name, a numeric handle and the names of its neighbors.
/// </summary>
public sealed class UrbanPart
{
    [JsonPropertyName("nome")]
    public string Name { get; set; } = string.Empty;
    [JsonPropertyName("handle")]
    public ulong Handle { get; set; }
    [JsonPropertyName("confrontantes")]
    public List<string> Neighbors { get; set; } = new();
}

/// <summary>
/// Each measure is nullable, so a value missing from the deed stays distinct from zero.
/// </summary>
public sealed class UrbanDeedMeasures
{
    [JsonPropertyName("area")]
    public double? Area { get; set; }
    [JsonPropertyName("frente")]
    public double? Front { get; set; }
    [JsonPropertyName("fundos")]
    public double? Back { get; set; }
    [JsonPropertyName("direita")]
    public double? Right { get; set; }
    [JsonPropertyName("esquerda")]
    public double? Left { get; set; }
    [JsonPropertyName("confrontantes")]
    public List<string> Neighbors { get; set; } = new();
}

public sealed class UrbanPeople
{
    [JsonPropertyName("requerente")]
    public ReurbOccupant Applicant { get; set; } = new();
    [JsonPropertyName("titulares")]
    public List<ReurbOccupant> Holders { get; set; } = new();
}

public static class UrbanPrivacy
{
    public static string PersonLine(ReurbOccupant person, bool showPersonal)
    {
        // A null or empty person yields an empty string rather than an exception.
        if (person == null || person.IsEmpty)
        {
            return string.Empty;
        }

        // Without showPersonal the name goes through ReurbPrivacy.ShortName instead of being shown
        // in full.
        string name = showPersonal ? person.Name.Trim() : ReurbPrivacy.ShortName(person.Name);
        // A blank CPF adds nothing. Otherwise it is formatted in full or masked, following
        // showPersonal.
        string cpf = person.Cpf.Trim().Length == 0 ? string.Empty
            : showPersonal ? ReurbPrivacy.FormatCpf(person.Cpf) : ReurbPrivacy.MaskCpf(person.Cpf);
        // Gives "name CPF value" when a CPF part exists, or the name alone.
        return cpf.Length == 0 ? name : name + " CPF " + cpf;
    }
}
