namespace JalteTia.App.Controls;

// The route panel's display kinds that the surfaces panel shares (the panel itself is not in the source):
// each kind is its own name; no text is decoded here.
internal static class RoutePanel
{
    public const string KindTriangles = nameof(KindTriangles);
    public const string KindContours = nameof(KindContours);
    public const string KindBoth = nameof(KindBoth);
    public const string KindNothing = nameof(KindNothing);
}
