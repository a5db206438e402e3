/*
 * Registers three write tools for the assistant and implements their handlers: one merges header
 * fields from the caller into a clone of the document's project data and stamps it onto sheets,
 * one adds or removes scale annotations on a numbered sheet, and one plans sheets from paper and
 * scale options. Each handler reads its arguments from ToolContext, opens a single transaction
 * named by ctx.UndoName, commits it and returns a JSON outcome. FieldArgs and FieldProperties
 * drive the set_project schema, the parsing of its arguments and ProjectToJson. The image and
 * certificate helpers check a path against the attachments folder and the host file policy before
 * adopting the file.
 */
using System.Text.Json.Nodes;
using System.Xml;
using AreaTracing;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;
using JalteTia.Editor.Sheets;
using JalteTia.Rendering.Plotting;

namespace Subdivision2;

/// <summary>
/// Tools que atuam no cabeçalho do projeto (carimbo), na anotação de escala
/// das pranchas e na geração das pranchas do loteamento.
/// </summary>
internal static class ToolRegistry2
{
    /// <summary>Campos do carimbo: nome do parâmetro + chave do modelo.</summary>
    private static readonly (string Arg, string Key)[] FieldArgs =
    {
        (StringTable.lv(), StringTable.aAN()),
        (StringTable.GetString40(), StringTable.aIF()),
        (StringTable.aIf(), StringTable.aIG()),
        (StringTable.kI(), StringTable.aIg()),
        (StringTable.aIH(), StringTable.aAn()),
        (StringTable.lZ(), StringTable.aIh()),
        (StringTable.aGO(), StringTable.aII()),
        (StringTable.rl(), StringTable.aAL()),
        (StringTable.aIi(), StringTable.aIJ()),
        (StringTable.Ma(), StringTable.aAO()),
        (StringTable.aIj(), StringTable.aIK()),
    };

    /// <summary>Demais campos editáveis do projeto, acessados pela própria chave.</summary>
    private static readonly string[] FieldProperties =
        ProjectData.Fields.Select(field => field.Tag).Where(IsEditableTag).ToArray();

    /// <summary>
    /// Excludes the tag that ProjectToJson writes separately, every key already covered by
    /// FieldArgs, and company-only tags, so no key is reachable both through FieldArgs and through
    /// FieldProperties. FieldArgs is declared above FieldProperties, so it is already initialized
    /// when this runs during FieldProperties' static initialization; swapping the two declarations
    /// would leave FieldArgs null at that point.
    /// </summary>
    private static bool IsEditableTag(string tag)
        => tag != StringTable.ahJ()
           && FieldArgs.All(p => p.Key != tag)
           && !ProjectData.CompanyOnlyTags.Contains(tag);

    /// <summary>
    /// A tag counts as a project tag when no GeoPropertyData field uses it. This only filters the
    /// keys listed in the "project" schema description; SetProjectAsync still accepts any
    /// FieldProperties key.
    /// </summary>
    private static bool IsProjectTag(string tag)
        => GeoPropertyData.Fields.All(field => field.Tag != tag);

    /// <summary>Serializa o cabeçalho na lista de campos do retorno.</summary>
    internal static JsonObject ProjectToJson(ProjectData project)
    {
        // Every FieldArgs entry is written under its argument name, even when empty, while
        // FieldProperties entries appear under their own tag only when non-empty. For example, a
        // project with just one extra tag filled yields all FieldArgs names plus that single tag.
        var json = new JsonObject();
        foreach (var (arg, key) in FieldArgs)
            json[arg] = project[key];
        foreach (var tag in FieldProperties.Where(tag => project[tag].Length > 0))
            json[tag] = project[tag];
        // The tag excluded by IsEditableTag is always emitted last, under its own output name.
        json[StringTable.@add()] = project[StringTable.ahJ()];
        return json;
    }

