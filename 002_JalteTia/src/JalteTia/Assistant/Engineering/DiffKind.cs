namespace JalteTia.Assistant.Engineering;

/// <summary>Classification of a diff line.</summary>
public enum DiffKind
{
    /// <summary>Unchanged line.</summary>
    Equal,

    /// <summary>Line removed (present only in the left).</summary>
    Removed,

    /// <summary>Line added (present only in the right).</summary>
    Added
}
