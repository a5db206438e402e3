namespace JalteTia.Assistant.Engineering.Reurb;
/// <summary>Marco referido e nao encontrado.</summary>
public sealed record ReurbMissingMark(
    bool Perimeter, ulong Handle, int Side, string Kind, string Tip);
