/*
 * Imports a spreadsheet chosen by the user into the current nucleus in two passes. The first pass
 * matches the sheet's headers to nucleus fields and compares its rows with the nucleus. It then
 * hands the comparison to the shared import helper. The second pass rereads the same file as
 * margin records and applies them to a copy of the nucleus. It stores that copy in a single
 * transaction.
 */
using AreaTracing;
using Localization;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

/// Importa uma planilha e aplica-a nas margens do núcleo
public sealed class ReurbSheetImportCommand : EditorCommand
{
 public override string Name      => StringTable.GetString842();
 public override string LocalName => StringTable.GetString844();
 public override string Description => StringTable.ReurbSheetImportDescription();

 public override async Task RunAsync(EditorSession s)
    {
        if (!await ReurbCommandHelpers.CheckNucleusAsync(s))
        {
            return;
        }
        var path = await TerrainFileInput.PathAsync(s, StringTable.ReurbSheetImportPrompt(), StringTable.TerrainFileFilter(), ReurbCommandHelpers.HeaderNames);
        var table = path == null ? null : ReurbCommandHelpers.ReadSheet(s, path);
        if (table == null)
            return;
        var map = ReurbFieldSheet.GuessMap(table.Headers);
        // A negative index means the field has no column. Rows can only be matched when the key
        // column or the General column was recognised.
        if (map[StringTable.ReurbFieldKey()] < 0 && map[StringTable.General()] < 0)
        {
            s.Ui.WriteLine(StringTable.NeedKeyOrDoc());
            return;
        }
        var (polyline, nucleus) = ReurbStore.Nucleus(s.Document)!.Value;
        var import = ReurbFieldSheet.Compare(s.Document, nucleus, table, map);
        await ReurbCommandHelpers.ImportSheetAsync(s, import, LocalName);
        // Errors of type InvalidOperationException or IOException in the second pass end the
        // command quietly. By then the first pass has already been imported.
        try
        {
            var record = ReurbSheets.Read(path, StringTable.ResolveText10775());
            // An empty header or an empty body means the file holds no margin records, so nothing
            // is applied.
            if (record.Headers.Count > 0 && record.Rows.Count > 0)
            {
                // Records go onto a clone so the stored nucleus changes only through the
                // transaction below.
                var copy = nucleus.Clone();
                var n = ReurbConfrontantSheet.Apply(copy, record);
                // The nucleus is written back only when at least one record was applied.
                if (n > 0)
                {
                    // The using declaration disposes the transaction at the end of the block. It
                    // is committed only once SetNucleus has returned.
                    using var tx = s.Document.StartTransaction(StringTable.ReurbSheetImportTx());
                    ReurbOps.SetNucleus(s.Document, tx, polyline, copy);
                    tx.Commit();
                    s.Ui.WriteLine(StringTable.ReurbSheetImportDone() + ReurbText.Done(n, StringTable.ReurbMarginRecord(), StringTable.ReurbRecordsBe()) + StringTable.GetString165());
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            return;   
        }
 }
}
