using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>Undoable changes to a drawing's named tables (styles, blocks and the like).</summary>
internal static class TransactionTables
{
    /// <summary>Adds <paramref name="item"/> to <paramref name="table"/>; undo takes it out again.</summary>
    public static T Add<T>(Transaction transaction, NamedCollection<T> table, T item) where T : class
    {
        table.Add(item);
        transaction.Record(() => table.Remove(item), () => table.Add(item));
        return item;
    }

    /// <summary>Takes <paramref name="item"/> out of <paramref name="table"/>; undo puts it back.</summary>
    public static void Remove<T>(Transaction transaction, NamedCollection<T> table, T item) where T : class
    {
        table.Remove(item);
        transaction.Record(() => table.Add(item), () => table.Remove(item));
    }

    /// <summary>The block definitions an entity refers to directly (a block reference's block, a dimension's block).</summary>
    public static IEnumerable<BlockDefinition> BlocksOf(Entity entity) => entity switch
    {
        Insert { Block: { } block } => [block],
        Dimension { Block: { } block } => [block],
        _ => [],
    };
}

/// <summary>Work done inside a transaction as one batch.</summary>
internal static class TransactionBatch
{
    /// <summary>Runs <paramref name="work"/>, whose edits go through <paramref name="transaction"/>, and returns its result.</summary>
    public static T Batch<T>(this Transaction transaction, Document document, Func<T> work) => work();
}
