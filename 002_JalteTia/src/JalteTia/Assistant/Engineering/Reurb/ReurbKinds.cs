namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// The kinds under the names the notice and street code reads; the values are the stored kinds of
/// <see cref="ReurbConfrontant"/> and of <see cref="ReurbLists.AreaKinds"/>.
/// </summary>
public static class ReurbKinds
{
    /// <summary>A neighbouring property outside the nucleus, known by its owner and registration.</summary>
    public const string Property = ReurbConfrontant.KindOutside;

    /// <summary>The holder of a right-of-way strip (the agency named on the side).</summary>
    public const string Holder = ReurbConfrontant.KindCorridor;

    /// <summary>The remaining area of the registration the nucleus comes out of.</summary>
    public const string Unregistered = ReurbConfrontant.KindRemaining;

    /// <summary>A watercourse bank: its owner is known by no registration.</summary>
    public const string NoRecord = ReurbConfrontant.KindWater;

    /// <summary>The public area kind of a street.</summary>
    public const string Street = ReurbLists.AreaStreet;
}
