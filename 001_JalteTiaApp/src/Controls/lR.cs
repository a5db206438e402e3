namespace JalteTia.App.Controls;

// Hidden-string tables the external-reference rows read (no slice of them is in the source): each returns its own name; nothing is decoded here.
internal static class lR
{
    public const string dph = nameof(dph);
    public const string dqh = nameof(dqh);
    public const string dqr = nameof(dqr);
    public const string dri = nameof(dri);
}

internal static class Il
{
    public const string gIZ = nameof(gIZ);
    public const string gis = nameof(gis);
}
