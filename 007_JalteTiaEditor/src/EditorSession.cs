using System.Collections;
using System.Diagnostics;
using System.Globalization;
using JalteTia.Core;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.LineTypes;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Entities;
using JalteTia.Core.Text;
using JalteTia.Core.Work;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;
using JalteTia.Editor.Spelling;
using JalteTia.Rendering;

namespace JalteTia.Editor;

/// <summary>
/// Per-document editor state: the pieces a command works with. It is the only place commands touch
/// the document, the UI, and the transaction machinery.
/// </summary>
public sealed partial class EditorSession
{
    /// <summary>Wire the exact tests once, before any hit test or snap.</summary>
    static EditorSession()
    {
        // ??= keeps any exact tester already set and installs this one only when none is set.
        HitTester.Exact ??= new ExactGeometry();
    }

    readonly Document document;
    readonly IEditorUi ui;
    readonly Func<DisplayList> displayList;
    readonly DraftingSettings drafting;
    bool commandLineForm;
    readonly ITextMeasurer textMeasurer = ApproximateTextMeasurer.Instance;
    AnnotationHeights annotationHeights = AnnotationHeights.Default;

    /// <summary>
    /// Opens a session over a document and hooks the document's commit.
    /// </summary>
    public EditorSession(Document document, IEditorUi ui, Func<DisplayList> displayList,
        DraftingSettings? drafting = null)
    {
        this.document = document;
        this.ui = ui;
        this.displayList = displayList;
        this.drafting = drafting ?? new DraftingSettings();

        // Keep associative dimensions and hatches current, then run the commit observers,
        // reporting the slow ones.
        document.BeforeCommit = transaction =>
        {
            // Associative dimensions and hatches are updated before any observer runs, so
            // observers see the transaction after that geometry is current.
            DimensionAssociativity.Update(transaction, this);
            DimensionTools.RegenerateStale(transaction, this);
            HatchAssociativity.Update(transaction, document, HatchPatterns, WriteLine);
            if (Committing is null)
            {
                return;
            }

            // Each observer is called one at a time from the invocation list so each can be timed
            // alone. Calling the multicast delegate would time them all together.
            foreach (Action<Transaction, EditorSession> observer
                in Committing.GetInvocationList().Cast<Action<Transaction, EditorSession>>())
            {
                long start = Stopwatch.GetTimestamp();
                observer(transaction, this);
                TimeSpan elapsed = Stopwatch.GetElapsedTime(start);
                // The bound is inclusive: an observer that takes exactly 100 ms is reported.
                if (elapsed.TotalMilliseconds >= 100)
                {
                    // The name is the declaring type and method. A lambda observer reports the
                    // name of its generated method.
                    SlowReactor?.Invoke(
                        observer.Method.DeclaringType?.Name + "." + observer.Method.Name,
                        elapsed);
                }
            }
        };
    }

    /// <summary>Observers run before each commit with the transaction and the session.</summary>
    public static event Action<Transaction, EditorSession>? Committing;

    /// <summary>
    /// Reports a commit observer that took 100 ms or more.
    /// </summary>
    public static Action<string, TimeSpan>? SlowReactor { get; set; }

    /// <summary>Extra entities shown alongside a preview; nothing is persisted.</summary>
    public static Func<EditorSession, IReadOnlyList<Entity>, IReadOnlyList<Entity>>? PreviewCompanions { get; set; }

    public Func<Vector3d, IReadOnlyList<Entity>>? WithCompanions(Func<Vector3d, IReadOnlyList<Entity>>? preview)
    {
        if (preview is null)
        {
            return null;
        }

        IReadOnlyList<Entity>? lastEntities = null;
        IReadOnlyList<Entity>? lastCombined = null;
        return point =>
        {
            IReadOnlyList<Entity> entities = preview(point);
            // The cache is keyed on the reference, not the contents. A preview that returns the
            // same list instance for an unchanged cursor gets the same combined list back, and the
            // companions are not rebuilt.
            if (ReferenceEquals(entities, lastEntities) && lastCombined is not null)
            {
                return lastCombined;
            }

            IReadOnlyList<Entity> companions = PreviewCompanions?.Invoke(this, entities)
                ?? Array.Empty<Entity>();
            lastEntities = entities;
            // With no companions the preview's own list is returned as is, which keeps the
            // reference check above working across calls.
            lastCombined = companions.Count == 0
                ? entities
                : [.. entities, .. companions];
            return lastCombined;
        };
    }

    /// <summary>Drawing-scoped hatch patterns by name.</summary>
    public HatchPatternLibrary HatchPatterns { get; set; } = HatchPatternLibrary.Default;

    /// <summary>Drawing-scoped line types by name, like the drawing's font and block libraries.</summary>
    public LineTypeLibrary LineTypes { get; set; } = LineTypeLibrary.Default;

