/*
 * Registers three assistant tools for hatches: a read tool that lists the pattern catalog and the
 * current hatch defaults, a write tool that creates one hatch, and a write tool that edits
 * existing hatches. The hatch can be built from picked entities or from a list of points. Both
 * write tools turn their arguments into a HatchChange through Change, and HatchEditing then
 * validates and applies it. The property names listed by Stuff are the keys that Change and
 * ComputeHatchScale read, so they must stay in step. When no explicit scale is given,
 * ComputeHatchScale derives one from a project scale, the paper scale and the tightest spacing
 * between the pattern's lines.
 */
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Engineering;
using JalteTia.Editor.Commands;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Scripting;
using Strings = Localization.StringTable;
using Schema = Schemas.SchemaHelpers;
using JsonExtensions = Schemas.JsonExtensions;

namespace Subdivision2;

internal static class HatchToolDefinitions
{
    /// <summary>
    /// Fixed multiplier in ComputeHatchScale's formula; it is public, so other code may also rely
    /// on it.
    /// </summary>
    public const double HatchScaleFactor = 2.5;

    /// <summary>
    /// Definitions are built lazily, so each enumeration creates fresh schema objects.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // The read tool takes a single optional search property and passes null in place of a
        // summary delegate.
        yield return new ToolDefinition(
            Strings.GetString14092(), Strings.GetString14093(), Strings.GetString14094(),
            Schema.BuildObject([(Strings.GetString2607(), Schema.ObjectProperty(Strings.GetString14095()), false)]),
            ToolKind.Read,
            GetPatterns, null);

        // Both the entity list and the point array are optional here; HatchEntitiesAsync uses the
        // picked entities when that argument is present and otherwise requires points. The summary
        // label falls back to the same Strings.GetString2615() pattern that HatchEntitiesAsync
        // applies when no pattern is given.
        yield return new ToolDefinition(
            Strings.GetString453(), Strings.GetString14096(), Strings.GetString14097(),
            Schema.BuildObject([
                (Strings.GetString244(), Schema.ObjectArraySchema(Strings.GetString14098()), false),
                (Strings.GetString224(), Schema.PointArraySchema(Strings.GetString14099()), false),
                .. Stuff(false), .. Schema.Common]),
            ToolKind.Write, HatchEntitiesAsync,
            a => Strings.GetString14089() + (a.OptionalString(Strings.GetString270()) ?? Strings.GetString2615()).ToUpperInvariant());

