using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Lots;

/// <summary>
/// A lot's number as its number label shows it: editing the label renames the lot, so the lot's
/// record and the text stay the same.
/// </summary>
internal static class LotNomenclature
{
    /// <summary>
    /// When <paramref name="text"/> is the number label of a lot in the drawing, gives the lot and
    /// the label the number <paramref name="value"/> and returns true; otherwise changes nothing.
    /// </summary>
    public static Task<bool> TryEditNumberLabelAsync(EditorSession session, Transaction transaction, Text text, string value) =>
        Task.FromResult(Rename(session.Document, transaction, text, value));

    /// <summary>The lot-number row a number label adds to the properties palette of a session.</summary>
    public static IEnumerable<EditableProperty> Properties(EditorSession session, Text text) => Properties(session.Document, text);

    /// <summary>The lot-number row a number label adds to the properties palette.</summary>
    public static IEnumerable<EditableProperty> Properties(Document document, Text text)
    {
        if (LotOf(document, text) is null) yield break;
        yield return new EditableProperty(nameof(LotNomenclature), nameof(LotRecord.Number), text.Value, value =>
        {
            using Transaction transaction = document.StartTransaction(nameof(LotNomenclature));
            if (!Rename(document, transaction, text, value)) return nameof(LotNomenclature);
            transaction.Commit();
            return null!;
        });
    }

    private static Entity? LotOf(Document document, Text text) =>
        LotRecord.Label(text) is { } label && label.Kind == LotStrings.NumberKind()
            ? document.CurrentSpace.Entities.FirstOrDefault(e => e.Handle == label.Owner)
            : null;

    private static bool Rename(Document document, Transaction transaction, Text text, string value)
    {
        if (LotOf(document, text) is not { } lot) return false;
        LotRecord record = LotRecord.Of(lot);
        transaction.Modify(lot);
        lot.SetAppData(LotsArrangement.LotsAppDataKey, (record with { Number = value }).ToJson());
        transaction.Modify(text);
        text.Value = value;
        return true;
    }
}
