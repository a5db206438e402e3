namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbDocBuilder
{
    /// <summary>Whether the drawing holds a REURB nucleus (without one no REURB document is built).</summary>
    public static bool HasNucleus(JalteTia.Core.Model.Document d) => ReurbStore.Nucleus(d) is not null;
}