    /// <summary>The platform's dictionary checker.</summary>
    public SpellService Spelling { get; set; } = SpellService.None;

    /// <summary>The .lin consulted first by the next line type load.</summary>
    public string? LastLineTypeFile { get; set; }

    /// <summary>The .lin file last used when creating a line type.</summary>
    public string? LastLineTypeCreateFile { get; set; }

    /// <summary>The document being edited.</summary>
    public Document Document => document;

    /// <summary>The host's user interface.</summary>
    public IEditorUi Ui => ui;

    /// <summary>Drafting aids (snaps, ortho and the like).</summary>
    public DraftingSettings Drafting => drafting;

    /// <summary>True when the command-line form of a command was asked for.</summary>
    public bool CommandLineForm
    {
        // Read by UseDialogs; a set value stays in place until it is set again.
        get => commandLineForm; set => commandLineForm = value;
    }

    /// <summary>Whether commands should open dialogs rather than prompt on the command line.</summary>
    public bool UseDialogs => Ui.IsInteractive && !CommandLineForm;

    /// <summary>Applies the drawing's current line type, color, line weight and transparency to
    /// entities created until the result is disposed.</summary>
    public IDisposable UseEntityDefaults()
    {
        DrawingSettings settings = Document.Settings;
        return EntityDefaults.Use(new EntityDefaults.Values(settings.CurrentLineTypeName,
            settings.CurrentLineTypeScale, settings.PolylineLineTypeGeneration)
        {
            Color = settings.CurrentColor,
            LineWeight = settings.CurrentLineWeight,
            Transparency = CadTransparency.Parse(settings.CurrentTransparency)
        });
    }

    /// <summary>Live query over the committed drawing, for tools that need exact geometry.</summary>
    public DisplayList DisplayList => displayList();

    /// <summary>Text size (height) of annotative entities; mutated by #TEXTSIZE.</summary>
    public AnnotationHeights AnnotationHeights
    {
        get => annotationHeights; set => annotationHeights = value;
    }

    /// <summary>One measurer wherever text geometry is resolved, so hit-testing agrees with what
    /// is drawn.</summary>
    public ITextMeasurer TextMeasurer { get => textMeasurer; init => textMeasurer = value; }

    /// <summary>Text transform options for the current drawing (mirror setting + live measurer to resolve).</summary>
    public TextTransformOptions TextOptions =>
        new(TextMeasurer, document.Settings.MirrorText);


    /// <summary>LASTPOINT (the @ in coordinate input): the last point given in this session.</summary>
    public Vector3d LastPoint { get; set; }

    /// <summary>The last angle given in this session.</summary>
    public double LastAngle { get; set; }

    /// <summary>"P", PREVIOUS's stack: the last selection committed in this session.</summary>
    public List<Entity> PreviousSelection { get; set; } = new();

    /// <summary>SELECTSIMILAR's property mask; in-session state, not persisted.</summary>
    public int SelectSimilarMode { get; set; } = 130;

    /// <summary>MATCHPROP's choice; in-session state, not persisted.</summary>
    public MatchProperties MatchProperties { get; set; } = MatchProperties.All;

    /// <summary>Defaults commands start from in this session.</summary>
    public CommandDefaults Defaults { get; init; } = new();

    /// <summary>The drawing's angle convention.</summary>
    public AngleConvention Angles => AngleConvention.From(document.Settings);

    /// <summary>Writes a drawing to text; the file commands' host sets this.</summary>
    public Func<Document, string, string>? WriteDrawing { get; set; }

    /// <summary>Reads a drawing from text for merging (INSERT of a file).</summary>
    public Func<string, Document>? ReadDrawing { get; set; }

    /// <summary>#insert's file block between commands; the finish consumes it.</summary>
    internal PendingBlockImport? PendingBlockImport { get; set; }

    /// <summary>#refedit's session; mutating commands consult it. Internal so no other module
    /// constructs one.</summary>
    public RefEditState? RefEdit { get; internal set; }

    /// <summary>Writes a line to the command output.</summary>
    public void WriteLine(string text) => ui.WriteLine(text);

    /// <summary>Background work carrying progress, run by the host. <paramref name="cancellable"/>
    /// false for work that must run to completion.</summary>
    public Task<T> WorkAsync<T>(string title, Func<WorkItem, T> work, bool cancellable = true) =>
        ui.RunWorkAsync(title, cancellable, work);

    /// <summary>Starts live progress and yields once so the host can show it; the caller finishes
    /// the returned item.</summary>
    public async Task<WorkItem> BusyAsync(string title)
    {
        WorkItem item = LongWork.Begin(title, false);
        await ui.YieldForProgressAsync().ConfigureAwait(true);
        return item;
    }

    /// <summary>When the next autosave is due; the host sets it.</summary>
    public Func<TimeSpan?>? NextAutoSave { get; set; }

