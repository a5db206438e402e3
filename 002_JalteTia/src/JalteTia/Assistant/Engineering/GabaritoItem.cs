namespace JalteTia.Assistant.Engineering;

/// <summary>Um item do gabarito.</summary>
public sealed record GabaritoItem(string Item, bool Ok, string Detail);
