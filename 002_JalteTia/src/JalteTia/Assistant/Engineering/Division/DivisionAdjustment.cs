using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// Active accepted DIVIDIR run. The preview is committed transactionally, rendered through UI,
/// and its slider value is stored here only so a later explicit apply rebuilds the same committed
/// preview. This class never owns a private render and never writes model state without a
/// transaction.</summary>
public sealed class DivisionAdjustment
{
    /// <summary>
    /// Weak keys let a closed document drop its preview without an explicit Set(d, null); one
    /// preview per document at most.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, DivisionAdjustment> Active = new();
    /// <summary>
    /// Listeners are held weakly, so a subscriber that is collected stops receiving notifications
    /// without unsubscribing.
    /// </summary>
    private static readonly List<WeakReference<Action<Document>>> Listeners = new();
    /// <summary>
    /// Keeps each listener delegate alive for as long as its target lives; static delegates are
    /// tied to the listener list itself.
    /// </summary>
    private static readonly ConditionalWeakTable<object, List<Action<Document>>> ListenerOwners = new();

    public DivisionAdjustment(Document document, DivisionSetup setup, CutAdjuster adjuster, DivisionRecord? redo)
    {
        Document = document;
        Setup = setup;
        Adjuster = adjuster;
        // A private clone keeps the starting adjuster untouched by later moves, so Reset can
        // restore it.
        Initial = adjuster.Clone();
        Redo = redo;
        List<Vector3d> fixedPoints = [];
        fixedPoints.AddRange(setup.Request.Parcels.SelectMany(d => d.FixedPoints));
        // Read-only snapshot taken once; later changes to the request parcels are not reflected
        // here.
        FixedPoints = new ReadOnlyListView<Vector3d>(fixedPoints);
    }

    public static void Listen(Action<Document> listener)
    {
        lock (Listeners)
        {
            // Dead references are pruned only when a new listener registers.
            Listeners.RemoveAll(d => !d.TryGetTarget(out _));
            Listeners.Add(new WeakReference<Action<Document>>(listener));
            ListenerOwners.GetOrCreateValue(listener.Target ?? Listeners).Add(listener);
        }
    }

    private static void Notify(Document d)
    {
        List<Action<Document>> listeners;
        // Copy the live listeners under the lock and invoke them outside it, so a listener may
        // call Listen without deadlocking or changing the list mid-iteration.
        lock (Listeners)
            listeners = Listeners.Select(d => d.TryGetTarget(out var listener) ? listener : null).OfType<Action<Document>>().ToList();
        foreach (Action<Document> listener in listeners)
            listener(d);
    }

    public Document Document { get; }
    public DivisionSetup Setup { get; }
    public CutAdjuster Adjuster { get; private set; }
    public CutAdjuster Initial { get; }
    public DivisionRecord? Redo { get; }

    /// <summary>Canonical polyline used for an un-persisted run.</summary>
    public Polyline? PlainSource { get; init; }

    /// <summary>Transactional apply entry for plain (not recovered) division source.
    /// Throws when the apply is incoherent, so the caller can show the error and keep
    /// accepted existing geometry unchanged.
    /// </summary>
    public PlainApplied FinishPlain(global::JalteTia.Editor.EditorSession session, Transaction tr)
    {
        // A plain apply needs the polyline source; runs without one are rejected before any
        // geometry is touched.
        Polyline source = PlainSource ?? throw new InvalidOperationException(StringTable.GetCachedString12494());
        JsonObject request = Params();
        DivisionSetup setup = GeoDivision.Setup(
            Document,
            request,
            Setup.Matrix,
            known: null,
            ignore: null);
        DivisionPlan plan = GeoDivision.Plan(setup);
        // Every failure throws before ApplyPlain, so nothing is written into the transaction on
        // error.
        if (plan.Error.Length > 0)
            throw new InvalidOperationException(plan.Error);
        DivisionSolution solution = plan.Solutions.FirstOrDefault()
            ?? throw new InvalidOperationException(StringTable.GetCachedString12495());
        // Only error-level issue texts are joined into the message; warnings do not block the
        // apply.
        if (!solution.Valid)
            throw new InvalidOperationException(string.Join(StringTable.GetString170(), solution.Issues
                .Where(d => d.Level == DivisionIssueLevel.Error).Select(d => d.Text)));
        return GeoDivision.ApplyPlain(session, tr, setup, solution, source, (string)request[StringTable.GetString238()]!);
    }

