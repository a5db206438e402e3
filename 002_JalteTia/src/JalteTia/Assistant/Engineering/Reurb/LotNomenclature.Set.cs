using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>A REURB lot renamed (quadra and number) and, when asked, restyled: its record takes the
/// new name and its labels are drawn again.</summary>
internal static class LotNomenclatureSet
{
    extension(LotNomenclature)
    {
        /// <summary>Null when the lot was renamed and relabelled; otherwise why not (nothing changed then).</summary>
        public static string? Set(Document d, Transaction tr, ITextMeasurer measurer, Polyline lot, string quadra, string number,
            LotLabelStyle? labelStyle = null)
        {
            if (lot.GetAppData(LotRecord.AppName) is null) return Localization.StringTable.ReurbLotNotLabelled();
            var record = LotRecord.Of(lot);
            // The polyline is registered as modified before its app data is rewritten.
            tr.Modify(lot, null);
            lot.SetAppData(LotRecord.AppName, (record with
            {
                Quadra = quadra.Trim(),
                Number = number.Trim(),
                Style = labelStyle ?? record.Style,
            }).ToJson());
            var relabeled = LotLabeling.Update(d, tr, measurer, [lot], false);
            return relabeled.Any(r => r.Lot == lot) ? null : Localization.StringTable.ReurbLotNotRelabelled();
        }
    }
}
