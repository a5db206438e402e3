namespace JalteTia.App;

// Command names the main window's buttons submit that no table holds: each returns its own name; no text is decoded here.
internal static partial class Command
{
    public const string BlockEdit = nameof(BlockEdit);
    public const string Leader = nameof(Leader);
    public const string MText = nameof(MText);
    public const string Plot = nameof(Plot);
    public const string TrimCommand = nameof(TrimCommand);
}
