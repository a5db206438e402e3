using System;
using System.Linq;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Campo strutturato dei confinanti.
/// </summary>
public sealed partial record ConfrontanteField(
    string Key,            // chiave del campo
    string Label,          // nome canonico per l'Atto e la mappa
    ConfrontanteFieldType Type,
    string[] Kinds,        // confini supportati: "north","south","east","west"
    string[] RequiredFor,  // riparti che lo richiedono, p.es. { "vendita" }
    bool More,             // campo ripetuto (martello)
    string[]? Choices = null) // vocabolario chiuso, se Enum
{
    /// <summary>True se il campo e` valido per quel confine.</summary>
    public bool AppliesTo(string kind) =>
        Kinds.Length == 0 || Kinds.Contains(kind, StringComparer.Ordinal)
        || (kind.Length == 0 && (Key == "owner_north" || Key == "owner_east"));

    /// <summary>True se il campo e` obbligatorio in quel riparto.</summary>
    public bool IsRequired(string kind) =>
        RequiredFor.Contains(kind, StringComparer.Ordinal)
        || (Key == "face_north" && kind.Length > 0); // il nord e` il principale, obbligatorio ovunque

    /// <summary>
    /// Nome del confinante per uno specifico confine.
    /// </summary>
    public string LabelFor(string kind) => Key switch
    {
        "owner_north" when kind == "north" => "sul lato nord ...",
        "owner_north" when kind == "south" => "sul lato sud ...",
        _ => Label,
    };
}
