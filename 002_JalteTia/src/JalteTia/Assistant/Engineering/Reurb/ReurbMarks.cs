namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Street drawing modes and area kinds the street operations name.</summary>
public static class ReurbLayers
{
    /// <summary>The street drawn from its axes and width (<see cref="ReurbLists.DrawAxisWidth"/>).</summary>
    public const string StreetVectors = ReurbLists.DrawAxisWidth;

    /// <summary>The kind whose layer takes the strips rebuilt from the axes: the public street.</summary>
    public const string AreaCanteiro = ReurbLotType.Public;
}

/// <summary>Marks Reurb puts on the entities it draws.</summary>
public static class ReurbLayer
{
    /// <summary>App data key on an outline drawn from a lot (it is a drawing of the lot, not a neighbour).</summary>
    public const string LotOutlineRole = "UMB_REURB_CONTORNO_LOTE";
}

/// <summary>Issue kinds that the issue groups fold into the confrontant and occupant groups.</summary>
public static class ReurbIssueTypes
{
    public const string NoConfrontant = "sem_confrontante";
    public const string NoOccupant = "sem_ocupante";
}

/// <summary>Attribute names of the lot parcels in the ONR export.</summary>
public static class ReurbAttributeKeys
{
    public const string NucleusName = "nucleo";
    public const string Quadra = "quadra";
    public const string LotNumber = "lote";
    public const string Area = "area_m2";
    public const string Registration = "matricula";
    public const string Use = "uso";
    public const string Modality = "modalidade";
    public const string Status = "situacao";
}
