/*
 * Exposes six assistant tools that build and edit a perimeter polyline, describe its neighbour
 * sides and check it. Each tool pairs a JSON argument schema with a handler. The write handlers
 * follow one pattern: read the perimeter state through GeoPerimeter, validate every argument,
 * change the drawing inside one document transaction, commit, read the state again and report it
 * through State as JSON. The handlers that take the gleba parameter call ActivateGleba before
 * their first read. ReadSide and StretchIndexes turn arguments into side data and side indexes.
 * Exceptions from lower layers come back as ToolArgumentException.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Schemas;
using SkiaSharp;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;
using JalteTia.Geo.Points;

namespace Subdivision2;

using Localization;

/// <summary>
/// The perimeter tools: making the perimeter, setting the data of its sides, describing it, editing the side
/// cards, the description templates and the check.
/// </summary>
internal static class PerimeterCommands
{
    /// <summary>
    /// Vertex count up to which State lists every side one by one. With 60 vertices each side is
    /// listed; with 61 the neighbour groups are listed instead.
    /// </summary>
    private const int LongPerimeterVertices = 60;

    /// <summary>
    /// Yields the definitions lazily in a fixed order. Each definition holds a name, two texts, a
    /// schema, a read or write kind, the handler and an optional function that labels a call; the
    /// two read tools pass null there. Every schema node is built fresh, because a JsonNode can
    /// belong to only one parent.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // The source enum is required and offers three choices, one for each branch in Make. The
        // label uses the first choice when the source is omitted, which is the same default Make
        // applies.
        yield return new ToolDefinition(
            ToolStrings.GetString642(),
            ToolStrings.GetString14070(),
            ToolStrings.GetString14071(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString2262(), SchemaHelpers.EnumProperty(ToolStrings.GetString1545(), [ToolStrings.GetString2413(), ToolStrings.GetString224(), ToolStrings.GetString1546()]), true),
                (ToolStrings.GetString224(), new JsonObject
                {
                    [ToolStrings.GetString991()] = ToolStrings.GetString1001(),
                    [ToolStrings.GetString1003()] = SchemaHelpers.ObjectProperty(ToolStrings.GetString1545())
                }, false),
                (ToolStrings.GetString1546(), SchemaHelpers.ObjectProperty(ToolStrings.GetString13673()), false),
                (ToolStrings.GetString2446(), new JsonObject
                {
                    [ToolStrings.GetString991()] = ToolStrings.GetString1001(),
                    [ToolStrings.GetString1003()] = SchemaHelpers.ObjectProperty(ToolStrings.GetString1545())
                }, false),
                (ToolStrings.GetString2447(), new JsonObject
                {
                    [ToolStrings.GetString991()] = ToolStrings.GetString1001(),
                    [ToolStrings.GetString1003()] = SchemaHelpers.ObjectProperty(ToolStrings.GetString1545())
                }, false),
                (ToolStrings.GetString2456(), SchemaHelpers.BooleanProperty(ToolStrings.GetString1545()), false)
            ]),
            ToolKind.Write,
            Make,
            args => ToolStrings.GetString14062() + (args.OptionalString(ToolStrings.GetString2262()) ?? ToolStrings.GetString2413()) + ToolStrings.GetString922());
        // Only the side name is required. The sides can be picked by a single stretch given at top
        // level, by an array of stretch objects, by an entity handle or by the fill-empty flag,
        // and the picks can be combined. Reading GlebaParameter builds a new tuple and schema
        // object on each access, so each tool owns its own node.
        yield return new ToolDefinition(
            ToolStrings.GetString14072(),
            ToolStrings.GetString14073(),
            ToolStrings.GetString14074(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString246(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), true),
                (ToolStrings.GetString254(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString256(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2506(), SchemaHelpers.BooleanProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString1606(), SchemaHelpers.EnumProperty(ToolStrings.GetString1545(), [ToolStrings.GetString2501(), ToolStrings.GetString2502(), ToolStrings.GetString2504()]), false),
                (ToolStrings.GetString2465(), new JsonObject
                {
                    [ToolStrings.GetString991()] = ToolStrings.GetString1001(),
                    [ToolStrings.GetString1000()] = ToolStrings.GetString14075()
                }, false),
                (ToolStrings.GetString2104(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2469(), SchemaHelpers.StringProperty(ToolStrings.GetString14076()), false),
                (ToolStrings.GetString61(), SchemaHelpers.BooleanProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString1084(), SchemaHelpers.BooleanProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2107(), SchemaHelpers.EnumProperty(ToolStrings.GetString1545(),
                [
                    ToolStrings.GetString1261(), ToolStrings.GetString4648(), ToolStrings.GetString1683(), ToolStrings.GetString4912(),
                    ToolStrings.GetString4947(), ToolStrings.GetString4949(), ToolStrings.GetString4948(), ToolStrings.GetString4946(),
                    ToolStrings.GetString38()
                ]), false),
                (ToolStrings.GetString36(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString33(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2488(), SchemaHelpers.ObjectProperty(ToolStrings.GetString14077()), false),
                (ToolStrings.GetString2491(), new JsonObject
                {
                    [ToolStrings.GetString991()] = ToolStrings.GetString992(),
                    [ToolStrings.GetString1000()] = ToolStrings.GetString14078()
                }, false),
                GlebaParameter
            ]),
            ToolKind.Write,
            UpdateSide,
            args => ToolStrings.GetString14063() + args.OptionalString(ToolStrings.GetString246()) + ToolStrings.GetString103());
        // Read-only paging over the neighbour groups: an offset and a page size, which Describe
        // clamps.
        yield return new ToolDefinition(
            ToolStrings.GetString14079(),
            ToolStrings.GetString14080(),
            ToolStrings.GetString14081(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString2509(), SchemaHelpers.NumberProperty(ToolStrings.GetString14082()), false),
                (ToolStrings.GetString2488(), SchemaHelpers.NumberProperty(ToolStrings.GetString14083()), false),
                GlebaParameter
            ]),
            ToolKind.Read,
            Describe,
            null);
        // The name and the action are required; the action enum holds the six branches that
        // EditCard dispatches on.
        yield return new ToolDefinition(
            ToolStrings.GetString648(),
            ToolStrings.GetString14084(),
            ToolStrings.GetString14085(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString246(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), true),
                (ToolStrings.GetString546(), SchemaHelpers.EnumProperty(ToolStrings.GetString1545(),
                [
                    ToolStrings.GetString1598(), ToolStrings.GetString1055(), ToolStrings.GetString1059(), ToolStrings.GetString2532(),
                    ToolStrings.GetString1235(), ToolStrings.GetString2526()
                ]), true),
                (ToolStrings.GetString1972(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString252(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString254(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2107(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2491(), new JsonObject
                {
                    [ToolStrings.GetString991()] = ToolStrings.GetString992()
                }, false),
                (ToolStrings.GetString2548(), SchemaHelpers.StringProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2519(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2522(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                GlebaParameter
            ]),
            ToolKind.Write,
            EditCard,
            args => args.OptionalString(ToolStrings.GetString546()) + ToolStrings.GetString1418() + args.OptionalString(ToolStrings.GetString246()) + ToolStrings.GetString103());
        // The category enum comes from DescritivoTemplates.Categories, so the schema offers
        // exactly the categories that EditTemplates accepts through IsCategory.
        yield return new ToolDefinition(
            ToolStrings.GetString656(),
            ToolStrings.GetString14064(),
            ToolStrings.GetString14086(),
            SchemaHelpers.BuildObject(
            [
                (ToolStrings.GetString2558(), SchemaHelpers.EnumProperty(ToolStrings.GetString1545(), DescritivoTemplates.Categories.Select(p => p.Item1).ToArray()), false),
                (ToolStrings.GetString2312(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2556(), SchemaHelpers.ObjectProperty(ToolStrings.GetString1545()), false),
                (ToolStrings.GetString2555(), SchemaHelpers.BooleanProperty(ToolStrings.GetString1545()), false)
            ]),
            ToolKind.Write,
            EditTemplates,
            args => ToolStrings.GetString14064());
        // Takes no argument other than the gleba, and changes nothing.
        yield return new ToolDefinition(
            ToolStrings.GetString678(),
            ToolStrings.GetString14087(),
            ToolStrings.GetString14088(),
            SchemaHelpers.BuildObject([GlebaParameter]),
            ToolKind.Read,
            Check,
            null);
    }

    /// <summary>Makes the perimeter from the survey points, from a list of points or from an existing polyline.</summary>
    private static Task<ToolOutcome> Make(ToolContext context)
    {
        Document document = context.Document;
        // Refused before any argument is read, so nothing changes while a layout is active.
        if (document.ActiveLayout is not null)
        {
            throw new ToolArgumentException(ToolStrings.GetString2445());
        }

        // With no source given, the automatic proposal from the survey points is used.
        string from = context.Args.OptionalString(ToolStrings.GetString2262()) ?? ToolStrings.GetString2413();
        List<Vector3d> positions;
        string how;
        GeoAutoProposal? proposal = null;
        // The include and exclude lists are read only when present, and are empty otherwise. Only
        // the automatic branch and its MarkBoundary step use them.
        List<string> included = context.Args.Has(ToolStrings.GetString2446()) ? context.Args.Strings(ToolStrings.GetString2446()) : [];
        List<string> excluded = context.Args.Has(ToolStrings.GetString2447()) ? context.Args.Strings(ToolStrings.GetString2447()) : [];
        if (from == ToolStrings.GetString2413())
        {
            // Names are matched case-insensitively, and requested names are trimmed first, so " p1
            // " matches a point named "P1". All unknown names are reported together before
            // anything is proposed.
            HashSet<string> known = PointSurvey.Points(document).Select(p => p.Item2.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            List<string> unknown = included.Concat(excluded).Where(p => !known.Contains(p.Trim())).ToList();
            if (unknown.Count > 0)
            {
                throw new ToolArgumentException(ToolStrings.GetString2448() + string.Join(ToolStrings.GetString205(), unknown) + ToolStrings.GetString2449());
            }

            // AutoProposal signals failure with InvalidOperationException; rethrowing it as an
            // argument error passes its message back to the caller.
            try
            {
                proposal = GeoPerimeter.AutoProposal(document, included, excluded);
                positions = proposal.Positions;
                how = proposal.How;
            }
            catch (InvalidOperationException ex)
            {
                throw new ToolArgumentException(ex.Message);
            }
        }
        else if (from == ToolStrings.GetString224())
        {
            List<string> missing = [];
            // PositionsOf collects each name it cannot resolve into missing, and any miss aborts
            // the call before a transaction starts.
            positions = GeoPerimeter.PositionsOf(document, context.Args.Strings(ToolStrings.GetString224()), missing);
            if (missing.Count > 0)
            {
                throw new ToolArgumentException(ToolStrings.GetString2448() + string.Join(ToolStrings.GetString205(), missing) + ToolStrings.GetString2449());
            }

            how = ToolStrings.GetString2450();
        }
        else if (from == ToolStrings.GetString1546())
        {
            // This branch needs a handle. Only Polyline entities in model space are searched, and
            // each one is compared with the parsed handle.
            string handle = context.Args.OptionalString(ToolStrings.GetString1546()) ?? throw new ToolArgumentException(ToolStrings.GetString2451());
            Polyline polyline = document.ModelSpace.Entities.OfType<Polyline>().FirstOrDefault(p => ((Entity)p).Handle == ToolArgs.ParseHandle(handle)) ??
                                throw new ToolArgumentException(ToolStrings.GetString1547() + handle + ToolStrings.GetString2452());
            positions = polyline.Vertices.Select(p => p.Location).ToList();
            // Only vertex locations become positions, so bulges are not carried over. When any
            // vertex has a nonzero bulge, the how text gets an extra remark.
            how = ToolStrings.GetString2453() + (polyline.Vertices.Any(p => p.Bulge != 0.0) ? ToolStrings.GetString2454() : string.Empty);
        }
        else
        {
            throw new ToolArgumentException(ToolStrings.GetString2455());
        }

        // Keeps the settings of the current perimeter, or defaults when there is none, and
        // overrides only Renumber. Renumber is true when the flag is absent and takes the flag's
        // value otherwise: absent gives true, false gives false.
        GeoSettings settings = (GeoPerimeter.Read(document, null)?.Settings ?? new GeoSettings()) with
        {
            Renumber = !context.Args.Has(ToolStrings.GetString2456()) || context.Args.Bool(ToolStrings.GetString2456(), false)
        };
        // MarkBoundary and Make run in the same transaction. If Make throws, Commit is never
        // reached and the boundary marks are not committed either.
        EditorSession session = context.Session(new ScriptEditorUi());
        using Transaction tr = document.StartTransaction(context.UndoName);
        GeoMakeResult made;
        try
        {
            if (from == ToolStrings.GetString2413())
            {
                GeoPerimeter.MarkBoundary(session, tr, included, excluded);
            }

            made = GeoPerimeter.Make(session, tr, positions, settings);
        }
        catch (InvalidOperationException ex)
        {
            throw new ToolArgumentException(ex.Message);
        }

        // Committed before the preview and the report, which both read the new state.
        tr.Commit();
        // Trial runs get a 240-pixel sketch that also circles the points the automatic proposal
        // found inside.
        if (context.IsTrial)
        {
            context.Thumbnails.Add(RenderPreview(made.State, proposal?.Inside, 240));
        }

        JsonObject json = State(document, made.State);
        json[ToolStrings.GetString2457()] = made.Renamed;
        // A count of exactly 1 uses its own text. Every other count, 0 included, is written as the
        // number followed by a plural text.
        string renamed = made.Renamed != 1 ? $"{made.Renamed}{ToolStrings.GetString2460()}" : ToolStrings.GetString2461();
        // The notes from Make are appended after the summary, joined by the same separator that
        // comes before the first one.
        json[ToolStrings.GetString181()] =
            $"{ToolStrings.GetString2458()}{how}{ToolStrings.GetString167()}{made.State.Vertices.Count}{ToolStrings.GetString2459()}{GeoPerimeter.FormatArea(made.State.Area)}{ToolStrings.GetString208()}{renamed}{ToolStrings.GetString165()}" +
            (made.Notes.Count > 0 ? ToolStrings.GetString170() + string.Join(ToolStrings.GetString170(), made.Notes) : string.Empty);
        // The enclosed points of an automatic perimeter, with those that look like boundary points named apart.
        if (proposal?.Inside is { Count: > 0 } grids)
        {
            // Every enclosed point is listed by name. Those flagged LooksLikeBoundary are named
            // again in the message so the caller can add them to the boundary.
            json[ToolStrings.GetString2207()] = new JsonArray([.. grids.Select(p => (JsonNode)p.Name)]);
            List<string> boundaryGrids = [.. grids.Where(p => p.LooksLikeBoundary).Select(p => p.Name)];
            json[ToolStrings.GetString181()] = json[ToolStrings.GetString181()]?.ToString() +
                ToolStrings.GetString170() + proposal.InsideText + ToolStrings.GetString165() +
                (boundaryGrids.Count > 0
                    ? ToolStrings.GetString2462() + string.Join(ToolStrings.GetString205(), boundaryGrids) + ToolStrings.GetString2463()
                    : string.Empty);
        }

        return Task.FromResult(ToolOutcome.Json(json));
    }

    /// <summary>Sets the neighbour data of the sides picked by stretch, by entity or by every empty side.</summary>
    private static Task<ToolOutcome> UpdateSide(ToolContext context)
    {
        Document document = context.Document;
        // Runs before the read, so the state belongs to the gleba the call names, if it names one.
        ActivateGleba(context);
        GeoState state = GeoPerimeter.Read(document, null) ?? throw new ToolArgumentException(ToolStrings.GetString1030());
        // The name is required and trimmed; a name made only of spaces is rejected.
        string name = context.Args.String(ToolStrings.GetString246()).Trim();
        if (name.Length == 0)
        {
            throw new ToolArgumentException(ToolStrings.GetString2464());
        }

        // The existing side is matched case-insensitively, and its stored spelling is kept.
        // Updating "lote 2" when "Lote 2" exists keeps "Lote 2".
        GeoSide? existing = state.Sides.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        GeoSide requested = ReadSide(context, existing?.Name ?? name, existing);
        // WithKnown may change the requested side; the summary reports the name it ends with when
        // the result differs from the request.
        GeoSide side = GeoPerimeter.WithKnown(document, state, requested);
        int count = state.Vertices.Count;
        List<int> indexes = [];
        if (context.Args.Has(ToolStrings.GetString254()))
        {
            // The top-level arguments act as a stretch spec themselves, with the same start, end,
            // direction and to-marco keys as the array items.
            indexes.AddRange(StretchIndexes(state, context.Args.Raw));
        }

        if (context.Args.Raw[ToolStrings.GetString2465()] is JsonArray stretches)
        {
            foreach ((JsonNode? item, int position) in stretches.Select((p, i) => (p, i)))
            {
                if (item is not JsonObject stretch)
                {
                    // Every array item must be an object; the error gives its zero-based position.
                    throw new ToolArgumentException($"{ToolStrings.GetString2466()}{position}{ToolStrings.GetString2467()}");
                }

                indexes.AddRange(StretchIndexes(state, stretch));
            }
        }

        string? handle = context.Args.OptionalString(ToolStrings.GetString2104());
        if (handle is not null)
        {
            Entity entity = document.ModelSpace.Entities.FirstOrDefault(p => p.Handle == ToolArgs.ParseHandle(handle)) ??
                            throw new ToolArgumentException(ToolStrings.GetString2468() + handle + ToolStrings.GetString2452());
            try
            {
                // The tolerance defaults to 0.5. An entity along which no side lies is an error
                // that names the handle and the tolerance used.
                List<int> along = GeoPerimeter.SidesAlong(state, entity, context.Args.Double(ToolStrings.GetString2469(), 0.5));
                if (along.Count == 0)
                {
                    throw new ToolArgumentException(
                        $"{ToolStrings.GetString2470()}{handle}{ToolStrings.GetString2471()}{context.Args.Double(ToolStrings.GetString2469(), 0.5)}{ToolStrings.GetString2472()}");
                }

                indexes.AddRange(along);
            }
            catch (InvalidOperationException ex)
            {
                throw new ToolArgumentException(ex.Message);
            }
        }

        // Adds every empty side not picked already, so a call can fill all gaps alone or together
        // with explicit stretches.
        if (context.Args.Bool(ToolStrings.GetString61(), false))
        {
            HashSet<int> chosen = indexes.ToHashSet();
            indexes.AddRange(Enumerable.Range(0, count).Where(p => state.Sides[p].IsEmpty && !chosen.Contains(p)));
        }

        // Distinct keeps the first occurrence of each index, so overlapping stretches count each
        // side once.
        indexes = indexes.Distinct().ToList();
        // With nothing picked, the flag off and an existing side of that name, the call updates
        // that side's data on all its sides through Rename, in its own transaction, rather than
        // failing.
        if (indexes.Count == 0 && !context.Args.Bool(ToolStrings.GetString61(), false) && existing is not null)
        {
            EditorSession renameSession = context.Session(new ScriptEditorUi());
            using (Transaction renameTr = document.StartTransaction(context.UndoName))
            {
                GeoPerimeter.Rename(renameSession, renameTr, state, existing.Name, side);
                renameTr.Commit();
            }

            JsonObject renamedJson = State(document, GeoPerimeter.Read(document, null));
            renamedJson[ToolStrings.GetString181()] = ToolStrings.GetString103() + existing.Name + ToolStrings.GetString2473() + MissingFieldsNote(side);
            return Task.FromResult(ToolOutcome.Json(renamedJson));
        }

        if (indexes.Count == 0)
        {
            // The error text tells apart a fill-empty call that found no empty side from a call
            // that picked nothing.
            throw new ToolArgumentException(context.Args.Bool(ToolStrings.GetString61(), false) ? ToolStrings.GetString2475() : ToolStrings.GetString2474());
        }

        // Conflicts are computed against the new name. They block the call unless the override
        // flag is set; when the call goes ahead, they are repeated in the notes.
        List<GeoConflict> conflicts = GeoPerimeter.Conflicts(state, indexes, name);
        if (conflicts.Count > 0 && !context.Args.Bool(ToolStrings.GetString1084(), false))
        {
            throw new ToolArgumentException(GeoPerimeter.ConflictText(state, conflicts) + ToolStrings.GetString2476());
        }

        EditorSession session = context.Session(new ScriptEditorUi());
        using Transaction tr = document.StartTransaction(context.UndoName);
        // SetSides returns how many sides it changed, and that count goes into the summary.
        int changed = GeoPerimeter.SetSides(session, tr, state, indexes, side);
        tr.Commit();
        GeoState updated = GeoPerimeter.Read(document, null);
        if (context.IsTrial)
        {
            context.Thumbnails.Add(RenderPreview(updated, null, 240));
        }

        // Groups the picked indexes into runs for the report. Only the first six are described;
        // with 9 runs, 6 are listed and the remaining 3 are counted.
        List<GeoStretch> stretchList = GeoPerimeter.Stretches(count, indexes);
        JsonObject json = State(document, updated);
        string summary =
            $"{ToolStrings.GetString103()}{name}{ToolStrings.GetString1797()}{GeoPerimeter.SideCount(changed)}{ToolStrings.GetString205()}{GeoPerimeter.StretchCount(stretchList.Count)}{ToolStrings.GetString167()}{string.Join(ToolStrings.GetString205(), stretchList.Take(6).Select(p => GeoPerimeter.StretchText(updated, p)))}";
        string more = stretchList.Count <= 6 ? string.Empty : $"{ToolStrings.GetString2477()}{stretchList.Count - 6}";
        string notes = conflicts.Count > 0
            ? ToolStrings.GetString2478() + GeoPerimeter.ConflictText(state, conflicts) + ToolStrings.GetString922()
            : string.Empty;
        int empty = updated.Sides.Count(p => p.IsEmpty);
        // Separate texts for no empty side, one empty side and several, where the count is written
        // out.
        string emptyNote = empty switch
        {
            0 => ToolStrings.GetString2479(),
            1 => ToolStrings.GetString2480(),
            _ => $"{ToolStrings.GetString2481()}{empty}{ToolStrings.GetString2482()}"
        };
        json[ToolStrings.GetString181()] = summary + more + notes + emptyNote +
            (side.Equals(requested) ? string.Empty : ToolStrings.GetString2483() + side.Name + ToolStrings.GetString2484()) +
            MissingFieldsNote(side);
        return Task.FromResult(ToolOutcome.Json(json));
    }

    /// <summary>The note on the fields a side still lacks, or nothing.</summary>
    private static string MissingFieldsNote(GeoSide side)
    {
        // The pattern also covers a null list, so both null and empty give no note.
        List<string> missing = ConfrontanteFields.Missing(side);
        if (missing is not { Count: > 0 })
        {
            return string.Empty;
        }

        return ToolStrings.GetString2485() + string.Join(ToolStrings.GetString205(), missing) + ToolStrings.GetString2486();
    }

    /// <summary>The side a call describes, on top of the side's current data where it has one.</summary>
    private static GeoSide ReadSide(ToolContext context, string name, GeoSide? current = null)
    {
        string kind;
        // An absent kind keeps the current kind, or empty. A given kind must map through KindKey;
        // otherwise the error lists every known kind.
        if (!context.Args.Has(ToolStrings.GetString2107()))
        {
            kind = current?.Kind ?? string.Empty;
        }
        else
        {
            kind = GeoPerimeter.KindKey(context.Args.OptionalString(ToolStrings.GetString2107())) ??
                   throw new ToolArgumentException(ToolStrings.GetString2487() + string.Join(ToolStrings.GetString205(), GeoPerimeter.Kinds.Select(p => p.Item1)) + ToolStrings.GetString165());
        }

        // An argument takes precedence over the current value, which takes precedence over empty.
        // A nonempty limit must be in the SIGEF catalog; it is checked as given and then stored
        // upper-case.
        string limit = context.Args.OptionalString(ToolStrings.GetString2488())?.Trim() ?? current?.Limit ?? string.Empty;
        if (limit.Length > 0 && SigefCatalog.Limit(limit) is null)
        {
            throw new ToolArgumentException(
                $"{ToolStrings.GetString2489()}{limit}{ToolStrings.GetString2490()}{string.Join(ToolStrings.GetString205(), SigefCatalog.Limits.Select(p => p.Code))}{ToolStrings.GetString165()}");
        }

        // The argument key used for Cns also serves as its field key for normalizing. The fields
        // start from the current side's fields, or from a new ordinal sorted dictionary.
        GeoSide side = new()
        {
            Name = name,
            Kind = kind,
            Limit = limit.ToUpperInvariant(),
            Matricula = context.Args.OptionalString(ToolStrings.GetString36())?.Trim() ?? current?.Matricula ?? string.Empty,
            Cns = NormalizeField(ToolStrings.GetString33(), context.Args.OptionalString(ToolStrings.GetString33())) ?? current?.Cns ?? string.Empty,
            Fields = current?.Fields ?? new SortedDictionary<string, string>(StringComparer.Ordinal)
        };
        // Without a fields object the side still passes through ConfrontanteFields.With, with no
        // values.
        if (context.Args.Raw[ToolStrings.GetString2491()] is not JsonObject fields)
        {
            return ConfrontanteFields.With(side, Array.Empty<KeyValuePair<string, string>>());
        }

        List<KeyValuePair<string, string>> values = [];
        foreach ((string key, JsonNode? node) in fields)
        {
            // String values are taken as they are; numbers, booleans and objects keep their JSON
            // text, so 12 becomes "12". A null node gives null.
            string? text = node is JsonValue value && value.TryGetValue(out string? raw) ? raw : node?.ToJsonString();
            // One reserved key and every key with the prefix bypass the field catalog and store
            // free text, trimmed. A key that is only the prefix once trimmed is rejected.
            if (key == ToolStrings.GetString2492() || key.StartsWith(ToolStrings.GetString2493(), StringComparison.Ordinal))
            {
                if (key.Trim().Length == ToolStrings.GetString2493().Length)
                {
                    throw new ToolArgumentException(ToolStrings.GetString2494());
                }

                values.Add(KeyValuePair.Create(key.Trim(), (text ?? string.Empty).Trim()));
            }
            else
            {
                // Every other key must be a catalog field that applies to the kind. Both errors
                // list the keys valid for the kind. The value is stored under the field's own key,
                // normalized, with null turned into empty.
                ConfrontanteField field = ConfrontanteFields.Find(key) ?? throw new ToolArgumentException(
                    $"{ToolStrings.GetString2495()}{key}{ToolStrings.GetString2496()}{kind}{ToolStrings.GetString2025()}{string.Join(ToolStrings.GetString205(), ConfrontanteFields.For(kind).Select(p => p.Key))}{ToolStrings.GetString2497()}");
                if (!field.AppliesTo(kind))
                {
                    throw new ToolArgumentException(
                        $"{ToolStrings.GetString2495()}{key}{ToolStrings.GetString2498()}{kind}{ToolStrings.GetString2499()}{string.Join(ToolStrings.GetString205(), ConfrontanteFields.For(kind).Select(p => p.Key))}{ToolStrings.GetString2497()}");
                }

                values.Add(KeyValuePair.Create(field.Key, NormalizeField(field.Key, text) ?? string.Empty));
            }
        }

        return ConfrontanteFields.With(side, values);
    }

    /// <summary>
    /// Null passes through as null so that callers fall back to the current value. A
    /// FormatException from normalizing becomes an argument error carrying its message.
    /// </summary>
    private static string? NormalizeField(string key, string? value)
    {
        if (value is null)
        {
            return null;
        }

        try
        {
            return ConfrontanteFields.Normalize(ConfrontanteFields.Find(key), value);
        }
        catch (FormatException ex)
        {
            throw new ToolArgumentException(ex.Message);
        }
    }

    /// <summary>The side indexes of one stretch: from a vertex to another one, or to the next marco.</summary>
    private static List<int> StretchIndexes(GeoState state, JsonObject spec)
    {
        int count = state.Vertices.Count;
        // The start vertex is required and resolved by name through Position, whose error lists
        // every vertex.
        int from = Position(state, (string?)spec[ToolStrings.GetString254()] ?? throw new ToolArgumentException(ToolStrings.GetString2500()));
        string? directionText = (string?)spec[ToolStrings.GetString1606()];
        // A missing or empty direction means the first option, which follows the perimeter's
        // forward direction.
        string direction = directionText is { Length: > 0 } ? directionText : ToolStrings.GetString2501();
        // The options are: one that keeps the forward sense, one that reverses it, one that is
        // clockwise, one that is counterclockwise, and one that leaves the sense open (null). They
        // are all turned into a clockwise flag that is compared with forwardIsClockwise.
        bool forwardIsClockwise = GeoPerimeter.ForwardIsClockwise(state);
        bool? clockwise;
        if (direction == ToolStrings.GetString2501())
        {
            clockwise = forwardIsClockwise;
        }
        else if (direction == ToolStrings.GetString2502())
        {
            clockwise = !forwardIsClockwise;
        }
        else if (direction == ToolStrings.GetString2326())
        {
            clockwise = true;
        }
        else if (direction == ToolStrings.GetString2503())
        {
            clockwise = false;
        }
        else if (direction == ToolStrings.GetString2504())
        {
            clockwise = null;
        }
        else
        {
            throw new ToolArgumentException(ToolStrings.GetString2505());
        }

        if (((bool?)spec[ToolStrings.GetString2506()]).GetValueOrDefault())
        {
            // An open direction counts as forward here. way is true for walking forward: with
            // forward clockwise and a counterclockwise request, way is false.
            bool way = clockwise.GetValueOrDefault(forwardIsClockwise) == forwardIsClockwise;
            // A start with no marco ahead in that direction is an error naming the start vertex.
            int next = GeoPerimeter.NextMarco(state, from, way) ??
                       throw new ToolArgumentException(ToolStrings.GetString2507() + state.Vertices[from].Name + ToolStrings.GetString165());
            return GeoPerimeter.Path(count, from, next, way);
        }

        int to = Position(state, (string?)spec[ToolStrings.GetString256()] ??
                                 throw new ToolArgumentException(ToolStrings.GetString2508() + state.Vertices[from].Name + ToolStrings.GetString165()));
        // An explicit sense walks forward when it matches the forward sense. An open one lets
        // ShortestForward pick the shorter way from start to end.
        return GeoPerimeter.Path(count, from, to, clockwise.HasValue ? clockwise.Value == forwardIsClockwise : GeoPerimeter.ShortestForward(count, from, to));
    }

    /// <summary>The neighbour groups, one page at a time, with the empty stretches and the change vertices.</summary>
    private static Task<ToolOutcome> Describe(ToolContext context)
    {
        ActivateGleba(context);
        GeoState state = GeoPerimeter.Read(context.Document, null) ?? throw new ToolArgumentException(ToolStrings.GetString1030());
        List<GeoConfrontanteGroup> groups = GeoPerimeter.Groups(state);
        // The offset is at least 0 and the page size is clamped to 1–100 with 20 by default: -5
        // becomes 0, 500 becomes 100 and 0 becomes 1.
        int offset = Math.Max(0, context.Args.Int(ToolStrings.GetString2509(), 0));
        int limit = Math.Clamp(context.Args.Int(ToolStrings.GetString2488(), 20), 1, 100);
        List<GeoConfrontanteGroup> page = groups.Skip(offset).Take(limit).ToList();
        List<GeoStretch> emptyStretches = GeoPerimeter.EmptyStretches(state);
        List<int> changes = GeoPerimeter.ChangeVertices(state);
        DescritivoTemplates templates = Descritivo.TemplatesOf(state);
        List<string> customFields = Descritivo.CustomFields(state.Sides);
        // The next offset is null once the page reaches the end. With 45 groups and a page size of
        // 20, offset 20 gives 40 as next; offset 40 returns 5 groups and null. The change vertices
        // are capped at 100 names, with their full count reported beside them.
        JsonObject json = new()
        {
            [ToolStrings.GetString2510()] = templates.ToJson(),
            [ToolStrings.GetString2511()] = GeoCardStyles.Resolve(state, null).Id,
            [ToolStrings.GetString2512()] = new JsonArray([.. GeoCardStyles.Available(state).Select(p => (JsonNode)(p.Id + ToolStrings.GetString1043() + p.Name + ToolStrings.GetString922()))]),
            [ToolStrings.GetString1996()] = groups.Count,
            [ToolStrings.GetString2509()] = offset,
            [ToolStrings.GetString2513()] = offset + page.Count < groups.Count ? (JsonNode)(offset + page.Count) : null,
            [ToolStrings.GetString2514()] = state.Vertices.Count,
            [ToolStrings.GetString2515()] = Math.Round(state.Length, 2),
            [ToolStrings.GetString1243()] = new JsonArray([.. page.Select(GroupJson)]),
            [ToolStrings.GetString2516()] = new JsonObject
            {
                [ToolStrings.GetString2172()] = state.Sides.Count(p => p.IsEmpty),
                [ToolStrings.GetString1686()] = StretchesJson(emptyStretches)
            },
            [ToolStrings.GetString2517()] = new JsonArray([.. changes.Take(100).Select(p => (JsonNode)state.Vertices[p].Name)]),
            [ToolStrings.GetString2518()] = changes.Count
        };
        return Task.FromResult(ToolOutcome.Json(json));

        // A local function that closes over state; it gives the end vertex names, side count,
        // rounded length and bearing of one stretch.
        JsonObject StretchJson(GeoStretch stretch) => new()
        {
            [ToolStrings.GetString2163()] = state.Vertices[stretch.From].Name,
            [ToolStrings.GetString14066()] = state.Vertices[stretch.To].Name,
            [ToolStrings.GetString2172()] = stretch.Count,
            [ToolStrings.GetString3088()] = Math.Round(GeoPerimeter.StretchLength(state, stretch), 2),
            [ToolStrings.GetString2169()] = GeoPerimeter.Bearing(state, stretch)
        };

        // At most 50 stretches are listed, both for the empty sides and for each group.
        JsonArray StretchesJson(IReadOnlyList<GeoStretch> stretches) => new([.. stretches.Take(50).Select(p => (JsonNode)StretchJson(p))]);

        // Closes over templates and customFields, so every group is described with the same
        // templates.
        JsonNode GroupJson(GeoConfrontanteGroup group)
        {
            JsonObject item = new()
            {
                [ToolStrings.GetString1218()] = group.Name,
                [ToolStrings.GetString1223()] = group.Data.Kind,
                [ToolStrings.GetString36()] = group.Data.Matricula,
                [ToolStrings.GetString33()] = group.Data.Cns,
                [ToolStrings.GetString3503()] = new JsonObject(group.Data.Fields.Select(p => KeyValuePair.Create<string, JsonNode?>(p.Key, p.Value))),
                [ToolStrings.GetString3776()] = new JsonArray([.. ConfrontanteFields.Missing(group.Data).Select(p => (JsonNode?)p)]),
                [ToolStrings.GetString2172()] = group.SideCount,
                [ToolStrings.GetString3088()] = Math.Round(group.Length, 2),
                [ToolStrings.GetString1686()] = StretchesJson(group.Stretches)
            };
            DescritivoText text = Descritivo.Of(group.Data, templates, customFields);
            item[ToolStrings.GetString2492()] = text.Text;
            // The manual and warning keys appear only when they apply, which keeps the usual item
            // short.
            if (text.Manual)
            {
                item[ToolStrings.GetString14067()] = true;
            }

            if (text.Warning is { } warning)
            {
                item[ToolStrings.GetString14068()] = warning;
            }

            // Records how many stretches the cap left out: a group with 53 stretches lists 50 and
            // reports 3.
            if (group.Stretches.Count > 50)
            {
                item[ToolStrings.GetString14069()] = group.Stretches.Count - 50;
            }

            return item;
        }
    }

    /// <summary>Renames a side, sets its data, copies or clears it, clears one stretch, or restyles its cards.</summary>
    private static Task<ToolOutcome> EditCard(ToolContext context)
    {
        Document document = context.Document;
        ActivateGleba(context);
        GeoState state = GeoPerimeter.Read(document, null) ?? throw new ToolArgumentException(ToolStrings.GetString1030());
        string name = context.Args.String(ToolStrings.GetString246()).Trim();
        GeoCardStyle? style = null;
        // An unknown style is an error that lists the id and name of each available style.
        string? styleText = context.Args.OptionalString(ToolStrings.GetString2519());
        if (styleText is { Length: > 0 })
        {
            style = GeoCardStyles.Match(styleText, state) ?? throw new ToolArgumentException(
                $"{ToolStrings.GetString2520()}{styleText}{ToolStrings.GetString2521()}{string.Join(ToolStrings.GetString205(), GeoCardStyles.Available(state).Select(p => p.Id + ToolStrings.GetString1043() + p.Name + ToolStrings.GetString922()))}{ToolStrings.GetString165()}");
        }

        string? background = context.Args.OptionalString(ToolStrings.GetString2522())?.Trim();
        if (background is { Length: > 0 })
        {
            // The text is split on spaces and semicolons. The first part is the palette color
            // (1–255, invariant culture) or a word meaning none; the optional second part is the
            // opacity, with an optional "%".
            string[] parts = background.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            bool none = background.StartsWith(ToolStrings.GetString2523(), StringComparison.OrdinalIgnoreCase) || parts[0] == ToolStrings.GetString17();
            if (!none && (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int color) || color < 1 || color > 255))
            {
                throw new ToolArgumentException(ToolStrings.GetString2524());
            }

            // Opacity is clamped to 0–90 and is 80 when missing or unparsable. "5 50%" gives 50,
            // "5 95" gives 90 and "5" gives 80.
            int opacity = parts.Length > 1 && int.TryParse(parts[1].TrimEnd('%'), NumberStyles.Integer, CultureInfo.InvariantCulture, out int percent)
                ? Math.Clamp(percent, 0, 90)
                : 80;
            // The background is applied on top of the chosen style, or on top of the resolved
            // current one. No background is passed as color 0.
            style = GeoCardStyles.WithBackground(style ?? GeoCardStyles.Resolve(state, null), none ? 0 : int.Parse(parts[0], CultureInfo.InvariantCulture), opacity);
        }

        // The special name is tested before the side lookup, so it never matches a side. It only
        // accepts the restyle action with a style, and it restyles through SetStyle under its own
        // undo name rather than the transaction below.
        if (name == ToolStrings.GetString2525())
        {
            if (context.Args.String(ToolStrings.GetString546()) != ToolStrings.GetString2526() || style is null)
            {
                throw new ToolArgumentException(ToolStrings.GetString2527());
            }

            string? error = GeoConfrontanteCard.SetStyle(context.Session(new ScriptEditorUi()), style, null, true, context.UndoName, null);
            if (error is not null)
            {
                throw new ToolArgumentException(error);
            }

            JsonObject styled = State(document, GeoPerimeter.Read(document, null));
            styled[ToolStrings.GetString181()] = ToolStrings.GetString2528() + style.Name + ToolStrings.GetString2529();
            return Task.FromResult(ToolOutcome.Json(styled));
        }

        int count = state.Vertices.Count;
        // Collects every side with that name, case-insensitively. Without one, the error lists the
        // current neighbour names.
        List<int> sides = Enumerable.Range(0, count).Where(p => string.Equals(state.Sides[p].Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (sides.Count == 0)
        {
            throw new ToolArgumentException(
                $"{ToolStrings.GetString103()}{name}{ToolStrings.GetString2530()}{string.Join(ToolStrings.GetString205(), state.Confrontantes)}{ToolStrings.GetString2531()}");
        }

        EditorSession session = context.Session(new ScriptEditorUi());
        using Transaction tr = document.StartTransaction(context.UndoName);
        string message;
        // All actions below share one transaction, which is committed once after the branch.
        string action = context.Args.String(ToolStrings.GetString546());
        if (action == ToolStrings.GetString1598())
        {
            string? renamed = context.Args.OptionalString(ToolStrings.GetString1972())?.Trim();
            if (renamed is not { Length: > 0 })
            {
                throw new ToolArgumentException(ToolStrings.GetString2533());
            }

            // The new data is read over the first matching side's data, so fields the call leaves
            // out are kept.
            GeoPerimeter.Rename(session, tr, state, name, ReadSide(context, renamed, state.Sides[sides[0]]));
            message = $"{ToolStrings.GetString103()}{name}{ToolStrings.GetString2534()}{renamed}{ToolStrings.GetString199()}";
        }
        else if (action == ToolStrings.GetString1235())
        {
            // Sets data without renaming: the stored spelling of the name is passed back.
            GeoSide side = ReadSide(context, state.Sides[sides[0]].Name, state.Sides[sides[0]]);
            GeoPerimeter.Rename(session, tr, state, name, side);
            message = ToolStrings.GetString2535() + side.Name + ToolStrings.GetString2536() + MissingFieldsNote(side);
        }
        else if (action == ToolStrings.GetString1055())
        {
            string target = context.Args.OptionalString(ToolStrings.GetString252())?.Trim() ?? throw new ToolArgumentException(ToolStrings.GetString2537());
            // The source side is found case-insensitively, and its whole data, name included, is
            // passed to SetSides for every side of the named one.
            GeoSide copy = state.Sides.FirstOrDefault(p => string.Equals(p.Name, target, StringComparison.OrdinalIgnoreCase)) ??
                           throw new ToolArgumentException(ToolStrings.GetString103() + target + ToolStrings.GetString2538());
            GeoPerimeter.SetSides(session, tr, state, sides, copy);
            message = $"{ToolStrings.GetString103()}{name}{ToolStrings.GetString2539()}{copy.Name}{ToolStrings.GetString2540()}{GeoPerimeter.SideCount(sides.Count)}{ToolStrings.GetString1126()}";
        }
        else if (action == ToolStrings.GetString1059())
        {
            // An empty GeoSide clears every side of the name.
            GeoPerimeter.SetSides(session, tr, state, sides, new GeoSide());
            message = $"{ToolStrings.GetString103()}{name}{ToolStrings.GetString2541()}{GeoPerimeter.SideCount(sides.Count)}{ToolStrings.GetString2542()}";
        }
        else if (action == ToolStrings.GetString2532())
        {
            // The vertex index serves as a side index, since side s runs from vertex s to s+1. The
            // run of this name that contains that side is cleared.
            int vertex = Position(state, context.Args.OptionalString(ToolStrings.GetString254()) ?? throw new ToolArgumentException(ToolStrings.GetString2543()));
            // The cast to a nullable value makes FirstOrDefault return null when nothing matches,
            // instead of a default stretch.
            GeoStretch? found = GeoPerimeter.Stretches(count, sides).Cast<GeoStretch?>().FirstOrDefault(p => p!.Value.Sides(count).Contains(vertex));
            if (found is not GeoStretch stretch)
            {
                throw new ToolArgumentException(
                    $"{ToolStrings.GetString2544()}{name}{ToolStrings.GetString2545()}{state.Vertices[vertex].Name}{ToolStrings.GetString165()}");
            }

            GeoPerimeter.SetSides(session, tr, state, stretch.Sides(count), new GeoSide());
            message = $"{ToolStrings.GetString2546()}{GeoPerimeter.StretchText(state, stretch)}{ToolStrings.GetString1805()}{name}{ToolStrings.GetString2547()}{GeoPerimeter.SideCount(stretch.Count)}{ToolStrings.GetString1126()}";
        }
        else if (action == ToolStrings.GetString2526())
        {
            // A factor or a style is required. A null factor fails both range patterns, so only a
            // given factor outside 0.25–4 is rejected.
            double? factor = context.Args.OptionalDouble(ToolStrings.GetString2548());
            if (factor is null && style is null)
            {
                throw new ToolArgumentException(ToolStrings.GetString2549());
            }

            if (factor is < 0.25 or > 4d)
            {
                throw new ToolArgumentException($"{ToolStrings.GetString2550()}{0.25}{ToolStrings.GetString1070()}{4d}{ToolStrings.GetString165()}");
            }

            // Only the cards whose recorded neighbour name matches, case-insensitively, are
            // changed.
            List<Insert> cards = GeoConfrontanteCard.Cards(document, state)
                .Where(p => string.Equals(p.Item2, name, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Item1)
                .ToList();
            // A style of the user's own is kept in the perimeter's settings before the cards point at it.
            if (style is not null && !GeoCardStyles.IsFactory(style))
            {
                // A style counts as saved when any saved style is Same as it. Otherwise it
                // replaces the saved style with the same Id and is appended. The state is then
                // read again so the card writes below see the new settings.
                IReadOnlyList<GeoCardStyle>? saved = state.Settings.CardStyles;
                if (saved is null || !saved.Any(p => p.Same(style)))
                {
                    List<GeoCardStyle> styles = [];
                    styles.AddRange((state.Settings.CardStyles ?? Array.Empty<GeoCardStyle>()).Where(p => p.Id != style.Id));
                    styles.Add(style);
                    GeoPerimeter.SetCardStyles(tr, state, state.Settings.CardStyle, new ReadOnlyListView<GeoCardStyle>(styles));
                    state = GeoPerimeter.Read(document, state.Polyline);
                }
            }

            foreach (Insert card in cards)
            {
                GeoConfrontanteCard.CardData data = GeoConfrontanteCard.Read(card);
                // Each card is registered with the transaction before it is written. Only the
                // factor and the style given are changed; the card keeps its other data. The color
                // comes from the first side's name.
                tr.Modify(card, null);
                GeoConfrontanteCard.Write(card, data with
                {
                    Factor = factor ?? data.Factor,
                    Style = style?.Id ?? data.Style
                }, state.ColorOf(state.Sides[sides[0]].Name));
            }

            // The labels are arranged again with the cards included and without resizing, so
            // resized cards don't overlap.
            PointLabels.Arrange(session, tr, new LabelArrangeOptions { Resize = false, Cards = true, State = state });
            message = $"{cards.Count}{ToolStrings.GetString2551()}{name}{ToolStrings.GetString103()}" +
                (factor is double value ? ToolStrings.GetString2552() + value.ToString(ToolStrings.GetString1094(), CultureInfo.InvariantCulture) : string.Empty) +
                (style is not null ? ToolStrings.GetString2553() + style.Name + ToolStrings.GetString103() : string.Empty) +
                ToolStrings.GetString165();
        }
        else
        {
            // An unknown action leaves before Commit, so none of the work in the transaction is
            // committed.
            throw new ToolArgumentException(ToolStrings.GetString2554());
        }

        tr.Commit();
        GeoState updated = GeoPerimeter.Read(document, null);
        if (context.IsTrial)
        {
            context.Thumbnails.Add(RenderPreview(updated, null, 240));
        }

        JsonObject json = State(document, updated);
        json[ToolStrings.GetString181()] = message;
        return Task.FromResult(ToolOutcome.Json(json));
    }

    /// <summary>Sets or resets the description templates and reports the descriptions they give.</summary>
    private static Task<ToolOutcome> EditTemplates(ToolContext context)
    {
        Document document = context.Document;
        GeoState state = GeoPerimeter.Read(document, null) ?? throw new ToolArgumentException(ToolStrings.GetString1030());
        DescritivoTemplates? templates = null;
        // With the reset flag, templates stays null and SetTemplates receives null. Otherwise at
        // least one of text and separator must be given.
        if (!context.Args.Bool(ToolStrings.GetString2555(), false))
        {
            templates = Descritivo.TemplatesOf(state);
            string? text = context.Args.OptionalString(ToolStrings.GetString2312());
            string? separator = context.Args.OptionalString(ToolStrings.GetString2556());
            if (text is null && separator is null)
            {
                throw new ToolArgumentException(ToolStrings.GetString2557());
            }

            if (text is not null)
            {
                // A template text needs a valid category; the error lists every category.
                string? category = context.Args.OptionalString(ToolStrings.GetString2558());
                if (category is null || !DescritivoTemplates.IsCategory(category))
                {
                    throw new ToolArgumentException(ToolStrings.GetString2559() + string.Join(ToolStrings.GetString205(), DescritivoTemplates.Categories.Select(p => p.Item1)) + ToolStrings.GetString165());
                }

                // The text is trimmed, while the separator below is kept exactly as given, spaces
                // included.
                templates = templates.With(category, text.Trim());
            }

            if (separator is not null)
            {
                templates = templates with { Separator = separator };
            }

            // Every category's template is rendered against an empty side, and each variable the
            // renderer does not know is collected. Any unknown variable rejects the call before
            // anything is written, and the error lists the known variables and the custom fields.
            List<string> customFields = Descritivo.CustomFields(state.Sides);
            List<string> unknown = DescritivoTemplates.Categories
                .SelectMany(p => Descritivo.Render(templates.For(p.Item1), new GeoSide(), string.Empty, customFields).Missing)
                .Distinct()
                .ToList();
            if (unknown.Count > 0)
            {
                throw new ToolArgumentException(
                    ToolStrings.GetString2560() + string.Join(ToolStrings.GetString205(), unknown.Select(p => ToolStrings.GetString4556() + p + ToolStrings.GetString4558())) +
                    ToolStrings.GetString1832() + string.Join(ToolStrings.GetString205(), Descritivo.Variables.Select(p => ToolStrings.GetString4556() + p.Item1 + ToolStrings.GetString4558())) +
                    (customFields.Count > 0
                        ? ToolStrings.GetString2561() + string.Join(ToolStrings.GetString205(), customFields.Select(p => ToolStrings.GetString4556() + p + ToolStrings.GetString4558())) + ToolStrings.GetString165()
                        : ToolStrings.GetString165()));
            }
        }

        // Written in its own transaction. The report then reads the state again, so after a reset
        // it shows the templates the perimeter now resolves to.
        using (Transaction tr = document.StartTransaction(context.UndoName))
        {
            GeoPerimeter.SetTemplates(tr, state, templates);
            tr.Commit();
        }

        GeoState updated = GeoPerimeter.Read(document, null);
        DescritivoTemplates result = Descritivo.TemplatesOf(updated);
        List<string> fieldNames = Descritivo.CustomFields(updated.Sides);
        // Every group's description is built, so warnings are counted over all groups, while only
        // the first 30 texts are returned.
        List<(string Name, DescritivoText Text)> texts = GeoPerimeter.Groups(updated).Select(p => (p.Name, Descritivo.Of(p.Data, result, fieldNames))).ToList();
        int warnings = texts.Count(p => p.Text.Warning is not null);
        JsonObject json = new()
        {
            [ToolStrings.GetString1050()] = result.ToJson(),
            [ToolStrings.GetString2562()] = templates is not null
        };
        json[ToolStrings.GetString2563()] = new JsonArray([.. texts.Take(30).Select(p =>
        {
            JsonObject item = new() { [ToolStrings.GetString1218()] = p.Name, [ToolStrings.GetString2492()] = p.Text.Text };
            if (p.Text.Warning is { } warning)
            {
                item[ToolStrings.GetString200()] = warning;
            }

            return (JsonNode)item;
        })]);
        json[ToolStrings.GetString181()] = (templates is null ? ToolStrings.GetString2565() : ToolStrings.GetString2564()) +
            (warnings <= 0 ? string.Empty : $"{ToolStrings.GetString170()}{warnings}{ToolStrings.GetString2566()}");
        return Task.FromResult(ToolOutcome.Json(json));
    }

    private static Task<ToolOutcome> Check(ToolContext context)
    {
        ActivateGleba(context);
        // Check may return no state; the report then carries only the items and the counts.
        GeoCheck check = GeoPerimeter.Check(context.Document);
        JsonObject json = check.State is { } state
            ? State(context.Document, state)
            : new JsonObject();
        json[ToolStrings.GetString2026()] = new JsonArray([.. check.Items.Select(p => (JsonNode)(p.Symbol + ToolStrings.GetString170() + p.Text))]);
        json[ToolStrings.GetString2567()] = check.Errors;
        json[ToolStrings.GetString1274()] = check.Warnings;
        // Lists the error and warning counts when either is nonzero, and gives a plain all-clear
        // text otherwise.
        json[ToolStrings.GetString181()] = check.Errors != 0 || check.Warnings != 0
            ? $"{check.Errors}{ToolStrings.GetString2568()}{check.Warnings}{ToolStrings.GetString1682()}"
            : ToolStrings.GetString2569();
        return Task.FromResult(ToolOutcome.Json(json));
    }

    /// <summary>The optional parameter naming the gleba a call works on.</summary>
    internal static (string Name, JsonObject Schema, bool Required) GlebaParameter =>
        (ToolStrings.GetString1031(), SchemaHelpers.ObjectProperty(ToolStrings.GetString2570()), false);

    /// <summary>
    /// Makes the gleba a call names the active one; a call that names none keeps the active gleba. An unknown
    /// gleba names the ones there are.
    /// </summary>
    internal static void ActivateGleba(ToolContext context)
    {
        // A missing or empty name keeps the current active gleba and changes nothing.
        string? name = context.Args.OptionalString(ToolStrings.GetString1031());
        if (name is not { Length: > 0 })
        {
            return;
        }

        // An unmatched name is an error that lists each gleba by number and name.
        GeoGleba? gleba = GeoGlebas.Pick(context.Document, name);
        if (gleba is not GeoGleba target)
        {
            throw new ToolArgumentException(
                $"{ToolStrings.GetString1033()}{name}{ToolStrings.GetString1034()}{string.Join(ToolStrings.GetString205(), GeoGlebas.All(context.Document).Select(p => $"{p.Number}{ToolStrings.GetString170()}{p.Name}"))}{ToolStrings.GetString165()}");
        }

        GeoGlebas.SetActive(context.Document, target.Polyline);
    }

    /// <summary>One vertex's position, looked up by name.</summary>
    private static int Position(GeoState state, string name)
    {
        // An unknown name is an error listing every vertex name, so the caller can retry with one
        // of them.
        return state.Find(name) ?? throw new ToolArgumentException(
            ToolStrings.GetString103() + name + ToolStrings.GetString2571() + string.Join(ToolStrings.GetString205(), state.Vertices.Select(p => p.Name)) + ToolStrings.GetString165());
    }

    /// <summary>
    /// The perimeter's summary: handle, area, length, vertex count and, on short perimeters, every side;
    /// long ones list the neighbour groups instead.
    /// </summary>
    private static JsonObject State(Document document, GeoState state)
    {
        // Area and length are rounded to two places. The area divided by 10000 is rounded to four:
        // 12345.678 gives 1.2346. The Sgl entry distinguishes three cases: no Sgl, Sgl with height
        // used, and Sgl without it.
        JsonObject json = new()
        {
            [ToolStrings.GetString1046()] = JsonExtensions.ToInvariantString(((Entity)state.Polyline).Handle),
            [ToolStrings.GetString2572()] = Math.Round(state.Area, 2),
            [ToolStrings.GetString1109()] = Math.Round(state.Area / 10000, 4),
            [ToolStrings.GetString2515()] = Math.Round(state.Length, 2),
            [ToolStrings.GetString2573()] = state.Sgl is null ? ToolStrings.GetString2576() : state.Sgl.UsedHeight ? ToolStrings.GetString2575() : ToolStrings.GetString2574(),
            [ToolStrings.GetString2577()] = Math.Round(state.PlaneArea / 10000, 4),
            [ToolStrings.GetString1242()] = state.Vertices.Count
        };
        // The caption is added only when GeoGlebas gives a nonempty one.
        string? caption = GeoGlebas.Caption(document, state);
        if (caption is { Length: > 0 })
        {
            json[ToolStrings.GetString1031()] = caption;
        }

        if (state.Vertices.Count <= LongPerimeterVertices)
        {
            // One line per side: the side's name, then its neighbour or an empty marker, then its
            // limit when it has one.
            json[ToolStrings.GetString2172()] = new JsonArray([.. Enumerable.Range(0, state.Vertices.Count).Select(p =>
            {
                string? limit = state.LimitOf(p);
                return (JsonNode)(state.SideName(p) + ToolStrings.GetString167() +
                                  (state.Sides[p].IsEmpty ? ToolStrings.GetString14065() : state.Sides[p].Name) +
                                  (limit is { Length: > 0 } ? ToolStrings.GetString3890() + limit + ToolStrings.GetString3891() : string.Empty));
            })]);
        }
        else
        {
            // Long perimeters get one line per group (sides, stretches, rounded length), plus the
            // empty-side count and a note about the switch.
            json[ToolStrings.GetString1243()] = new JsonArray([.. GeoPerimeter.Groups(state).Select(p => (JsonNode)(
                $"{p.Name}{ToolStrings.GetString167()}{GeoPerimeter.SideCount(p.SideCount)}{ToolStrings.GetString2734()}{GeoPerimeter.StretchCount(p.Stretches.Count)}{ToolStrings.GetString205()}{Math.Round(p.Length, 2)}{ToolStrings.GetString1092()}"))]);
            json[ToolStrings.GetString2516()] = state.Sides.Count(p => p.IsEmpty);
            json[ToolStrings.GetString1344()] = ToolStrings.GetString2578();
        }

        return json;
    }

    /// <summary>
    /// A PNG sketch of the perimeter, fitted to the image together with the enclosed points: sides in their
    /// colors (gray while a side has no data), vertices named while there are few, enclosed points circled.
    /// </summary>
    internal static byte[] RenderPreview(GeoState state, IReadOnlyList<GeoInsidePoint>? inside = null, int size = 240)
    {
        // The box covers the vertices and the enclosed points, so every drawn item fits. Both axes
        // share one scale, which keeps the shape's proportions.
        List<Vector3d> positions = [.. state.Vertices.Select(p => p.Position)];
        List<Vector3d> points = [];
        points.AddRange(positions);
        points.AddRange((inside ?? []).Select(p => p.Position));
        BoundingBox3d extents = BoundingBox3d.FromPoints(new ReadOnlyListView<Vector3d>(points));
        // The larger side of the box sets the scale. The 1e-9 floor keeps a single point or
        // coincident points from dividing by zero.
        double span = Math.Max(1e-9, Math.Max(extents.Max.X - extents.Min.X, extents.Max.Y - extents.Min.Y));
        const float margin = 24f;
        // With size 240 and margin 24, the drawing fits in 192 pixels: a span of 96 gives a scale
        // of 2.
        double scale = (size - margin * 2f) / span;
        // Y is flipped because image rows grow downward while drawing Y grows upward.
        SKPoint At(Vector3d p) => new(
            (float)(margin + (p.X - extents.Min.X) * scale),
            (float)(size - margin - (p.Y - extents.Min.Y) * scale));

        using SKSurface surface = SKSurface.Create(new SKImageInfo(size, size));
        SKCanvas canvas = surface.Canvas;
        canvas.Clear(SKColors.White);

        using SKFont font = new(SKTypeface.Default, 10f, 1.0f, 0f);
        using SKPaint black = new() { Color = SKColors.Black, IsAntialias = true };

        // Side s joins vertex s to the next one, with the last side wrapping back to vertex 0.
        // Empty sides are thin and gray; sides with data are thicker and drawn in their palette
        // color.
        for (int s = 0; s < positions.Count; s++)
        {
            GeoSide side = state.Sides[s];
            var rgb = side.IsEmpty
                ? new RgbColor(150, 150, 150)
                : AciPalette.ToRgb(state.ColorOf(side.Name), false);
            using var paint = new SKPaint { Color = new SKColor(rgb.R, rgb.G, rgb.B), StrokeWidth = side.IsEmpty ? 1.5f : 3.5f, IsAntialias = true, Style = SKPaintStyle.Stroke };
            canvas.DrawLine(At(positions[s]), At(positions[(s + 1) % positions.Count]), paint);
        }

        // Vertices, named while the count keeps the labels legible.
        foreach (GeoVertex v in state.Vertices)
        {
            SKPoint p = At(v.Position);
            canvas.DrawCircle(p, 2.5f, black);
            // Names are drawn only up to 40 vertices; above that, only the dots are drawn.
            if (state.Vertices.Count <= 40)
            {
                canvas.DrawText(v.Name, p.X + 3f, p.Y - 3f, font, black);
            }
        }

        // Palette index 1 colors the circles and names of the enclosed points.
        RgbColor red = AciPalette.ToRgb(1, false);
        using var marker = new SKPaint { Color = new SKColor(red.R, red.G, red.B), StrokeWidth = 2f, IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var digits = new SKPaint { Color = new SKColor(red.R, red.G, red.B), IsAntialias = true };
        foreach (GeoInsidePoint point in inside ?? [])
        {
            SKPoint p = At(point.Position);
            canvas.DrawCircle(p, 5f, marker);
            canvas.DrawText(point.Name, p.X + 6f, p.Y + 10f, font, digits);
        }

        using SKImage image = surface.Snapshot();
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 90);
        // The snapshot is encoded as PNG and returned as bytes for the trial thumbnails.
        return data.ToArray();
    }
}
