using ACadSharp.Tables;
using JalteTia.Core.Model;

namespace CadConversion;

internal sealed partial class DrawingConverter
{
    /// <summary>Sets or clears one flag of a flag enum.</summary>
    private static T ApplyFlagGroup<T>(T flags, T flag, bool on) where T : struct, Enum
    {
        long value = Convert.ToInt64(flags);
        long bit = Convert.ToInt64(flag);
        return (T)Enum.ToObject(typeof(T), on ? value | bit : value & ~bit);
    }

    /// <summary>
    /// State of one save shared by its steps: the model-space record, whether a paper layout was
    /// active, and which other blocks need their draw order rebuilt.
    /// </summary>
    private sealed class BlockRecordFilter
    {
        public DrawingConverter Owner;
        public BlockRecord BlockRecord;
        public bool ShowModelSpaceFlag;

        /// <summary>A block other than model space that has sort keys or a draw-order table.</summary>
        public bool IsOtherSortedBlock((BlockDefinition, BlockRecord) pair) =>
            !ReferenceEquals(pair.Item2, BlockRecord) && (pair.Item1.SortKeys.Count > 0 || pair.Item2.SortEntitiesTable != null);

        /// <summary>The header shows model space unless a paper layout was active.</summary>
        public void ApplyModelSpaceVisibility() => Owner.cadDocument.Header.ShowModelSpace = !ShowModelSpaceFlag;
    }
}
