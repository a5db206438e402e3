using System;
using System.Collections.Generic;
namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>What the work is asked, as the sheet and the assistant both say it.</summary>
public sealed record SigefParcelOptions
{
    public SigefParcelMode Mode { get; init; }
    public SigefPerimeterAction Perimeter { get; init; }
    /// <summary>
    /// Keys are matched without regard to case, and empty means none are selected.
    /// </summary>
    public IReadOnlySet<string> Selected { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Parcels taken from SIGEF that the sheet left unchecked.</summary>
    public IReadOnlySet<string> UseSigef { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These three names default to the sheet's own input layer and code column, so a sheet that
    /// sets none of them still lines up.
    /// </summary>
    public string ConfrontanteLayer { get; init; } = SigefParcelMapper.ConfrontanteLayer;
    public string CodeCaption { get; init; } = SigefParcelMapper.CodeCaption;
    /// <summary>
    /// The record field the parcel's code is written under, whatever Mode holds.
    /// </summary>
    public string CodeField { get; init; } = SigefParcelMapper.CodeField;
}
