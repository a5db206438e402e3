using Localization;
using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Uma área complementar à disposição do roteiro de memorial: a polilinha do documento e os
/// dados conferidos com ela, com a informação do trecho quando a área forma uma via.
/// </summary>
public sealed record ReurbArea(Polyline Polyline, ReurbAreaData Data)
{
    /// <summary>A informação deste trecho na via quando ele a forma; <c>null</c> quando não.</summary>
    public ReurbSegmentInfo? Segment { get; init; }

    /// <summary>Se o tipo da área é o de via pública.</summary>
    public bool IsStreet => Data.Kind == StringTable.StreetKind();

    /// <summary>A interseção com outra rua; false em todos os outros tipos.</summary>
    public bool IsCrossing => IsStreet && Data.Crossing == true;

    /// <summary>
    /// O nome da área quando preenchido; senão, o rótulo do seu tipo.
    /// </summary>
    public string StreetName => Data.Name.Trim().Length > 0
        ? Data.Name.Trim()
        : ReurbLists.Label(ReurbLists.AreaKinds, Data.Kind);

    /// <summary>
    /// O nome da área, seguido do nome do trecho quando a via tem mais de um.
    /// </summary>
    public string Title
    {
        get
        {
            ReurbSegmentInfo? segment = Segment;
            // A segment count of 0 or 1 means the via is not split, so the segment name is left
            // off.
            return segment is null || segment.Count <= 1 ? StreetName : StreetName + StringTable.NamePart() + segment.Name;
        }
    }
}
