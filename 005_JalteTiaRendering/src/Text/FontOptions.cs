/*
 * Holds font settings: an alternate shape font and a fallback family taken from fa.gx when
 * constructed, an embedded stroke-font flag that starts true, and three initially empty search
 * path lists.
 */
namespace JalteTia.Rendering.Text;

public sealed class FontOptions
{
    public string AlternateShx { get; set; } = fa.gx.bc();

    public bool UseEmbeddedStrokeFont { get; set; } = true;
    public string FallbackFamily { get; set; } = fa.gx.bD();

    public System.Collections.Generic.List<string> ShxSearchPaths { get; } = new();
    public System.Collections.Generic.List<string> ShapeSearchPaths { get; } = new();
    public System.Collections.Generic.List<string> TrueTypeSearchPaths { get; } = new();
}
