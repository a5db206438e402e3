namespace JalteTia.App;

/// <summary>The kinds a <see cref="Controls.BrandIcon"/> draws (its <c>Kind</c> text).</summary>
internal static class BrandIconKind
{
    /// <summary>The application's own mark.</summary>
    public const string JalteTia = "app";
}
