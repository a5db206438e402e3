/*
 * Defines three assistant tools that work on the blocks of the current GEO sheet. One places or
 * moves a single block kind, one edits the shared block options and re-applies the blocks, and one
 * only reports. Each write tool first requires a current sheet. It then builds a new
 * GeoBlockOptions from the document's options plus the arguments, and passes it to
 * GeoSheetBlocks.Apply inside Run, which turns InvalidOperationException and ArgumentException
 * into ToolArgumentException. Every tool answers with the JSON from Summary, which reads the
 * options back from the document.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Scripting;
using JalteTia.Geo.Projections;

namespace Subdivision2;

/// <summary>Blocos técnicos da planta (GEO): norte, grade, legenda e situação.</summary>
internal static class GeoSheetBlockTools
{
    public static IEnumerable<ToolDefinition> EnumerateToolDefinitions()
    {
        // Write tool handled by Update. Its kind argument (GetString2107) is the only required
        // property. The description lambda appends that kind between two delimiter strings when it
        // is non-empty, and otherwise returns the base text alone.
        yield return new ToolDefinition(
            StringTable.GetString13974(),
            StringTable.GetString13975(),
            StringTable.GetString13976(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString2107(), SchemaHelpers.ObjectProperty(StringTable.GetString13977()), true),
                (StringTable.GetString1027(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), false),
                (StringTable.GetString3882(), SchemaHelpers.NumberProperty(StringTable.GetString1545()), false),
                (StringTable.GetString954(), SchemaHelpers.StringProperty(StringTable.GetString1545()), false),
                (StringTable.GetString955(), SchemaHelpers.StringProperty(StringTable.GetString1545()), false),
            }),
            ToolKind.Write,
            Update,
            args => StringTable.GetString13968()
                + (args.OptionalString(StringTable.GetString2107()) is { Length: > 0 } kind
                    ? StringTable.GetString1043() + kind + StringTable.GetString922()
                    : string.Empty));
        // Write tool handled by Apply. All properties are optional, so a call with no arguments
        // still re-applies the blocks with the document's current options.
        yield return new ToolDefinition(
            StringTable.GetString13978(),
            StringTable.GetString13969(),
            StringTable.GetString13979(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString1027(), SchemaHelpers.ObjectProperty(StringTable.GetString13980()), false),
                (StringTable.GetString13981(), SchemaHelpers.NumberProperty(StringTable.GetString13982()), false),
                (StringTable.GetString13983(), SchemaHelpers.BooleanProperty(StringTable.GetString1545()), false),
                (StringTable.GetString13984(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), false),
                (StringTable.GetString2390(), SchemaHelpers.ObjectProperty(StringTable.GetString13985()), false),
                (StringTable.GetString2391(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), false),
                (StringTable.GetString2392(), SchemaHelpers.ObjectProperty(StringTable.GetString13986()), false),
                (StringTable.GetString2394(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), false),
                (StringTable.GetString13987(), SchemaHelpers.StringProperty(StringTable.GetString1545()), false),
                (StringTable.GetString13988(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), false),
                (StringTable.GetString13989(), SchemaHelpers.ObjectProperty(StringTable.GetString13990()), false),
                (StringTable.GetString13991(), SchemaHelpers.ObjectProperty(StringTable.GetString13992()), false),
                (StringTable.GetString13993(), SchemaHelpers.BooleanProperty(StringTable.GetString1545()), false),
                (StringTable.GetString5169(), SchemaHelpers.ObjectProperty(StringTable.GetString13994()), false),
                (StringTable.GetString13995(), SchemaHelpers.ObjectProperty(StringTable.GetString13996()), false),
                (StringTable.GetString4564(), SchemaHelpers.ObjectProperty(StringTable.GetString445()), false),
            }),
            ToolKind.Write,
            Apply,
            _ => StringTable.GetString13969());
        // Read-only tool handled by Query, with an empty argument schema.
        yield return new ToolDefinition(
            StringTable.GetString13997(),
            StringTable.GetString13970(),
            StringTable.GetString13998(),
            SchemaHelpers.BuildObject(Array.Empty<(string, JsonObject, bool)>()),
            ToolKind.Read,
            Query,
            _ => StringTable.GetString13970());
    }

    /// <summary>
    /// Converts a block kind name through GeoSheetBlocks.ParseKind and fails with a message quoting
    /// the key when the name is not recognised.
    /// </summary>
    private static GeoBlockKind BlockArg(string key)
        => GeoSheetBlocks.ParseKind(key) ?? throw new ToolArgumentException(
            StringTable.GetString2134() + key + StringTable.GetString2372());

    /// <summary>
    /// Guard used by all three handlers, so no tool touches the blocks while the document has no
    /// current GEO sheet.
    /// </summary>
    private static void RequireSheet(ToolContext ctx)
    {
        if (GeoSheet.Current(ctx.Document) is null)
            throw new ToolArgumentException(StringTable.GetString2373());
    }

    /// <summary>
    /// Selects a model for one block kind. A null or blank model leaves the options unchanged. An
    /// unknown id fails with a message that lists every known model id of that kind, joined by
    /// GetString205. The stored value is the found model's Id, not the caller's text.
    /// </summary>
    private static GeoBlockOptions SingleModel(GeoBlockOptions options, GeoBlockKind kind, string? model)
    {
        if (string.IsNullOrWhiteSpace(model)) return options;
        var found = GeoSheetBlocks.Model(kind, model.Trim());
        if (found is null)
        {
            var known = string.Join(StringTable.GetString205(), GeoSheetBlocks.ModelsOf(kind).Select(static m => m.Id));
            throw new ToolArgumentException($"{StringTable.GetString1028()}{model}{StringTable.GetString2374()}{GeoSheetBlocks.Label(kind)}{StringTable.GetString2375()}{known}{StringTable.GetString1126()}");
        }

        return options.WithModel(kind, found.Id);
    }

    private static Task<ToolOutcome> Update(ToolContext ctx)
    {
        RequireSheet(ctx);
        // Ensures the perimeter reactor is set up before any block geometry is written.
        GeoPerimeter.EnsureReactor();
        var args = ctx.Args;
        // The kind is parsed before anything else, so an unknown kind fails before the options or
        // the session are built.
        var pickKind = BlockArg(args.OptionalString(StringTable.GetString2107())!);
        var session = ctx.Session(new ScriptEditorUi());
        // Applies the optional model first, then forces the chosen kind on. Placing a block
        // therefore also re-enables a kind that was switched off earlier.
        var options = SingleModel(GeoSheetBlocks.Options(ctx.Document), pickKind, args.OptionalString(StringTable.GetString1027()))
            .WithEnabled(pickKind, true);
        // The pick point exists only when both coordinates are given. A lone x or y is ignored and
        // Apply receives null. Z is always 0.
        Vector3d? fromPick = args.OptionalDouble(StringTable.GetString954()) is { } x && args.OptionalDouble(StringTable.GetString955()) is { } y
            ? new Vector3d(x, y, 0) : null;
        // The integer argument under GetString3882 defaults to 0 and is passed after the picked
        // kind, together with the optional point.
        Run(() => GeoSheetBlocks.Apply(session, options, ctx.UndoName, pickKind, args.Int(StringTable.GetString3882(), 0), fromPick));
        return Task.FromResult(ToolOutcome.Json(Summary(ctx)));
    }

    private static async Task<ToolOutcome> Apply(ToolContext ctx)
    {
        RequireSheet(ctx);
        GeoPerimeter.EnsureReactor();
        var args = ctx.Args;
        Document document = ctx.Document;
        // The options start from the document's current values, and each argument present below
        // replaces only its own fields through record `with` copies.
        var options = GeoSheetBlocks.Options(document);
        if (args.OptionalString(StringTable.GetString1027()) is { Length: > 0 } only)
        {
            // Splits on the first colon only, so "kind:model:x" gives the model "model:x". A value
            // with no colon is rejected.
            var parts = only.Split(':', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2) throw new ToolArgumentException(StringTable.GetString13999());
            options = SingleModel(options, BlockArg(parts[0]), parts[1]);
        }

        if (args.Has(StringTable.GetString13981()))
        {
            var interval = args.Int(StringTable.GetString13981(), 0);
            // Zero is accepted; Summary reports a zero GridInterval through the flag under
            // GetString2397.
            if (interval < 0) throw new ToolArgumentException(StringTable.GetString14000());
            options = options with { GridInterval = interval };
        }

        if (args.Has(StringTable.GetString13983()))
            options = options with { GridGeographic = args.Bool(StringTable.GetString13983(), false) };

        // The glebas are filtered by the current sheet's selection. They are used to validate the
        // reference vertex and to build the legend.
        var all = GeoSheet.SelectGlebas(GeoGlebas.All(document), GeoSheet.Current(document)?.Glebas, false);
        var query = args.OptionalString(StringTable.GetString13984());
        if (query is not null)
        {
            // A blank query skips the lookup and stores an empty ReferenceVertex. A non-blank one
            // must be found by State.Find in at least one selected glebe.
            if (query.Trim().Length > 0 && all.All(glebe => glebe.State.Find(query.Trim()) is null))
                throw new ToolArgumentException(StringTable.GetString14001() + query + StringTable.GetString14002());

            options = options with { ReferenceVertex = query.Trim() };
        }

        // The legend is rebuilt only when one of the four legend arguments is present. The rebuild
        // starts from the legend computed for the current glebas and options.
        if (args.Has(StringTable.GetString2390()) || args.Has(StringTable.GetString2391())
            || args.Has(StringTable.GetString2392()) || args.Has(StringTable.GetString2394()))
            options = options with
            {
                Legend = ApplyLegend(GeoSheetBlocks.Legend(document, all, options), args),
            };

        // Snapshot taken before the situation arguments are applied. The download test below
        // compares zoom, map type and labels against it to detect changes made by this call.
        var current = options;
        if (args.OptionalDouble(StringTable.GetString13987()) is { } zoom)
        {
            // Zoom must lie in [0.2, 6]; for example, 0.1 or 7 is rejected.
            if (zoom < 0.2 || zoom > 6) throw new ToolArgumentException(StringTable.GetString14003());
            options = options with { SituationZoom = zoom };
        }

        if (args.OptionalString(StringTable.GetString13988()) is { } imagem)
        {
            // An empty or blank image argument switches the situation source to GetString2378 and
            // forgets the stored image.
            if (imagem.Trim().Length == 0)
            {
                options = options with { SituationSource = StringTable.GetString2378(), SituationImage = string.Empty };
            }
            else
            {
                // Resolves the given path against the host, accepting only the six listed
                // extensions, and uses GetString14004 in its messages.
                var path = PointSurveyTools.ResolveInputFile(
                    ctx.Host,
                    imagem.Trim(),
                    new ReadOnlyArray<string>(new[]
                    {
                        StringTable.GetString2092(), StringTable.GetString2093(), StringTable.GetString2094(),
                        StringTable.GetString3497(), StringTable.GetString2844(), StringTable.GetString2845(),
                    }),
                    StringTable.GetString14004());
                // The resolved file goes through AdoptImage, and the value it returns is what the
                // options store as SituationImage.
                options = options with { SituationSource = StringTable.GetString1632(), SituationImage = GeoSheetBlocks.AdoptImage(document, path) };
            }
        }

        if (args.OptionalString(StringTable.GetString13989()) is { Length: > 0 } matrix)
            options = ApplySituationMatrix(options, matrix);
        if (args.OptionalString(StringTable.GetString13991()) is { Length: > 0 } color)
            options = ApplyColor(options, color);
        if (args.OptionalString(StringTable.GetString5169()) is { Length: > 0 } frames)
            options = ApplyFrame(options, frames);
        if (args.OptionalString(StringTable.GetString13995()) is { Length: > 0 } text)
        {
            // The text is folded before matching. A value starting with GetString2387 turns
            // MatriculaText off. One starting with GetString36 turns it on, and also sets
            // CurrentText when it contains GetString2614. Anything else is rejected.
            var folded = CoordinateSystems.Fold(text.Trim());
            if (folded.StartsWith(StringTable.GetString2387(), StringComparison.Ordinal))
                options = options with { MatriculaText = false };
            else if (folded.StartsWith(StringTable.GetString36(), StringComparison.Ordinal))
                options = options with { MatriculaText = true, CurrentText = folded.Contains(StringTable.GetString2614(), StringComparison.Ordinal) };
            else
                throw new ToolArgumentException(StringTable.GetString14005());
        }

        // The GetString2377 source is the downloaded map source. When this call switches to it
        // from another source, the old image is dropped so that the check below forces a new
        // download.
        var referenceChanged = options.SituationSource == StringTable.GetString2377();
        if (referenceChanged && current.SituationSource != StringTable.GetString2377())
            options = options with { SituationImage = string.Empty };

        string? problem = null;
        // Downloads when the forced flag is true, or when the stored image is missing or absent on
        // disk, or when zoom, map type or labels differ from the snapshot. Otherwise the existing
        // image is kept.
        if (referenceChanged && ((args.Has(StringTable.GetString13993()) && args.Bool(StringTable.GetString13993(), false))
            || !(options.SituationImage.Length > 0 && File.Exists(GeoSheetBlocks.ResolveImage(document, options.SituationImage))
            && options.SituationZoom == current.SituationZoom && options.SituationMapType == current.SituationMapType
            && options.SituationLabels == current.SituationLabels)))
        {
            (options, problem) = await SituationMap(ctx, options);
        }

        // The kind named here is switched off after all other edits. This overrides any enable
        // made earlier in the same call.
        if (args.OptionalString(StringTable.GetString4564()) is { Length: > 0 } permitted)
            options = options.WithEnabled(BlockArg(permitted), false);
        var session = ctx.Session(new ScriptEditorUi());
        Run(() => GeoSheetBlocks.Apply(session, options, ctx.UndoName));
        JsonObject result = Summary(ctx);
        // Null when no download ran or it succeeded; otherwise it carries the message from
        // SituationMap.
        result[StringTable.GetString14006()] = problem;
        return ToolOutcome.Json(result);
    }

    /// <summary>
    /// Parses the situation argument. The value is folded. Labels stay on unless the text contains
    /// GetString2376. The first word decides the source: a map type recognised by
    /// GeoSheetBlocks.MapType, the GetString2378 source, or an image keyword.
    /// </summary>
    private static GeoBlockOptions ApplySituationMatrix(GeoBlockOptions options, string value)
    {
        string folded = CoordinateSystems.Fold(value.Trim());
        bool labels = !folded.Contains(StringTable.GetString2376(), StringComparison.Ordinal);
        string first = folded.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
        string? mapType = GeoSheetBlocks.MapType(first);
        if (mapType is not null)
            return options with { SituationSource = StringTable.GetString2377(), SituationMapType = mapType, SituationLabels = labels };

        if (first == StringTable.GetString2378())
            return options with { SituationSource = StringTable.GetString2378() };

        if (first == StringTable.GetString1711() || first == StringTable.GetString1632())
        {
            // The image keywords switch back to the image source only when an image is stored and
            // the current source is not the map source. Otherwise there is no image to show, and
            // the call fails.
            if (options.SituationImage.Length > 0 && options.SituationSource != StringTable.GetString2377())
                return options with { SituationSource = StringTable.GetString1632() };
            throw new ToolArgumentException(StringTable.GetString2379());
        }

        throw new ToolArgumentException(StringTable.GetString2380() + value + StringTable.GetString2381());
    }

    /// <summary>
    /// Expects "color,width[,marker]" in invariant culture. The color must be 1..255 and the width
    /// 0..2.11. With fewer than two parts the call fails.
    /// </summary>
    private static GeoBlockOptions ApplyColor(GeoBlockOptions options, string value)
    {
        string[] parts = value.Split(',', StringSplitOptions.TrimEntries);
        var culture = CultureInfo.InvariantCulture;
        int color = 0;
        double width = 0;
        if (parts.Length < 2 || !int.TryParse(parts[0], culture, out color) || color < 1 || color > 255
            || !double.TryParse(parts[1], NumberStyles.Float, culture, out width) || width < 0 || width > 2.11)
            throw new ToolArgumentException(StringTable.GetString2382());

        return options with
        {
            SituationColor = color,
            SituationWeight = (int)Math.Round(width * 100),
            SituationMarker = parts.Length > 2 && CoordinateSystems.Fold(parts[2]).StartsWith(StringTable.GetString2383(), StringComparison.Ordinal),
        };
    }

    /// <summary>
    /// Reads ';'-separated items of the form "target:setting". Items are applied in order, so a
    /// later item for the same target overrides an earlier one. Each target must be one of the
    /// three accepted keys.
    /// </summary>
    private static GeoBlockOptions ApplyFrame(GeoBlockOptions options, string value)
    {
        var culture = CultureInfo.InvariantCulture;
        foreach (string item in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int colon = item.IndexOf(':');
            string key = colon < 0 ? item : item[..colon];
            string setting = colon < 0 ? string.Empty : item[(colon + 1)..].Trim();
            string target = CoordinateSystems.Fold(key.Trim());
            if (target != StringTable.GetString1219() && target != StringTable.GetString1110() && target != StringTable.GetString2384())
                throw new ToolArgumentException(StringTable.GetString2385() + item + StringTable.GetString2386());

            // A setting is "on" unless its folded text starts with GetString2387. An empty setting
            // therefore means on, with the current color and transparency kept.
            bool on = !CoordinateSystems.Fold(setting).StartsWith(StringTable.GetString2387(), StringComparison.Ordinal);
            if (target == StringTable.GetString2384())
            {
                // When no background color is stored yet, the default is 9. Turning the background
                // off stores color 0 but keeps the transparency.
                int color = options.BackgroundColor > 0 ? options.BackgroundColor : 9;
                int transparency = options.BackgroundTransparency;
                if (on && setting.Length > 0)
                {
                    string[] parts = setting.Split(',', StringSplitOptions.TrimEntries);
                    // The setting is "color[,transparency]". The color must be 1..255 and the
                    // transparency 0..90, with an optional trailing '%'; for example, "5,30%"
                    // gives color 5 and transparency 30.
                    if (!int.TryParse(parts[0], culture, out color) || color < 1 || color > 255
                        || (parts.Length > 1 && (!int.TryParse(parts[1].TrimEnd('%'), culture, out transparency) || transparency < 0 || transparency > 90)))
                        throw new ToolArgumentException(StringTable.GetString2385() + item + StringTable.GetString2388());
                }

                options = options with { BackgroundColor = on ? color : 0, BackgroundTransparency = transparency };
            }
            else
            {
                // GetString1219 edits the property fill and the remaining key edits the situation
                // fill. Both follow the same parsing and ranges as the background.
                bool property = target == StringTable.GetString1219();
                int color = property ? options.PropertyFillColor : options.SituationFillColor;
                int transparency = property ? options.PropertyFillTransparency : options.SituationFillTransparency;
                if (on && setting.Length > 0)
                {
                    string[] parts = setting.Split(',', StringSplitOptions.TrimEntries);
                    if (!int.TryParse(parts[0], culture, out color) || color < 1 || color > 255
                        || (parts.Length > 1 && (!int.TryParse(parts[1].TrimEnd('%'), culture, out transparency) || transparency < 0 || transparency > 90)))
                        throw new ToolArgumentException(StringTable.GetString2385() + item + StringTable.GetString2389());
                }

                options = property
                    ? options with { PropertyFill = on, PropertyFillColor = color, PropertyFillTransparency = transparency }
                    : options with { SituationFill = on, SituationFillColor = color, SituationFillTransparency = transparency };
            }
        }

        return options;
    }

    /// <summary>
    /// Downloads the situation map through the host's maps client. With no client, the options come
    /// back unchanged with a problem message. Maps, invalid-operation, IO and access errors become
    /// a problem message through GeoSituationMap.Failed. Any other exception propagates.
    /// </summary>
    private static async Task<(GeoBlockOptions Options, string? Problem)> SituationMap(ToolContext ctx, GeoBlockOptions options)
    {
        JalteTia.Geo.GoogleMapsClient? client = ctx.Host.MapsClient;
        if (client is null)
            return (options, StringTable.GetString14007());

        try
        {
            string image = await GeoSituationMap.DownloadAsync(ctx.Document, options, client);
            // Only a successful download replaces SituationImage, with the value returned by
            // DownloadAsync.
            return (options with { SituationImage = image }, null);
        }
        catch (Exception ex) when (ex is JalteTia.Geo.GoogleMapsException or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return (options, GeoSituationMap.Failed(ex.Message));
        }
    }

    private static List<GeoLegendItem> ApplyLegend(List<GeoLegendEntry> entries, ToolArgs args)
    {
        // A label equal to its automatic label is stored as empty, so only labels that differ from
        // the automatic one are kept as overrides.
        var items = entries.Select(static entry => new GeoLegendItem(entry.Key, entry.Label == entry.AutoLabel ? string.Empty : entry.Label, entry.Hidden)).ToList();
        // Looks up an entry in two passes. First it tries the exact key, or a folded label or
        // automatic label equal to the word. Then it tries a folded substring match. On a miss,
        // the error lists every entry as key plus label.
        int Find(string word)
        {
            string query = word.Trim();
            string folded = CoordinateSystems.Fold(query);
            int index = entries.FindIndex(entry => entry.Key == query || CoordinateSystems.Fold(entry.Label) == folded || CoordinateSystems.Fold(entry.AutoLabel) == folded);
            if (index < 0) index = entries.FindIndex(entry => CoordinateSystems.Fold(entry.Label).Contains(folded, StringComparison.Ordinal) || CoordinateSystems.Fold(entry.AutoLabel).Contains(folded, StringComparison.Ordinal));
            if (index < 0) throw new ToolArgumentException($"{StringTable.GetString13972()}{word}{StringTable.GetString13973()}{string.Join(StringTable.GetString205(), entries.Select(entry => entry.Key + StringTable.GetString1043() + entry.Label + StringTable.GetString922()))}{StringTable.GetString1126()}");
            return index;
        }

        // Splits an argument on ',' or ';', trims the parts and drops empty ones. A missing
        // argument yields no words.
        static IEnumerable<string> Words(ToolArgs values, string key)
            => (values.OptionalString(key) ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // Hide and show are applied in that order, so a word present in both lists ends up shown.
        foreach (var word in Words(args, StringTable.GetString2390())) items[Find(word)] = items[Find(word)] with { Hidden = true };
        foreach (var word in Words(args, StringTable.GetString2391())) items[Find(word)] = items[Find(word)] with { Hidden = false };
        foreach (var word in Words(args, StringTable.GetString2392()))
        {
            int separator = word.IndexOf('=');
            // Each rename must have the form "entry=label" with a non-empty entry part. The label
            // is everything after the first '=', trimmed, so it may itself contain '='.
            if (separator <= 0) throw new ToolArgumentException(StringTable.GetString2393());
            int index = Find(word[..separator]);
            items[index] = items[index] with { Label = word[(separator + 1)..].Trim() };
        }

        // The ordered entries come first in the given order, and Distinct drops repeats. The
        // remaining items keep their original order; for example, items A,B,C with order "C,A"
        // give C,A,B.
        var selected = Words(args, StringTable.GetString2394())
            .Select(word => items[Find(word)])
            .Distinct()
            .ToList();
        var ordered = new List<GeoLegendItem>();
        ordered.AddRange(selected);
        ordered.AddRange(items.Where(item => !selected.Contains(item)));
        return ordered;
    }

    /// <summary>
    /// Wraps a block operation so that InvalidOperationException and ArgumentException reach the
    /// caller as ToolArgumentException. Other exceptions pass through unchanged.
    /// </summary>
    private static void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            throw new ToolArgumentException(ex.Message);
        }
    }

    private static Task<ToolOutcome> Query(ToolContext ctx)
    {
        RequireSheet(ctx);
        return Task.FromResult(ToolOutcome.Json(Summary(ctx)));
    }

    private static JsonObject Summary(ToolContext ctx)
    {
        Document document = ctx.Document;
        GeoBlockOptions options = GeoSheetBlocks.Options(document);
        var glebas = GeoSheet.SelectGlebas(GeoGlebas.All(document), GeoSheet.Current(document)?.Glebas, false);
        // The sheet's chosen interval is the third item of GeoSheet.Chosen. It is 0 when nothing
        // is chosen, and IntervalOf combines it with the options.
        int interval = GeoSheet.Chosen(document)?.Item3 ?? 0;
        GeoNorthData? north = GeoSheetBlocks.North(document, glebas, options);
        return new JsonObject
        {
            [StringTable.GetString446()] = new JsonArray(GeoSheetBlocks.Placed(document).Select(placed => (JsonNode)new JsonObject
            {
                // One object per placed block. Insert coordinates are rounded to one decimal, and
                // the size is the block's width and height multiplied by its Factor.
                [StringTable.GetString1223()] = GeoSheetBlocks.Key(placed.Data.Kind),
                [StringTable.GetString1042()] = options.ModelOf(placed.Data.Kind),
                [StringTable.GetString2937()] = placed.Page.Number,
                [StringTable.GetString954()] = Math.Round(placed.Insert.InsertPoint.X, 1),
                [StringTable.GetString955()] = Math.Round(placed.Insert.InsertPoint.Y, 1),
                [StringTable.GetString1638()] = Math.Round(placed.Data.Width * placed.Data.Factor, 1),
                [StringTable.GetString1456()] = Math.Round(placed.Data.Height * placed.Data.Factor, 1),
            }).ToArray()),
            [StringTable.GetString2395()] = GeoSheetBlocks.Kinds.Where(kind => !options.Has(kind)).Select(GeoSheetBlocks.Key).ToArray() is { Length: > 0 } kinds ? new JsonArray(kinds.Select(static key => (JsonNode)key).ToArray()) : null,
            [StringTable.GetString2396()] = options.GridGeographic ? null : GeoSheetBlocks.IntervalOf(options, interval),
            [StringTable.GetString2397()] = options.GridInterval == 0,
            [StringTable.GetString2398()] = options.GridGeographic ? true : null,
            [StringTable.GetString2399()] = north is null ? null : new JsonObject
            {
                [StringTable.GetString2400()] = north.Vertex,
                [StringTable.GetString2358()] = GeoSheetBlocks.Latitude(north.Lat),
                [StringTable.GetString2359()] = GeoSheetBlocks.Longitude(north.Lon),
                [StringTable.GetString2401()] = GeoSheetBlocks.Convergence(north.Convergence),
                [StringTable.GetString2402()] = GeoSheetBlocks.ScaleFactor(north.K),
                [StringTable.GetString2403()] = north.CentralMeridian,
            },
            [StringTable.GetString1629()] = new JsonArray(GeoSheetBlocks.Legend(document, glebas, options).Select(static entry => (JsonNode)new JsonObject
            {
                // The legend is recomputed from the options read back, so it reflects the hide,
                // show, rename and order edits stored by Apply.
                [StringTable.GetString6039()] = entry.Key,
                [StringTable.GetString435()] = entry.Label,
                [StringTable.GetString13971()] = entry.Hidden ? true : null,
            }).ToArray()),
            [StringTable.GetString1110()] = options.SituationSource == StringTable.GetString1632()
                ? StringTable.GetString2404() + options.SituationImage
                : options.SituationSource == StringTable.GetString2377()
                    ? StringTable.GetString2405() + GeoSheetBlocks.MapTypeLabel(options.SituationMapType).ToLowerInvariant() + (options.SituationLabels ? string.Empty : StringTable.GetString2406()) + StringTable.GetString167() + (File.Exists(GeoSheetBlocks.ResolveImage(document, options.SituationImage)) ? options.SituationImage : StringTable.GetString2407())
                    : StringTable.GetString2408(),
            [StringTable.GetString2409()] = GeoSheet.SituationTextState(document),
            [StringTable.GetString1342()] = GeoSheetBlocks.Problems(document) is { Count: > 0 } problems ? new JsonArray(problems.Select(static problem => (JsonNode)problem).ToArray()) : null,
        };
    }
}
