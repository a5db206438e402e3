/*
 * Holds two JSON-mapped record types, one for a whole nucleus and one for a single lot, plus a
 * small key-ring record that the nucleus carries. Each property is bound to a lowercase wire name
 * through JsonPropertyName, so renaming a C# property does not change the stored format. Defaults
 * come either from literals or from Localization.StringTable calls that run on every construction.
 * Both main types copy themselves by writing to JSON and parsing back through ReurbJson. They also
 * build display text: the nucleus describes its coordinate system, and the lot builds a street
 * address.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Property bag for one nucleus: identification, registry and technician text, coordinate-system
/// settings, lot-label options, neighbour and link maps, geometric thresholds and equipment. Most
/// text fields start as empty strings rather than null, so callers can trim them without a null
/// check.
/// </summary>
public sealed class ReurbNucleus
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString(Localization.StringTable.vx());

    [System.Text.Json.Serialization.JsonPropertyName("nome")]
    public string Name { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("municipio")]
    public string Municipality { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("uf")]
    public string State { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("modalidade")]
    public string Modality { get; set; } = Localization.StringTable.ZS();

    [System.Text.Json.Serialization.JsonPropertyName("legitimado")]
    public string Legitimate { get; set; } = Localization.StringTable.GetString11194();

    [System.Text.Json.Serialization.JsonPropertyName("requerente")]
    public string Applicant { get; set; } = string.Empty;

    /// <summary>
    /// An empty list by default, so callers can add to it without creating it first.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("matriculas")]
    public List<string> Registrations { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("cartorio")]
    public string Office { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("cns")]
    public string Cns { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("comarca")]
    public string District { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("processo")]
    public string Process { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("aprovacao_data")]
    public string ApprovalDate { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("aprovacao_autoridade")]
    public string ApprovalAuthority { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("tecnico")]
    public string Technician { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("tecnico_titulo")]
    public string TechnicianTitle { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("tecnico_registro")]
    public string TechnicianRegistry { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("art")]
    public string Art { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("sistema")]
    public string System { get; set; } = Localization.StringTable.wb();

    [System.Text.Json.Serialization.JsonPropertyName("fuso")]
    public string Zone { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("ptl_latitude")]
    public string PtlLatitude { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("ptl_longitude")]
    public string PtlLongitude { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("ptl_altitude")]
    public string PtlHeight { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("ptl_e")]
    public string PtlEast { get; set; } = Localization.StringTable.GetString11258();

    [System.Text.Json.Serialization.JsonPropertyName("ptl_n")]
    public string PtlNorth { get; set; } = Localization.StringTable.GetString11259();

    [System.Text.Json.Serialization.JsonPropertyName("sistema_texto")]
    public string SystemText { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("data_levantamento")]
    public string SurveyDate { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("formato_planta")]
    public string PlanFormat { get; set; } = Localization.StringTable.Xk();

    [System.Text.Json.Serialization.JsonPropertyName("formato_numero")]
    public string LotNumberFormat { get; set; } = Localization.StringTable.aAy();

    [System.Text.Json.Serialization.JsonPropertyName("mostrar_quadra")]
    public bool ShowQuadraOnLabel { get; set; } = false;

    /// <summary>
    /// No initializer, so this stays null until it is assigned or read from JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("rotulo")]
    public ReurbLabelStyle Label { get; set; }

    /// <summary>
    /// Keyed by string, so a repeated key overwrites the earlier entry instead of adding a second
    /// one.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("confrontantes")]
    public Dictionary<string, string> PerimeterNeighbors { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("cadastro_confrontantes")]
    public List<ReurbConfrontant> Book { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("ligacoes_perimetro")]
    public Dictionary<string, ReurbSideLink> PerimeterLinks { get; set; } = new();

    /// <summary>
    /// The three thresholds below are plain defaults (0.2, 0.1 and 20); nothing in this class
    /// checks their ranges or their order.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("tolerancia_fresta")]
    public double GapTolerance { get; set; } = 0.2;

    [System.Text.Json.Serialization.JsonPropertyName("lado_minimo")]
    public double MinSide { get; set; } = 0.1;

    [System.Text.Json.Serialization.JsonPropertyName("area_minima")]
    public double MinArea { get; set; } = 20;

    [System.Text.Json.Serialization.JsonPropertyName("cruzamentos_proprios")]
    public bool OwnCrossings { get; set; } = false;

    [System.Text.Json.Serialization.JsonPropertyName("memorial_por_trecho")]
    public bool MemorialPerSegment { get; set; } = false;

    [System.Text.Json.Serialization.JsonPropertyName("ordem_vias")]
    public string StreetOrder { get; set; } = string.Empty;

    /// <summary>
    /// The three defaults below sit next to each other; the sidewalk minimum of 1.2 is below the
    /// maximum of 6, but no code here keeps that order if the values are set.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("limite_via")]
    public double StreetReach { get; set; } = 30;

    [System.Text.Json.Serialization.JsonPropertyName("calcada_minima")]
    public double MinSidewalk { get; set; } = 1.2;

    [System.Text.Json.Serialization.JsonPropertyName("calcada_maxima")]
    public double MaxSidewalk { get; set; } = 6;

    /// <summary>
    /// Null by default, unlike the collections, so readers must handle a nucleus that has no key
    /// ring.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("chave_cifrada")]
    public ReurbKeyRing Keys { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("equipamentos")]
    public List<ReurbEquipment> Equipments { get; set; } = new();

    /// <summary>
    /// Makes a copy by serializing and parsing back, so the copy holds only what ReurbJson writes
    /// and reads for this type. Changes to the copy's lists and dictionaries do not reach the
    /// source.
    /// </summary>
    public ReurbNucleus Clone()
    {
        return ReurbJson.Parse<ReurbNucleus>(ReurbJson.Write(this));
    }

    /// <summary>
    /// Picks one of three texts by comparing System with two table strings using exact,
    /// case-sensitive equality. The first match builds a description from the five Ptl fields, with
    /// each blank value replaced by a placeholder. The second match returns the free SystemText.
    /// Any other value, including an unmatched default, falls through to the zone label.
    /// </summary>
    public string SystemDescription()
    {
        if (System == Localization.StringTable.GetString11222())
        {
            return Localization.StringTable.GetString11252() + TrimOrPlaceholder(PtlLatitude) + Localization.StringTable.GetString11253() + TrimOrPlaceholder(PtlLongitude) + Localization.StringTable.GetString11254() + TrimOrPlaceholder(PtlHeight) + Localization.StringTable.GetString11255() + TrimOrPlaceholder(PtlEast) + Localization.StringTable.GetString11256() + TrimOrPlaceholder(PtlNorth) + Localization.StringTable.GetString11257();
        }
        if (System == Localization.StringTable.GetString38())
        {
            return TrimOrPlaceholder(SystemText);
        }
        return FormatZoneLabel(Zone);
    }

    /// <summary>
    /// Blank and whitespace-only input both give the same placeholder; anything else comes back
    /// trimmed. For example, "  12.5 " becomes "12.5".
    /// </summary>
    internal static string TrimOrPlaceholder(string d)
    {
        if (d.Trim().Length <= 0)
        {
            return Localization.StringTable.bGD();
        }
        return d.Trim();
    }

    /// <summary>
    /// Builds a zone caption. It appends the trimmed zone only when the zone is non-empty, then
    /// adds a meridian part when the zone starts with a valid number.
    /// </summary>
    internal static string FormatZoneLabel(string d)
    {
        string e = d.Trim();
        string f = Localization.StringTable.GetString11260() + (e.Length > 0 ? Localization.StringTable.GetString11261() + e : string.Empty);
        // Takes only the leading digits, so trailing letters are ignored: "23S" gives "23", while
        // "S23" gives "" and gets no meridian part.
        string g = new string(e.TakeWhile(char.IsDigit).ToArray());
        int h;
        // Zone numbers outside 1 to 60 are skipped, which also excludes "0" and digit runs too
        // long for int.TryParse.
        if (g.Length > 0 && int.TryParse(g, out h) && h >= 1 && h <= 60)
        {
            // This is the standard UTM formula for the central meridian of a 6-degree zone. For
            // zone 23 it gives 23*6-183 = -45, and zones 1 and 60 give -177 and 177.
            f = f + Localization.StringTable.bpn() + (h * 6 - 183).ToString() + Localization.StringTable.UX();
        }
        return f;
    }
}

/// <summary>
/// Holds a string-to-string user map and a single password string. Password has no initializer, so
/// it is null until it is set.
/// </summary>
public sealed class ReurbKeyRing
{
    [System.Text.Json.Serialization.JsonPropertyName("usuarios")]
    public Dictionary<string, string> Users { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("senha")]
    public string Password { get; set; }
}

/// <summary>
/// Per-lot data: use, modality, address parts, registry numbers, neighbour and link maps, occupant
/// count and right type. It uses the same JSON-name binding and empty-string defaults as the
/// nucleus.
/// </summary>
public sealed class ReurbLotData
{
    [System.Text.Json.Serialization.JsonPropertyName("uso")]
    public string Use { get; set; } = Localization.StringTable.GetString11203();

    [System.Text.Json.Serialization.JsonPropertyName("modalidade")]
    public string Modality { get; set; } = Localization.StringTable.ZS();

    [System.Text.Json.Serialization.JsonPropertyName("via")]
    public string Street { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("numero_predial")]
    public string HouseNumber { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("localidade")]
    public string Neighborhood { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("codigo_postal")]
    public string PostalCode { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("matricula")]
    public string Registration { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("inscricao")]
    public string Inscription { get; set; } = string.Empty;

    /// <summary>
    /// Keyed by string; a repeated key overwrites the earlier value.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("confrontantes")]
    public Dictionary<string, string> Neighbors { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("ligacoes")]
    public Dictionary<string, ReurbSideLink> Links { get; set; } = new();

    /// <summary>
    /// Defaults to 0, and nothing here stops the value from being negative.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("ocupantes")]
    public int Occupants { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("direito_real")]
    public string RealRight { get; set; } = Localization.StringTable.aen();

    [System.Text.Json.Serialization.JsonPropertyName("direito_real_outro")]
    public string RealRightOther { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("frente_origem")]
    public string FrontOrigin { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("rotulo_proprio")]
    public string LabelKind { get; set; } = string.Empty;

    /// <summary>
    /// Copies the lot the same way the nucleus copies itself, by a JSON write-then-parse round
    /// trip.
    /// </summary>
    public ReurbLotData Clone()
    {
        return ReurbJson.Parse<ReurbLotData>(ReurbJson.Write(this));
    }

    /// <summary>
    /// Returns an empty string when the street is blank, even if a house number is present.
    /// Otherwise it returns the trimmed street, followed by a table separator and the trimmed
    /// number when there is one.
    /// </summary>
    public string Address()
    {
        if (Street.Trim().Length == 0)
        {
            return string.Empty;
        }
        // A whitespace-only number counts as absent, so " " gives just the street.
        if (HouseNumber.Trim().Length > 0)
        {
            return Street.Trim() + Localization.StringTable.GetString205() + HouseNumber.Trim();
        }
        return Street.Trim();
    }
}
