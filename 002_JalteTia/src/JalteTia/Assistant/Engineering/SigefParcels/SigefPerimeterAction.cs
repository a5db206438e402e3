namespace JalteTia.Assistant.Engineering.SigefParcels;

/// <summary>What import of some points does with an existing perimeter.</summary>
public enum SigefPerimeterAction
{
    /// <summary>
    /// Turns the parts already recorded into others, and the missing ones into new registrations.
    /// </summary>
    Complete,

    /// <summary>
    /// Discards the existing perimeter and replaces it with the imported one wholesale.
    /// </summary>
    Replace,

    /// <summary>
    /// Leaves the existing perimeter as it is: only the parcels are drawn.
    /// </summary>
    Keep
}
