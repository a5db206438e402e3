namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The REURB board's modes for the modality new lots start with.</summary>
public static class ReurbBoard
{
    /// <summary>
    /// A nucleus of specific interest (REURB-E) hands its own modality to the lots it registers;
    /// any other nucleus starts them at the first lot modality (REURB-S).
    /// </summary>
    public const string ModeCustomized = ReurbLists.ModalitySpecific;
}
