using JalteTia.App.Controls;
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

    /// <summary>The canvas this prompt was handed to; null for the empty capture.</summary>
    internal CadCanvas? Canvas { get; set; }

    /// <summary>The prompt a canvas holds now (the last one begun and not yet ended).</summary>
    internal static CanvasInput? Current { get; set; }

    /// <summary>Takes the prompt in progress, so a transparent command can borrow the canvas and give it back; with none, an empty capture.</summary>
    public static CanvasInput Capture() => Current ?? new CanvasInput(null!, null!);

    /// <summary>Hands the captured prompt back to its canvas; the empty capture does nothing.</summary>
    public void Restore() => Canvas?.BeginInput(this);
}
