using JalteTia.Geo.Sigef;

namespace JalteTia.Geo.Areas;

/// <summary>
/// Integer and Number are kept apart, so whole-number fields can be parsed separately from
/// decimals.
/// </summary>
public enum AreaFieldKind
{
    Text,
    Date,
    Number,
    Integer,
}

// AreaSearchKind lives in AreaSearch.cs (this was a repeat of it).
