namespace cc;

/// <summary>
/// The part's hidden-string table. Its data is not in the source: each getter the callers use
/// returns its own name.
/// </summary>
internal static class db
{
    internal static string CW() => nameof(CW);
    internal static string Cw() => nameof(Cw);
    internal static string bC() => nameof(bC);
    internal static string bD() => nameof(bD);
    internal static string bF() => nameof(bF);
    internal static string bc() => nameof(bc);
    internal static string bd() => nameof(bd);
    internal static string be() => nameof(be);
    internal static string bg() => nameof(bg);
}
