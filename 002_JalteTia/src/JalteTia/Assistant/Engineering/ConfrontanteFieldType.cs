namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Types of a confrontante data-entry field — how its value is checked.
/// Part of the versioned schema (strings stored in XDATA).
/// </summary>
public enum ConfrontanteFieldType
{
    /// <summary>Free text.</summary>
    Text,

    /// <summary>Number (area, etc.).</summary>
    Number,

    /// <summary>Integer (rent value, plots).</summary>
    Integer,

    /// <summary>Calendar date.</summary>
    Date,

    /// <summary>A fixed list of choices.</summary>
    Choice,

    /// <summary>CPF or CNPJ with check digits.</summary>
    CpfCnpj,

    /// <summary>CNS health card number (15 digits); keep the leading zeros.</summary>
    Cns,

    /// <summary>Rural environmental registration — within Brazil by UF plus 32 hex characters.</summary>
    Car,

    /// <summary>INCRA rural property code (SNCR), 13 digits.</summary>
    Sncr,

    /// <summary>INCRA property code (SIGEF), 13 digits with a check digits per Portaria 733/2025.</summary>
    Sigef,

    /// <summary>Yes/no answer.</summary>
    YesNo,
}
