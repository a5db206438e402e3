using System.Globalization;
using System.Runtime.CompilerServices;

namespace Schemas;

/// <summary>The helpers the generated regex runners of this folder call (what the regex source
/// generator emits beside them).</summary>
internal static class RegexHelpers
{
    /// <summary>The process-wide match timeout (REGEX_DEFAULT_MATCH_TIMEOUT), or infinite.</summary>
    internal static readonly TimeSpan DefaultTimeout =
        AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Timeout.InfiniteTimeSpan;

    internal static readonly bool HasTimeout = DefaultTimeout != Timeout.InfiniteTimeSpan;

    /// <summary>Whether a word boundary lies at <paramref name="index"/>.</summary>
    internal static bool IsBoundary(ReadOnlySpan<char> inputSpan, int index)
    {
        int indexMinus1 = index - 1;
        return ((uint)indexMinus1 < (uint)inputSpan.Length && IsBoundaryWordChar(inputSpan[indexMinus1])) !=
               ((uint)index < (uint)inputSpan.Length && IsBoundaryWordChar(inputSpan[index]));

        static bool IsBoundaryWordChar(char ch) => IsWordChar(ch) || ch == '\u200D' || ch == '\u200C';
    }

    internal static bool IsWordChar(char ch)
    {
        if (char.IsLetterOrDigit(ch) || ch == '_') return true;
        var category = CharUnicodeInfo.GetUnicodeCategory(ch);
        return category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.ConnectorPunctuation or UnicodeCategory.LetterNumber or UnicodeCategory.EnclosingMark;
    }

    /// <summary>Index of the first white-space character, or -1.</summary>
    internal static int IndexOfAnyWhiteSpace(ReadOnlySpan<char> span)
    {
        for (int i = 0; i < span.Length; i++)
            if (char.IsWhiteSpace(span[i])) return i;
        return -1;
    }

    /// <summary>Pushes one value on the backtracking stack, growing it when full.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void StackPush(ref int[] stack, ref int pos, int arg0)
    {
        if ((uint)pos < (uint)stack.Length) stack[pos++] = arg0;
        else
        {
            Array.Resize(ref stack, pos * 2);
            stack[pos++] = arg0;
        }
    }

    /// <summary>Pushes two values on the backtracking stack.</summary>
    internal static void StackPush(ref int[] stack, ref int pos, int arg0, int arg1)
    {
        StackPush(ref stack, ref pos, arg0);
        StackPush(ref stack, ref pos, arg1);
    }
}
