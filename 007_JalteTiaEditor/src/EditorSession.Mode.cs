namespace JalteTia.Editor;

/// <summary>What the session waits for from the operator.</summary>
public enum EditorMode
{
    None,
    PickingObject,
}

partial class EditorSession
{
    /// <summary>What the session waits for, as the host set it.</summary>
    public EditorMode Mode { get; private set; }

    public void SetMode(EditorMode mode) => Mode = mode;
}
