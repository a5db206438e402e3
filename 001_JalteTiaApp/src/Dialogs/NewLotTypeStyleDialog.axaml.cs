/*
 * Declares an immutable record holding a flag, an optional color string and an integer index,
 * compared by value.
 */
namespace JalteTia.App.Dialogs;

public sealed record LotStyleExtras(bool QuadraNames, string? Color, int ColorIndex);
