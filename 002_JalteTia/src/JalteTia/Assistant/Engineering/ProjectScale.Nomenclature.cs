using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering;

/// <summary>The lot nomenclature follows a new project scale: every labelled lot whose record holds
/// another scale takes the new one and is labelled again.</summary>
internal static class LotNomenclatureScale
{
    extension(LotNomenclature)
    {
        /// <summary>Returns how many lots took the scale.</summary>
        public static int Rescale(Document d, Transaction tr, ITextMeasurer measurer, int scale)
        {
            var changed = new List<JalteTia.Core.Entities.Polyline>();
            foreach (var (lot, record) in LotLabeling.Labeled(d).ToList())
            {
                if (record.PlotScale == scale) continue;
                // The polyline is registered as modified before its app data is rewritten.
                tr.Modify(lot, null);
                lot.SetAppData(LotRecord.AppName, (record with { PlotScale = scale }).ToJson());
                changed.Add(lot);
            }
            if (changed.Count > 0) LotLabeling.Update(d, tr, measurer, changed, false);
            return changed.Count;
        }
    }
}
