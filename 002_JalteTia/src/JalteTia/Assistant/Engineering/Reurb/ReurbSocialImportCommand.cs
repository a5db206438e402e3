/*
 * Imports a social spreadsheet into the current nucleus by matching its columns to the fields
 * listed in ReurbFieldSheet.Fields. After the nucleus check and the file read, a first guess of
 * each field's column comes from the headers. When forms are available, the user confirms or
 * changes every guess in a tabbed form. Otherwise the guesses are used as they are. The final
 * field-to-column map drives ReurbFieldSheet.Compare, and the shared helper imports its result.
 */
using AreaTracing;
using Localization;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

/// Importa a planilha social para o núcleo
public sealed class ReurbSocialImportCommand : EditorCommand
{
 private const string UnmappedValue = "-1";

 public override string Name      => StringTable.GetString845();
 public override string LocalName => StringTable.GetString846();
 public override string Description => StringTable.ReurbSocialImportDescription();

 public override async Task RunAsync(EditorSession s)
    {
        if (!await ReurbCommandHelpers.CheckNucleusAsync(s))
        {
            return;
        }
        var path = await TerrainFileInput.PathAsync(s, StringTable.ReurbSocialImportPrompt(), StringTable.TerrainFileFilter(), ReurbCommandHelpers.HeaderNames);
        var table = path == null ? null : ReurbCommandHelpers.ReadSheet(s, path);
        if (table == null)
            return;
        var map = ReurbFieldSheet.GuessMap(table.Headers);
        // With a form, the user's choices replace the guessed map entirely. Without one, the
        // guessed map must already contain a General column.
        if (ReurbForms.Available(s))
        {
            // The first option lets any field be left without a column. The other options follow
            // in header order.
            var opcoes = new List<FormOption> { new(StringTable.Unmapped(), StringTable.UnmappedLabel()) };
            // Each option's key is the column index as invariant text, so a choice maps straight
            // back to an index. For headers ["Nome", "", "CPF"] the keys are "0", "1" and "2". The
            // blank header gets Column() plus ReurbSheets.ColumnName(1) as its label.
            opcoes.AddRange(table.Headers.Select((v, i) => new FormOption(i.ToString(System.Globalization.CultureInfo.InvariantCulture), v.Length > 0 ? v : StringTable.Column() + ReurbSheets.ColumnName(i))));
            // Each choice field is preselected with its guessed index, and the tab and section
            // come from LookupLabelPair. Validation refuses to accept the form while the General
            // field is still unmapped.
            var v = await s.Ui.ShowFormAsync(new FormRequest
 {Name =  StringTable.ReurbSocialImportFormName(), Title =  StringTable.ReurbSocialImportFormTitle(), HelpCommand =  LocalName, AcceptLabel =  StringTable.ReurbSocialImportAccept(), Intro =  StringTable.ReurbSocialImportFormIntro(), Width = 600, Height = 520, LabelWidth = 110, RowSpacing = 4, InitialTab =  StringTable.General(), Tabs = new[]
 {new FormOption(StringTable.General(), StringTable.ReurbTabGeneral()), new FormOption(StringTable.Documents(), StringTable.ReurbTabDocuments()), new FormOption(StringTable.HomeTabBoundary(), StringTable.ResolveText10938()), new FormOption(StringTable.Nominative(), StringTable.ResolveText10939())}
,
 Fields = new List<FormField>
 {
 new FormField{Key =  StringTable.PathKey(), Label =  StringTable.File(), Kind = FormFieldKind.Info, Tab =  StringTable.General(), Section =  StringTable.ResourceText12763(), Value = Path.GetFileName(path) + StringTable.GetString167() + ReurbText.Done(table.Rows.Count, StringTable.Read(), StringTable.ReurbRecords()) + StringTable.GetString323() + ReurbText.Done(table.Headers.Count, StringTable.SelectedColumn(), StringTable.Columns())},
  }
.Concat(ReurbFieldSheet.Fields.Select(d => new FormField
 {Key = d.Key, Label = ReurbCommandHelpers.CapitalizeAfterPrefix(d.Title), Kind = FormFieldKind.Choice, Value = map[d.Key].ToString(System.Globalization.CultureInfo.InvariantCulture), Options = opcoes, Width = 300, Tab = ReurbCommandHelpers.LookupLabelPair(d.Key).Item1, Section = ReurbCommandHelpers.LookupLabelPair(d.Key).Item2, Tip = StringTable.ReurbSocialImportFormField() + d.Title}
 )).ToList() ,
 Validate = d => d.Text(StringTable.General()) == StringTable.Unmapped() ? StringTable.ReurbSocialImportNeedOne() : null}
 );
 // A null result means the form was cancelled, so nothing is imported.
 if (v == null)
 return;
 // Every field's choice text is parsed back to a column index. Text that does not parse as an
 // integer becomes -1, the same no-column marker the guessed map uses.
 map = ReurbFieldSheet.Fields.ToDictionary(d => d.Key, d => int.TryParse(v.Text(d.Key), out var i) ? i : -1);
 }
 else
 if (map[StringTable.General()]<0)
 {s.Ui.WriteLine(StringTable.TagColumnRequired());
 return;}
 // Item2 of the stored pair is the nucleus itself, and the comparison reads it from the document
 // only now.
 var import = ReurbFieldSheet.Compare(s.Document, ReurbStore.Nucleus(s.Document)!.Value.Item2, table, map);
 await ReurbCommandHelpers.ImportSheetAsync(s, import, LocalName);
 }
}
