/*
 * Builds the form requests the editor shows for terrain surfaces (create, properties, raster DEM
 * import), for profile and section views and for volume calculations, and reads the submitted
 * values back into immutable definitions. Each builder returns a FormRequest whose fields carry
 * string keys, and the matching Read method looks up those same keys on FormValues, so a key
 * changed on one side must change on the other. Shared helper pairs (SourceFields/ReadSource,
 * StyleFields/ReadStyle, ReferenceFields/ReadReference) are reused by several forms. Read methods
 * start from a default or existing definition and derive a new one with `with`, returning the
 * input instance where nothing changed. EditAsync shows the properties form inside one
 * transaction, saves live edits as the user works, then commits or aborts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using StringTable = Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Formulários de superfícies, MDT, perfil e volumes.
/// </summary>
public static class TerrainForms
{
    /// <summary>
    /// Fixed en-US culture so counts and sizes print the same on every machine, whatever the local
    /// number format.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Há interface (caixas de diálogo nativas)?</summary>
    public static bool Available(JalteTia.Editor.EditorSession s) => s.UseDialogs && s.Ui.HasFormDialog;

    /// <summary>Proveniência dos pontos para exibição no formulário.</summary>
    private static string SourceMode(JalteTia.Core.Terrain.TerrainPointSource p) => p.Handles.Count > 0
        ? TerrainForms.SourceSelection
        : p.Groups.Any(static g => g != StringTable.ByR()) ? TerrainForms.SourceGroups :
         p.Codes.Count > 0 || p.ExcludeCodes.Count > 0 ? TerrainForms.SourceCodes : p.Layers.Count > 0 ? TerrainForms.SourceLayers : TerrainForms.SourceAll;

    /// <summary>Campos de Fonte dos pontos (grupos, códigos ou camadas).</summary>
    private static IEnumerable<JalteTia.Editor.Input.FormField> SourceFields(
        JalteTia.Core.Model.Document d, JalteTia.Core.Terrain.TerrainPointSource p, string tab, string section)
    {
        // SourceMode picks the mode by precedence: any handles give selection, then any group
        // other than the StringTable.ByR() entry gives groups, then any include or exclude code
        // gives codes, then any layer gives layers, else all. Example: Groups = [ByR value] with
        // no codes or layers yields SourceAll.
        string mode = TerrainForms.SourceMode(p);
        // The four fixed modes are always offered; their keys are the SourceAll..SourceLayers
        // constants, which are also the EnabledBy targets of the fields below.
        List<JalteTia.Editor.Input.FormOption> modes =
        [
            new JalteTia.Editor.Input.FormOption(TerrainForms.SourceAll, StringTable.CachedString16432()),
            new JalteTia.Editor.Input.FormOption(TerrainForms.SourceGroups, "Grupos"),
            new JalteTia.Editor.Input.FormOption(TerrainForms.SourceCodes, StringTable.CachedString16434()),
            new JalteTia.Editor.Input.FormOption(TerrainForms.SourceLayers, StringTable.CachedString16435())
        ];
        // The selection option exists only when the source already holds handles, so an existing
        // selection can be kept but a new one cannot be chosen here; its label embeds the handle
        // count.
        if (mode == TerrainForms.SourceSelection)
            modes.Add(new JalteTia.Editor.Input.FormOption(TerrainForms.SourceSelection,
                StringTable.GetString11132() + p.Handles.Count.ToString(StringTable.aqP(), TerrainForms.Culture) + StringTable.CachedString16436()));

        // The "fonte" choice drives which of the following fields are enabled, through their
        // EnabledBy expressions, and ReadSource switches on its value.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "fonte",
            Label = StringTable.GetString225(),
            Kind = JalteTia.Editor.Input.FormFieldKind.Choice,
            Value = mode,
            Options = modes,
            Tab = tab,
            Section = section,
            Tip = "Escolha uma fonte. Grupos e códigos são processados pelo servidor; nuvem de pontos importada só fica disponível · Cada origem usa o CRS do próprio arquivo."
        };

        // Multi-choice value is the newline-joined list of selected groups, leaving out the ByR
        // entry; options list every group of the document except the one flagged IsAll.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = TerrainForms.SourceGroups,
            Label = "Grupos",
            Kind = JalteTia.Editor.Input.FormFieldKind.MultiChoice,
            Value = string.Join('\n', p.Groups.Where(static g => g != StringTable.ByR())),
            Options = new System.Collections.ObjectModel.ReadOnlyCollection<JalteTia.Editor.Input.FormOption>([.. PointGroups.All(d).Where(static g => !g.IsAll).Select(static g => new JalteTia.Editor.Input.FormOption(g.Name, PointGroups.Label(g)))]),
            Tab = tab,
            Section = section,
            EnabledBy = "fonte=grupos"
        };

        // Exclude codes for groups mode, read back by ReadSource under the same StringTable.VM()
        // key; it is prefilled only when the current mode is groups, so codes from codes mode do
        // not appear here.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = StringTable.VM(),
            Label = "Códigos (+ inclui, - exclui)",
            Value = mode == TerrainForms.SourceGroups ? string.Join(StringTable.GetString205(), p.ExcludeCodes) : string.Empty,
            Tab = tab,
            Section = section,
            EnabledBy = "fonte=grupos",
            Tip = "Prefixo '-' exclui o código, ex.: \"-IGNORAR\" sem '+' ou '-'."
        };

        // Codes mode shows includes followed by excludes with a '-' prefix, and ReadSource splits
        // them back by that prefix. Example: Codes = [A], ExcludeCodes = [B] gives A and -B joined
        // by the GetString205 separator.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = TerrainForms.SourceCodes,
            Label = "Códigos",
            Value = string.Join(StringTable.GetString205(), p.Codes.Concat(p.ExcludeCodes.Select(static c => "-" + c))),
            Tab = tab,
            Section = section,
            EnabledBy = StringTable.CachedString16442(),
            Tip = "Interseção dos códigos com os Códigos de referência e a Camada do ponto."
        };

        // Layers are shown joined with the same separator as the codes and read back by ReadSource
        // through Tokens.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = TerrainForms.SourceLayers,
            Label = "Camadas",
            Value = string.Join(StringTable.GetString205(), p.Layers),
            Tab = tab,
            Section = section,
            EnabledBy = "fonte=camadas",
            Tip = "Camada do texto informacional — tratar como atributo (TEMPLATE INFO.dwg); não usar como camada DXF do ponto."
        };
    }

    /// <summary>
    /// Inverse of SourceFields. It returns def itself whenever the edited values match, so callers
    /// comparing JSON see no change; a new source keeps only def.CadPoints and drops the data of
    /// the other modes.
    /// </summary>
    private static JalteTia.Core.Terrain.TerrainPointSource ReadSource(JalteTia.Core.Terrain.TerrainPointSource def, JalteTia.Editor.Input.FormValues v)
    {
        // Splits on commas or semicolons, trims each token and drops empty ones. Example: "A;
        // -B,,C" gives [A, -B, C].
        string[] Tokens(string key) => v.Text(key).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // An empty mode means the form had no source fields to read, so def is kept as is.
        var mode = v.Text("fonte");
        if (mode.Length == 0)
            return def;
        switch (mode)
        {
            // Groups mode: the groups come from the multi-choice in their listed order, and
            // SequenceEqual is order sensitive, so a reordering counts as a change.
            case SourceGroups:
            {
                IReadOnlyList<string> groups = v.List(TerrainForms.SourceGroups);
                // Excludes have any leading '-' stripped and are upper-cased, and a token that was
                // only dashes is dropped. Example: "-ignorar" becomes "IGNORAR".
                List<string> exc = [.. Tokens(StringTable.VM()).Select(static c => c.TrimStart('-').ToUpperInvariant()).Where(static c => c.Length > 0)];
                // Excludes compare case-insensitively with def, so retyping a code in another case
                // alone keeps def.
                return groups.SequenceEqual(def.Groups) && exc.SequenceEqual(def.ExcludeCodes, StringComparer.OrdinalIgnoreCase)
                    ? def
                    : new JalteTia.Core.Terrain.TerrainPointSource { Groups = groups, ExcludeCodes = exc, CadPoints = def.CadPoints };
            }
            // Codes mode: tokens starting with '-' become excludes without that character, all
            // others become includes. Example: "A,-B" gives inc [A], exc [B].
            case SourceCodes:
            {
                string[] tokens = Tokens(TerrainForms.SourceCodes);
                List<string> inc = [.. tokens.Where(static c => !c.StartsWith('-'))];
                List<string> exc = [.. tokens.Where(static c => c.StartsWith('-')).Select(static c => c.Substring(1))];
                // The SourceMode(def) check makes a switch from another mode build a new source
                // even when both lists match, such as both empty.
                return inc.SequenceEqual(def.Codes) && exc.SequenceEqual(def.ExcludeCodes) && TerrainForms.SourceMode(def) == SourceCodes
                    ? def
                    : new JalteTia.Core.Terrain.TerrainPointSource { Codes = inc, ExcludeCodes = exc, CadPoints = def.CadPoints };
            }
            // Layers mode reuses Tokens, so layer names cannot contain a comma or semicolon.
            case SourceLayers:
            {
                string[] layers = Tokens(TerrainForms.SourceLayers);
                // As with codes, matching lists keep def only if def was already in layers mode.
                return layers.SequenceEqual(def.Layers) && TerrainForms.SourceMode(def) == SourceLayers
                    ? def
                    : new JalteTia.Core.Terrain.TerrainPointSource { Layers = layers, CadPoints = def.CadPoints };
            }
            // A selection cannot be edited in this form, so the current source passes through
            // unchanged.
            case SourceSelection:
                return def;
            // Covers SourceAll and any unexpected mode value.
            default:
                // "All points" is stored as a source whose only group is the ByR entry; def is
                // kept if it already reads as all.
                return TerrainForms.SourceMode(def) == SourceAll ? def : new JalteTia.Core.Terrain.TerrainPointSource { Groups = [StringTable.ByR()], CadPoints = def.CadPoints };
        }
    }

    /// <summary>Validação da origem de pontos dentro do formulário.</summary>
    private static string? SourceValidation(JalteTia.Editor.Input.FormValues val)
    {
        // Returns an error message or null; it only checks that the active mode has a non-empty
        // value, and all or selection modes always pass.
        string mode = val.Text("fonte");
        if (mode == TerrainForms.SourceGroups)
            return val.List(TerrainForms.SourceGroups).Count == 0 ? "informe ao menos um grupo de pontos" : null;
        if (mode == TerrainForms.SourceCodes)
            return val.Text(TerrainForms.SourceCodes).Length == 0 ? StringTable.bmj() : null;
        if (mode == TerrainForms.SourceLayers)
            return val.Text(TerrainForms.SourceLayers).Length == 0 ? "indique os códigos de referência para usar Camadas" : null;
        return null;
    }

    // -- Formulário da superfície (nova + editar) ----------------------------

    /// <summary>Campos de Estilo ; trechos ; etiquetas (criar superfície e editar).</summary>
    private static IEnumerable<JalteTia.Editor.Input.FormField> StyleFields(JalteTia.Core.Terrain.TerrainStyle sty, JalteTia.Core.Terrain.TerrainLabels lab, string tab, bool showViews)
    {
        // When the "intervalo" check is on, ReadStyle writes Interval = 0, which stands for
        // automatic; it is shown checked when the stored interval is zero or negative.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "intervalo", Label = "Curvas automáticas", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
            Value = JalteTia.Editor.Input.FormField.Bool(sty.Interval <= 0), Tab = tab, Section = "Estilo",
            Tip = "Cota interna entre curvas, ex.: 1 m em ondulado; 0,5 m em plano; 5 m em montanhoso. Desligado, o intervalo fixo abaixo vale."
        };

        // An automatic interval is shown as 1.0 so the field holds a usable number; ReadStyle
        // reads it only when automatic is off, falls back to the stored interval or 1, and raises
        // anything below 0.01 to 0.01.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "intervalo_fixo", Label = "Intervalo (curva menor)", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
            Value = JalteTia.Editor.Input.FormField.Num(sty.Interval > 0 ? sty.Interval : 1.0),
            Unit = "m", Minimum = 0.01, Maximum = 1000, Step = 0.5, Tab = tab, Section = "Estilo", EnabledBy = "intervalo=off",
            Tip = "Distância vertical entre curvas de nível, por exemplo: 1 m em ondulado, 0,5 m em plano, 5 m em montanhoso."
        };

        // Shown as at least 1; ReadStyle rounds the entry and clamps it to 1..100, e.g. 0.4 rounds
        // to 0 and is stored as 1.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "maiores", Label = "A cada N curvas, maior", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
            Value = JalteTia.Editor.Input.FormField.Num(System.Math.Max(1, sty.MajorEvery)), Unit = StringTable.WY(),
            Minimum = 1, Maximum = 100, Decimals = 0, Tab = tab, Section = "Estilo",
            Tip = "Principais, ou mestras: a cada N curvas mmais grossa e com cota."
        };

        // The choice stores its display text, and ReadStyle treats any value other than "Retas" as
        // smoothed.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "suavizar", Label = "Curvas", Kind = JalteTia.Editor.Input.FormFieldKind.Choice,
            Value = sty.Smooth ? "Suavizadas" : "Retas",
            Options = new System.Collections.ObjectModel.ReadOnlyCollection<JalteTia.Editor.Input.FormOption>(
            [
                new JalteTia.Editor.Input.FormOption("Suavizadas", "Suavizadas"),
                new JalteTia.Editor.Input.FormOption("Retas", "Retas")
            ]),
            Tab = tab, Section = "Estilo"
        };

        // Not read by ReadStyle: each caller reads "autoEtiquetas" into its TerrainLabels.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "autoEtiquetas", Label = "Etiquetar curvas sozinho", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
            Value = JalteTia.Editor.Input.FormField.Bool(lab.AutoContours), Tab = tab, Section = "Estilo",
            Tip = "Cota nas curvas mestras e nas soltas, a partir do comprimento definido na aba Estilo."
        };

        // Only on/off is editable; when checked, ReadStyle keeps a positive HideMinorBelowMm or
        // sets 1.5, and unchecked stores 0.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "ocultarAbaixoMm", Label = "Ocultar menores abaixo de (mm no papel)", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
            Value = JalteTia.Editor.Input.FormField.Bool(sty.HideMinorBelowMm > 0), Tab = tab, Section = "Estilo",
            Tip = "Oculta as curvas menores impressas com menos de N milímetros na escala (padrão 1,5 mm)."
        };

        // The view toggles appear only on the properties form; ReadStyle receives the same flag
        // and reads them only then, so the create and DEM forms keep the defaults.
        if (showViews)
        {
            yield return new JalteTia.Editor.Input.FormField
            {
                Key = "curvas", Label = "Estilo", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                Value = JalteTia.Editor.Input.FormField.Bool(sty.ShowContours), Tab = tab, Section = "Trechos;"
            };

            yield return new JalteTia.Editor.Input.FormField
            {
                Key = "bordas", Label = "Bordas", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                Value = JalteTia.Editor.Input.FormField.Bool(sty.ShowBorder), Tab = tab, Section = "Trechos;"
            };

            yield return new JalteTia.Editor.Input.FormField
            {
                Key = "triangulos", Label = "Triangulos 3D", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                Value = JalteTia.Editor.Input.FormField.Bool(sty.ShowTriangles), Tab = tab, Section = "Trechos;"
            };

            yield return new JalteTia.Editor.Input.FormField
            {
                Key = "pontos", Label = StringTable.GetString225(), Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                Value = JalteTia.Editor.Input.FormField.Bool(sty.ShowPoints), Tab = tab, Section = "Trechos;"
            };
        }
    }

    /// <summary>Novo formulário de superfície.</summary>
    public static JalteTia.Editor.Input.FormRequest Create(JalteTia.Core.Model.Document d, string suggestedName)
    {
        // Name and description fields; the description key comes from StringTable.ZE(), which
        // ReadCreate and ReadProperties read back.
        List<JalteTia.Editor.Input.FormField> fields =
        [
            new() { Key = "nome", Label = "Nome", Value = suggestedName, Section = "Superfície" },
            new() { Key = StringTable.ZE(), Label = "Descrição", Section = "Superfície" }
        ];
        // The default source is the ByR group alone, which SourceMode reports as all points.
        fields.AddRange(TerrainForms.SourceFields(d, new JalteTia.Core.Terrain.TerrainPointSource { Groups = [StringTable.ByR()] }, string.Empty, "Definição"));
        // Default style with automatic contour labels switched on; the view toggles are hidden.
        fields.AddRange(TerrainForms.StyleFields(new(), new() { AutoContours = true }, string.Empty, false));
        // Reference fields are prefilled by TerrainSheet.Suggest from a temporary definition that
        // carries only the suggested name and an empty point source, with the current time;
        // passing null for automatic leaves out the "referencia.fonte" field.
        fields.AddRange(TerrainForms.ReferenceFields(TerrainSheet.Suggest(d, new JalteTia.Core.Terrain.TerrainDefinition() { Name = suggestedName, Points = new JalteTia.Core.Terrain.TerrainPointSource() }, System.DateTime.Now), string.Empty, null));
        // Validate checks in order: a name must be given, no surface may already have that name
        // (TerrainSurfaces.Find), then the source fields must be filled for the chosen mode.
        JalteTia.Editor.Input.FormRequest r = new()
        {
            Name = "createSurface",
            Title = "Nova superfície",
            HelpCommand = StringTable.bkg(),
            AcceptLabel = "Salvar",
            Fields = new System.Collections.ObjectModel.ReadOnlyCollection<JalteTia.Editor.Input.FormField>(fields),
            Validate = v => v.Text("nome").Length == 0 ? "informe o nome"
                : TerrainSurfaces.Find(d, v.Text("nome")) is not null ? $"\"{v.Text("nome")}\" já existe — escolha outro nome"
                : TerrainForms.SourceValidation(v)
        };
        // The request is returned unshown; the caller displays it and passes the values to
        // ReadCreate.
        return r;
    }

    /// <summary>Lê o formulário de criação.</summary>
    public static JalteTia.Core.Terrain.TerrainDefinition ReadCreate(JalteTia.Editor.Input.FormValues v) => new()
    {
        Name = v.Text("nome"), Description = v.Text(StringTable.ZE()), Kind = JalteTia.Core.Terrain.TerrainKind.Topo,
        Points = TerrainForms.ReadSource(new JalteTia.Core.Terrain.TerrainPointSource(), v), Style = TerrainForms.ReadStyle(new(), v, false), Labels = new()
        {
            AutoContours = v.Check("autoEtiquetas")
        },
        Reference = TerrainForms.ReadReference(new(), v)
    };

    /// <summary>
    /// Reference fields shared by the create and properties forms, read back by ReadReference;
    /// automatic controls whether the source field is added.
    /// </summary>
    private static IEnumerable<JalteTia.Editor.Input.FormField> ReferenceFields(JalteTia.Core.Terrain.TerrainReference r, string tab, string? automatic)
    {
        // If the current altitude key is not among the standard options it is appended with its
        // own text, so a non-standard value stays selectable and is not lost when the form opens.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = StringTable.BVr(), Label = "Altitude", Kind = JalteTia.Editor.Input.FormFieldKind.Choice, Value = TerrainSheet.AltitudeKey(r),
            Options = TerrainSheet.AltitudeOptions.Any(o => o.Key == TerrainSheet.AltitudeKey(r))
                ? TerrainSheet.AltitudeOptions
                : [.. TerrainSheet.AltitudeOptions, new JalteTia.Editor.Input.FormOption(TerrainSheet.AltitudeKey(r), TerrainSheet.AltitudeText(r))],
            Tab = tab, Section = "Documento", Tip = "Normal ao nível do mar ou altura elipsoidal; referenciais oficiais brasileiros (IGLOZV21)."
        };

        // Benchmark, purpose and date are free text stored unchanged by ReadReference.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "referencia.referencia", Label = "Referência de nível", Value = r.Benchmark, Tab = tab, Section = "Documento",
            Tip = "RN ou referência de nível oficial do projeto."
        };

        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "referencia.fim", Label = "Finalidade", Value = r.Purpose, Tab = tab, Section = "Documento",
            Tip = "Uso pretendido do produto cartográfico."
        };

        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "referencia.data", Label = "Data", Value = r.Date, Tab = tab, Section = "Documento",
            Tip = "Data da aquisição dos pontos da superfície."
        };

        // The source field is added only when automatic is non-null (properties form); its tip
        // appends the automatic text, or a fixed StringTable text when that text is empty.
        if (automatic is not null)
            yield return new JalteTia.Editor.Input.FormField
            {
                Key = "referencia.fonte", Label = "Fonte", Value = r.Source, Tab = tab, Section = "Documento",
                Tip = "Deixe em branco para usar a origem (UTM, Sirgas 2000). " + (automatic.Length > 0 ? automatic : StringTable.CachedString16428())
            };
    }

    /// <summary>Lê os campos de referência do documento.</summary>
    private static JalteTia.Core.Terrain.TerrainReference ReadReference(JalteTia.Core.Terrain.TerrainReference r, JalteTia.Editor.Input.FormValues v)
    {
        // Each value is applied only if its key is in the submitted set, so a form lacking a field
        // keeps r's value; the altitude goes through TerrainSheet.WithAltitude rather than a plain
        // assignment.
        JalteTia.Core.Terrain.TerrainReference result = v.All.ContainsKey(StringTable.BVr()) ? TerrainSheet.WithAltitude(r, v.Text(StringTable.BVr())) : r;
        if (v.All.ContainsKey("referencia.data"))
            result = result with { Date = v.Text("referencia.data") };
        if (v.All.ContainsKey("referencia.referencia"))
            result = result with { Benchmark = v.Text("referencia.referencia") };
        if (v.All.ContainsKey("referencia.fim"))
            result = result with { Purpose = v.Text("referencia.fim") };
        if (v.All.ContainsKey("referencia.fonte"))
            result = result with { Source = v.Text("referencia.fonte") };
        return result;
    }

    /// <summary>Lê o estilo da curva e a marcação dos cálculos (formulário da superfície).</summary>
    private static JalteTia.Core.Terrain.TerrainStyle ReadStyle(JalteTia.Core.Terrain.TerrainStyle s, JalteTia.Editor.Input.FormValues v, bool showViews)
    {
        // Intervalo fixo — 0 calcula automaticamente.
        JalteTia.Core.Terrain.TerrainStyle r = s with
        {
            Interval = v.Check("intervalo") ? 0 : System.Math.Max(0.01, v.Number("intervalo_fixo", s.Interval > 0 ? s.Interval : 1)),
            MajorEvery = System.Math.Clamp((int)System.Math.Round(v.Number("maiores", s.MajorEvery)), 1, 100),
            Smooth = v.Text("suavizar") != "Retas",
            HideMinorBelowMm = v.Check("ocultarAbaixoMm") ? (s.HideMinorBelowMm > 0 ? s.HideMinorBelowMm : 1.5) : 0
        };

        // Without the view toggles on the form those checks would read as off, so they are left as
        // in s.
        if (!showViews)
            return r;

        // Visibility toggles come from the "curvas", "bordas", "triangulos" and "pontos" checks of
        // the properties form.
        return r with
        {
            ShowContours = v.Check("curvas"),
            ShowBorder = v.Check("bordas"),
            ShowTriangles = v.Check("triangulos"),
            ShowPoints = v.Check("pontos")
        };
    }

    /// <summary>Abas do formulário da superfície (editar).</summary>
    /// <summary>Command names of the surface options and surface edit commands.</summary>
    public const string SurfaceOptionsName = "SURFACEOPTIONS", SurfaceEditName = "SURFACEEDIT";

    /// <summary>
    /// Tab keys are used in the Tabs list of the properties form and as its InitialTab, so callers
    /// pass one of these to Properties or EditAsync.
    /// </summary>
    public const string TabInfo = "info";
    public const string TabDefinition = "definicao";
    public const string TabContours = "curvas";
    public const string TabAnalysis = "analise";
    public const string TabStatistics = "estatistica";

    /// <summary>
    /// Mode keys of the "fonte" choice; the groups, codes and layers keys also serve as field keys,
    /// and the literal EnabledBy strings above ("fonte=grupos", "fonte=camadas") must keep matching
    /// them.
    /// </summary>
    private const string SourceAll = "todos", SourceGroups = "grupos", SourceCodes = "codigos", SourceLayers = "camadas", SourceSelection = "selecao";

    /// <summary>Texto da aba de estatística.</summary>
    public static string StatisticsText(TerrainSurface surface, TerrainBuild build)
    {
        // Builds the statistics tab text, one entry per line, joined with Environment.NewLine.
        JalteTia.Core.Terrain.TerrainDefinition def = surface.Definition;
        List<string> lines = [];
        // Counts, elevations, areas and extents are available only when the build produced a
        // model.
        if (build.Model is { } model)
        {
            // Every figure below comes from the model's precomputed statistics rather than being
            // recomputed here.
            var st = model.Statistics;
            // Point and triangle counts use the fixed culture.
            lines.Add(StringTable.bmt() + st.Points.ToString(StringTable.aqP(), TerrainForms.Culture) + StringTable.bmU() + st.Triangles.ToString(StringTable.aqP(), TerrainForms.Culture));
            // Minimum, maximum and mean elevation with three decimals each.
            lines.Add(StringTable.bmu() + TerrainPick.FormatNumber(st.MinZ, 3) + StringTable.bmV() + TerrainPick.FormatNumber(st.MaxZ, 3) + StringTable.bmv() + TerrainPick.FormatNumber(st.MeanZ, 3));
            // Plan area with two decimals, then the same value divided by 10 000 with four
            // decimals; e.g. 12 500 becomes 1.2500.
            lines.Add(StringTable.bmW() + TerrainPick.FormatNumber(st.Area2D, 2) + StringTable.aLw() + TerrainPick.FormatNumber(st.Area2D / 10000, 4) + StringTable.Blu());
            // Surface area, formatted the same way as the plan area.
            lines.Add(StringTable.bmw() + TerrainPick.FormatNumber(st.Area3D, 2) + StringTable.aLw() + TerrainPick.FormatNumber(st.Area3D / 10000, 4) + StringTable.Blu());
            // Extent as X minimum and maximum, then Y minimum and maximum.
            lines.Add(StringTable.bmX() + TerrainPick.FormatNumber(st.MinX, 3) + StringTable.KP() + TerrainPick.FormatNumber(st.MaxX, 3)
                + StringTable.bmx() + TerrainPick.FormatNumber(st.MinY, 3) + StringTable.KP() + TerrainPick.FormatNumber(st.MaxY, 3));
            // Grid models add columns × rows and the cell size; a DemKind other than DTM or DSM
            // adds no kind text.
            if (model is JalteTia.Core.Terrain.GridModel grid)
            {
                string kind = grid.Kind switch
                {
                    JalteTia.Core.Raster.DemKind.DtmBareEarth => StringTable.bmy(),
                    JalteTia.Core.Raster.DemKind.DsmElevation => StringTable.bKz(),
                    _ => string.Empty
                };
                lines.Add(StringTable.bmY() + grid.Columns.ToString(StringTable.aqP(), TerrainForms.Culture) + StringTable.Lx()
                    + grid.Rows.ToString(StringTable.aqP(), TerrainForms.Culture) + StringTable.bKy() + TerrainPick.FormatNumber(grid.CellSize, 3) + kind);
            }
        }
        else
        {
            // Without a model only a fixed message is shown, in place of the statistics.
            lines.Add(StringTable.arD());
        }

        // The out-of-date flag is reported whether or not a model exists.
        lines.Add(StringTable.bmZ() + (def.OutOfDate ? StringTable.aRy() : StringTable.bmz()));
        // At most the first five build warnings are listed, each with a prefix.
        lines.AddRange(build.Warnings.Take(5).Select(static w => StringTable.bGJ() + w));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>Chave do método de análise para o formulário.</summary>
    private static string AnalysisMode(JalteTia.Core.Terrain.TerrainAnalysis a) => a.Kind switch
    {
        JalteTia.Core.Terrain.TerrainAnalysisKind.Elevation => StringTable.EV(),
        JalteTia.Core.Terrain.TerrainAnalysisKind.Embrapa => StringTable.blb(),
        _ => StringTable.KN()
    };

    /// <summary>Edição da superfície.</summary>
    public static JalteTia.Editor.Input.FormRequest Properties(
        JalteTia.Core.Model.Document d,
        TerrainSurface surface,
        TerrainBuild build,
        string tab,
        System.Func<JalteTia.Editor.Input.FormValues, System.Threading.Tasks.Task> changed)
    {
        // The definition as stored on the surface; every field below is prefilled from it.
        JalteTia.Core.Terrain.TerrainDefinition def = surface.Definition;
        // Topographic surfaces get the mesh options and breakline sections; other kinds do not.
        var topo = def.Kind == JalteTia.Core.Terrain.TerrainKind.Topo;
        // A non-empty "terrain.embedded" app-data entry on the insert marks a block that carries
        // embedded surfaces.
        var embedded = ((JalteTia.Core.Entities.Entity)surface.Insert).GetAppData("terrain.embedded") is { Length: > 0 };
        // Origin text: a fixed text for non-topographic surfaces, the LandXML file name wrapped in
        // text when one is set, otherwise a default text.
        string origin = !topo
            ? StringTable.bNa()
            : def.LandXmlFile is { } landXml ? StringTable.bNb() + landXml + StringTable.GetString922() : StringTable.bNB();
        // Info tab starts with name, description and the read-only origin.
        List<JalteTia.Editor.Input.FormField> fields =
        [
            new() { Key = "nome", Label = "Nome", Value = def.Name, Tab = TabInfo },
            new() { Key = StringTable.ZE(), Label = "Descrição", Value = def.Description, Tab = TabInfo },
            new() { Key = "origem", Label = "Origem", Kind = JalteTia.Editor.Input.FormFieldKind.Info, Value = origin, Tab = TabInfo }
        ];
        // The automatic source text is computed from a copy whose Reference.Source is blank, so
        // the tip shows what would be used if the user clears the field.
        fields.AddRange(TerrainForms.ReferenceFields(def.Reference, TerrainForms.TabInfo, TerrainSheet.SourceText(d, new TerrainSurface(surface.Insert, def with { Reference = def.Reference with { Source = string.Empty } }))));
        // Surfaces without a point source get no source fields, and Validate skips source
        // validation for them too.
        if (def.Points is { } source)
            fields.AddRange(TerrainForms.SourceFields(d, source, TerrainForms.TabDefinition, "Origem"));
        // Info field only: it reports how many embedded surfaces TerrainSurfaces.Embedded finds in
        // the block.
        if (embedded)
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = StringTable.aIu(), Label = "Superfícies do bloco", Kind = JalteTia.Editor.Input.FormFieldKind.Info,
                Value = TerrainSurfaces.Embedded(surface.Insert).Count.ToString(StringTable.aqP(), TerrainForms.Culture) + " superfícies secundárias disponíveis na guia Definição", Tab = TerrainForms.TabDefinition, Section = "Origem"
            });

        // Raster
        if (def.Raster is { } raster)
        {
            // Raster path, with a clip note when the clip list holds at least six values, the same
            // threshold used for recortavel.
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "raster", Label = "Ortofoto", Kind = JalteTia.Editor.Input.FormFieldKind.Info,
                Value = raster.Path + (raster.Clip.Count >= 6 ? ", recorte" : string.Empty), Tab = TabDefinition, Section = "Origem"
            });
            // A null raster Kind is shown as the StringTable.Xk() option, and ReadProperties maps
            // that key back to null.
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "rasterKind", Label = "Tipo", Kind = JalteTia.Editor.Input.FormFieldKind.Choice, Value = raster.Kind ?? StringTable.Xk(),
                Options =
                [
                    new JalteTia.Editor.Input.FormOption(StringTable.Xk(), "Automático"), new JalteTia.Editor.Input.FormOption(StringTable.aRz(), StringTable.bNH()),
                    new JalteTia.Editor.Input.FormOption(StringTable.aRZ(), StringTable.bNh())
                ],
                Tab = TabDefinition, Section = "Origem"
            });
        }

        // Mesh options exist only for topographic surfaces, and ReadProperties reads them under
        // the same condition.
        if (topo)
        {
            // ReadProperties reads "grade" with default 0 and stores values below 0 as 0.
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "grade", Label = "Grade (tamanho máximo de aresta)", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
                Value = JalteTia.Editor.Input.FormField.Num(def.Options.MaxEdgeLength),
                Unit = StringTable.GetString64(), Minimum = 0, Maximum = 1000000, Step = 10, Tab = TabDefinition, Section = "Segurança", Tip = "Parâmetros de execução do MDT; aplicam após Aplicar para curvas ou Avaliar para compatibilidade."
            });
            // ReadProperties keeps the stored AutoTrim when this key is absent from the submitted
            // values.
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "txerrar", Label = "Fechar perímetro automaticamente", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                Value = JalteTia.Editor.Input.FormField.Bool(def.Options.AutoTrim), Tab = TabDefinition, Section = "Segurança", Tip = "Fecha respectivamente a extensão e a ângulo totais dos triângulos de perímetro."
            });
            // The angle is limited to 0..59 here and clamped to the same range in ReadProperties.
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "anguloborda", Label = "Ângulo mínimo das bordas", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
                Value = JalteTia.Editor.Input.FormField.Num(def.Options.MinBorderAngle), Unit = StringTable.UX(), Minimum = 0, Maximum = 59, Step = 1, Decimals = 1, Tab = TabDefinition, Section = "Segurança", Tip = "A autocorreção remove bordas abaixo do valor configurado e refinimento os pontos adjacentes. Mínimo recomendado: de 1 a 10 graus, valor aplicado a cada vez que se tenta reconstruir."
            });
        }

        // Shown for every surface kind and always read back.
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = "rebuild", Label = "Reconstruir ao alterar o desenho de origem", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
            Value = JalteTia.Editor.Input.FormField.Bool(def.AutoRebuild), Tab = TabDefinition, Section = "Segurança",
            Tip = "Se ligado, recalcula após mover, girar ou editar pontos, linhas ou polilinhas na origem."
        });

        // Breaklines whose Kind differs from bKn are listed as ordinary; ignorados counts the bKn
        // ones, which get their own fields below.
        var brklines = def.Breaklines.Where(static b => b.Kind != StringTable.bKn()).ToList();
        var ignorados = def.Breaklines.Count - brklines.Count;
        if (topo)
        {
            // Lists the ordinary breaklines by TerrainBreaklines.Label, or a "none" text.
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "brklinesList", Label = "Linhas de quebra", Kind = JalteTia.Editor.Input.FormFieldKind.Info,
                Value = brklines.Count == 0 ? "nenhuma desenhada" : string.Join(StringTable.GetString208(), brklines.Select(TerrainBreaklines.Label)),
                Tab = TabDefinition, Section = "Linhas de quebra"
            });

            // The remove check appears only when there is something to remove; ReadProperties
            // reads it as "remBrklines".
            if (brklines.Count > 0)
                fields.Add(new JalteTia.Editor.Input.FormField
                {
                    Key = "remBrklines", Label = "Remover", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                    Value = StringTable.GetString17(), Tab = TabDefinition, Section = "Linhas de quebra"
                });

            // These fields relate to the bKn breaklines, and ReadProperties reads "espcAc" and
            // "minimizeFlat" only when such lines exist.
            if (ignorados > 0)
            {
                // Info only: the count of bKn lines followed by a StringTable text.
                fields.Add(new JalteTia.Editor.Input.FormField
                {
                    Key = "acParada", Label = "Parada temporária das curvas", Kind = JalteTia.Editor.Input.FormFieldKind.Info,
                    Value = ignorados.ToString(StringTable.aqP(), TerrainForms.Culture) + StringTable.bNr(), Tab = TabDefinition, Section = "Linhas de quebra"
                });

                // Negative stored spacing is shown as 0; ReadProperties stores the entry raised to
                // at least 0.
                fields.Add(new JalteTia.Editor.Input.FormField
                {
                    Key = "espcAc", Label = "Espaçamento à parada", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
                    Value = JalteTia.Editor.Input.FormField.Num(System.Math.Max(0, def.Options.ContourSpacing)), Unit = StringTable.GetString64(), Minimum = 0, Maximum = 100000, Step = 1, Tab = TabDefinition, Section = "Linhas de quebra",
                    Tip = "Comprimento para onde as curvas param, partindo do ponto escolhido dentro de cada polilinha."
                });

                // Stored into Options.MinimizeFlatAreas by ReadProperties.
                fields.Add(new JalteTia.Editor.Input.FormField
                {
                    Key = "minimizeFlat", Label = "Suavizar áreas planas das curvas", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                    Value = JalteTia.Editor.Input.FormField.Bool(def.Options.MinimizeFlatAreas), Tab = TabDefinition, Section = "Linhas de quebra",
                    Tip = "Para curvas retas temporariamente, ajusta os pontos próximos para eliminar o efeito degrau de até 4 cm dos modelos GreenBee."
                });

                // When checked, ReadProperties drops the bKn breaklines from the definition.
                fields.Add(new JalteTia.Editor.Input.FormField
                {
                    Key = "revertAc", Label = "Religar as linhas de quebra", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                    Value = StringTable.GetString17(), Tab = TabDefinition, Section = "Linhas de quebra"
                });
            }
        }

        // Recorte: delimitado; retirado na hora
        bool recortavel = def.Raster?.Clip is { Count: >= 6 };
        // Lists boundaries numbered from 1 with their labels; without boundaries, a raster clip of
        // at least six values gives a clip text, else "não".
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = "fenceCrop", Label = "Recortado", Kind = JalteTia.Editor.Input.FormFieldKind.Info,
            Value = def.Boundaries.Count > 0 ? string.Join(StringTable.GetString208(), def.Boundaries.Select(static (b, i) => $"{i + 1}{StringTable.GetString163()}{TerrainBreaklines.Label(b)}")) :
                      recortavel ? StringTable.bNw() : "não",
            Tab = TabDefinition, Section = "Linhas de quebra"
        });

        // Offered only when there are boundaries or a raster clip; ReadProperties clears both when
        // checked.
        if (def.Boundaries.Count > 0 || recortavel)
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "remrecorte", Label = "Retirar", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                Value = StringTable.GetString17(), Tab = TabDefinition, Section = "Linhas de quebra"
            });

        // Edits are summarized by count only and can only be removed as a whole.
        if (def.Edits.Count > 0)
        {
            // Info only: the count of applied edits, with no per-edit listing.
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "editsSummary", Label = "Possíveis alterações", Kind = JalteTia.Editor.Input.FormFieldKind.Info,
                Value = def.Edits.Count + " possíveis alterações aplicadas", Tab = TabDefinition, Section = "Possíveis alterações"
            });

            // When checked, ReadProperties replaces Edits with an empty array.
            fields.Add(new JalteTia.Editor.Input.FormField
            {
                Key = "remedits", Label = "Retirar", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
                Value = StringTable.GetString17(), Tab = TabDefinition, Section = "Possíveis alterações"
            });
        }

        // Style fields on the contours tab, with the view toggles shown.
        fields.AddRange(TerrainForms.StyleFields(def.Style, def.Labels, TerrainForms.TabContours, true));

        // The analysis tab is prefilled from the stored analysis.
        var a = def.Analysis;
        // The choice value comes from AnalysisMode, where any kind other than elevation or Embrapa
        // maps to the "no color" key.
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = "analise", Label = StringTable.bna(), Kind = JalteTia.Editor.Input.FormFieldKind.Choice, Value = TerrainForms.AnalysisMode(a),
            Options =
            [
                new JalteTia.Editor.Input.FormOption(StringTable.KN(), "Sem cor"),
                new JalteTia.Editor.Input.FormOption(StringTable.EV(), "Hipsométrico"),
                new JalteTia.Editor.Input.FormOption(StringTable.blb(), "Embrapa")
            ],
            Tab = TabAnalysis
        });

        // Shows the stored class count only for an elevation analysis with at least two classes,
        // otherwise 8; ReadAnalysis clamps the entry to 2..15.
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = "classes", Label = "Classes hipsométricas", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
            Value = JalteTia.Editor.Input.FormField.Num(a.Kind == JalteTia.Core.Terrain.TerrainAnalysisKind.Elevation && a.Classes.Count >= 2 ? a.Classes.Count : 8), Unit = string.Empty, Minimum = 2, Maximum = 15, Decimals = 0, Tab = TabAnalysis, EnabledBy = StringTable.bnD()
        });

        // Degrees flag shown as "°" or "%"; only the Embrapa branch of ReadAnalysis reads it back.
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = "declUnit", Label = "Unidade de declividade", Kind = JalteTia.Editor.Input.FormFieldKind.Choice,
            Value = a.Degrees ? "°" : "%", Options =
            [
                new JalteTia.Editor.Input.FormOption("%", "Porcentagem"), new JalteTia.Editor.Input.FormOption("°", "Grau angular")
            ],
            Tab = TabAnalysis, EnabledBy = StringTable.bnf()
        });

        // Defaults to checked when no analysis is set, so picking a color mode starts with a
        // legend; enabled for the elevation or Embrapa choice.
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = "legend", Label = "Escala de cores", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
            Value = JalteTia.Editor.Input.FormField.Bool(a.Kind == JalteTia.Core.Terrain.TerrainAnalysisKind.None || a.Legend),
            Tab = TabAnalysis, EnabledBy = "analise=" + StringTable.EV() + "|" + StringTable.blb()
        });

        // Arrows are read in every mode; with no color mode they still create an analysis (see
        // ReadAnalysis).
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = "arrows", Label = "Visualizar direção do declive", Kind = JalteTia.Editor.Input.FormFieldKind.Check,
            Value = JalteTia.Editor.Input.FormField.Bool(a.Arrows), Tab = TabAnalysis,
            Tip = "Setas proporcionais à magnitude no centro de cada triângulo."
        });

        // The statistics text is computed once, when the form is built, from the build passed in.
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = TabStatistics, Label = string.Empty, Kind = JalteTia.Editor.Input.FormFieldKind.Info,
            Value = TerrainForms.StatisticsText(surface, build), Tab = TabStatistics
        });

        // Properties form request; the picture callback renders a contour preview next to the
        // fields.
        return new JalteTia.Editor.Input.FormRequest
        {
            Name = "editSurface",
            Title = "Propriedades — " + def.Name,
            HelpCommand = StringTable.bkZ(),
            Tabs =
            [
                new JalteTia.Editor.Input.FormOption(TabInfo, "Origem"),
                new JalteTia.Editor.Input.FormOption(TabDefinition, "Definição"),
                new JalteTia.Editor.Input.FormOption(TabContours, "Estilo"),
                new JalteTia.Editor.Input.FormOption(TabAnalysis, StringTable.bna()),
                new JalteTia.Editor.Input.FormOption(TabStatistics, "Estatística")
            ],
            InitialTab = tab,
            Fields = fields,
            Changed = changed,
            Width = 900,
            PictureWidth = 380,
            Picture = (v, space) =>
            {
                // Fetches the surface model from the document on each render rather than using the
                // build passed in, and draws nothing when there is none.
                JalteTia.Core.Terrain.ISurfaceModel? m = TerrainSurfaces.Model(d, surface.Insert).Model;
                // Preview interval: with automatic checked or a fixed value of 0 or less it uses
                // the stored interval, or 1 if that is not positive, else the fixed value; e.g.
                // automatic with stored 0 gives 1. The major count is at least 1.
                return m is null ? null : global::AreaTracing.ProfileRenderer.RenderContours(space, m,
                    v.Check("intervalo") || v.Number("intervalo_fixo", 0) <= 0 ? def.Style.Interval > 0 ? def.Style.Interval : 1 : v.Number("intervalo_fixo", 0),
                    (int)System.Math.Max(1, v.Number("maiores", def.Style.MajorEvery)));
            },
            Validate = val => val.Text("nome").Length == 0 ? "informe o nome"
                : TerrainSurfaces.Find(d, val.Text("nome")) is { } other && other.Insert != surface.Insert ? $"\"{val.Text("nome")}\" já existe — escolha outro nome"
                : def.Points is null ? null : TerrainForms.SourceValidation(val)
        };
    }

    /// <summary>Lê o formulário de propriedades.</summary>
    public static JalteTia.Core.Terrain.TerrainDefinition ReadProperties(JalteTia.Core.Terrain.TerrainDefinition def, JalteTia.Editor.Input.FormValues v, JalteTia.Core.Terrain.ISurfaceModel? model)
    {
        // A blank name keeps the current name; description, rebuild flag, style, labels and
        // reference are read from the form, and Labels keeps its instance when the check did not
        // change.
        JalteTia.Core.Terrain.TerrainDefinition r = def with
        {
            Name = v.Text("nome") is { Length: > 0 } n ? n : def.Name,
            Description = v.Text(StringTable.ZE()),
            Points = def.Points is { } p ? TerrainForms.ReadSource(p, v) : null,
            AutoRebuild = v.Check("rebuild"),
            Style = TerrainForms.ReadStyle(def.Style, v, true),
            Labels = def.Labels.AutoContours == v.Check("autoEtiquetas") ? def.Labels : def.Labels with
            {
                AutoContours = v.Check("autoEtiquetas")
            },
            Reference = TerrainForms.ReadReference(def.Reference, v)
        };

        // Later steps each derive from def2; the topographic options below start from def.Options,
        // and the contour spacing step after it builds on def2.Options, so that order keeps both
        // sets of changes.
        JalteTia.Core.Terrain.TerrainDefinition def2 = r;

        // Opções e da malha
        if (def.Kind == JalteTia.Core.Terrain.TerrainKind.Topo)
            def2 = def2 with
            {
                Options = def.Options with
                {
                    MaxEdgeLength = System.Math.Max(0, v.Number("grade", 0)),
                    AutoTrim = v.All.ContainsKey("txerrar") ? v.Check("txerrar") : def.Options.AutoTrim,
                    MinBorderAngle = System.Math.Clamp(v.Number("anguloborda", 0), 0, 59)
                }
            };

        // Tipo de raster
        if (def.Raster is { } ras)
        {
            // An empty rasterKind leaves the raster kind as it is.
            var k = v.Text("rasterKind");
            // The Xk() key stands for automatic and is stored as null; any other value is stored
            // as given.
            if (k is { Length: > 0 })
                def2 = def2 with
                {
                    Raster = ras with
                    {
                        Kind = k == StringTable.Xk() ? null : k
                    }
                };
        }

        // Possíveis alterações
        if (v.Check("remedits"))
            def2 = def2 with { Edits = System.Array.Empty<JalteTia.Core.Terrain.TerrainEdit>() };

        // Suavização de curva
        if (def.Breaklines.Any(static b => b.Kind == StringTable.bKn()))
            def2 = def2 with { Options = def2.Options with { ContourSpacing = System.Math.Max(0, v.Number("espcAc", 0)), MinimizeFlatAreas = v.Check("minimizeFlat") } };

        // Remoção e restauro de espaço de breakline
        if (v.Check("remBrklines") || v.Check("revertAc"))
        {
            // remBrklines removes the ordinary breaklines and revertAc removes the bKn ones; both
            // checks may be on.
            bool removeStandard = v.Check("remBrklines");
            bool removeOther = v.Check("revertAc");
            // Returns true for breaklines that stay: a bKn line stays unless revertAc is checked,
            // any other line stays unless remBrklines is checked. Example: with both checked no
            // line stays.
            bool RemoveBrkline(JalteTia.Core.Terrain.TerrainBreakline b) => b.Kind == StringTable.bKn()
                ? !removeOther : !removeStandard;
            // The kept lines are copied in their listed order.
            var remained = new System.Collections.Generic.List<JalteTia.Core.Terrain.TerrainBreakline>();
            remained.AddRange(def.Breaklines.Where(RemoveBrkline));
            // Filtering starts from def.Breaklines, which the earlier steps never change.
            def2 = def2 with { Breaklines = new System.Collections.ObjectModel.ReadOnlyCollection<JalteTia.Core.Terrain.TerrainBreakline>(remained) };
        }

        // Geometria e recortes
        if (v.Check("remrecorte"))
        {
            // Removing the clip clears every boundary, and the raster clip below, together; the
            // analysis is then read last, from def.Analysis.
            def2 = def2 with { Boundaries = System.Array.Empty<JalteTia.Core.Terrain.TerrainBoundary>() };
            // Only the clip of an existing raster is emptied; a surface without raster keeps
            // Raster null.
            def2 = def2 with { Raster = def2.Raster is { } R ? R with { Clip = System.Array.Empty<double>() } : null };
        }

        // Análise formal
        return def2 with
        {
            Analysis = TerrainForms.ReadAnalysis(def.Analysis, v, model)
        };
    }

    /// <summary>
    /// Reads the analysis tab; class tables are rebuilt only when the mode or class count changes,
    /// so an unchanged analysis keeps its classes and colors.
    /// </summary>
    private static JalteTia.Core.Terrain.TerrainAnalysis ReadAnalysis(JalteTia.Core.Terrain.TerrainAnalysis a, JalteTia.Editor.Input.FormValues v, JalteTia.Core.Terrain.ISurfaceModel? model)
    {
        // The arrows flag is read once and applied in all three branches below.
        var arrows = v.Check("arrows");
        var mode = v.Text("analise");
        // Elevation (hypsometric) mode.
        if (mode == StringTable.EV())
        {
            // The class count is rounded and clamped to 2..15, defaulting to 8; e.g. 20 becomes
            // 15.
            var n = System.Math.Clamp((int)System.Math.Round(v.Number("classes", 8)), 2, 15);
            // Classes are recomputed only when switching to elevation or changing the count, which
            // needs the model's elevation range.
            if (a.Kind != JalteTia.Core.Terrain.TerrainAnalysisKind.Elevation || a.Classes.Count != n)
            {
                // Without a model the classes cannot be computed, so a is returned unchanged,
                // including its stored legend and arrows flags.
                if (model is null)
                    return a;
                // Classes span the model's minimum to maximum elevation in n steps, and one
                // hypsometric color is generated per class.
                var classes = JalteTia.Core.Terrain.TerrainAnalysis.ElevationClasses(model.Statistics.MinZ, model.Statistics.MaxZ, n);
                a = a with
                {
                    Kind = JalteTia.Core.Terrain.TerrainAnalysisKind.Elevation,
                    Classes = classes,
                    Colors = JalteTia.Core.Terrain.TerrainAnalysis.HypsometricColors(classes.Count)
                };
            }

            // Legend and arrows are applied whether or not the classes were rebuilt.
            return a with
            {
                Legend = v.Check("legend"),
                Arrows = arrows
            };
        }

        // Embrapa mode uses the fixed class and color tables of TerrainAnalysis.
        if (mode == StringTable.blb())
        {
            // The fixed tables are assigned only when switching to this kind; a surface already in
            // this mode keeps the ones it has.
            if (a.Kind != JalteTia.Core.Terrain.TerrainAnalysisKind.Embrapa)
                a = a with
                {
                    Kind = JalteTia.Core.Terrain.TerrainAnalysisKind.Embrapa,
                    Classes = JalteTia.Core.Terrain.TerrainAnalysis.EmbrapaClasses,
                    Colors = JalteTia.Core.Terrain.TerrainAnalysis.EmbrapaColors
                };

            // Only this branch reads the slope unit, as degrees when "°" is chosen.
            return a with
            {
                Degrees = v.Text("declUnit") == "°",
                Legend = v.Check("legend"),
                Arrows = arrows
            };
        }

        // No color mode and no arrows resets to a default analysis.
        if (!arrows)
            return new JalteTia.Core.Terrain.TerrainAnalysis();

        // Arrows without a color mode are stored as an Embrapa analysis with the legend off.
        return new JalteTia.Core.Terrain.TerrainAnalysis
        {
            Kind = JalteTia.Core.Terrain.TerrainAnalysisKind.Embrapa,
            Classes = JalteTia.Core.Terrain.TerrainAnalysis.EmbrapaClasses,
            Colors = JalteTia.Core.Terrain.TerrainAnalysis.EmbrapaColors,
            Arrows = true,
            Legend = false
        };
    }

    /// <summary>
    /// Altera as propriedades de uma superfície por um formulário.
    /// True se confirmada.
    /// </summary>
    public static async System.Threading.Tasks.Task<bool> EditAsync(
        JalteTia.Editor.EditorSession s, TerrainSurface surface, string tab, string undoName = "Propriedades da superfície")
    {
        // The whole edit, live previews included, runs in one transaction, so Abort undoes every
        // live save.
        JalteTia.Core.Model.Document d = s.Document;
        // The build at open supplies the model for analysis classes and the statistics tab; it is
        // not refreshed while the form is open.
        TerrainBuild before = TerrainSurfaces.Model(d, surface.Insert);
        // All reads start from this starting definition, never from a live-saved one, so each save
        // reflects the full form state.
        JalteTia.Core.Terrain.TerrainDefinition start = surface.Definition;
        // Baseline JSON used to detect whether the accepted form changed anything.
        var json = start.ToJson();
        // Tracks the JSON last written, so repeated saves of the same definition skip the update.
        string? savedJson = json;
        using JalteTia.Core.Model.Editing.Transaction t = s.StartTransaction(undoName);

        // Grava a definição, salvo se for a última já gravada.
        async Task SaveDefinitionAsync(JalteTia.Core.Terrain.TerrainDefinition candidate, string reason)
        {
            // The candidate is serialized once and compared with the last written JSON.
            var candidateJson = candidate.ToJson();
            // Identical JSON means nothing new to write.
            if (candidateJson == savedJson)
                return;
            // Cleared before the await: if UpdateAsync throws or is canceled, savedJson stays null
            // and the next save writes again.
            savedJson = null;
            // Writes the candidate through TerrainSurfaces.UpdateAsync within the shared
            // transaction.
            await TerrainSurfaces.UpdateAsync(s, t, surface.Insert, candidate, reason);
            // Recorded only after the update completes.
            savedJson = candidateJson;
        }

        // Called from the form's Changed callback on each edit; the name stays as it started,
        // since view renames happen only on accept.
        async Task ApplyChangesAsync(JalteTia.Editor.Input.FormValues val)
        {
            // Live saves read from the starting definition and the model built at open.
            await SaveDefinitionAsync(TerrainForms.ReadProperties(start, val, before.Model) with { Name = start.Name }, "Memória de cálculo");
            // Flush after each live save, while the transaction stays open for later saves or an
            // abort.
            t.Flush();
        }

        // Holds the most recently started live save; each Changed callback replaces it.
        Task changed = Task.CompletedTask;
        // The callback starts ApplyChangesAsync and stores its task without awaiting it.
        JalteTia.Editor.Input.FormRequest request = TerrainForms.Properties(d, surface, before, tab, val => changed = ApplyChangesAsync(val));
        // Null values mean the user cancelled the form.
        JalteTia.Editor.Input.FormValues? v = await s.Ui.ShowFormAsync(request);
        try
        {
            // Waits for the last live save before reading or aborting; a cancellation of that save
            // is ignored.
            await changed;
        }
        catch (System.OperationCanceledException)
        {
        }

        // Cancel rolls back everything, including live saves.
        if (v is null)
        {
            // Abort undoes the live saves along with any other change in the transaction.
            t.Abort();
            return false;
        }

        // Reads the accepted values from the starting definition.
        JalteTia.Core.Terrain.TerrainDefinition def = TerrainForms.ReadProperties(start, v, before.Model);
        // No net change: the transaction is aborted, but the form still counts as confirmed.
        if (def.ToJson() == json)
        {
            t.Abort();
            return true;
        }

        // Uses the accepted name, unlike the live saves.
        await SaveDefinitionAsync(def, "Definições da superfície");
        // A rename is carried into every profile or section view that refers to the old name.
        if (def.Name != start.Name)
            TerrainForms.RenameInViews(s, t, start.Name, def.Name);
        // Commit makes the saves and view renames a single undo step named undoName.
        t.Commit();
        return true;
    }

    /// <summary>
    /// Rewrites the surface list of every view insert that mentions oldName.
    /// </summary>
    private static void RenameInViews(JalteTia.Editor.EditorSession session, JalteTia.Core.Model.Editing.Transaction transaction, string oldName, string newName)
    {
        // The views are collected into a list before any app data is modified.
        foreach ((JalteTia.Core.Entities.Insert insert, TerrainViewDefinition view) in TerrainProfiles.All(session.Document).ToList())
        {
            // Names match case-insensitively here and in the replacement below.
            if (view.Surfaces.Contains(oldName, System.StringComparer.OrdinalIgnoreCase))
            {
                // Registers the insert with the transaction before its "terrain.view" app data is
                // rewritten; every entry equal to oldName, ignoring case, becomes newName.
                transaction.Modify(insert, session.Document.ModelSpace);
                ((JalteTia.Core.Entities.Entity)insert).SetAppData("terrain.view", (view with { Surfaces = new System.Collections.ObjectModel.ReadOnlyCollection<string>([.. view.Surfaces.Select(o => string.Equals(o, oldName, System.StringComparison.OrdinalIgnoreCase) ? newName : o)]) }).ToJson());
            }
        }
    }

    // -- Formulário da DEM --------------------------------------------------

    /// <summary>Formulário da DEM (ortofoto).</summary>
    public static JalteTia.Editor.Input.FormRequest Dem(JalteTia.Core.Model.Document d, string path, string suggestedName)
    {
        // Info lines start with the file name; the metadata lines are added after it.
        var lines = new System.Collections.Generic.List<string> { System.IO.Path.GetFileName(path) };

        // EPSG da georreferência deduzido do próprio arquivo
        var codeUnknown = false;
        // Metadata read errors of the listed kinds become an info line instead of failing the
        // form.
        try
        {
            // The image's size, pixel size and coordinate system are read from the file.
            var meta = JalteTia.Geo.Raster.OrthoImage.Read(path);
            // Geographic systems change the precision and unit used for the pixel size.
            var geographic = meta.System?.IsGeographic == true;
            // Width × height, then pixel size with six decimals for geographic systems, three
            // otherwise, each with its own unit suffix.
            lines.Add(meta.Width.ToString(StringTable.aqP(), TerrainForms.Culture) + StringTable.Lx() + meta.Height.ToString(StringTable.aqP(), TerrainForms.Culture) + ", " + TerrainPick.FormatNumber(meta.PixelSize, geographic ? 6 : 3) + (geographic ? StringTable.UX() : StringTable.kA()));
            // Coordinate system name, or a fixed text when the file carries none.
            lines.Add(meta.System is { } s ? StringTable.bnm() + s.Name : StringTable.bnM());
            // A file without a coordinate system gets the EPSG code field below.
            codeUnknown = meta.System is null;
            // A suggested code is shown only when the document has no geo settings and
            // TerrainSurfaces.AutoSystem finds one.
            if (d.Settings.Geo is null && TerrainSurfaces.AutoSystem(meta) is { } guessed)
                lines.Add("código sugerido: " + guessed.Item1.Name + ".");
            else if (meta.System is not null && d.Settings.Geo is not null)
                lines.Add("código real do arquivo, para que o documento herde UTM, Sirgas 2000.");
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.IO.InvalidDataException or System.NotSupportedException or System.UnauthorizedAccessException)
        { lines.Add(StringTable.bno() + e.Message); }

        // The guessed kind only labels the automatic option; the stored value stays the automatic
        // key.
        JalteTia.Core.Raster.DemKind k = JalteTia.Core.Raster.TiffDemSource.GuessKind(path, null);
        // Info, name and kind fields; ReadDem stores only the two explicit kind keys and null for
        // automatic.
        List<JalteTia.Editor.Input.FormField> fields =
        [
            new() { Key =
                    "raster", Label = StringTable.bnP(), Kind = JalteTia.Editor.Input.FormFieldKind.Info, Value = string.Join(System.Environment.NewLine, lines), Section = "Ortofoto" },
            new() { Key =
                    "nome", Label = "Nome da superfície", Value = suggestedName, Section = "Ortofoto" },
            new() { Key =
                    "rasterKind", Label = "Tipo", Kind = JalteTia.Editor.Input.FormFieldKind.Choice, Value =
                    StringTable.Xk(), Options = new System.Collections.ObjectModel.ReadOnlyCollection<JalteTia.Editor.Input.FormOption>([
                        new JalteTia.Editor.Input.FormOption(StringTable.Xk(), k == JalteTia.Core.Raster.DemKind.DtmBareEarth ? "Solo nu (DTM)" : k == JalteTia.Core.Raster.DemKind.DsmElevation ? StringTable.bnq() : "Automático"),
                        new JalteTia.Editor.Input.FormOption(StringTable.aRz(), StringTable.bNH()), new JalteTia.Editor.Input.FormOption(StringTable.aRZ(), StringTable.bNh())
                    ]), Section = "Ortofoto"
                },
        ];

        // Code field only when the file has no coordinate system; ReadDem and Validate treat 0 as
        // "no code".
        if (codeUnknown)
            fields.Add(new JalteTia.Editor.Input.FormField { Key =
                    "sridCode", Label = StringTable.bnr(), Kind = JalteTia.Editor.Input.FormFieldKind.Number, Value = StringTable.GetString17(), Unit = string.Empty, Minimum = 0, Maximum = 99999, Decimals = 0, Section = "Ortofoto", Tip = StringTable.bnS() });

        // Hillshade check in the same section.
        fields.Add(new JalteTia.Editor.Input.FormField { Key =
                "hillshade", Label = StringTable.bns(), Kind = JalteTia.Editor.Input.FormFieldKind.Check, Value = StringTable.GetString17(), Section = "Ortofoto", Tip = StringTable.bnT() });
        // Default style and auto labels, as in the create form.
        fields.AddRange(TerrainForms.StyleFields(new JalteTia.Core.Terrain.TerrainStyle(), new JalteTia.Core.Terrain.TerrainLabels { AutoContours = true }, string.Empty, false));

        // Validate requires a unique, non-empty name, and a positive code must be found by
        // CoordinateSystems.Find.
        return new JalteTia.Editor.Input.FormRequest
        {
            Name = "createDem",
            Title = StringTable.bnU(),
            HelpCommand = StringTable.bki(),
            AcceptLabel = "Recortar",
            Fields = fields,
            Validate = val => val.Text("nome").Length == 0 ? "informe o nome"
                : TerrainSurfaces.Find(d, val.Text("nome")) is not null ? $"\"{val.Text("nome")}\" já existe — escolha outro nome"
                    : val.Number("sridCode", 0) is var code && code > 0 && JalteTia.Geo.Projections.CoordinateSystems.Find((int)code) is null ? StringTable.CachedString16398() + code.ToString(StringTable.GetString17()) + StringTable.GetString165() : null
        };
    }

    /// <summary>Lê o formulário da DEM.</summary>
    public static JalteTia.Core.Terrain.TerrainDefinition ReadDem(JalteTia.Editor.Input.FormValues v, string storedPath, System.Collections.Generic.IReadOnlyList<double> clip)
    {
        // Kind kept only for the two explicit keys; anything else, including the automatic key,
        // becomes null.
        var k = v.Text("rasterKind");
        // The raster definition takes the stored path and clip from the caller, and an EPSG code
        // only when one above 0 was entered.
        JalteTia.Core.Terrain.TerrainDefinition r = new()
        {
            Name = v.Text("nome"),
            Kind = JalteTia.Core.Terrain.TerrainKind.Raster,
            Raster = new JalteTia.Core.Terrain.TerrainRasterSource
            {
                Path = storedPath,
                Clip = clip,
                Kind = k == StringTable.aRz() || k == StringTable.aRZ() ? v.Text("rasterKind") : null,
                Epsg = v.Number("sridCode", 0) > 0 ? (int)v.Number("sridCode", 0) : null
            },
            Style = TerrainForms.ReadStyle(new JalteTia.Core.Terrain.TerrainStyle { ShowBorder = true }, v, false),
            Labels = new JalteTia.Core.Terrain.TerrainLabels
            {
                AutoContours = v.Check("autoEtiquetas")
            }
        };

        // Style starts from a default with the border shown, and the view toggles are not read.
        return r;
    }

    // -- Formulário do perfil e volumes -------------------------------------

    /// <summary>Lista de superfícies (comum aos formulários).</summary>
    private static JalteTia.Editor.Input.FormField ListField(System.Collections.Generic.IReadOnlyList<string> surfaces, string title = "Superfícies")
    {
        // All surfaces start selected; option keys and labels are the surface names.
        return new JalteTia.Editor.Input.FormField
        {
            Key = "superficies",
            Label = title,
            Kind = JalteTia.Editor.Input.FormFieldKind.MultiChoice,
            Value = string.Join('\n', surfaces),
            Options = new System.Collections.ObjectModel.ReadOnlyCollection<JalteTia.Editor.Input.FormOption>([.. surfaces.Select(static o => new JalteTia.Editor.Input.FormOption(o, o))]),
            Tip =
                "Originais do documento e superfícies secundárias embutidas."
        };
    }

    /// <summary>Campos de estacas e faixa lateral das seções.</summary>
    private static System.Collections.Generic.IEnumerable<JalteTia.Editor.Input.FormField> ViewFields(string? enabledBy = null)
    {
        // Station spacing and left and right offsets share one default and section; enabledBy lets
        // the volumes form enable them only for some modes.
        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "espaco", Label = "Espaçamento entre estacas", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
            Value = StringTable.bcP(), Unit = StringTable.GetString64(), Minimum = 0.1, Maximum = 10000, Step = 5, Section = StringTable.bjw(), EnabledBy = enabledBy
        };

        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "esquerda", Label = "Distância à esquerda da linha", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
            Value = StringTable.bcP(), Unit = StringTable.GetString64(), Minimum = 0.1, Maximum = 10000, Step = 5, Section = StringTable.bjw(), EnabledBy = enabledBy
        };

        yield return new JalteTia.Editor.Input.FormField
        {
            Key = "direita", Label = "Distância à direita da linha", Kind = JalteTia.Editor.Input.FormFieldKind.Number,
            Value = StringTable.bcP(), Unit = StringTable.GetString64(), Minimum = 0.1, Maximum = 10000, Step = 5, Section = StringTable.bjw(), EnabledBy = enabledBy
        };
    }

    /// <summary>Formulário da janela de visualização (perfil longitudinal ou seções).</summary>
    public static JalteTia.Editor.Input.FormRequest View(string kind, System.Collections.Generic.IReadOnlyList<string> surfaces, double axisLength)
    {
        // The aDf() kind selects the longitudinal profile; any other kind is treated as sections.
        var long_ = kind == StringTable.aDf();
        List<JalteTia.Editor.Input.FormField> fields =
        [
            new JalteTia.Editor.Input.FormField
            {
                // Info line with the axis length to two decimals.
                Key = "eixo", Label = "Extensão do Eixo", Kind = JalteTia.Editor.Input.FormFieldKind.Info, Value = "comprimento " + TerrainPick.FormatNumber(axisLength, 2) + StringTable.kA()
            }, TerrainForms.ListField(surfaces, StringTable.bjZ())
        ];

        // Only the section view gets the station and offset fields, and ReadView falls back to def
        // for them when absent.
        if (!long_)
            fields.AddRange(TerrainForms.ViewFields());
        // The default exaggeration differs between profile and sections.
        fields.Add(new JalteTia.Editor.Input.FormField { Key = "exagero", Label = "Exagero vertical", Kind = JalteTia.Editor.Input.FormFieldKind.Number, Value =
                long_ ? StringTable.bhO() : StringTable.aLU(), Unit = StringTable.Lp(), Minimum = 0.1, Maximum = 100, Step = 1, Decimals = 1, Section = StringTable.UA(), Tip = StringTable.bnW() });
        // ReadView maps the bKj() key to the Abnt station format and any other value to Final.
        fields.Add(new JalteTia.Editor.Input.FormField { Key = "format", Label = StringTable.bKi(), Kind = JalteTia.Editor.Input.FormFieldKind.Choice, Value =
                StringTable.bnw(), Options = new System.Collections.ObjectModel.ReadOnlyCollection<JalteTia.Editor.Input.FormOption>([new JalteTia.Editor.Input.FormOption(StringTable.bnw(), StringTable.bnX()), new JalteTia.Editor.Input.FormOption(StringTable.bKj(), StringTable.bnx())]), Section = StringTable.UA() });

        // Name, title and help differ by kind; Validate requires at least one selected surface.
        return new JalteTia.Editor.Input.FormRequest
        {
            Name = long_ ? StringTable.bny() : StringTable.bnY(),
            Title = long_ ? StringTable.bnz() : StringTable.bnZ(),
            HelpCommand = long_ ? StringTable.bLt() : StringTable.bLT(),
            AcceptLabel = "Salvar",
            Fields = fields,
            Validate = static val => val.List("superficies").Count == 0 ? StringTable.cXx() : null
        };
    }

    /// <summary>Lê o formulário da janela de visualização.</summary>
    public static TerrainViewDefinition ReadView(TerrainViewDefinition def, JalteTia.Editor.Input.FormValues v) => def with
    {
        Surfaces = v.List("superficies"),
        Exaggeration = v.Number("exagero", def.Exaggeration),
        Format = v.Text("format") == StringTable.bKj() ? JalteTia.Core.Terrain.StationFormat.Abnt : JalteTia.Core.Terrain.StationFormat.Final,
        Interval = v.Number("espaco", def.Interval),
        Left = v.Number("esquerda", def.Left),
        Right = v.Number("direita", def.Right)
    };

    /// <summary>Formulário de volumes.</summary>
    public static JalteTia.Editor.Input.FormRequest Volumes(System.Collections.Generic.IReadOnlyList<string> surfaces, double meanElevation)
    {
        // One option per surface, shared by the base and compared choices.
        System.Collections.Generic.List<JalteTia.Editor.Input.FormOption> options = [.. surfaces.Select(static o => new JalteTia.Editor.Input.FormOption(o, o))];
        // The list must hold at least one surface, since the base default indexes surfaces[0];
        // with one surface the compared default is that same surface.
        System.Collections.Generic.List<JalteTia.Editor.Input.FormField> fields =
        [
            new() { Key = "fonte", Label = "Cálculo", Kind = JalteTia.Editor.Input.FormFieldKind.Choice, Value = surfaces.Count > 1 ? "superficies" : "topografica", Options = new System.Collections.ObjectModel.ReadOnlyCollection<JalteTia.Editor.Input.FormOption>(
                    [
                        new JalteTia.Editor.Input.FormOption("superficies", "Entre duas superfícies"),
                        new JalteTia.Editor.Input.FormOption("topografica", "Relativa a uma cota"), new JalteTia.Editor.Input.FormOption("hidrologia", "Terraplenagem hidrológica"),
                        new JalteTia.Editor.Input.FormOption("poligonos", StringTable.bOc())
                    ]), Section = StringTable.bOD()
                },
            new() { Key = "base", Label = "Superfície base", Kind = JalteTia.Editor.Input.FormFieldKind.Choice, Value = surfaces[0], Options = options, Section = StringTable.bOD() },
            new() { Key = "comparada", Label = StringTable.bOE(), Kind = JalteTia.Editor.Input.FormFieldKind.Choice, Value = surfaces.Count > 1 ? surfaces[1] : surfaces[0], Options = options, Section = StringTable.bOD(), EnabledBy = "fonte=superficies" },
            new() { Key = "inverter", Label = StringTable.bOF(), Kind = JalteTia.Editor.Input.FormFieldKind.Check, Value = StringTable.GetString17(), Section = StringTable.bOD(), EnabledBy = "fonte=superficies" },
            new() { Key =
                    "approxH", Label = StringTable.bOg(), Kind = JalteTia.Editor.Input.FormFieldKind.Number, Value = StringTable.aLU(), Unit = StringTable.GetString64(), Minimum = 0.01, Maximum = 1000, Step = 0.5, Section = StringTable.bOD(), EnabledBy = "fonte in topografica,hidrologia" },
            new() { Key =
                    "topografica", Label = StringTable.bad(), Kind = JalteTia.Editor.Input.FormFieldKind.Number, Value = JalteTia.Editor.Input.FormField.Num(System.Math.Round(meanElevation, 2)), Unit = StringTable.GetString64(), Minimum = -100000, Maximum = 100000, Step = 0.5, Decimals = 3, Section = StringTable.bOD(), EnabledBy = "fonte=topografica", Tip = StringTable.bOI() }
        ];

        // Station and offset fields are enabled only for the two-surface and polygon modes.
        fields.AddRange(TerrainForms.ViewFields("fonte=superficies,poligonos"));

        // Grid spacing field in the second section.
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = "espacamentoG", Label = "Espaçamento da grade", Kind = JalteTia.Editor.Input.FormFieldKind.Number, Value =
                StringTable.aLU(), Unit = StringTable.Lp(), Minimum = 0.01, Maximum = 10, Step = 0.05, Section = StringTable.bOK(), Tip = StringTable.bOk()
        });

        // A second number field in the same section, with its key from StringTable.
        fields.Add(new JalteTia.Editor.Input.FormField
        {
            Key = StringTable.bOL(), Label = StringTable.bOl(), Kind = JalteTia.Editor.Input.FormFieldKind.Number, Value =
                StringTable.aLU(), Unit = StringTable.Lp(), Minimum = 0.01, Maximum = 10, Step = 0.05, Section = StringTable.bOK(), Tip = StringTable.bOM()
        });

        // Validate refuses the same surface as base and compared in the two-surface or polygon
        // modes.
        return new JalteTia.Editor.Input.FormRequest
        {
            Name = "terrainVolumes",
            Title = StringTable.bON(),
            HelpCommand = StringTable.bLw(),
            AcceptLabel = StringTable.bOn(),
            Fields = fields,
            Validate = static val => (val.Text("fonte") is "superficies" or "poligonos") && val.Text("base") == val.Text("comparada")
                ? StringTable.CachedString16397() : null
        };
    }
}
