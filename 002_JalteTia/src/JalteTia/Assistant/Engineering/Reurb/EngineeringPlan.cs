using StringTable = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering;

/// <summary>The names of the engineering features that <see cref="EngineeringSeal.Require"/> puts in its refusal.</summary>
public static class EngineeringPlan
{
    /// <summary>The REURB document package (memorials, plans and their drawings).</summary>
    public static string Dwg => StringTable.EngineeringPlanDwg();
}
