using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Records in a transaction the drawing-level additions (layers, blocks, styles, line types) that
/// some work makes, so undo removes them with the rest of the command.
/// </summary>
internal static class DocumentChanges
{
    public static T Track<T>(Transaction transaction, Document document, Func<T> work)
    {
        var layers = document.Layers.ToList();
        var blocks = document.Blocks.ToList();
        var textStyles = document.TextStyles.ToList();
        var lineTypes = document.LineTypes.ToList();
        var dimensionStyles = document.DimensionStyles.ToList();
        T result = work();
        Record(transaction, document.Layers, layers);
        Record(transaction, document.Blocks, blocks);
        Record(transaction, document.TextStyles, textStyles);
        Record(transaction, document.LineTypes, lineTypes);
        Record(transaction, document.DimensionStyles, dimensionStyles);
        return result;
    }

    private static void Record<T>(Transaction transaction, NamedCollection<T> table, List<T> before) where T : class
    {
        var added = table.Except(before, ReferenceEqualityComparer.Instance).Cast<T>().ToList();
        if (added.Count == 0) return;
        transaction.Record(
            () => { foreach (T item in added) table.Remove(item); },
            () => { foreach (T item in added) table.Add(item); });
    }
}

/// <summary>Values of DIMASSOC.</summary>
internal static class AssociativeDimensions
{
    public const int Exploded = 0;
    public const int NonAssociative = 1;
    public const int Linked = 2;
}

/// <summary>Dimension variable names the commands set by meaning.</summary>
internal static class DimVar
{
    public const string TextHorizontalPlacement = "DIMJUST";
}