        // Only this tool requires the entity list and adds the two extra properties that Change
        // reads into Color and Layer; it is paired with Stuff(true) and Change(..., true).
        yield return new ToolDefinition(
            Strings.GetString609(), Strings.GetString14090(), Strings.GetString14100(),
            Schema.BuildObject([
                (Strings.GetString244(), Schema.ObjectArraySchema(Strings.GetString14101()), true),
                .. Stuff(true),
                (Strings.GetString240(), Schema.ObjectProperty(Strings.GetString14102()), false),
                (Strings.GetString238(), Schema.ObjectProperty(Strings.GetString14103()), false)]),
            ToolKind.Write, HatchAsync, _ => Strings.GetString14090());
    }

    /// <summary>
    /// Shared property list for both write tools; every entry is optional, and the flag changes
    /// only the description text of two properties.
    /// </summary>
    private static (string Name, JsonObject Schema, bool Required)[] Stuff(bool create) =>
    [
        (Strings.GetString270(), Schema.ObjectProperty(create ? Strings.GetString2580() : Strings.GetString2579()), false),
        (Strings.GetString236(), Schema.StringProperty(Strings.GetString2581()), false),
        (Strings.GetString1075(), Schema.StringProperty(Strings.GetString2582()), false),
        (Strings.GetString2583(), Schema.StringProperty(Strings.GetString2584()), false),
        (Strings.GetString258(), Schema.StringProperty(Strings.GetString2585()), false),
        (Strings.GetString2586(), Schema.BooleanProperty(Strings.GetString2587()), false),
        (Strings.GetString266(), Schema.EnumProperty(Strings.GetString2588(), Types), false),
        (Strings.GetString2589(), Schema.PointSchema(Strings.GetString2590()), false),
        (Strings.GetString2591(), Schema.ObjectProperty(Strings.GetString2592()), false),
        (Strings.GetString2593(), Schema.ObjectProperty(Strings.GetString2594()), false),
        (Strings.GetString2595(), Schema.ObjectProperty(Strings.GetString2596()), false),
        (Strings.GetString2597(), Schema.ObjectProperty(Strings.GetString2598()), false),
        (Strings.GetString2599(), Schema.ObjectProperty(Strings.GetString2600()), false),
        (Strings.GetString2601(), Schema.BooleanProperty(create ? Strings.GetString2603() : Strings.GetString2602()), false),
    ];

    /// <summary>
    /// A new ScriptEditorUi is created on every call, and HatchAsync calls this once more for each
    /// hatch it rescales.
    /// </summary>
    private static EditorSession Catalog(ToolContext c) =>
        c.Session(new ScriptEditorUi());

    /// <summary>
    /// Position matters: Change maps index 0, 1 and 2 to Normal, Outer and Ignore. The lookup
    /// compares against the lower-cased argument, so an entry containing upper-case letters could
    /// never match.
    /// </summary>
    private static string[] Types { get; } = [Strings.GetString2622(), Strings.GetString1958(), Strings.GetString2623()];

    /// <summary>Hatch change from tool arguments.</summary>
    private static HatchChange Change(ToolArgs a, bool createOnly, Document document)
    {
        // An unknown style name throws; an absent one leaves Style null so that a reference hatch
        // or the Normal default can apply later.
        HatchStyle? style = a.OptionalString(Strings.GetString266()) is { } type ? Array.IndexOf(Types, type.ToLowerInvariant()) switch
        {
            0 => HatchStyle.Normal,
            1 => HatchStyle.Outer,
            2 => HatchStyle.Ignore,
            _ => throw new ToolArgumentException(Strings.GetString2604()),
        } : null;
        // Absent arguments stay null. Double and Associative check Has first so that absence gives
        // null rather than false. Associative, Color and Layer are read only when createOnly is
        // true.
        HatchChange change = new()
        {
            Pattern = a.OptionalString(Strings.GetString270())?.Trim().ToUpperInvariant(),
            Scale = a.OptionalDouble(Strings.GetString236()),
            Spacing = a.OptionalDouble(Strings.GetString2583()),
            AngleDegrees = a.OptionalDouble(Strings.GetString258()),
            Double = a.Has(Strings.GetString2586()) ? a.Bool(Strings.GetString2586(), false) : null,
            Style = style,
            Origin = a.OptionalPoint(Strings.GetString2589()),
            Transparency = a.OptionalString(Strings.GetString2591()),
            GradientColor1 = a.OptionalString(Strings.GetString2597()) is { } firstColour ? ToolArgs.ParseColor(firstColour) : null,
            GradientColor2 = a.OptionalString(Strings.GetString2599()) is { } secondColour ? ToolArgs.ParseColor(secondColour) : null,
            Associative = createOnly && a.Has(Strings.GetString2601()) ? a.Bool(Strings.GetString2601(), false) : null,
            Color = createOnly ? a.OptionalString(Strings.GetString240()) : null,
            Layer = createOnly ? a.OptionalString(Strings.GetString238()) : null,
            Background = a.OptionalString(Strings.GetString2593()),
        };

        // A reference hatch supplies fallback values for every field the caller left out.
        if (a.OptionalString(Strings.GetString2595()) is { } reference)
        {
            // Only the current space is searched. A handle that belongs to a non-hatch entity also
            // yields null through the as cast.
            Hatch? hatch = document.CurrentSpace.Entities.FirstOrDefault(e => e.Handle == ToolArgs.ParseHandle(reference))
                           as Hatch;
            if (hatch is null)
            {
                throw new ToolArgumentException(Strings.GetString2605() + reference + Strings.GetString2606());
            }

            HatchChange existing = HatchEditing.ChangeFrom(hatch);
            // Explicit values win. Scale and Spacing are inherited only when no new pattern was
            // given, so naming a pattern leaves them null unless they are also passed. Origin and
            // Associative are never inherited, and Layer is inherited only when createOnly is
            // true.
            change = new HatchChange
            {
                Pattern = change.Pattern ?? existing.Pattern,
                Scale = change.Scale ?? (change.Pattern is null ? existing.Scale : null),
                Spacing = change.Spacing ?? (change.Pattern is null ? existing.Spacing : null),
                AngleDegrees = change.AngleDegrees ?? existing.AngleDegrees,
                Double = change.Double ?? existing.Double,
                Style = change.Style ?? existing.Style,
                Origin = change.Origin,
                Transparency = change.Transparency ?? existing.Transparency,
                GradientColor1 = change.GradientColor1 ?? existing.GradientColor1,
                GradientColor2 = change.GradientColor2 ?? existing.GradientColor2,
                Associative = change.Associative,
                Color = change.Color ?? existing.Color,
                Layer = change.Layer ?? (createOnly ? existing.Layer : null),
                Background = change.Background ?? existing.Background,
            };
        }

        return change;
    }

    /// <summary>
    /// Lists patterns whose name or description contains the trimmed search text, ignoring case; a
    /// null or empty search lists every pattern.
    /// </summary>
    private static Task<ToolOutcome> GetPatterns(ToolContext c)
    {
        EditorSession session = Catalog(c);
        HatchPatternLibrary library = session.HatchPatterns;
        // The document's measurement setting decides which source file library.Origin reports for
        // each pattern.
        bool metric = (Measurement)c.Document.Settings.Measurement == Measurement.Metric;
        string? search = c.Args.OptionalString(Strings.GetString2607())?.Trim();
        JsonArray patterns = [];
        foreach (HatchPatternDefinition pattern in library.All.Where(p => string.IsNullOrEmpty(search)
                     || p.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                     || p.Description.Contains(search, StringComparison.OrdinalIgnoreCase)))
        {
            patterns.Add(new JsonObject
            {
                [Strings.GetString1234()] = pattern.Name,
                [Strings.GetString2608()] = pattern.Description,
                [Strings.GetString1632()] = Path.GetFileName(library.Origin(pattern.Name, metric)),
            });
        }

        CommandDefaults defaults = session.Defaults;
        // Loaded files are listed after a fixed first entry. The special fills are two fixed names
        // plus each gradient name with a prefix. If the search text is contained in
        // Strings.GetString1545(), every special fill passes the filter. The default angle is
        // converted from radians to degrees, so π/4 becomes 45.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [Strings.GetString2609()] = new JsonArray([Strings.GetString2610(), .. library.LoadedFiles.Select(file => (JsonNode?)Path.GetFileName(file))]),
            [Strings.GetString2611()] = new JsonArray([.. new[] { Strings.GetString1091(), Strings.GetString2612() }
                .Concat(HatchGradient.Names.Select(name => Strings.GetString14091() + name))
                .Where(n => string.IsNullOrEmpty(search)
                    || n.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || Strings.GetString1545().Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(n => (JsonNode?)n)]),
            [Strings.GetString2613()] = patterns,
            [Strings.GetString2614()] = new JsonObject
            {
                [Strings.GetString270()] = HatchEditing.PatternOf(defaults),
                [Strings.GetString236()] = JsonExtensions.RoundForJson(defaults.HatchScale),
                [Strings.GetString258()] = JsonExtensions.RoundForJson(defaults.HatchAngle * 180 / Math.PI),
                [Strings.GetString2591()] = defaults.HatchTransparency,
            },
        }));
    }

    /// <summary>
    /// Validation runs before any transaction is opened, so a bad pattern or other invalid option
    /// fails without touching the document.
    /// </summary>
    private static Task<ToolOutcome> HatchEntitiesAsync(ToolContext c)
    {
        ToolArgs a = c.Args;
        EditorSession session = Catalog(c);
        HatchChange change = Change(a, false, c.Document);
        // A missing pattern falls back to Strings.GetString2615() before validation.
        change = change with { Pattern = change.Pattern ?? Strings.GetString2615() };

        if (HatchEditing.Validate(session, change, false) is { } gone)
        {
            throw new ToolArgumentException(gone);
        }

        // The BOUNDARY that gets hatched: picked entities, or a polyline written for the occasion.
        bool picking = a.Has(Strings.GetString244());
        // Associativity defaults to true for picked entities and is always false for point input.
        bool associative = picking && a.Bool(Strings.GetString2601(), true);
        List<Entity> source;
        if (picking)
        {
            source = a.Entities(c.Document, Strings.GetString244(), c.Limits.MaxEntitiesPerCall);
        }
        else
        {
            List<Vector3d> points = a.Points(Strings.GetString224(), 3);
            // The outline is a closed polyline on the current layer, with zeros for the remaining
            // vertex values.
            JalteTia.Core.Entities.Polyline outline = new(c.Document.CurrentLayer)
            {
                IsClosed = true,
            };
            outline.Vertices.AddRange(points.Select(p => new PolylineVertex(p, 0, 0, 0)));
            source = [outline];
        }

        HatchStyle style = change.Style ?? HatchStyle.Normal;
        HatchBoundaryResult? boundary = HatchBoundary.FromObjects(c.Document, source, style);
        // Throws both when no boundary result comes back and when the result has no loops.
        if (boundary is not { Loops.Count: > 0 })
        {
            throw new ToolArgumentException(Strings.GetString2616());
        }

        using IDisposable _ = session.UseEntityDefaults();
        using Transaction transaction = c.Document.StartTransaction(c.UndoName);
        // PatternScale starts at 1, and ComputeHatchScale multiplies by whatever PatternScale
        // holds after ApplyTo has run.
        Hatch hatch = new(c.Document.CurrentLayer)
        {
            Style = style,
            IsAssociative = associative,
            PatternScale = 1,
        };
        hatch.SetLoops(boundary.Loops);
        if (associative)
        {
            hatch.BoundaryObjects.AddRange(boundary.Objects);
        }

        HatchEditing.ApplyTo(session, hatch, change);
        // A suggested scale is applied as a second change, and only when the caller gave no
        // explicit scale.
        if (change.Scale is null && ComputeHatchScale(c, hatch) is { } suggested)
        {
            HatchEditing.ApplyTo(session, hatch, new HatchChange { Scale = suggested });
        }

        // A non-solid hatch whose pattern yields no segments is rejected before the hatch is added
        // to the transaction.
        if (!hatch.IsSolid && hatch.PatternSegments() is null)
        {
            throw new ToolArgumentException(Strings.GetString2617());
        }

        ToolCatalog3.ApplyEntityProperties(c, transaction, hatch);
        transaction.Add(hatch);
        // The hatch is placed relative to its boundary objects when associative, and relative to
        // an empty list otherwise.
        ToolCatalog3.PlaceBeforeHatch(transaction, c.Document, hatch, associative ? boundary.Objects : []);
        transaction.Commit();
        return Task.FromResult(ToolCatalog3.BuildEntityResult([hatch], Strings.GetString2618() + HatchEditing.PatternOf(hatch) + Strings.GetString1922()));
    }

    /// <summary>
    /// Example: with a scale argument of 100, a PatternScale of 1, a paper scale of 1 and a
    /// smallest line spacing of 3.175, the result is 1 × 2.5 × 1 × 100 / 3.175 = 78.740…, which
    /// rounds to 78.74. Results below 1 keep four decimals, so 0.123456 becomes 0.1235.
    /// </summary>
    internal static double? ComputeHatchScale(ToolContext c, Hatch hatch)
    {
        double? scale = c.Args.OptionalDouble(Strings.GetString1075());
        if (scale is null)
        {
            int stored = ProjectScale.Stored(c.Document);
            // A stored project scale of zero or less counts as no scale.
            scale = stored <= 0 ? null : stored;
        }

        // The negated comparison also rejects a null scale.
        if (!(scale > 0) || hatch.IsSolid || hatch.PatternLines.Count == 0)
        {
            return null;
        }

        // Takes the smallest spacing above 1e-12; DefaultIfEmpty(0) keeps Min from throwing when
        // every line is filtered out, and the check below turns that 0 into null.
        double length = hatch.PatternLines.Select(PatternLineDistance).Where(value => value > 1e-12).DefaultIfEmpty(0).Min();
        if (length <= 0)
        {
            return null;
        }

        double unit = AnnotationExport.GetPaperScale(c.Document);
        double suggested = hatch.PatternScale * HatchScaleFactor * unit * scale.Value / length;
        return Math.Round(suggested, suggested >= 1 ? 2 : 4);
    }

    /// <summary>
    /// Distance between parallel pattern lines: the cross product of the offset with the line
    /// direction (cos a, sin a). At angle 0 with offset (0, 3) it is |0 − 3| = 3; at 90° with
    /// offset (2, 5) it is |2 − 0| = 2.
    /// </summary>
    private static double PatternLineDistance(HatchPatternLine line) =>
        Math.Abs((line.Offset.X * Math.Sin(line.Angle)) - (line.Offset.Y * Math.Cos(line.Angle)));

    /// <summary>
    /// Every selected entity must be a hatch, or the call throws before any edit is made.
    /// </summary>
    private static Task<ToolOutcome> HatchAsync(ToolContext c)
    {
        ToolArgs a = c.Args;
        List<Entity> entities = a.Entities(c.Document, Strings.GetString244(), c.Limits.MaxEntitiesPerCall);
        List<Hatch> hatches = entities.OfType<Hatch>().ToList();
        if (hatches.Count != entities.Count)
        {
            throw new ToolArgumentException(Strings.GetString2619());
        }

        HatchChange change = Change(a, true, c.Document);
        // A scale argument on its own counts as a request, even when the change is empty.
        if (change.IsEmpty && !a.Has(Strings.GetString1075()))
        {
            throw new ToolArgumentException(Strings.GetString2620());
        }

        // The main change is applied to all hatches in one Edit call before any scale is
        // suggested, so suggested scales use the updated pattern lines.
        if (!change.IsEmpty && HatchEditing.Edit(Catalog(c), hatches, change, c.UndoName) is { } gone)
        {
            throw new ToolArgumentException(gone);
        }

        // An explicit Scale in the change takes precedence; otherwise each hatch gets its own
        // suggested scale through a separate Edit that uses the same UndoName.
        if (change.Scale is null && a.Has(Strings.GetString1075()))
        {
            foreach (Hatch hatch in hatches)
            {
                if (ComputeHatchScale(c, hatch) is { } suggested
                    && HatchEditing.Edit(Catalog(c), [hatch], new HatchChange { Scale = suggested }, c.UndoName) is { } failed)
                {
                    throw new ToolArgumentException(failed);
                }
            }
        }

        // The reply holds a count text and one JSON object per edited hatch.
        JsonObject data = new()
        {
            [Strings.GetString181()] = $"{hatches.Count}{Strings.GetString2621()}",
            [Strings.GetString455()] = JsonExtensions.SelectToJsonArray(hatches, HatchToJson),
        };
        return Task.FromResult(ToolOutcome.Json(data));
    }

    /// <summary>
    /// When the hatch has no background colour, the fixed Strings.GetString165() text is written
    /// instead.
    /// </summary>
    private static JsonNode HatchToJson(Hatch hatch) => new JsonObject
    {
        [Strings.GetString1046()] = JsonExtensions.ToInvariantString(hatch.Handle),
        [Strings.GetString270()] = HatchEditing.PatternOf(hatch),
        [Strings.GetString236()] = JsonExtensions.RoundForJson(hatch.PatternScale),
        [Strings.GetString2591()] = hatch.Transparency.ToString(),
        [Strings.GetString2593()] = hatch.BackgroundColor is { } color ? HatchEditing.ColorText(color) : Strings.GetString165(),
        [Strings.GetString238()] = hatch.Layer.Name,
    };
}
