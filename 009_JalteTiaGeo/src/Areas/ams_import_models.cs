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

/// <summary>
/// None is the default value, so an unset search kind performs no area search.
/// </summary>
public enum AreaSearchKind
{
    None,
    SigefParcel,
    CarCode,
    PropertyCode,
    SnciCertificate,
    Sipra,
    Name,
}
