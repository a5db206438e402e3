/*
 * Defines the assistant tools for drawing units, line types, text styles and dimension styles,
 * plus a read-only glyph check. GetToolDefinitions pairs each tool's JSON argument schema with a
 * handler in this class. Handlers read arguments from ToolContext and check them before starting a
 * document transaction, so bad input throws a ToolArgumentException before anything is written.
 * Each write is committed once at the end, together with any switch of the current style. The
 * internal helpers EnsureLineType, EnsureTextStyle and EnsureDimensionStyle take the caller's open
 * transaction, so their additions and overwrites join the caller's undo step.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.LineTypes;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

using Localization;

/// <summary>
/// Tools de <b>Unidades</b>, <b>Tipo de Linha</b>, <b>Estilo de Texto</b> e <b>Cota</b>.
/// Toda escrita passa por uma transação desfazível do documento; as que tornam um estilo
/// o atual gravam também a troca do estilo atual na mesma transação.
/// </summary>
internal static class DrawingToolSet
{
    public const string ConfirmStyleKeyword = "confirmar_alteracao_estilo";
    public const string SingleLineReliefFile = "relief-singleline.ucf";
    public const string ArialFontFile = "arial.ttf";
    public const string LatinAccentChars = "²³°ºª±ÁÀÂÃÉÊÍÓÔÕÚÇáàâãéêíóôõúç";
    internal const string TextLineTypeName = "UMB-TEXTO";
    internal const string DimensionLineTypeName = "UMB-COTA";

    /// <summary>Grupos de nomes equivalentes de tipo de linha.</summary>
    private static readonly string[][] s_lineTypeAliases =
    [
        [ToolStrings.GetString3781(), ToolStrings.GetString2915(), ToolStrings.GetString3782(), ToolStrings.GetString3783()],
        [ToolStrings.GetString3782(), ToolStrings.GetString3783(), ToolStrings.GetString3781(), ToolStrings.GetString2915()],
        [ToolStrings.GetString3784(), ToolStrings.GetString3785(), ToolStrings.GetString3786(), ToolStrings.GetString3787()],
        [ToolStrings.GetString3786(), ToolStrings.GetString3787(), ToolStrings.GetString3784(), ToolStrings.GetString3785()],
        [ToolStrings.GetString3788(), ToolStrings.GetString3789(), ToolStrings.GetString3790()],
        [ToolStrings.GetString3791(), ToolStrings.GetString3792()],
    ];

    /// <summary>
    /// Linear unit option names. SetUnitSettings stores the matched position plus one, so
    /// LinearUnits is one-based. The summary undoes this by indexing LinearNames with LinearUnits -
    /// 1. The enum in the unit tool's schema repeats these same strings, so both must change
    /// together.
    /// </summary>
    private static readonly string[] s_linearUnits =
        [ToolStrings.GetString3793(), ToolStrings.GetString3794(), ToolStrings.GetString3795(), ToolStrings.GetString3796(), ToolStrings.GetString3797()];

    /// <summary>
    /// Angular unit option names. Unlike the linear list, the matched position is stored as
    /// AngularUnits unchanged (zero-based) and indexes AngularNames directly. The schema enum
    /// repeats these strings.
    /// </summary>
    private static readonly string[] s_angularUnits =
        [ToolStrings.GetString3798(), ToolStrings.GetString3799(), ToolStrings.GetString3800(), ToolStrings.GetString3801(), ToolStrings.GetString3802()];

    /// <summary>
    /// Maps an insertion-unit option name, ignoring case, to the code stored in the settings. The
    /// codes skip 3, so the stored value is not the option's position in any list. A name that is
    /// not a key makes SetUnitSettings throw.
    /// </summary>
    private static readonly Dictionary<string, int> s_insertionUnits = new(StringComparer.OrdinalIgnoreCase)
    {
        [ToolStrings.GetString3803()] = 0,
        [ToolStrings.GetString1163()] = 1,
        [ToolStrings.GetString3804()] = 2,
        [ToolStrings.GetString3805()] = 4,
        [ToolStrings.GetString3806()] = 5,
        [ToolStrings.GetString1167()] = 6,
        [ToolStrings.GetString3807()] = 7,
    };

    /// <summary>
    /// Lazily yields six definitions. Each one carries its names and texts, an object schema built
    /// from (property, schema, required) tuples, a Read or Write kind and its handler. The last
    /// delegate builds a short text from the call's arguments, and the read tools pass null there.
    /// Property names in a schema must match the names the handlers read from ToolArgs, because
    /// both sides use the same ToolStrings calls.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        yield return new ToolDefinition(
            ToolStrings.GetString14668(),
            ToolStrings.GetString14669(),
            ToolStrings.GetString14670(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString2607(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14671()), false),
                (ToolStrings.GetString146(), SchemaHelpers.BooleanProperty(ToolStrings.GetString14672()), false),
            ]),
            ToolKind.Read,
            ListLineTypes,
            null);

        // The single required argument is built directly as a JsonObject with a nested item object
        // rather than through SchemaHelpers. The describing lambda joins every requested name into
        // its text.
        yield return new ToolDefinition(
            ToolStrings.GetString413(),
            ToolStrings.GetString14673(),
            ToolStrings.GetString14674(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString275(), new JsonObject
                {
                    [ToolStrings.GetString991()] = ToolStrings.GetString1001(),
                    [ToolStrings.GetString1003()] = new JsonObject { [ToolStrings.GetString991()] = ToolStrings.GetString998() },
                    [ToolStrings.GetString1000()] = ToolStrings.GetString14675(),
                }, true),
            ]),
            ToolKind.Write,
            LoadLineTypes,
            a => ToolStrings.GetString14660() + string.Join(ToolStrings.GetString205(), a.Strings(ToolStrings.GetString275())));

        yield return new ToolDefinition(
            ToolStrings.GetString407(),
            ToolStrings.GetString14676(),
            ToolStrings.GetString14677(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString246(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14678()), true),
                (ToolStrings.GetString277(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14679()), false),
                (ToolStrings.GetString230(), SchemaHelpers.StringProperty(ToolStrings.GetString14680()), false),
                (ToolStrings.GetString279(), SchemaHelpers.StringProperty(ToolStrings.GetString14681()), false),
                (ToolStrings.GetString281(), SchemaHelpers.StringProperty(ToolStrings.GetString14682()), false),
                (ToolStrings.GetString283(), SchemaHelpers.BooleanProperty(ToolStrings.GetString14683()), false),
                (ToolStrings.GetString307(), SchemaHelpers.BooleanProperty(ToolStrings.GetString14684()), false),
            ]),
            ToolKind.Write,
            UpdateTextStyle,
            a => ToolStrings.GetString3742() + a.String(ToolStrings.GetString246()))
        {
            // A caution is produced only when the overwrite-confirmation flag is true. That is the
            // same argument UpdateTextStyle checks before replacing an existing style. Otherwise
            // the delegate returns null.
            Caution = a => a.Bool(ToolStrings.GetString307(), false)
                ? ToolStrings.GetString14661() + a.String(ToolStrings.GetString246()) + ToolStrings.GetString14662()
                : null,
        };

        yield return new ToolDefinition(
            ToolStrings.GetString410(),
            ToolStrings.GetString14685(),
            ToolStrings.GetString14686(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString246(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14678()), true),
                (ToolStrings.GetString250(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14687()), false),
                (ToolStrings.GetString285(), SchemaHelpers.StringProperty(ToolStrings.GetString14688()), false),
                (ToolStrings.GetString287(), SchemaHelpers.StringProperty(ToolStrings.GetString14689()), false),
                (ToolStrings.GetString289(), SchemaHelpers.EnumProperty(ToolStrings.GetString14690(), [ToolStrings.GetString3755(), ToolStrings.GetString3756()]), false),
                (ToolStrings.GetString291(), SchemaHelpers.NumberProperty(ToolStrings.GetString14691()), false),
                (ToolStrings.GetString293(), SchemaHelpers.EnumProperty(ToolStrings.GetString14692(), [ToolStrings.GetString3424(), ToolStrings.GetString165()]), false),
                (ToolStrings.GetString295(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14693()), false),
                (ToolStrings.GetString297(), SchemaHelpers.StringProperty(ToolStrings.GetString14694()), false),
                (ToolStrings.GetString299(), SchemaHelpers.StringProperty(ToolStrings.GetString14695()), false),
                (ToolStrings.GetString301(), SchemaHelpers.StringProperty(ToolStrings.GetString14696()), false),
                (ToolStrings.GetString303(), SchemaHelpers.StringProperty(ToolStrings.GetString14697()), false),
                (ToolStrings.GetString305(), SchemaHelpers.BooleanProperty(ToolStrings.GetString14698()), false),
                (ToolStrings.GetString283(), SchemaHelpers.BooleanProperty(ToolStrings.GetString14683()), false),
                (ToolStrings.GetString307(), SchemaHelpers.BooleanProperty(ToolStrings.GetString14684()), false),
            ]),
            ToolKind.Write,
            UpdateDimensionStyle,
            a => ToolStrings.GetString3767() + a.String(ToolStrings.GetString246()))
        {
            // Same rule as the text-style tool: a caution appears only when the caller confirms
            // overwriting an existing dimension style.
            Caution = a => a.Bool(ToolStrings.GetString307(), false)
                ? ToolStrings.GetString14663() + a.String(ToolStrings.GetString246()) + ToolStrings.GetString14664()
                : null,
        };

        yield return new ToolDefinition(
            ToolStrings.GetString14699(),
            ToolStrings.GetString14700(),
            ToolStrings.GetString14701(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString266(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14702()), false),
                (ToolStrings.GetString228(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14703()), true),
            ]),
            ToolKind.Read,
            MeasureGlyphs,
            null);

        // The enum lists here must stay identical to s_linearUnits, s_angularUnits and the keys of
        // s_insertionUnits. The handler validates against those tables, not against this schema.
        yield return new ToolDefinition(
            ToolStrings.GetString604(),
            ToolStrings.GetString14665(),
            ToolStrings.GetString14704(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString3677(), SchemaHelpers.EnumProperty(ToolStrings.GetString14705(),
                    [ToolStrings.GetString3793(), ToolStrings.GetString3794(), ToolStrings.GetString3795(), ToolStrings.GetString3796(), ToolStrings.GetString3797()]), false),
                (ToolStrings.GetString3679(), SchemaHelpers.NumberProperty(ToolStrings.GetString14706()), false),
                (ToolStrings.GetString3678(), SchemaHelpers.EnumProperty(ToolStrings.GetString14707(),
                    [ToolStrings.GetString3798(), ToolStrings.GetString3799(), ToolStrings.GetString3800(), ToolStrings.GetString3801(), ToolStrings.GetString3802()]), false),
                (ToolStrings.GetString3680(), SchemaHelpers.NumberProperty(ToolStrings.GetString14708()), false),
                (ToolStrings.GetString3681(), SchemaHelpers.StringProperty(ToolStrings.GetString14709()), false),
                (ToolStrings.GetString2306(), SchemaHelpers.BooleanProperty(ToolStrings.GetString14710()), false),
                (ToolStrings.GetString3682(), SchemaHelpers.EnumProperty(ToolStrings.GetString14711(),
                    [ToolStrings.GetString3803(), ToolStrings.GetString3805(), ToolStrings.GetString3806(), ToolStrings.GetString1167(), ToolStrings.GetString3807(), ToolStrings.GetString1163(), ToolStrings.GetString3804()]), false),
            ]),
            ToolKind.Write,
            SetUnitSettings,
            _ => ToolStrings.GetString14665());
    }

    /// <summary>
    /// Starts from a snapshot of the current settings. Each argument that is present replaces one
    /// field through a record `with` copy, so omitted arguments keep their current values. All
    /// checks run before d.SetUnits writes the settings once under the context's undo name. The
    /// reply is built from settings read back afterwards, so it shows what was actually stored.
    /// </summary>
    private static Task<ToolOutcome> SetUnitSettings(ToolContext context)
    {
        ToolArgs a = context.Args;
        Document d = context.Document;
        DrawingUnitSettings s = DrawingUnitSettings.From(d.Settings);
        if (a.OptionalString(ToolStrings.GetString3677()) is { } lu)
        {
            // A match at position 1 of s_linearUnits is stored as LinearUnits = 2. An unknown name
            // throws from IndexOfOption.
            s = s with { LinearUnits = IndexOfOption(s_linearUnits, lu, ToolStrings.GetString3677()) + 1 };
        }

        if (a.OptionalString(ToolStrings.GetString3678()) is { } au)
        {
            s = s with { AngularUnits = IndexOfOption(s_angularUnits, au, ToolStrings.GetString3678()) };
        }

        if (a.Has(ToolStrings.GetString3679()))
        {
            // ValidateDecimals limits the precision to 0..8 inclusive and throws outside that
            // range.
            s = s with { LinearPrecision = ValidateDecimals(a.Int(ToolStrings.GetString3679(), 4), ToolStrings.GetString3679()) };
        }

        if (a.Has(ToolStrings.GetString3680()))
        {
            s = s with { AngularPrecision = ValidateDecimals(a.Int(ToolStrings.GetString3680(), 0), ToolStrings.GetString3680()) };
        }

        if (a.Has(ToolStrings.GetString3681()))
        {
            // AngleRadians yields radians. The reply converts back to degrees rounded to six
            // places, so a stored π/2 is reported as 90.
            s = s with { AngleBase = a.AngleRadians(ToolStrings.GetString3681(), 0.0) };
        }

        if (a.Has(ToolStrings.GetString2306()))
        {
            s = s with { Clockwise = a.Bool(ToolStrings.GetString2306(), false) };
        }

        if (a.OptionalString(ToolStrings.GetString3682()) is { } iu)
        {
            // The throw sits inside the `with` expression, so an unknown name aborts before
            // SetUnits and nothing is changed.
            s = s with
            {
                InsertionUnits = s_insertionUnits.TryGetValue(iu, out int code)
                    ? code
                    : throw new ToolArgumentException(ToolStrings.GetString3683() + iu + ToolStrings.GetString165()),
            };
        }

        // SetUnits reports whether it applied the settings, and that result picks the summary
        // prefix and the done flag in the JSON.
        bool done = d.SetUnits(s, context.UndoName);
        DrawingUnitSettings now = DrawingUnitSettings.From(d.Settings);
        // The sample distance formats 1.5 in the stored linear units. The clockwise marker is
        // appended only when Clockwise is true. The insertion units appear by name through
        // DrawingUnits.Name.
        string summary = (done ? ToolStrings.GetString3685() : ToolStrings.GetString3684()) +
                         $"{ToolStrings.GetString3686()}{DrawingUnitSettings.LinearNames[now.LinearUnits - 1]}" +
                         $"{ToolStrings.GetString1043()}{now.SampleDistance(1.5)}{ToolStrings.GetString3153()}" +
                         $"{ToolStrings.GetString3687()}{DrawingUnitSettings.AngularNames[now.AngularUnits]}" +
                         $"{ToolStrings.GetString1043()}{now.SampleAngle()}{ToolStrings.GetString3688()}" +
                         $"{Math.Round(now.AngleBase * 180 / Math.PI, 6).ToString(CultureInfo.InvariantCulture)}{ToolStrings.GetString2126()}" +
                         $"{(now.Clockwise ? ToolStrings.GetString3689() : string.Empty)}{ToolStrings.GetString3690()}" +
                         $"{DrawingUnits.Name(now.InsertionUnits)}{ToolStrings.GetString165()}";
        // The JSON carries the raw numeric codes, Clockwise as 1 or 0 and the base angle in
        // degrees. The same summary text is used for the field and the outcome's Summary.
        ToolOutcome o = ToolOutcome.Json(new JsonObject
        {
            [ToolStrings.GetString3691()] = now.LinearUnits,
            [ToolStrings.GetString2002()] = now.LinearPrecision,
            [ToolStrings.GetString3692()] = now.AngularUnits,
            [ToolStrings.GetString3693()] = now.AngularPrecision,
            [ToolStrings.GetString3694()] = Math.Round(now.AngleBase * 180 / Math.PI, 6),
            [ToolStrings.GetString3695()] = now.Clockwise ? 1 : 0,
            [ToolStrings.GetString2003()] = now.InsertionUnits,
            [ToolStrings.GetString3136()] = done,
            [ToolStrings.GetString181()] = summary,
        }) with { Summary = summary };
        return Task.FromResult(o);
    }

    /// <summary>
    /// Only a Measurement value of 1 counts as metric. The flag is passed to line-type library
    /// lookups and picks the ISO-25 default in UpdateDimensionStyle.
    /// </summary>
    private static bool IsMetric(Document d) => d.Settings.Measurement == 1;

    /// <summary>
    /// Obtains the line-type library from the editor session the context returns for a new
    /// ScriptEditorUi.
    /// </summary>
    private static LineTypeLibrary GetLineTypeLibrary(ToolContext context) => context.Session(new ScriptEditorUi()).LineTypes;

    /// <summary>Devolve o nome do tipo de linha no documento, carregando-o da biblioteca (ou de um equivalente) se faltar.</summary>
    internal static string EnsureLineType(ToolContext context, Transaction tx, string name)
    {
        // Lookup order: the normalized name in the document, then the library, then each alias,
        // checking the document first and the library second. The first hit wins. Library entries
        // are loaded into the caller's transaction and noted in context.Notes. The return value is
        // the line type's own spelling of the name, so callers should use it instead of the
        // requested one.
        string wanted = LineTypeTools.NormalizeName(name);
        Document d = context.Document;
        LineType? existing = d.FindLineType(wanted);
        if (existing is not null)
        {
            return existing.Name;
        }

        LineTypeLibrary library = GetLineTypeLibrary(context);
        LineType? loaded = library.Resolve(wanted, IsMetric(d));
        if (loaded is not null)
        {
            LineTypeTools.Load(d, tx, loaded);
            context.Notes.Add(ToolStrings.GetString3696() + loaded.Name + ToolStrings.GetString3697());
            return loaded.Name;
        }

        // Aliases are tried in the order GetLineTypeAliases produces. A document match is returned
        // as it stands, while a library match is loaded first.
        foreach (string alias in GetLineTypeAliases(wanted))
        {
            LineType? found = d.FindLineType(alias);
            if (found is not null)
            {
                context.Notes.Add($"{ToolStrings.GetString103()}{wanted}{ToolStrings.GetString3698()}{found.Name}{ToolStrings.GetString3699()}");
                return found.Name;
            }

            LineType? fromLibrary = library.Resolve(alias, IsMetric(d));
            if (fromLibrary is not null)
            {
                LineTypeTools.Load(d, tx, fromLibrary);
                context.Notes.Add($"{ToolStrings.GetString103()}{wanted}{ToolStrings.GetString3700()}{fromLibrary.Name}{ToolStrings.GetString165()}");
                return fromLibrary.Name;
            }
        }

        // Throwing here leaves any line types already loaded by earlier calls in the caller's
        // transaction uncommitted, because the caller never reaches Commit.
        throw new ToolArgumentException(ToolStrings.GetString3701() + wanted + ToolStrings.GetString3702());
    }

    /// <summary>
    /// Every alias group that contains the name, ignoring case, contributes all of its members. The
    /// name itself and any duplicates are removed, keeping first-seen order. A name in the first
    /// group is also in the second, so the result follows the first group's order. A name that is
    /// in no group yields an empty sequence.
    /// </summary>
    private static IEnumerable<string> GetLineTypeAliases(string name) =>
        s_lineTypeAliases
            .Where(group => group.Contains(name, StringComparer.OrdinalIgnoreCase))
            .SelectMany(group => group)
            .Where(alias => !alias.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lists line types already in the document and those the library offers but the document
    /// lacks. An empty or missing filter matches everything. Otherwise a line type matches when the
    /// filter occurs, ignoring case, in its name or description. The ByLayer and ByBlock entries
    /// are left out of the document list.
    /// </summary>
    private static Task<ToolOutcome> ListLineTypes(ToolContext context)
    {
        Document d = context.Document;
        string? filter = context.Args.OptionalString(ToolStrings.GetString2607())?.Trim();
        bool includeFile = context.Args.Bool(ToolStrings.GetString146(), false);

        bool Matches(string name, string description) =>
            string.IsNullOrEmpty(filter)
            || name.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || description.Contains(filter, StringComparison.OrdinalIgnoreCase);

        List<LineType> loaded = d.LineTypes
            .Where(lt => !LineType.IsByLayer(lt.Name) && !LineType.IsByBlock(lt.Name) && Matches(lt.Name, lt.Description))
            .ToList();
        LineTypeLibrary library = GetLineTypeLibrary(context);
        bool metric = IsMetric(d);
        var available = new List<(string Name, string Description, string File)>();
        // The seen set starts with the document's names, so the available list skips anything
        // already loaded. Because seen.Add runs inside the filter, a name found in several files
        // is listed only from the first file that has it.
        var seen = new HashSet<string>(loaded.Select(lt => lt.Name), StringComparer.OrdinalIgnoreCase);
        // A fixed file name is put ahead of the library's loaded files, with directories stripped,
        // so its entries win the de-duplication.
        foreach (string? file in library.LoadedFiles.Select(f => Path.GetFileName(f)).Prepend(ToolStrings.GetString3703()))
        {
            // Files the library cannot read return null and are skipped. Item2 holds the line
            // types read from the file.
            if (file is null || library.ReadFile(file, metric) is not { } read)
            {
                continue;
            }

            foreach (LineType lt in read.Item2.Where(x => Matches(x.Name, x.Description) && seen.Add(x.Name)))
            {
                available.Add((lt.Name, lt.Description, file));
            }
        }

        // Each list is cut to MaxQueryResults on its own, and a note is added when either list was
        // longer. The summary uses the full counts: with a limit of 50 and 120 available, 50 are
        // listed and the summary says 120.
        int max = context.Limits.MaxQueryResults;
        var result = new JsonObject
        {
            [ToolStrings.GetString3704()] = JsonExtensions.SelectToJsonArray(loaded.Take(max), lt => new JsonObject
            {
                [ToolStrings.GetString1234()] = lt.Name,
                [ToolStrings.GetString2608()] = lt.Description,
            }),
            [ToolStrings.GetString3705()] = JsonExtensions.SelectToJsonArray(available.Take(max), t =>
            {
                var item = new JsonObject
                {
                    [ToolStrings.GetString1234()] = t.Name,
                    [ToolStrings.GetString2608()] = t.Description,
                };
                // The source file is added only when the caller asks for it.
                if (includeFile)
                {
                    item[ToolStrings.GetString1632()] = t.File;
                }

                return item;
            }),
            [ToolStrings.GetString3706()] = ToolStrings.GetString3707(),
        };
        if (loaded.Count > max || available.Count > max)
        {
            result[ToolStrings.GetString200()] = $"{ToolStrings.GetString3708()}{max}{ToolStrings.GetString3709()}";
        }

        ToolOutcome o = ToolOutcome.Json(result) with
        {
            Summary = $"{loaded.Count}{ToolStrings.GetString3710()}{available.Count}{ToolStrings.GetString3711()}",
        };
        return Task.FromResult(o);
    }

    /// <summary>
    /// All names are resolved through EnsureLineType in one transaction that is committed once. A
    /// name that cannot be found throws before Commit, so the whole batch is left uncommitted.
    /// </summary>
    private static Task<ToolOutcome> LoadLineTypes(ToolContext context)
    {
        List<string> names = context.Args.Strings(ToolStrings.GetString275());
        // An empty list throws before any transaction starts.
        if (names.Count == 0)
        {
            throw new ToolArgumentException(ToolStrings.GetString3712());
        }

        using Transaction tx = context.Document.StartTransaction(context.UndoName);
        // Distinct is needed because different requests, such as case variants or aliases, can
        // resolve to the same line type. Two aliases of one type give a single entry.
        List<string> loaded = names
            .Select(n => EnsureLineType(context, tx, n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        tx.Commit();
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [ToolStrings.GetString181()] = loaded.Count == 1
                ? ToolStrings.GetString3696() + loaded[0] + ToolStrings.GetString3714()
                : ToolStrings.GetString3713() + string.Join(ToolStrings.GetString205(), loaded) + ToolStrings.GetString165(),
            [ToolStrings.GetString3070()] = JsonExtensions.SelectToJsonArray(loaded, n => n),
        }));
    }

    /// <summary>
    /// The name is trimmed, then rejected if empty, longer than 255 characters or containing any of
    /// Document.InvalidNameChars. Callers use the trimmed result both for lookup and for creating
    /// the style.
    /// </summary>
    private static string ReadStyleName(ToolArgs a)
    {
        string name = a.String(ToolStrings.GetString246()).Trim();
        if (name.Length == 0 || name.Length > 255 || name.IndexOfAny(Document.InvalidNameChars) >= 0)
        {
            throw new ToolArgumentException(ToolStrings.GetString3715() + name + ToolStrings.GetString1426());
        }

        return name;
    }

    /// <summary>Aviso para estilo já existente: só é alterado com confirmação explícita.</summary>
    private static ToolOutcome StyleExistsWarning(string kind, string name)
    {
        // The message names the confirmation argument so the caller can repeat the call with it
        // set. The summary capitalizes the first character of kind, so kind must be non-empty.
        string message = $"{ToolStrings.GetString3209()}{kind}{ToolStrings.GetString1418()}{name}{ToolStrings.GetString3716()}" +
                         $"{ToolStrings.GetString3717()}{name}{ToolStrings.GetString3718()}{ToolStrings.GetString307()}{ToolStrings.GetString3719()}";
        string summary = $"{char.ToUpperInvariant(kind[0])}{kind.Substring(1)}{ToolStrings.GetString1418()}{name}{ToolStrings.GetString3720()}";
        return ToolOutcome.Warning(message, summary);
    }

    /// <summary>
    /// Asks the session's text measurer for a suggested font file, which is used when a new text
    /// style is given no font.
    /// </summary>
    internal static string GetSuggestedFont(ToolContext context) =>
        UmbrellaFonts.Suggested(context.Session(new ScriptEditorUi()).TextMeasurer);

    /// <summary>
    /// Trims the font file and throws if it is empty. It clears the big-font file and sets a
    /// TrueType family only when the file ends with one of two extensions. Other fonts get an empty
    /// family.
    /// </summary>
    private static void SetFont(TextStyle style, string font)
    {
        string file = font.Trim();
        if (file.Length == 0)
        {
            throw new ToolArgumentException(ToolStrings.GetString3721());
        }

        style.FontFile = file;
        style.BigFontFile = string.Empty;
        style.TrueTypeFamily =
            file.EndsWith(ToolStrings.GetString3496(), StringComparison.OrdinalIgnoreCase)
            || file.EndsWith(ToolStrings.GetString3722(), StringComparison.OrdinalIgnoreCase)
                ? GetTrueTypeFamily(file)
                : string.Empty;
    }

    private static string GetTrueTypeFamily(string file)
    {
        // The stem is lowercased first, so the six fixed comparisons ignore case.
        string stem = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
        if (stem == ToolStrings.GetString3723())
        {
            return ToolStrings.GetString3729();
        }

        if (stem == ToolStrings.GetString3724())
        {
            return ToolStrings.GetString3730();
        }

        if (stem == ToolStrings.GetString3725())
        {
            return ToolStrings.GetString3731();
        }

        if (stem == ToolStrings.GetString3726())
        {
            return ToolStrings.GetString3732();
        }

        if (stem == ToolStrings.GetString3727())
        {
            return ToolStrings.GetString3733();
        }

        if (stem == ToolStrings.GetString3728())
        {
            return ToolStrings.GetString3734();
        }

        // Any other stem is title-cased after lowercasing, so "myfont.ttf" yields "Myfont".
        return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(stem);
    }

    /// <summary>
    /// Returns the style with the fixed name unchanged if it exists, without touching its font.
    /// Otherwise it creates that style with the suggested font and adds it through the transaction.
    /// </summary>
    internal static TextStyle EnsureTextStyle(ToolContext context, Transaction tx)
    {
        TextStyle? existing = context.Document.TextStyles[ToolStrings.GetString888()];
        if (existing is not null)
        {
            return existing;
        }

        var style = new TextStyle(ToolStrings.GetString888());
        SetFont(style, GetSuggestedFont(context));
        ToolCatalog3.AddNamedItem(tx, context.Document.TextStyles, style);
        return style;
    }

    /// <summary>
    /// Builds the desired style from the ISO-25 defaults with a fixed name, the given text height
    /// and scale, and the text style from EnsureTextStyle. The style is added if missing and left
    /// alone if it already matches. Otherwise it is overwritten completely and every dimension
    /// using it is regenerated, all inside the caller's transaction.
    /// </summary>
    internal static DimensionStyle EnsureDimensionStyle(ToolContext context, Transaction tx, double textHeight, double scale)
    {
        Document d = context.Document;
        DimensionStyle desired = DimensionStyle.Iso25(ToolStrings.GetString3735());
        // The values set on desired must agree with the check below, which compares TextHeight,
        // ArrowSize, Scale and the integer key. Otherwise each call would rewrite the style and
        // regenerate its dimensions.
        desired[ToolStrings.GetString3736()] = textHeight;
        desired[ToolStrings.GetString3737()] = textHeight;
        desired[ToolStrings.GetString3738()] = scale;
        desired[ToolStrings.GetString2919()] = 1;
        desired[ToolStrings.GetString3739()] = EnsureTextStyle(context, tx).Name;
        DimensionStyle? current = d.DimensionStyles[ToolStrings.GetString3735()];
        if (current is null)
        {
            ToolCatalog3.AddNamedItem(tx, d.DimensionStyles, desired);
            return desired;
        }

        // Only these four values are compared, within 1e-9. A style that differs in any other
        // property, such as its text style name, is still treated as matching and returned
        // untouched.
        if (Math.Abs(current.TextHeight - textHeight) < 1e-09
            && Math.Abs(current.ArrowSize - textHeight) < 1e-09
            && Math.Abs(current.Scale - scale) < 1e-09
            && current.Int(ToolStrings.GetString2919()) == 1)
        {
            return current;
        }

        // The backup is taken before CopyFrom, so undo restores the earlier values and redo
        // reapplies desired.
        DimensionStyle backup = current.Clone(null);
        current.CopyFrom(desired);
        tx.Record(() => current.CopyFrom(backup), () => current.CopyFrom(desired), true);
        EditorSession session = context.Session(new ScriptEditorUi());
        // Dimensions are gathered from model space and from every layout's block. Distinct makes
        // each one regenerate once even if it is reached from more than one collection. Style
        // names are compared ignoring case.
        foreach (Dimension dim in d.ModelSpace.Entities
                     .Concat(d.Layouts.SelectMany(l => l.Block.Entities))
                     .OfType<Dimension>()
                     .Distinct()
                     .Where(x => string.Equals(x.StyleName, current.Name, StringComparison.OrdinalIgnoreCase)))
        {
            // The dimension is registered with the transaction before it is marked stale and
            // regenerated, so those changes fall inside the undo step.
            tx.Modify(dim, null);
            dim.IsBlockStale = true;
            DimensionTools.Regenerate(session, dim, tx);
        }

        return current;
    }

    /// <summary>
    /// When the style exists and the confirmation flag is not set, this returns a warning outcome
    /// instead of an error, and no transaction is started. Otherwise it creates or overwrites the
    /// style. Properties the caller does not give keep their existing values, or take defaults for
    /// a new style.
    /// </summary>
    private static Task<ToolOutcome> UpdateTextStyle(ToolContext context)
    {
        ToolArgs a = context.Args;
        Document d = context.Document;
        string name = ReadStyleName(a);
        TextStyle? existing = d.TextStyles[name];
        if (existing is not null && !a.Bool(ToolStrings.GetString307(), false))
        {
            return Task.FromResult(StyleExistsWarning(ToolStrings.GetString408(), existing.Name));
        }

        // Height defaults to the existing fixed height or 0, and width to the existing factor or
        // 1. The check that follows requires height ≥ 0 and 0 < width ≤ 100.
        double height = a.Double(ToolStrings.GetString230(), existing?.FixedHeight ?? 0d);
        double width = a.Double(ToolStrings.GetString279(), existing?.WidthFactor ?? 1d);
        if (height < 0d || width <= 0d || width > 100d)
        {
            throw new ToolArgumentException(ToolStrings.GetString3740());
        }

        var updated = new TextStyle(name);
        if (existing is not null)
        {
            updated.CopyFrom(existing);
        }

        // An explicit font always applies. Without one, a new style gets the suggested font, while
        // an existing style keeps the font copied from it.
        string? font = a.OptionalString(ToolStrings.GetString277()) ?? (existing is null ? GetSuggestedFont(context) : null);
        if (font is not null)
        {
            SetFont(updated, font);
        }

        updated.FixedHeight = height;
        updated.WidthFactor = width;
        // The oblique angle is given in degrees and stored in radians. The existing value is
        // converted to degrees to serve as the default. For example, 15 is stored as about 0.2618.
        updated.ObliqueAngle = a.Double(ToolStrings.GetString281(), existing is null ? 0d : existing.ObliqueAngle * 180d / Math.PI) * Math.PI / 180d;

        using Transaction tx = d.StartTransaction(context.UndoName);
        TextStyle style;
        if (existing is null)
        {
            style = updated;
            ToolCatalog3.AddNamedItem(tx, d.TextStyles, style);
        }
        else
        {
            style = existing;
            var snapshot = new TextStyle(name);
            snapshot.CopyFrom(existing);
            existing.CopyFrom(updated);
            // existing is changed before Record is called. The undo closure restores the snapshot
            // and the redo closure reapplies updated.
            tx.Record(() => existing.CopyFrom(snapshot), () => existing.CopyFrom(updated), true);
        }

        // The current-style switch is recorded in the same transaction, so one undo reverts both
        // the style change and the switch.
        if (a.Bool(ToolStrings.GetString283(), false))
        {
            SetCurrentStyle(tx, () => d.Settings.CurrentTextStyleName, v => d.Settings.CurrentTextStyleName = v, style.Name);
        }

        tx.Commit();
        ITextMeasurer measurer = context.Session(new ScriptEditorUi()).TextMeasurer;
        // The glyph check runs after Commit on a fixed sample string and does not affect what is
        // stored. A null result, meaning the check could not be made, adds no warning.
        IReadOnlyList<string>? missing = measurer.MissingGlyphs(ToolStrings.GetString3741(), style);
        var result = new JsonObject
        {
            [ToolStrings.GetString181()] = existing is null
                ? ToolStrings.GetString3742() + style.Name + ToolStrings.GetString3744()
                : ToolStrings.GetString3742() + style.Name + ToolStrings.GetString3743(),
            [ToolStrings.GetString1420()] = style.Name,
            [ToolStrings.GetString1699()] = measurer.EffectiveFont(style) ?? style.FontFile,
        };
        if (missing is not null && missing.Count > 0)
        {
            result[ToolStrings.GetString200()] =
                $"{ToolStrings.GetString3745()}{string.Join(ToolStrings.GetString170(), missing)}{ToolStrings.GetString3746()}" +
                $"{ToolStrings.GetString3747()}{ToolStrings.GetString3748()}{ToolStrings.GetString3749()}{ToolStrings.GetString165()}";
        }

        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>Troca o estilo atual, registrando a troca na transação para o desfazer.</summary>
    private static void SetCurrentStyle(Transaction tx, Func<string> get, Action<string> set, string name)
    {
        // The comparison is ordinal, so a name differing only in case is still written. When
        // nothing changes, nothing is recorded.
        string old = get();
        if (string.Equals(old, name, StringComparison.Ordinal))
        {
            return;
        }

        set(name);
        tx.Record(() => set(old), () => set(name), false);
    }

    /// <summary>
    /// Creates or overwrites a dimension style. All argument checks run before the transaction
    /// starts. When the style exists, matching dimensions are regenerated and counted for the
    /// summary.
    /// </summary>
    private static Task<ToolOutcome> UpdateDimensionStyle(ToolContext context)
    {
        ToolArgs a = context.Args;
        Document d = context.Document;
        string name = ReadStyleName(a);
        DimensionStyle? existing = d.DimensionStyles[name];
        if (existing is not null && !a.Bool(ToolStrings.GetString307(), false))
        {
            return Task.FromResult(StyleExistsWarning(ToolStrings.GetString411(), existing.Name));
        }

        // Where the style starts from: a clone of the existing style, or a clone of the based-on
        // style under the new name (which throws if that style is missing), or the ISO-25 defaults
        // for metric drawings, or else a clone of a fixed named style or a bare style. The
        // based-on argument is ignored when the style already exists.
        DimensionStyle target;
        if (existing is not null)
        {
            target = existing.Clone(null);
        }
        else if (a.OptionalString(ToolStrings.GetString250()) is { } basedOn)
        {
            target = (d.DimensionStyles[basedOn.Trim()]
                      ?? throw new ToolArgumentException(ToolStrings.GetString3750() + basedOn + ToolStrings.GetString3751())).Clone(name);
        }
        else
        {
            target = IsMetric(d)
                ? DimensionStyle.Iso25(name)
                : d.DimensionStyles[ToolStrings.GetString889()]?.Clone(name) ?? new DimensionStyle(name);
        }

        void SetPositive(string argument, string key)
        {
            if (a.OptionalDouble(argument) is { } value)
            {
                // The negated test also rejects NaN, which fails every comparison.
                if (!(value > 0d))
                {
                    throw new ToolArgumentException(ToolStrings.GetString103() + argument + ToolStrings.GetString14666());
                }

                target[key] = value;
            }
        }

        void SetNonNegative(string argument, string key)
        {
            if (a.OptionalDouble(argument) is { } value)
            {
                if (!(value >= 0d))
                {
                    throw new ToolArgumentException(ToolStrings.GetString103() + argument + ToolStrings.GetString14667());
                }

                target[key] = value;
            }
        }

        SetPositive(ToolStrings.GetString285(), ToolStrings.GetString3736());
        SetPositive(ToolStrings.GetString287(), ToolStrings.GetString3737());
        SetPositive(ToolStrings.GetString297(), ToolStrings.GetString3738());
        SetNonNegative(ToolStrings.GetString299(), ToolStrings.GetString3752());
        SetNonNegative(ToolStrings.GetString301(), ToolStrings.GetString3753());
        SetNonNegative(ToolStrings.GetString303(), ToolStrings.GetString3754());

        // Only two arrow options are accepted. The second one copies target.ArrowSize after the
        // size setters above have run, so a size given in the same call is used.
        if (a.OptionalString(ToolStrings.GetString289()) is { } arrow)
        {
            if (arrow == ToolStrings.GetString3755())
            {
                target[ToolStrings.GetString3757()] = 0d;
                target[ToolStrings.GetString3758()] = string.Empty;
            }
            else if (arrow == ToolStrings.GetString3756())
            {
                target[ToolStrings.GetString3757()] = target.ArrowSize;
            }
            else
            {
                throw new ToolArgumentException(ToolStrings.GetString3759() + arrow + ToolStrings.GetString3517());
            }
        }

        if (a.Has(ToolStrings.GetString291()))
        {
            // The 0..8 range matches ValidateDecimals. A second key is reset to 0 whenever
            // decimals are set.
            int decimals = a.Int(ToolStrings.GetString291(), 2);
            if (decimals < 0 || decimals > 8)
            {
                throw new ToolArgumentException(ToolStrings.GetString3761());
            }

            target[ToolStrings.GetString3760()] = decimals;
            target[ToolStrings.GetString3762()] = 0;
        }

        if (a.OptionalString(ToolStrings.GetString293()) is { } separator)
        {
            if (separator != ToolStrings.GetString3424() && separator != ToolStrings.GetString165())
            {
                throw new ToolArgumentException(ToolStrings.GetString3764());
            }

            // Only the two allowed separators get here. The UTF-16 code of the separator's first
            // character is stored as an int.
            target[ToolStrings.GetString3763()] = (int)separator[0];
        }

        if (a.OptionalString(ToolStrings.GetString295()) is { } textStyle)
        {
            // The trimmed name must be an existing text style. The document's spelling of that
            // name is stored.
            target[ToolStrings.GetString3739()] = d.TextStyles[textStyle.Trim()]?.Name
                ?? throw new ToolArgumentException(ToolStrings.GetString1445() + textStyle + ToolStrings.GetString3765());
        }

        if (a.Has(ToolStrings.GetString305()))
        {
            target[ToolStrings.GetString3766()] = a.Bool(ToolStrings.GetString305(), false) ? 1 : 0;
        }

        using Transaction tx = d.StartTransaction(context.UndoName);
        int regenerated = 0;
        DimensionStyle style;
        if (existing is null)
        {
            style = target;
            ToolCatalog3.AddNamedItem(tx, d.DimensionStyles, style);
        }
        else
        {
            style = existing;
            // The backup is taken before the overwrite so the recorded undo restores the earlier
            // values.
            DimensionStyle backup = existing.Clone(null);
            existing.CopyFrom(target);
            tx.Record(() => existing.CopyFrom(backup), () => existing.CopyFrom(target), true);
            EditorSession session = context.Session(new ScriptEditorUi());
            // Same collection as in EnsureDimensionStyle: model space plus every layout's block,
            // de-duplicated and matched by style name ignoring case. Each regenerated dimension
            // adds one to the count reported in the summary.
            foreach (Dimension dim in d.ModelSpace.Entities
                         .Concat(d.Layouts.SelectMany(l => l.Block.Entities))
                         .OfType<Dimension>()
                         .Distinct()
                         .Where(x => string.Equals(x.StyleName, existing.Name, StringComparison.OrdinalIgnoreCase)))
            {
                tx.Modify(dim, null);
                dim.IsBlockStale = true;
                DimensionTools.Regenerate(session, dim, tx);
                regenerated++;
            }
        }

        if (a.Bool(ToolStrings.GetString283(), false))
        {
            SetCurrentStyle(tx, () => d.Settings.CurrentDimensionStyleName, v => d.Settings.CurrentDimensionStyleName = v, style.Name);
        }

        tx.Commit();
        // Sizes are rounded for JSON. The arrow mode is inferred from TickSize > 0, not taken from
        // the argument.
        var result = new JsonObject
        {
            [ToolStrings.GetString181()] = existing is not null
                ? $"{ToolStrings.GetString3767()}{style.Name}{ToolStrings.GetString3768()}{regenerated}{ToolStrings.GetString3769()}"
                : ToolStrings.GetString3767() + style.Name + ToolStrings.GetString3744(),
            [ToolStrings.GetString1420()] = style.Name,
            [ToolStrings.GetString3770()] = JsonExtensions.RoundForJson(style.TextHeight),
            [ToolStrings.GetString3755()] = style.TickSize > 0d ? ToolStrings.GetString3756() : ToolStrings.GetString3755(),
            [ToolStrings.GetString3771()] = JsonExtensions.RoundForJson(style.ArrowSize),
            [ToolStrings.GetString3126()] = style.Decimals,
            [ToolStrings.GetString3772()] = style.DecimalSeparator.ToString(),
            [ToolStrings.GetString1194()] = JsonExtensions.RoundForJson(style.Scale),
            [ToolStrings.GetString3773()] = style.TextStyleName,
        };
        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>
    /// Checks which characters of the given text the style's font cannot draw. The style defaults
    /// to the current text style, and an unknown name throws.
    /// </summary>
    private static Task<ToolOutcome> MeasureGlyphs(ToolContext context)
    {
        Document d = context.Document;
        string styleName = context.Args.OptionalString(ToolStrings.GetString266())?.Trim() ?? d.Settings.CurrentTextStyleName;
        TextStyle style = d.TextStyles[styleName]
                          ?? throw new ToolArgumentException(ToolStrings.GetString1445() + styleName + ToolStrings.GetString3774());
        string text = context.Args.String(ToolStrings.GetString228());
        ITextMeasurer measurer = context.Session(new ScriptEditorUi()).TextMeasurer;
        IReadOnlyList<string>? missing = measurer.MissingGlyphs(text, style);
        var result = new JsonObject
        {
            [ToolStrings.GetString1420()] = style.Name,
            [ToolStrings.GetString1699()] = measurer.EffectiveFont(style) ?? style.FontFile,
        };
        // A null list means the check could not be made: a note is returned, with no list or
        // Summary.
        if (missing is null)
        {
            result[ToolStrings.GetString200()] = ToolStrings.GetString3775();
            return Task.FromResult(ToolOutcome.Json(result));
        }

        // The list is returned together with a flag that is true only when the list is empty. A
        // hint is added only when something is missing.
        result[ToolStrings.GetString3776()] = JsonExtensions.SelectToJsonArray(missing, m => m);
        result[ToolStrings.GetString1397()] = missing.Count == 0;
        if (missing.Count > 0)
        {
            result[ToolStrings.GetString511()] = ToolStrings.GetString3777();
        }

        ToolOutcome o = ToolOutcome.Json(result) with
        {
            Summary = missing.Count != 0
                ? $"{ToolStrings.GetString3778()}{style.Name}{ToolStrings.GetString3779()}{string.Join(ToolStrings.GetString170(), missing)}{ToolStrings.GetString165()}"
                : ToolStrings.GetString3778() + style.Name + ToolStrings.GetString3780(),
        };
        return Task.FromResult(o);
    }

    /// <summary>
    /// Returns the zero-based, case-insensitive position of value. An unknown value throws with
    /// every allowed option listed.
    /// </summary>
    internal static int IndexOfOption(string[] options, string value, string argument)
    {
        int index = Array.FindIndex(options, o => string.Equals(o, value, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            throw new ToolArgumentException(
                $"{argument}{ToolStrings.GetString3808()}{value}{ToolStrings.GetString3809()}{string.Join(ToolStrings.GetString205(), options)}{ToolStrings.GetString165()}");
        }

        return index;
    }

    /// <summary>
    /// Accepts 0 through 8 inclusive and returns the value unchanged. Anything else throws, naming
    /// the argument.
    /// </summary>
    internal static int ValidateDecimals(int value, string argument)
    {
        if (value < 0 || value > 8)
        {
            throw new ToolArgumentException(argument + ToolStrings.GetString3810());
        }

        return value;
    }
}
