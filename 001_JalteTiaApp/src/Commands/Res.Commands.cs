namespace JalteTia.App.Commands;

// Texts the vertex and division commands read that no table holds: each returns its own name; no text is decoded here.
internal static partial class Res
{
    public const string DxUpdateDivisionVerticesNone = nameof(DxUpdateDivisionVerticesNone);
    public const string DxVerticesPending = nameof(DxVerticesPending);
    public const string PromptAlignDistance = nameof(PromptAlignDistance);
    public const string PromptAlignReference = nameof(PromptAlignReference);
    public const string PromptAlignTarget = nameof(PromptAlignTarget);
    public const string PromptVertexType = nameof(PromptVertexType);

    public static string DxUpdateDivisionVerticesTagged(int count) => nameof(DxUpdateDivisionVerticesTagged);
}
