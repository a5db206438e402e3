namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>How an imported area was written, as its record's <c>caMode</c> says.</summary>
public static class AreaCaMode
{
    /// <summary>The area's own contour, drawn for reference.</summary>
    public const string Contour = "contorno";

    /// <summary>A neighbouring lot, drawn as a confrontante.</summary>
    public const string Allotment = "confrontante";
}

/// <summary>Prefixes that keep the keys of different kinds of area apart.</summary>
public static class AreaKind
{
    /// <summary>Before the key of a SIGEF parcel, so it never meets a CAR key.</summary>
    public const string Parcel = "parcela:";
}