    public IReadOnlyList<Vector3d> FixedPoints { get; }

    public IReadOnlyList<string> Names
    {
        get
        {
            List<string> names = [];
            names.AddRange(Setup.Request.Parcels.Select(d => d.Name));
            // Rebuilt on every read, so callers get a fresh copy of the current parcel names.
            return new ReadOnlyListView<string>(names);
        }
    }

    public static DivisionAdjustment? Of(Document d) => Active.TryGetValue(d, out var adjustment) ? adjustment : null;
    public static void Set(Document d, DivisionAdjustment? adjustment)
    {
        // Remove first because ConditionalWeakTable.Add throws when the key already exists.
        Active.Remove(d);
        if (adjustment is not null)
            Active.Add(d, adjustment);
        // Listeners are notified on both install and clear, so a preview panel can close itself.
        Notify(d);
    }

    /// <summary>Publish a preview-state change through the one product render bridge.</summary>
    public void Touch() => Notify(Document);

    /// <summary>
    /// Clone again so Reset leaves Initial reusable for a second reset.
    /// </summary>
    public void Reset() => Adjuster = Initial.Clone();

    /// <summary>Current frozen setup with the adjuster embedded again, ready for the existing
    /// editor primitives. At n=0 this reproduces the accepted first result exactly.</summary>
    public JsonObject Params() => GeoDivision.WithLines(Setup.Params, Adjuster);

    /// <summary>The single completion point: build one result and apply it inside the caller's
    /// transaction, then the caller commits exactly once. A recovered run replays its record
    /// while the adjuster carries any apply-time move; a fresh run applies the one recomputed
    /// solution, with the adjuster as its presentation hint.</summary>
    public (DivisionApplied Applied, IReadOnlyList<(string Caption, string Reason)> Pending) Finish(
        global::JalteTia.Editor.EditorSession session, Transaction tr, IReadOnlyDictionary<string, Vector3d>? known = null)
    {
        JsonObject request = Params();
        // Capture existing points once so setup and apply resolve them against the same snapshot.
        known ??= GeoDivision.Snapshot(Document);
        // A recovered run replays its stored record instead of recomputing, so its result follows
        // the record rather than a new ranking.
        if (Redo is not null)
        {
            DivisionEdited edited = GeoDivision.Edit(session, tr, Redo, request, known);
            return (edited.Applied, edited.Pending);
        }
        DivisionSetup setup = GeoDivision.Setup(Document, request, Setup.Matrix.Polyline, known);
        DivisionPlan plan = GeoDivision.Plan(setup);
        if (plan.Error.Length > 0)
            throw new InvalidOperationException(plan.Error);
        // Solutions are ranked, so the first one is the one applied; the recommended index is not
        // consulted here.
        DivisionSolution solution = plan.Solutions.FirstOrDefault()
            ?? throw new InvalidOperationException(StringTable.GetCachedString12495());
        if (!solution.Valid)
            throw new InvalidOperationException(string.Join(StringTable.GetString170(), solution.Issues
                .Where(d => d.Level == DivisionIssueLevel.Error).Select(d => d.Text)));
        // Fresh runs never report pending items; the empty list keeps the tuple shape shared with
        // the replay path.
        return (GeoDivision.Apply(session, tr, setup, solution, null, known, locked: true), Array.Empty<(string, string)>());
    }
}
