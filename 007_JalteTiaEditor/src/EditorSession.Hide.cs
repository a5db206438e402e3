using JalteTia.Core.Entities;

namespace JalteTia.Editor;

public sealed partial class EditorSession
{
    /// <summary>Hides what the session marks on the canvas for the running prompt: the highlight and the start mark.</summary>
    public void Hide()
    {
        ui.Highlight(Array.Empty<Entity>());
        ui.ShowStartMark(null);
    }
}
