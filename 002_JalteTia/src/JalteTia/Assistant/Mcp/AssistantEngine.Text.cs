using System.Text;

namespace JalteTia.Assistant.Mcp;

public sealed partial class AssistantEngine
{
    /// <summary>One line of at most <paramref name="max"/> characters: runs of white space become one
    /// space, and a longer text is cut with an ellipsis.</summary>
    public static string CollapseAndTruncate(string? text, int max)
    {
        var sb = new StringBuilder();
        foreach (var ch in (text ?? string.Empty).Trim())
        {
            if (char.IsWhiteSpace(ch))
            {
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            }
            else sb.Append(ch);
        }
        return sb.Length <= max ? sb.ToString() : sb.ToString(0, Math.Max(0, max - 1)) + "…";
    }
}
