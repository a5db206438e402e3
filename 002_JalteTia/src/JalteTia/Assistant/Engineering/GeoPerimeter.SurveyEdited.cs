using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
    /// <summary>A committed edit of a survey chain: the transaction, the session that made it and
    /// how many survey points it touched. The window offers to fold it back into the import script.</summary>
    public static event Action<Transaction, EditorSession, int>? SurveyEdited
    {
        add => surveyEdited += value;
        remove => surveyEdited -= value;
    }

    /// <summary>Raises <see cref="SurveyEdited"/> from a commit that rewrote survey-point records.</summary>
    private static void FollowSurvey(Transaction tr, EditorSession s)
    {
        int n = tr.TouchedEntities.OfType<Insert>().Count(i => i.GetAppData(PointSurvey.RecordName) is { } r
            && tr.Before(i)?.GetAppData(PointSurvey.RecordName) != r);
        if (n > 0) surveyEdited?.Invoke(tr, s, n);
    }
}
