using JalteTia.Assistant.Engineering;

namespace JalteTia.App;

/// <summary>The confrontant card commands' messages and undo name; a message holds its own name.</summary>
internal static class Cmd
{
    public const string GeoEditBad = nameof(GeoEditBad);
    public const string GeoEditNone = nameof(GeoEditNone);
    public const string Undo = GeoConfrontanteCard.UndoName;
}
