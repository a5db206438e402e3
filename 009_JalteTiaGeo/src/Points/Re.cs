namespace JalteTia.Geo.Points;

/// <summary>Texts of the point checks, by group. Each text reads as its own name.</summary>
internal static class Re
{
    private static readonly PointTexts pts = new();

    /// <summary>The texts of the point checks.</summary>
    public static PointTexts Pts() => pts;

    internal sealed class PointTexts
    {
        public string SymbolBlocking() => nameof(SymbolBlocking);
        public string SymbolConfirm() => nameof(SymbolConfirm);
        public string KindInvalid() => nameof(KindInvalid);
        public string KindDuplicate() => nameof(KindDuplicate);
        public string KindZone() => nameof(KindZone);
        public string KindAbsurd() => nameof(KindAbsurd);
        public string KindOutlier() => nameof(KindOutlier);
        public string Precision() => nameof(Precision);
        public string KindProject() => nameof(KindProject);
    }
}
