using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>Work done inside a transaction as one batch.</summary>
internal static class TransactionBatch
{
    /// <summary>Runs <paramref name="work"/>, whose edits go through <paramref name="transaction"/>, and returns its result.</summary>
    public static T Batch<T>(this Transaction transaction, Document document, Func<T> work) => work();
}
