/*
 * Builds the confirmation form for importing queried areas and turns its saved answers back into
 * import options. Confirm adds an info row per area and, for areas already in the drawing, a
 * keep-or-update choice keyed by the area's index. It then adds the recording mode, an optional
 * perimeter choice, an optional themes field, the system note and an optional zone conversion.
 * Options, Themes and the form's Validate read the answers back by the same keys, so plan.Areas
 * must keep its order between Confirm and Options.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Editor.Input;
using JalteTia.Geo.Areas;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// CONSULTARAREAS's confirmation: one row per area (with its computed-vs-declared note),
/// the recording mode and the perimeter question.
/// </summary>
public static class AreaImportForms
{
    public const string FormName = "ConsultarAreasImportar";
    /// <summary>
    /// Prefixes of the per-area row key and the keep-or-update choice key, each followed by the
    /// area's index; Confirm and Options build these keys from literals that match these values.
    /// </summary>
    public const string AreaPrefix = "a";
    public const string RepeatPrefix = "r";
    public const string AlreadyThere = "Já está no desenho";
    /// <summary>
    /// Matches the literal key that Themes and Confirm use for the themes checklist.
    /// </summary>
    public const string ThemesKey = "temas";
    public const string ConsultCommandName = "CONSULTARAREAS";

    public static IReadOnlyList<FormOption> Modes { get; } = new[]
    {
        new FormOption("Referencia", "Por feição — o que a camada mostrar"),
        new FormOption("Confrontante", "Ficha do confrontante (proprietário)"),
        new FormOption("Imovel", "Ficha do imóvel (matrícula, localização, endereço)"),
    };

    /// <summary>
    /// Options compares answers against the "Manter" key, so renaming it changes which existing
    /// areas are skipped.
    /// </summary>
    private static readonly FormOption[] Existing =
    {
        new("Manter", "Manter como está no desenho"),
        new("Atualizar", "Atualizar com o levantamento"),
    };

    private static readonly FormOption[] PerimeterChoice =
    {
        new("Criar", "Criar o perímetro da área selecionada"),
        new("Ignorar", "Não importar o perímetro"),
    };

    /// <summary>The chosen theme ids, in picker order. Unknown ids are dropped.</summary>
    public static IReadOnlyList<string> Themes(FormValues v)
        => new List<string>(v.Text("temas").Split('\n',
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Where(d => AreaCatalog.Theme(d) is not null));

    /// <summary>
    /// Themes preselects the themes checklist, keeping only ids the catalog knows; offerThemes must
    /// be true for any themes field to appear.
    /// </summary>
    public static FormRequest Confirm(AreaImportPlan plan, System.Collections.Generic.IReadOnlyCollection<string>? themes = null, bool offerThemes = false)
    {
        var fields = new List<FormField>();
        // Only the first 60 areas get rows, indexes 0 to 59, while Validate and Options still walk
        // every area in plan.Areas.
        for (var i = 0; i < plan.Areas.Count && i < 60; i++)
        {
            var a = plan.Areas[i];
            var key = i.ToString(CultureInfo.InvariantCulture);
            // A null difference yields "sem área declarada". An absolute value below 0.0005 reads
            // as equal. Otherwise it is printed with pt-BR formatting and up to four decimals, so
            // -1.23456 becomes "diferença de 1,2346% da declarada".
            var diff = AreaImport.DifferencePercent(a.Feature);
            fields.Add(new FormField
            {
                Key = "a" + key, Label = (i + 1).ToString(CultureInfo.InvariantCulture) + " — ",
                Kind = FormFieldKind.Info, Section = "Áreas", Value = a.Row,
                Tip = a.Layer.Name + " · " + a.Feature.Code,
                Note = "Calculada: " + AreaImport.Hectares(a.Feature.ComputedAreaHa)
                    + (diff is { } d
                        ? " · " + (System.Math.Abs(d) < 0.0005
                            ? "igual à declarada"
                            : "diferença de " + System.Math.Abs(d).ToString("0.####", CultureInfo.GetCultureInfo("pt-BR")) + "% da declarada")
                        : " — sem área declarada"),
            });
            // The choice defaults to Manter, so an existing area is skipped by Options unless the
            // user picks Atualizar.
            if (a.Existing)
            {
                fields.Add(new FormField
                {
                    Key = "r" + key, Label = AlreadyThere, Kind = FormFieldKind.Choice,
                    Section = "Áreas", Options = Existing, Value = "Manter",
                    Width = 150, Indent = true, Note = "a área calculada diverge da declarada", NoteWarning = true,
                });
            }
        }

        // The default Referencia has no arm of its own in Options and maps to Reference through
        // the default arm, as does any unknown answer.
        fields.Add(new FormField
        {
            Key = "mode", Label = "Gravar como", Kind = FormFieldKind.Choice, Section = "Gravar como",
            Options = Modes, Value = Modes[0].Key, Width = 420,
            Tip = "Medir distâncias e azimutes não depende desse campo.",
        });
        // When this field is absent, Options still maps any answer other than Ignorar to Complete.
        if (plan.HasPerimeter)
        {
            fields.Add(new FormField
            {
                Key = "perimeter", Label = "Polígono aberto", Kind = FormFieldKind.Choice,
                Section = "Gravar como", Options = PerimeterChoice, Value = "Criar",
                EnabledBy = "mode", Width = 300,
            });
        }

        // Counts only areas whose layer id is "Limite". Up to 10 of them get a checklist and more
        // get a warning info row under a different key, which Themes does not read.
        var nTemas = plan.Areas.Count(d => d.Layer.Id == "Limite");
        if (offerThemes && nTemas > 0)
        {
            fields.Add(nTemas <= 10
                ? new FormField
                {
                    Key = "temas", Label = "Temas", Kind = FormFieldKind.Check, Section = "Temas",
                    Options = AreaCatalog.Themes.Themes.Select(d => new FormOption(d.Id, d.Name)).ToArray(),
                    Value = string.Join('\n', (themes ?? System.Array.Empty<string>()).Where(t => AreaCatalog.Theme(t) is not null)),
                    Tip = "Quando o desenho está em branco, o modelo aplica estes temas na listagem inicial do seletor. Marque quantos quiser.",
                    Note = "O memorial e o título citam o que está escolhido.",
                }
                : new FormField
                {
                    Key = "temas-info", Label = "Temas", Kind = FormFieldKind.Info, Section = "Temas",
                    NoteWarning = true,
                    Value = AreaThemeImport.TooMany
                        + " A nota do desenho em branco cita apenas temas dos que têm nas chaves do catálogo — este não conta.",
                });
        }

        // The note is flagged as a warning exactly when a zone conversion is needed.
        fields.Add(new FormField
        {
            Key = "note", Label = "Antes de gravar", Kind = FormFieldKind.Info, Section = "Antes de gravar",
            Value = plan.SystemNote, NoteWarning = plan.NeedsZone,
        });
        if (plan.NeedsZone)
        {
            // The default falls back to 31983 when the plan carries no Epsg.
            fields.Add(new FormField
            {
                Key = "zona", Label = "Converter para", Kind = FormFieldKind.Choice, Section = "Antes de gravar",
                Options = SigefParcels.SigefParcelForms.Zones, Width = 220,
                Value = (plan.Epsg ?? 31983).ToString(CultureInfo.InvariantCulture),
                Tip = "Os guias vêm em graus (WGS 84).",
            });
        }

        // Validate rejects Imovel unless exactly one area will be imported, counting new areas
        // plus existing ones not set to Manter. Example: two new areas and one existing set to
        // Manter count 2 and are rejected.
        return new FormRequest
        {
            Name = FormName, Title = "Importar áreas da consulta", HelpCommand = "Ajuda.Comandos",
            AcceptLabel = "Importar", Intro = "Confirme antes de gravar — nada é criado ainda.",
            Width = 640, ScrollHeight = 420, RowSpacing = 4,
            Fields = fields,
            Validate = v => v.Text("mode") == "Imovel"
                    && plan.Areas.Where((a, i) => !a.Existing
                        || v.Text("r" + i.ToString(CultureInfo.InvariantCulture)) != "Manter").Count() != 1
                ? "A ficha do imóvel serve a uma área — marque uma só."
                : null,
        };
    }

    /// <summary>The modes and the areas to skip (those already in the drawing set to the first choice) from a saved answer.</summary>
    public static AreaImportOptions Options(AreaImportPlan plan, FormValues v) => new()
    {
        Mode = v.Text("mode") switch { "Imovel" => AreaImportMode.Imovel, "Confrontante" => AreaImportMode.Confrontante, _ => AreaImportMode.Reference },
        Perimeter = v.Text("perimeter") == "Ignorar" ? SigefParcels.SigefPerimeterAction.Keep : SigefParcels.SigefPerimeterAction.Complete,
        Skip = plan.Areas.Where((a, i) => a.Existing
                && v.Text("r" + i.ToString(CultureInfo.InvariantCulture)) == "Manter")
            .Select(a => a.Feature.Key).ToHashSet(System.StringComparer.Ordinal),
    };
}
