namespace JalteTia.App;

// Names the main window reads that no table holds: each returns its own name (a keyed lookup returns its key); no text is decoded here.
internal static partial class AppEventBus
{
    public const string SelectionChanged = nameof(SelectionChanged);
    public const string WindowHideRequested = nameof(WindowHideRequested);
    public const string WindowShowRequested = nameof(WindowShowRequested);
}
