namespace JalteTia.App.Dialogs;

// UI: keys the dialogs read that no table holds; each is its own name (nothing is decoded here).
internal static class UI
{
    public const string Card_Selected = nameof(Card_Selected);
}
