using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace Subdivision2;

internal static partial class ReurbToolHandlers
{
    /// <summary>The closed lot at <paramref name="point"/>, as the lot pick of the commands finds it;
    /// where that pick tells the user and gives up, the tool refuses with the same text.</summary>
    internal static LotBoundaryResult FindBoundaryLot(Document document, Vector3d point, bool acceptAny)
    {
        var found = LotBoundary.Find(document, point, ReurbStore.BoundaryIgnoredLayers)
            ?? throw new ToolArgumentException("Não encontrei um lote fechado nesse ponto.");
        // acceptAny returns any boundary found, including between-region results and the nucleus
        // perimeter.
        if (acceptAny) return found;
        if (found.IsBetweenRegions) throw new ToolArgumentException(found.BetweenRegionsMessage);
        if (ReurbCommands.IsNucleusOutline(document, found))
            throw new ToolArgumentException("Clique dentro de uma quadra ou fora do núcleo; o perímetro urbano não é um lote.");
        return found;
    }
}
