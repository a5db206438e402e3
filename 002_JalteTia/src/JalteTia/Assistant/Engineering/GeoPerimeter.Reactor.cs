using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
    private static int reactorRegistered;

    /// <summary>
    /// Hooks the perimeter's followers into every commit, once per process: the gleba layers, the
    /// text styles, the tables, the property blocks, the label leaders and the sheet's masks, blocks,
    /// details and views, the texts linked to the glebas (vertex ids, card neighbours), and the
    /// survey-edit notice.
    /// </summary>
    public static void EnsureReactor()
    {
        // The exchange makes registration happen once even when called from several threads.
        if (Interlocked.Exchange(ref reactorRegistered, 1) != 0) return;
        EditorSession.Committing += GeoGlebaLayers.Follow;
        EditorSession.Committing += GeoTextStyles.Follow;
        EditorSession.Committing += GeoAnalyticTable.Follow;
        EditorSession.Committing += GeoPropertyFill.Follow;
        EditorSession.Committing += GeoPropertyInfo.Follow;
        EditorSession.Committing += LabelLeaders.Follow;
        EditorSession.Committing += GeoSheetMasks.Follow;
        EditorSession.Committing += GeoSheetBlocks.Follow;
        EditorSession.Committing += GeoSheetDetails.Follow;
        EditorSession.Committing += GeoSheet.Follow;
        EditorSession.Committing += LinkedTexts.Follow;
        EditorSession.Committing += FollowSurvey;
    }
}
