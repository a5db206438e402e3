namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>App data key on the fills and hatches the lot tools paint over a lot.</summary>
public static class LotPaint
{
    public const string AppId = "UMB_LOTE_PINTURA";
}

/// <summary>App data key on an entity the lot tools tag with its role in the lot (front, side, label line).</summary>
public static class LotMark
{
    public const string RoleKey = "UMB_LOTE_PAPEL";
}
