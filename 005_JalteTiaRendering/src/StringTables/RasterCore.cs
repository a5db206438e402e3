namespace JalteTia.Rendering;

/// <summary>Raster and plot-file texts; no table holds them, so each returns its own name.</summary>
internal static class RasterCore
{
    internal static class Panel
    {
        internal static class Raster
        {
            public static string DefaultStem => nameof(DefaultStem);
            public static string InvalidFormat => nameof(InvalidFormat);
            public static string CodecFailed => nameof(CodecFailed);
        }
    }
}
