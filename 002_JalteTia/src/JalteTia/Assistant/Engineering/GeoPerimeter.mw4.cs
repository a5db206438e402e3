using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
    /// <summary>A committed edit of a survey chain: the transaction, the session that made it and
    /// how many survey points it touched. The window offers to fold it back into the import script.</summary>
    public static event Action<Transaction, EditorSession, int>? SurveyEdited;

}