    /// <summary>Format a linear distance for display.</summary>
    public string FormatLinear(double value)
    {
        // Precision is clamped to 0..8, so a stored value out of range still gives a valid "F"
        // format. For example, 12 formats as "F8".
        int precision = Math.Clamp(document.Settings.LinearUnitPrecision, 0, 8);
        return Zero(value).ToString("F" + precision.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);
    }

    /// <summary>Format a point for display.</summary>
    public string FormatPoint(Vector3d p) =>
        FormatLinear(p.X) + "," + FormatLinear(p.Y) + "," + FormatLinear(p.Z);

    /// <summary>Format an angle in degrees for display.</summary>
    public string FormatDegrees(double degrees)
    {
        int precision = Math.Clamp(document.Settings.AngularUnitPrecision, 0, 8);
        // Rounding first means a small negative such as -0.0001 at precision 2 becomes -0.0. Zero
        // then maps that to 0.0, so it prints "0.00" instead of "-0.00".
        double rounded = Math.Round(degrees, precision);
        return Zero(rounded).ToString("F" + precision.ToString(CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// -0.0 == 0 is true, so this turns negative zero into positive zero. Otherwise -0.0 would
    /// print as "-0.000".
    /// </summary>
    static double Zero(double d) => d == 0 ? 0.0 : d;


    /// <summary>RTOS through the drawing's linear units and precision; FormatLinear stays the
    /// precision-only render.</summary>
    public string Rtos(double value)
    {
        DrawingSettings s = document.Settings;
        return UnitFormat.Distance(value, s.LinearUnits, s.LinearUnitPrecision, DimensionDecimals(), s.UnitMode);
    }

    /// <summary>ANGTOS: the drawing's angle units, base, and direction; decimal degrees get a
    /// degree sign.</summary>
    public string Angtos(double radians)
    {
        DrawingSettings s = document.Settings;
        string text = UnitFormat.Angle(radians, s.AngularUnits, s.AngularUnitPrecision,
            s.AngleBase, s.AngleClockwise, DimensionDecimals(), s.UnitMode);
        // The degree sign is added only for angular units 0.
        return s.AngularUnits == 0 ? text + "\u00b0" : text;
    }

    /// <summary>DIMDEC of the current dimension values.</summary>
    int DimensionDecimals() =>
        document.CurrentDimensionValues().Int("DIMDEC");

    /// <summary>The object-snap point nearest the cursor within the pick aperture, or null. Osnaps
    /// resolve against the committed drawing.</summary>
    public SnapResult? FindSnap(Vector3d point, OsnapModes modes, Vector3d? basePoint, double aperture,
        OsnapTracking? tracking = null) =>
        modes == OsnapModes.None || DisplayList is null
            ? null
            : OsnapEngine.FindStamped(Candidates(point, aperture), point, aperture, modes, basePoint, tracking);

    /// <summary>Every snap point under the cursor, nearest first (Tab cycles through them). None
    /// without a drawing.</summary>
    public IReadOnlyList<SnapResult> FindSnaps(Vector3d point, OsnapModes modes, Vector3d? basePoint,
        double aperture, OsnapTracking? tracking = null) =>
        modes == OsnapModes.None || DisplayList is null
            ? Array.Empty<SnapResult>()
            : OsnapEngine.FindAllStamped(Candidates(point, aperture), point, aperture, modes, basePoint, tracking);

    /// <summary>Feeds the hover tracker the geometry the osnap engine uses. False when there is no
    /// drawing.</summary>
    public bool TrackHover(OsnapTracking tracking, Vector3d point, OsnapModes modes, double aperture,
        TimeSpan now) =>
        DisplayList is null
            ? false
            : tracking.HoverStamped(Candidates(point, aperture), point, aperture, modes, now);

    /// <summary>Object-snap candidates around a point, from the committed drawing's spatial index.</summary>
    IEnumerable<SnapCandidate> Candidates(Vector3d point, double tolerance) =>
        DisplayList.Index.Query(Rect2d.Around(point.X, point.Y, tolerance))
            .Where(e => e.IsVisible)
            .Select(e => new SnapCandidate(e.Root, e.Parts.Count > 0 ? e.Parts[0] : null))
            .DistinctBy(c => c.Entity, ReferenceEqualityComparer.Instance);

    /// <summary>An object-snap override the user typed mid-command ("END"), or false when it is not one.</summary>
    public static bool TryParseOsnapOverride(string text, out OsnapModes mode)
    {
        // A leading underscore is stripped, so "_END" and "END" name the same mode.
        mode = text.TrimStart('_').ToUpperInvariant() switch
        {
            "NON" or "NONE" => OsnapModes.None,
            "END" or "ENDP" or "ENDPOINT" => OsnapModes.Endpoint,
            "MID" or "MIDPOINT" => OsnapModes.Midpoint,
            "CEN" or "CENTER" => OsnapModes.Center,
            "GCE" or "GCEN" => OsnapModes.GeometricCenter,
            "NOD" or "NODE" => OsnapModes.Node,
            "QUA" or "QUAD" or "QUADRANT" => OsnapModes.Quadrant,
            "INT" or "INTERSECTION" => OsnapModes.Intersection,
            "INS" or "INSERT" => OsnapModes.Insertion,
            "PER" or "PERP" or "PERPENDICULAR" => OsnapModes.Perpendicular,
            "TAN" or "TANGENT" => OsnapModes.Tangent,
            "NEA" or "NEAR" or "NEAREST" => OsnapModes.Nearest,
            "APP" or "APPINT" or "APPARENT" => OsnapModes.ApparentIntersection,
            "EXT" or "EXTENSION" => OsnapModes.Extension,
            "PAR" or "PARALLEL" => OsnapModes.Parallel,
            _ => (OsnapModes)(-1),
        };
        // -1 is a sentinel for "not an override". NON maps to None and still counts as an
        // override, which is why None cannot serve as the sentinel.
        return mode != (OsnapModes)(-1);
    }

    /// <summary>A temporary point modifier typed at a point prompt.</summary>
    public enum PointModifier
    {
        None,
        From,
        MidBetween,
        TemporaryTrack
    }

    /// <summary>The point modifier named by typed text, or None.</summary>
    public static PointModifier ParsePointModifier(string text) =>
        text.Trim().TrimStart('_').ToUpperInvariant() switch
        {
            "FROM" or "FRO" => PointModifier.From,
            "MID" or "MIDBETWEEN" => PointModifier.MidBetween,
            "TT" or "TEMPORARYTRACKPOINT" => PointModifier.TemporaryTrack,
            _ => PointModifier.None
        };

    /// <summary>Points already captured in the current temporary object track.</summary>
    public IReadOnlyList<Vector3d> TemporaryTrackPoints => trackingPoints;
    readonly List<Vector3d> trackingPoints = new();

    /// <summary>Resolves a point modifier. A temporary track point is only recorded: the result is
    /// then ok without a point and the prompt asks again.</summary>
    async Task<(bool Ok, Vector3d? Point)> ReadTemporaryPointAsync(
        PointModifier kind, PromptBase original)
    {
        switch (kind)
        {
            case PointModifier.MidBetween:
            {
                PromptResult firstResult = await GetPointAsync(new PointPrompt
                {
                    Message = Strings.The_first_point_of_the_midpointSpecify_for_mid_point
                });
                if (!firstResult.IsOk)
                {
                    return (false, null);
                }

                PromptResult secondResult = await GetPointAsync(new PointPrompt
                {
                    Message = Strings.The_second_point_of_the_midpointSpecify_for_mid_point,
                    BasePoint = firstResult.Point
                });
                // The midpoint is the plain average of the two points, Z included. For example,
                // (0,0,0) and (4,2,2) give (2,1,1).
                return secondResult.IsOk
                    ? (true, (firstResult.Point + secondResult.Point) / 2)
                    : (false, null);
            }
            case PointModifier.TemporaryTrack:
            {
                // The nested prompt runs inside this prompt's loop, so the list is not cleared
                // when it ends. Restoring the saved copy drops any track points the user added
                // while answering it, so this modifier adds exactly one point.
                var savedTracking = trackingPoints.ToList();
                PromptResult trackingResult = await GetPointAsync(new PointPrompt
                {
                    Message = Strings.First_track_point
                });
                // Restore before checking the result, so a cancelled track-point prompt also
                // leaves the list as it was.
                trackingPoints.Clear();
                trackingPoints.AddRange(savedTracking);
                if (!trackingResult.IsOk)
                {
                    return (false, null);
                }

                // Only a track point is recorded here; no point is returned, so the caller asks
                // again and the next reply is measured from this point.
                trackingPoints.Add(trackingResult.Point);
                return (true, null);
            }
            case PointModifier.From:
            {
                PromptResult fromBase = await GetPointAsync(new PointPrompt
                {
                    Message = Strings.Base
                });
                if (!fromBase.IsOk)
                {
                    return (false, null);
                }

                // LastPoint is set to the base, so an "@dx,dy" offset typed next is relative to
                // it.
                LastPoint = fromBase.Point;
                PromptResult offset = await GetPointAsync(new PointPrompt
                {
                    Message = Strings.Offset,
                    BasePoint = fromBase.Point,
                    Preview = original.Preview
                });
                return offset.IsOk ? (true, offset.Point) : (false, null);
            }
            default:
                return (false, null);
        }
    }

    /// <summary>Asks the host for one reply to a prompt.</summary>
    async Task<UserInput> ReadInputAsync(PromptBase prompt, InputKind kind, OsnapModes? osnapOverride,
        string? message = null, Vector3d? basePoint = null)
    {
        InputRequest request = new()
        {
            Prompt = message ?? prompt.Message,
            Kind = kind,
            Keywords = prompt.Keywords,
            BasePoint = basePoint ?? prompt.BasePoint,
            Preview = WithCompanions(prompt.Preview),
            OsnapOverride = osnapOverride,
            TrackPoints = kind == InputKind.Point ? trackingPoints.ToArray() : Array.Empty<Vector3d>(),
            ObjectCursor = prompt.ObjectCursor,
            Dimensions = prompt.Dimensions,
            PickVertices = kind == InputKind.Point ? prompt.PickVertices : null,
            Pick = kind is InputKind.Point or InputKind.Selection ? prompt.Pick : null,
            DottedPreview = prompt.DottedPreview,
            Tab = prompt.Tab,
            Status = prompt.Status
        };
        return await ui.GetInputAsync(request);
    }

    /// <summary>Typed text as a point: coordinates (snapped by a pending override), or a bare
    /// distance along the cursor direction from the last track point or else the base point.</summary>
    bool TryResolveTypedPoint(string text, Vector3d? basePoint, OsnapModes? osnapOverride, out Vector3d point)
    {
        // Coordinates are tried first, so text that parses both as a point and as a number is
        // taken as a point.
        if (InputParser.TryParsePoint(text, LastPoint, Angles, out point))
        {
            // An override snaps typed coordinates too, using the aperture around the typed point.
            // If nothing is found there, the raw typed point is kept.
            if (osnapOverride is { } mode && mode != OsnapModes.None
                && FindSnap(point, mode, basePoint, Ui.ApertureTolerance) is { } snap)
            {
                point = snap.Point;
            }

            return true;
        }

        // A bare number is measured from the last track point before the base point, so while
        // tracking, a typed distance follows the track and not the prompt's base.
        if (trackingPoints.Count > 0 && Ui.CursorPoint is { } cursor
            && InputParser.TryParseNumber(text, out double trackDistance))
        {
            Vector3d last = trackingPoints[^1];
            // Z is dropped, so the distance is measured in the XY plane. For example, last (0,0),
            // cursor (3,4) and distance 10 give (6,8,0) plus last's Z.
            Vector3d direction = new(cursor.X - last.X, cursor.Y - last.Y, 0);
            // When the cursor sits on the reference point the direction has no length and cannot
            // be normalized. The number then falls through to the next rule, or the input is
            // rejected.
            if (direction.Length > 1e-12)
            {
                point = last + direction.Normalize() * trackDistance;
                return true;
            }
        }

        if (basePoint is { } from && Ui.CursorPoint is { } cursorPoint
            && InputParser.TryParseNumber(text, out double distance))
        {
            Vector3d direction = new(cursorPoint.X - from.X, cursorPoint.Y - from.Y, 0);
            if (direction.Length > 1e-12)
            {
                point = from + direction.Normalize() * distance;
                return true;
            }
        }

        return false;
    }

    int promptDepth;

    /// <summary>Runs a prompt; temporary track points last until the outermost prompt ends.</summary>
    async Task<PromptResult> RunPromptLoopAsync(Func<Task<PromptResult>> prompt)
    {
        // The depth counts nested prompts (FROM, MID, TT and second-point prompts all call
        // GetPointAsync). Track points must live across those nested prompts and be cleared only
        // when the outermost one ends.
        promptDepth++;
        try { return await prompt(); } finally
        {
            // The clear is in finally, so a cancelled or faulted prompt also leaves no track
            // points behind for the next command.
            if (--promptDepth == 0)
            {
                trackingPoints.Clear();
            }
        }
    }

    /// <summary>Asks for a point: a pick, typed coordinates, a keyword, a named vertex, or a point
    /// modifier. An object-snap override applies to the next reply and asks again.</summary>
    public Task<PromptResult> GetPointAsync(PointPrompt p) => RunPromptLoopAsync(() => ReadPointAsync(p));

    async Task<PromptResult> ReadPointAsync(PointPrompt p)
    {
        OsnapModes? osnap = null;
        for (; ; )
        {
            UserInput input = await ReadInputAsync(p, InputKind.Point, osnap);
            switch (input)
            {
                case null:
                    return PromptResult.Cancelled;
                case PointInput pt:
                    LastPoint = pt.Point;
                    return new PromptResult(PromptStatus.Ok, pt.Point, 0, Ctrl: pt.Ctrl, Pick: pt.Pick)
                    {
                        Hit = pt.Hit ?? PickAt(p.Pick, pt.Point)
                    };
                case TextInput text:
                {
                    string t = text.Text.Trim();
                    if (t.Length == 0)
                    {
                        if (!p.AllowNone)
                        {
                            continue;
                        }

                        return PromptResult.NoValue;
                    }

                    // An override is kept only for the next reply; the loop asks again with it
                    // applied.
                    if (TryParseOsnapOverride(t, out OsnapModes transientOsnap))
                    {
                        osnap = transientOsnap;
                        continue;
                    }

                    // Keywords are matched before vertex names, modifiers and coordinates, so a
                    // keyword wins over a vertex name or modifier with the same text.
                    if (p.Keywords.Match(t) is { } keyword)
                    {
                        return new PromptResult(PromptStatus.Keyword, default, 0, keyword);
                    }

                    // The name resolver's index is checked against the vertex list before use, so
                    // an index out of range falls through to the later parsers.
                    if (p.FindVertex?.Invoke(t) is int index && p.PickVertices is { } vertices
                        && index >= 0 && index < vertices.Count)
                    {
                        LastPoint = vertices[index].Position;
                        return new PromptResult(PromptStatus.Ok, vertices[index].Position, 0, Pick: index);
                    }

                    PointModifier modifier = ParsePointModifier(t);
                    if (modifier != PointModifier.None)
                    {
                        var (Ok, Point) = await ReadTemporaryPointAsync(modifier, p);
                        if (!Ok)
                        {
                            return PromptResult.Cancelled;
                        }

                        if (Point is { } resolved)
                        {
                            LastPoint = resolved;
                            return new PromptResult(PromptStatus.Ok, resolved, 0);
                        }

                        // The osnap override is dropped after a track point, so it does not carry
                        // over to the reply that follows.
                        osnap = null;
                        continue;
                    }

                    if (TryResolveTypedPoint(t, p.BasePoint, osnap, out Vector3d typed))
                    {
                        LastPoint = typed;
                        return new PromptResult(PromptStatus.Ok, typed, 0)
                        {
                            Hit = PickAt(p.Pick, typed)
                        };
                    }

                    WriteLine(p.InvalidMessage ?? (p.Keywords.IsEmpty
                        ? Strings.Invalid_point
                        : Strings.Specify_a_point_or));
                    // A rejected reply also clears the pending override.
                    osnap = null;
                    continue;
                }
                default:
                    continue;
            }
        }
    }

    /// <summary>First hit under a point within the pick aperture; null without a filter or on no
    /// geometry.</summary>
    public PickHit? PickAt(PickFilter? filter, Vector3d point) =>
        filter?.Find(DisplayList, point, ui.PickTolerance) is { Count: > 0 } hits ? hits[0] : null;

    /// <summary>Asks for the second point of a two-point reply; null when cancelled.</summary>
    async Task<Vector3d?> ReadSecondPointAsync(PromptBase original, Vector3d first)
    {
        PromptResult second = await GetPointAsync(new PointPrompt
        {
            Message = "Specify second point:",
            BasePoint = first,
            Preview = original.Preview
        });
        return second.IsOk ? second.Point : null;
    }

    /// <summary>Asks for a distance: a typed number, or the span from the base point (or a first
    /// point, when the prompt has none) to a picked or typed point.</summary>
    public Task<PromptResult> GetDistanceAsync(DistancePrompt p) => RunPromptLoopAsync(() => ReadDistanceAsync(p));

    async Task<PromptResult> ReadDistanceAsync(DistancePrompt p)
    {
        OsnapModes? osnap = null;
        for (; ; )
        {
            UserInput input = await ReadInputAsync(p, InputKind.Point, osnap);
            Vector3d? point = null;
            switch (input)
            {
                case null:
                    return PromptResult.Cancelled;
                case PointInput pt:
                    point = pt.Point;
                    break;
                case TextInput text:
                {
                    string t = text.Text.Trim();
                    if (t.Length == 0)
                    {
                        // An empty reply takes the prompt's default before AllowNone is checked.
                        if (p.Default is double dflt)
                        {
                            return new PromptResult(PromptStatus.Ok, default, dflt);
                        }

                        if (!p.AllowNone)
                        {
                            continue;
                        }

                        return PromptResult.NoValue;
                    }

                    if (TryParseOsnapOverride(t, out OsnapModes transientOsnap))
                    {
                        osnap = transientOsnap;
                        continue;
                    }

                    if (p.Keywords.Match(t) is { } keyword)
                    {
                        return new PromptResult(PromptStatus.Keyword, default, 0, keyword);
                    }

                    PointModifier modifier = ParsePointModifier(t);
                    if (modifier != PointModifier.None)
                    {
                        var (Ok, Point) = await ReadTemporaryPointAsync(modifier, p);
                        if (!Ok)
                        {
                            return PromptResult.Cancelled;
                        }

                        osnap = null;
                        point = Point;
                        break;
                    }

                    // A plain number is tried before coordinates, so "5" is a distance and not a
                    // point.
                    if (InputParser.TryParseNumber(t, out double d))
                    {
                        // With RequirePositive, zero and negative values are rejected and asked
                        // for again, whether typed or measured.
                        if (p.RequirePositive && d <= 0)
                        {
                            WriteLine(Strings.Enter_a_value_greater_than_0);
                            continue;
                        }

                        return new PromptResult(PromptStatus.Ok, default, d);
                    }

                    if (InputParser.TryParsePoint(t, LastPoint, Angles, out Vector3d typed))
                    {
                        // Unlike the point prompt, a typed point here is snapped inline with the
                        // prompt's base point.
                        point = osnap is { } mode && mode != OsnapModes.None
                            && FindSnap(typed, mode, p.BasePoint, ui.ApertureTolerance) is { } snap
                            ? snap.Point
                            : typed;
                        break;
                    }

                    WriteLine(p.InvalidMessage ?? Strings.Invalid_point_5);
                    osnap = null;
                    continue;
                }
                default:
                    continue;
            }

            // A track-point modifier yields no point, so the loop asks again.
            if (point is not { } end)
            {
                continue;
            }

            LastPoint = end;
            Vector3d from;
            if (p.BasePoint is { } basePoint)
            {
                from = basePoint;
            }
            else
            {
                // With no base point, the reply becomes the first point and a second point is
                // asked for. The distance or angle is then measured between the two.
                Vector3d? second = await ReadSecondPointAsync(p, end);
                if (second is null)
                {
                    return PromptResult.Cancelled;
                }

                from = end;
                end = second.Value;
            }

            double distance = Vector3d.Distance(from, end);
            if (p.RequirePositive && distance <= 0)
            {
                WriteLine(Strings.Enter_a_value_greater_than_0);
                continue;
            }

            return new PromptResult(PromptStatus.Ok, end, distance);
        }
    }

    /// <summary>Asks for an angle in radians: a typed angle, or the direction from the base point
    /// (or a first point, when the prompt has none) to a picked or typed point.</summary>
    public Task<PromptResult> GetAngleAsync(AnglePrompt p) => RunPromptLoopAsync(() => ReadAngleAsync(p));

    async Task<PromptResult> ReadAngleAsync(AnglePrompt p)
    {
        OsnapModes? osnap = null;
        for (; ; )
        {
            UserInput input = await ReadInputAsync(p, InputKind.Point, osnap);
            Vector3d? point = null;
            switch (input)
            {
                case null:
                    return PromptResult.Cancelled;
                case PointInput pt:
                    point = pt.Point;
                    break;
                case TextInput text:
                {
                    string t = text.Text.Trim();
                    if (t.Length == 0)
                    {
                        if (p.Default is double dflt)
                        {
                            return new PromptResult(PromptStatus.Ok, default, dflt);
                        }

                        if (!p.AllowNone)
                        {
                            continue;
                        }

                        return PromptResult.NoValue;
                    }

                    if (TryParseOsnapOverride(t, out OsnapModes transientOsnap))
                    {
                        osnap = transientOsnap;
                        continue;
                    }

                    if (p.Keywords.Match(t) is { } keyword)
                    {
                        return new PromptResult(PromptStatus.Keyword, default, 0, keyword);
                    }

                    PointModifier modifier = ParsePointModifier(t);
                    if (modifier != PointModifier.None)
                    {
                        var (Ok, Point) = await ReadTemporaryPointAsync(modifier, p);
                        if (!Ok)
                        {
                            return PromptResult.Cancelled;
                        }

                        osnap = null;
                        point = Point;
                        break;
                    }

                    // A typed angle is converted from the drawing's convention. A direction goes
                    // through the angle base and direction; otherwise the angle is taken as
                    // relative.
                    if (InputParser.TryParseAngle(t, out double a))
                    {
                        double radians = p.IsDirection ? Angles.DirectionToWorld(a) : Angles.RelativeToWorld(a);
                        return new PromptResult(PromptStatus.Ok, default, radians);
                    }

                    if (InputParser.TryParsePoint(t, LastPoint, Angles, out Vector3d typed))
                    {
                        point = typed;
                        break;
                    }

                    WriteLine(p.InvalidMessage ??
                              (p.Keywords.IsEmpty
                                  ? Strings.Enter_an_angle_in_which_to_rotate
                                  : Strings.Specify_an_angle_for_the_reference_line));
                    osnap = null;
                    continue;
                }
                default:
                    continue;
            }

            if (point is not { } end)
            {
                continue;
            }

            LastPoint = end;
            Vector3d from;
            if (p.BasePoint is { } basePoint)
            {
                from = basePoint;
            }
            else
            {
                Vector3d? second = await ReadSecondPointAsync(p, end);
                if (second is null)
                {
                    return PromptResult.Cancelled;
                }

                from = end;
                end = second.Value;
            }

            // A picked angle is world radians from Atan2, in (-π, π]. The drawing's angle base and
            // direction are not applied to it. For example, (0,0) to (0,1) gives π/2.
            double angle = Math.Atan2(end.Y - from.Y, end.X - from.X);
            return new PromptResult(PromptStatus.Ok, end, angle);
        }
    }

    public async Task<PromptResult> GetKeywordAsync(KeywordPrompt p)
    {
        for (; ; )
        {
            UserInput input = await ReadInputAsync(p, InputKind.Text, null);
            switch (input)
            {
                case null:
                    return PromptResult.Cancelled;
                case TextInput text:
                {
                    string t = text.Text.Trim();
                    if (t.Length == 0)
                    {
                        // The keyword default is returned with Keyword status, the same as a typed
                        // keyword.
                        if (p.Default is { } dflt)
                        {
                            return new PromptResult(PromptStatus.Keyword, default, 0, dflt);
                        }

                        if (!p.AllowNone)
                        {
                            continue;
                        }

                        return PromptResult.NoValue;
                    }

                    if (p.Keywords.Match(t) is { } keyword)
                    {
                        return new PromptResult(PromptStatus.Keyword, default, 0, keyword);
                    }

                    WriteLine(p.InvalidMessage ?? Strings.Invalid_keyword);
                    continue;
                }
                default:
                    continue;
            }
        }
    }


    public async Task<PromptResult> GetIntegerAsync(IntegerPrompt p)
    {
        for (; ; )
        {
            UserInput input = await ReadInputAsync(p, InputKind.Text, null);
            switch (input)
            {
                case null:
                    return PromptResult.Cancelled;
                case TextInput text:
                {
                    string t = text.Text.Trim();
                    if (t.Length == 0)
                    {
                        if (p.Default is int dflt)
                        {
                            return new PromptResult(PromptStatus.Ok, default, dflt);
                        }

                        if (!p.AllowNone)
                        {
                            continue;
                        }

                        return PromptResult.NoValue;
                    }

                    if (p.Keywords.Match(t) is { } keyword)
                    {
                        return new PromptResult(PromptStatus.Keyword, default, 0, keyword);
                    }

                    // Min and Max are inclusive. Invariant culture means group separators and
                    // decimals are rejected.
                    if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                        && value >= p.Min && value <= p.Max)
                    {
                        return new PromptResult(PromptStatus.Ok, default, value);
                    }

                    // Without InvalidMessage the text is built as "<prefix>Min<and>Max", ending in
                    // "." or the keyword suffix.
                    WriteLine(p.InvalidMessage ?? Strings.Enter_an_integer_value + p.Min + Strings.And + p.Max +
                                                   (p.Keywords.IsEmpty ? "." : Strings.Or));
                    continue;
                }
                default:
                    continue;
            }
        }
    }


    /// <summary>Free text reply (names, labels).</summary>
    public async Task<PromptResult> GetStringAsync(string message, bool allowSpaces = false)
    {
        switch (
            await ui.GetInputAsync(new InputRequest { Prompt = message, Kind = InputKind.Text, AllowSpaces = allowSpaces }))
        {
            case null:
                return PromptResult.Cancelled;
            case TextInput text:
                // The reply is trimmed even when allowSpaces is set, so only inner spaces survive.
                return new PromptResult(PromptStatus.Ok, default, 0, null, text.Text.Trim());
            default:
                // Any non-text reply counts as an empty string, not a cancel.
                return new PromptResult(PromptStatus.Ok, default, 0, null, string.Empty);
        }
    }

    /// <summary>The opposite corner of a box from its first corner: a pick or typed coordinates.
    /// An object-snap override asks again; anything else is reported and asked again. Null when
    /// cancelled.</summary>
    public async Task<Vector3d?> GetCornerAsync(string message, Vector3d first, SelectionArea? selects = null)
    {
        for (;;)
        {
            switch (await ui.GetInputAsync(new InputRequest
                    {
                        Prompt = message, Kind = InputKind.Corner, BasePoint = first, Selects = selects
                    }))
            {
                case null:
                    return null;
                case PointInput pt:
                    return pt.Point;
                case TextInput text:
                    // Coordinates are tried before the override check. The override is accepted
                    // but not applied; the loop simply asks again.
                    if (InputParser.TryParsePoint(text.Text, LastPoint, Angles, out Vector3d typed))
                    {
                        return typed;
                    }

                    if (TryParseOsnapOverride(text.Text.Trim(), out OsnapModes _))
                    {
                        continue;
                    }

                    WriteLine(Strings.Type_coordinates_1_3_or_to_);
                    continue;
                default:
                    WriteLine(Strings.Type_coordinates_1_3_or_to_);
                    continue;
            }
        }
    }

    /// <summary>Starts a transaction on the document.</summary>
    public Transaction StartTransaction(string localName) => Document.StartTransaction(localName);

    /// <summary>Whether an entity can be selected: its layer is on and thawed and it is visible.</summary>
    public static bool IsSelectable(Entity e) =>
        e.Layer.IsOn && !e.Layer.IsFrozen && !e.IsInvisible;
}
