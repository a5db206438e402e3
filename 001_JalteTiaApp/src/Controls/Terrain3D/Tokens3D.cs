namespace JalteTia.App.Controls.Terrain3D;

/// <summary>The theme resource keys the 3D overlays read their brushes from (each falls back to a fixed brush when the theme lacks it).</summary>
internal static class Tokens3D
{
    public const string Accent = nameof(Accent);
    public const string Ink = nameof(Ink);
    public const string Panel = nameof(Panel);
}