    /// <summary>
    /// Iterator: the definitions are built lazily, on each enumeration, so the "project"
    /// description reflects FieldProperties at the moment of the call.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // Every property is optional, so a call with no fields is valid and reaches the no-change
        // branch of SetProjectAsync.
        yield return new ToolDefinition(
            "set_project",
            StringTable.cKf(),
            StringTable.cKG(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.lv(), SchemaHelpers.ObjectProperty(StringTable.cKg()), false),
                (StringTable.GetString40(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                (StringTable.aIf(), SchemaHelpers.ObjectProperty(StringTable.cKH()), false),
                (StringTable.kI(), SchemaHelpers.ObjectProperty(StringTable.cKh()), false),
                (StringTable.aIH(), SchemaHelpers.ObjectProperty(StringTable.cKI()), false),
                (StringTable.lZ(), SchemaHelpers.ObjectProperty(StringTable.cKi()), false),
                (StringTable.aGO(), SchemaHelpers.ObjectProperty(StringTable.cKJ()), false),
                (StringTable.rl(), SchemaHelpers.ObjectProperty(StringTable.cKj()), false),
                (StringTable.aIi(), SchemaHelpers.ObjectProperty(StringTable.cKK()), false),
                (StringTable.Ma(), SchemaHelpers.ObjectProperty(StringTable.os()), false),
                (StringTable.aIj(), SchemaHelpers.ObjectProperty(StringTable.cKk()), false),
                ("project", new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString992(),
                    [StringTable.GetString1000()] = "Projeto a mesclar com o atual: chave => valor. Chaves: "
                        + string.Join(", ", FieldProperties.Where(IsProjectTag)) + ".",
                    [StringTable.GetString993()] = new JsonObject
                    {
                        [StringTable.GetString991()] = StringTable.GetString998(),
                    },
                }, false),
            }),
            ToolKind.Write,
            SetProjectAsync,
            _ => StringTable.cKd());

        // "sheet" is the only required property. The label falls back to 0 when it is missing, the
        // same default that makes AnnotateScaleAsync reject the call.
        yield return new ToolDefinition(
            "annotate_scale",
            StringTable.cKM(),
            StringTable.cKm(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                ("sheet", SchemaHelpers.NumberProperty(StringTable.cKN()), true),
                ("presentation", SchemaHelpers.EnumProperty(StringTable.cKn(), new[] { "lots", "detail" }), false),
                ("min_text_mm", SchemaHelpers.StringProperty(StringTable.cKO()), false),
                (StringTable.eM(), SchemaHelpers.BooleanProperty(StringTable.cKo()), false),
            }),
            ToolKind.Write,
            AnnotateScaleAsync,
            args => $"{StringTable.cKE()}{args.Int("sheet", 0)}");

        // The label uses the same default paper as GenerateSheetsAsync when no paper argument is
        // given.
        yield return new ToolDefinition(
            StringTable.cKP(),
            StringTable.cKp(),
            StringTable.cKQ(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.zo(), SchemaHelpers.EnumProperty(StringTable.cKq(),
                    new[] { StringTable.BpD(), StringTable.ahY(), StringTable.BOu(), StringTable.BOU() }), false),
                (StringTable.ahy(), SchemaHelpers.NumberProperty(StringTable.cKR()), false),
                (StringTable.ahZ(), SchemaHelpers.NumberProperty(StringTable.cKr()), false),
                (StringTable.GetString1031(), SchemaHelpers.ObjectProperty(StringTable.cKS()), false),
                (StringTable.ahz(), SchemaHelpers.BooleanProperty(StringTable.cKs()), false),
            }),
            ToolKind.Write,
            GenerateSheetsAsync,
            args => StringTable.cKe() + (args.OptionalString(StringTable.zo()) ?? StringTable.ahY()));
    }

    private static Task<ToolOutcome> SetProjectAsync(ToolContext ctx)
    {
        var document = ctx.Document;
        var project = document.Settings.Project.Clone();   // snapshot sob a trava
        // Only the FieldArgs whose argument is present become changes. A present argument for
        // which OptionalString yields null is stored as an empty string, which clears that field.
        var changes = FieldArgs.Where(p => ctx.Args.Has(p.Arg))
            .Select(p => (p.Key, Value: ctx.Args.OptionalString(p.Arg) ?? string.Empty))
            .ToList();

        // Each key in the "project" object is matched against FieldProperties ignoring case. An
        // unknown key throws, listing the valid keys, before anything has been written.
        if (ctx.Args.Raw["project"] is JsonObject extra)
        {
            foreach (var (name, valueNode) in extra)
            {
                var key = FieldProperties.FirstOrDefault(tag => string.Equals(tag, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ToolArgumentException(
                        $"{StringTable.ahK()}{name}{StringTable.ahk()}{string.Join(", ", FieldProperties)}{StringTable.kR()}");
                // String values are taken as text. Other nodes are stored as their JSON text, so
                // {"x": 12} stores "12", and a null node stores an empty string.
                changes.Add((key, valueNode is JsonValue jv && jv.TryGetValue<string>(out var text)
                    ? text : valueNode?.ToJsonString() ?? string.Empty));
            }
        }
        // Returns early without opening a transaction. The reply shows the unchanged clone and
        // picks its message by whether the project is empty.
        if (changes.Count == 0)
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["project"] = ProjectToJson(project),
                ["message"] = project.IsEmpty
                    ? "Campos do projeto pediram, mas não veio nenhum valor."
                    : "Projeto não mudou."
            }));

        // Changes are applied in order, so a later entry for the same key (two names differing
        // only in case) overwrites an earlier one. A non-blank value for an image tag is trimmed
        // and replaced by ResolveLogoPath's result, which can throw before any transaction starts.
        // Blank values are stored untrimmed.
        foreach (var (key, value) in changes)
        {
            project[key] = ProjectData.ImageTags.Contains(key) && value.Trim().Length > 0
                ? ResolveLogoPath(ctx, value.Trim())
                : value;
        }

        var session = ctx.Session(new ScriptEditorUi());
        using var transaction = document.StartTransaction(ctx.UndoName);
        // Stamping and stamp refresh share one transaction, so a single undo reverts both.
        var stamped = ProjectStamp.Apply(document, transaction, session.TextMeasurer, project);
        var stampsRefreshed = GeoSheet.RefreshStamps(session, transaction);
        transaction.Commit();

        // The reply reads document.Settings.Project after the commit, not the local clone, so it
        // shows what ProjectStamp.Apply stored. stamps_refreshed is null and the message omits the
        // refresh count unless that count is positive.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["project"] = ProjectToJson(document.Settings.Project),
            ["sheets_stamped"] = stamped,
            ["stamps_refreshed"] = stampsRefreshed > 0 ? stampsRefreshed : null,
            ["message"] = $"Projeto atualizado ({changes.Count} campos, {stamped} pranchas carimbadas" +
                          (stampsRefreshed <= 0
                              ? ")."
                              : $". {stampsRefreshed} memoriais de quadra refletem o novo engenheiro).")
        }));
    }

    /// <summary>
    /// Valida a imagem e, fora do trial, adota a versão rasterizada como logo do carimbo.
    /// </summary>
    internal static string ResolveLogoPath(ToolContext ctx, string source)
    {
        // In trial mode the validated path is returned unchanged. Otherwise a rasterized copy is
        // adopted against the document's file path.
        var path = ValidateSourceImage(ctx, source);
        if (ctx.IsTrial)
            return path;
        try
        {
            return ProjectStamp.AdoptLogo(CompanyProfile.Rasterized(path), ctx.Document.FilePath, true);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
                                       or InvalidDataException or XmlException)
        {
            // Only the listed exception types become ToolArgumentException, carrying the same
            // message; any other exception propagates unchanged.
            throw new ToolArgumentException(ex.Message);
        }
    }

    /// <summary>
    /// Valida o caminho do certificado (absoluto, na pasta de anexos ou nas pastas
    /// permitidas) e o adota; no trial nada é gravado.
    /// </summary>
    internal static string ResolveCertificatePath(ToolContext ctx, string source, string label = "da certidão")
    {
        // Rejects relative paths and invalid characters. GetFullPath then resolves ".." segments
        // before the folder check, so a rooted path containing ".." is checked at the folder it
        // actually resolves to.
        if (source.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(source))
            throw new ToolArgumentException($"A file {label} precisa ser um caminho absoluto válido: {source}{StringTable.ahq()}");
        var full = Path.GetFullPath(source);
        var attachments = ctx.Host.AttachmentsFolder;
        var inAttachments = attachments is not null
                            && FileToolCatalog.IsWithinFolders(full, new SingleItemList<string>(attachments));
        // A path under the attachments folder skips the file policy. When the host has no file
        // policy, any valid rooted path is accepted.
        if (!inAttachments && ctx.Host.Files is { } policy
            && !FileToolCatalog.IsWithinFolders(full, policy.AllowedFolders))
            throw new ToolArgumentException($"Arquivo fora da pasta do documento e fora da pasta de anexos rejeitado: {full} não está sob {string.Join(", ", policy.AllowedFolders)}{StringTable.kR()}");
        try
        {
            // The third argument is !ctx.IsTrial. Unlike the image helpers, InvalidDataException
            // and XmlException are not converted here.
            return ProjectStamp.AdoptCertificate(full, ctx.Document.FilePath, !ctx.IsTrial);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            throw new ToolArgumentException(ex.Message);
        }
    }

    /// <summary>
    /// Valida a imagem e, fora do trial, a adota no cadastro da empresa.
    /// </summary>
    internal static string ResolveImagePath(ToolContext ctx, string source)
    {
        // Same flow as ResolveLogoPath, but the image is adopted into the company profile as is,
        // with no rasterizing and no document path.
        var path = ValidateSourceImage(ctx, source);
        if (ctx.IsTrial)
            return path;
        try
        {
            return CompanyProfile.AdoptImage(path);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException
                                       or InvalidDataException or XmlException)
        {
            throw new ToolArgumentException(ex.Message);
        }
    }

    /// <summary>
    /// Shared check for logo and company images. It returns the normalized full path, and only
    /// after every check has passed.
    /// </summary>
    private static string ValidateSourceImage(ToolContext ctx, string value)
    {
        if (value.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathRooted(value))
            throw new ToolArgumentException("A file da empresa precisa ser um caminho absoluto válido: " + value + StringTable.ahq());

        var path = Path.GetFullPath(value);
        var attachments = ctx.Host.AttachmentsFolder;
        var inAttachments = attachments is not null
                            && FileToolCatalog.IsWithinFolders(path, new SingleItemList<string>(attachments));
        // Anexo do chat vale por estar nas pastas do usuário; fora disso, segue a política de arquivos.
        if (!inAttachments && ctx.Host.Files is { } policy
            && !FileToolCatalog.IsWithinFolders(path, policy.AllowedFolders))
            throw new ToolArgumentException(
                $"Arquivo fora da pasta do documento e fora da pasta de anexos rejeitado: {path} não está sob {string.Join(", ", policy.AllowedFolders)}{StringTable.GetString899()}"
                + StringTable.To());

        // The last check requires CompanyProfile.Pixels to yield a value; a path that passes the
        // folder checks can still fail here.
        if (!CompanyProfile.Pixels(path).HasValue)
            throw new ToolArgumentException("Imagem tem dimensões inválidas: " + path + StringTable.ahr());
        return path;
    }

    private static Task<ToolOutcome> AnnotateScaleAsync(ToolContext ctx)
    {
        var document = ctx.Document;
        // A missing sheet defaults to 0, which fails the positive check. Both checks throw before
        // a session or a transaction exists.
        var sheet = ctx.Args.Int("sheet", 0);
        if (sheet <= 0)
            throw new ToolArgumentException(StringTable.ahS());
        if (document.ActiveLayout is not null)
            throw new ToolArgumentException(StringTable.ahs());

        var session = ctx.Session(new ScriptEditorUi());
        using var transaction = document.StartTransaction(ctx.UndoName);
        // The removal branch commits and returns early. Unlike annotation, it does not require any
        // labeled lots.
        if (ctx.Args.Bool(StringTable.eM(), false))
        {
            var removed = ScaleAnnotation.Remove(document, transaction, sheet);
            transaction.Commit();
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.ahT()] = removed,
                ["message"] = $"{removed}{StringTable.aht()}{sheet}{StringTable.ahU()}",
            }));
        }

        // Throwing here disposes the transaction without committing it.
        if (!LotLabeling.Labeled(document).Any())
            throw new ToolArgumentException(StringTable.ahu());

        var minTextMm = ctx.Args.OptionalDouble("min_text_mm");
        // Detail mode is on unless "presentation" is exactly "lots", so omitting the argument
        // selects detail.
        var result = ScaleAnnotation.Annotate(document, transaction, session.TextMeasurer, sheet,
            ctx.Args.OptionalString("presentation") != "lots", minTextMm);
        transaction.Commit();

        // The minimum text height is rounded to two decimals, for example 1.8749 becomes 1.87.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.LZ()] = $"{StringTable.lA()}{sheet}",
            [StringTable.aDh()] = result.Detail ? "detail" : "lots",
            [StringTable.aAz()] = result.Lots,
            [StringTable.aaA()] = result.Quadras,
            [StringTable.ec()] = result.Streets,
            [StringTable.afY()] = result.PublicAreas,
            [StringTable.EK()] = result.Created.Count,
            [StringTable.dV()] = new JsonArray(result.Layers.Select(layer => (JsonNode)layer).ToArray()),
            [StringTable.ahw()] = result.OmittedSides,
            [StringTable.ahX()] = result.Incomplete,
            [StringTable.ahx()] = Math.Round(result.MinTextMm, 2),
            ["message"] = AnnotateScaleCommand.Summary(result),
        }));
    }

    private static Task<ToolOutcome> GenerateSheetsAsync(ToolContext ctx)
    {
        var document = ctx.Document;
        var args = ctx.Args;
        // The single entity argument is wrapped in a one-element array under another key so that
        // ToolArgs.Entities can resolve it. Element [0] is the resolved entity; without the
        // argument, entity stays null.
        Entity? entity = args.Has(StringTable.GetString1031())
            ? new ToolArgs(new JsonObject
                {
                    [StringTable.GetString244()] = new JsonArray((JsonNode)args.String(StringTable.GetString1031())),
                })
                .Entities(document, StringTable.GetString244(), 1)[0]
            : null;
        var paper = args.OptionalString(StringTable.zo()) ?? StringTable.ahY();
        // Absent scales stay null, leaving the choice to SheetOptions and SheetPlanner.
        int? generalScale = args.Has(StringTable.ahy()) ? args.Int(StringTable.ahy(), 0) : null;
        int? detailScale = args.Has(StringTable.ahZ()) ? args.Int(StringTable.ahZ(), 0) : null;
        var options = new SheetOptions(paper, generalScale, detailScale, entity, args.Bool(StringTable.ahz(), false));

        var session = ctx.Session(new ScriptEditorUi());
        // The entity-defaults scope wraps the transaction, the thumbnail rendering and the
        // building of the reply, and ends only after the return.
        using (session.UseEntityDefaults())
        {
            using var transaction = document.StartTransaction(ctx.UndoName);
            var plan = SheetPlanner.GenerateSheetPlan(session, transaction, options);
            transaction.Commit();

            // No trial, miniaturas das primeiras pranchas geradas.
            if (ctx.IsTrial && ctx.Host.Plotter is { } plotter)
            {
                // At most the first 8 planned sheets are rendered. Sheets whose layout FindLayout
                // does not find are dropped by OfType, so fewer thumbnails can result.
                using var batch = new PlotBatch(plotter.CreateBuilder());
                foreach (var layout in plan.Sheets.Take(8).Select(sheet => document.FindLayout(sheet.Layout)).OfType<Layout>())
                {
                    var page = PlotBatch.Effective(layout.Page);
                    // A style sheet is loaded only when the page plots with styles and names a
                    // non-empty style sheet; otherwise null is passed.
                    var styles = page.PlotWithStyles && page.StyleSheet.Length > 0 ? plotter.Styles.Load(page.StyleSheet) : null;
                    ctx.Thumbnails.Add(PlotExporter.RenderPlotToPng(
                        batch.Add(document, layout, page, PlotBatch.Options(page, styles, false, default(Rect2d?), null)), 240));
                }
            }

            return Task.FromResult(ToolOutcome.Json(SheetsSummary(plan, document)));
        }
    }

    /// <summary>
    /// Builds the generation reply from the plan. The project status entry depends on whether the
    /// document's project data is empty.
    /// </summary>
    internal static JsonObject SheetsSummary(SheetPlan plan, Document document)
    {
        var json = new JsonObject
        {
            [StringTable.zM()] = plan.Paper,
            [StringTable.aIA()] = $"{StringTable.lA()}{plan.GeneralScale}",
            [StringTable.aIa()] = $"{StringTable.lA()}{plan.DetailScale}",
            [StringTable.aCN()] = new JsonArray(plan.Sheets.Select(LayoutNode).ToArray()),
            [StringTable.aAz()] = plan.LotsTotal,
            [StringTable.aIB()] = plan.LotsInDetail,
            [StringTable.ahx()] = Math.Round(plan.MinTextMm, 2),
            [StringTable.aIb()] = document.Settings.Project.IsEmpty ? StringTable.aIc() : StringTable.aIC(),
            ["message"] = $"{plan.Sheets.Count}{StringTable.aID()}{plan.Paper}{StringTable.aId()}{plan.GeneralScale}" +
                          $"{StringTable.aIE()}{plan.DetailScale}, {plan.LotsInDetail}{StringTable.te()}{plan.LotsTotal}{StringTable.aIe()}",
        };
        // The warnings key is added only when warnings exist, so it is absent rather than an empty
        // array.
        if (plan.Warnings.Count > 0)
            json[StringTable.MN()] = new JsonArray(plan.Warnings.Select(warning => (JsonNode)warning).ToArray());
        return json;
    }

    /// <summary>
    /// A scale of zero or less is replaced by a fixed text. Quadras and lots are filled only for
    /// "detail" sheets, and an empty note is written as JSON null.
    /// </summary>
    private static JsonNode LayoutNode(SheetInfo sheet)
        => new JsonObject
        {
            [StringTable.GetString1035()] = sheet.Layout,
            [StringTable.ln()] = sheet.Kind,
            [StringTable.LZ()] = sheet.Scale <= 0 ? StringTable.cKF() : $"{StringTable.lA()}{sheet.Scale}",
            [StringTable.aaA()] = sheet.Kind == "detail" ? string.Join(", ", sheet.Quadras) : null,
            [StringTable.aAz()] = sheet.Kind == "detail" ? sheet.Lots : null,
            [StringTable.Qw()] = sheet.Note.Length > 0 ? sheet.Note : null,
        };
}
