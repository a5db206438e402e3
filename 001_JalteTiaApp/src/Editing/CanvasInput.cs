using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.App.Editing;

/// <summary>An input request together with the editor session it belongs to.</summary>
public sealed class CanvasInput(InputRequest request, EditorSession session)
{
    /// <summary>
    /// The session this request belongs to, so the request is handled in that session.
    /// </summary>
    public InputRequest Request { get; } = request;
    public EditorSession Session { get; } = session;
}
