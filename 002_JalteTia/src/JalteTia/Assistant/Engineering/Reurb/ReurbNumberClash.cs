namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>What to do with the lot that was already using the number.</summary>
public enum ReurbNumberClash
{
    /// <summary>The older lot goes to a suggested number and the imported one keeps its own.</summary>
    Renumber,

    /// <summary>The imported lot is numbered by the next one free.</summary>
    NextFree,

    /// <summary>The decision is left to the user, the lots sharing the number.</summary>
    Keep
}
