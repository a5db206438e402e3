using System;
using System.Collections.Generic;
using System.Linq;

using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Rendering.Text;

namespace JalteTia.Rendering;

/// <summary>
/// The per-viewport line-type display lists. A viewport whose scale differs from full size needs
/// its line types drawn at the viewport's own size, so <see cref="For"/> builds a copy of the
/// model space's display list with <see cref="DisplayListBuilder.LineTypeFactor"/> set to
/// <see cref="FactorFor"/> of that scale and hands back that copy, built once per document and
/// distinct factor instead of once per viewport.
///
/// The memory is bounded by <see cref="Capacity"/> (least recently used first out, with
/// <see cref="Forget"/> for a document that closes) and by <see cref="MaxLeaves"/>: larger lists
/// get no copy and the model list is returned as it is. Edits to a document are recorded as they
/// happen and applied to its copies the next time <see cref="For"/> asks for them.</summary>
public sealed class ViewportLineTypeLists : IDisposable
    {
    /// <summary>
    /// The text engine is handed to every builder made here; the engine is held, never disposed.
    /// </summary>
    private readonly SkiaTextEngine _text;
    private readonly Func<Entity, CadColor?>? _viewColor;
    private readonly List<Entry> _entries = new();
    private long _useClock;

    public ViewportLineTypeLists(SkiaTextEngine text, Func<Entity, CadColor?>? viewColor = null)
        {
        _text = text;
        _viewColor = viewColor;
        }

    private readonly int _capacity = 4;

    /// <summary>The number of lists kept, one per document and factor; beyond it the least recently used is dropped.</summary>
    public int Capacity { get => _capacity; init => _capacity = value; }

    private readonly int _maxLeaves = 300_000;

    /// <summary>The largest model list, in leaves, given a copy — beyond it <see cref="For"/> answers with the model list itself.</summary>
    public int MaxLeaves { get => _maxLeaves; init => _maxLeaves = value; }

    private object _syncRoot = new();
    public object SyncRoot { get => _syncRoot; set => _syncRoot = value; }

    private int _builds;
    /// <summary>Lists built — for tests of the cache.</summary>
    public int Builds { get => _builds; private set => _builds = value; }

    /// <summary>The line-type factor for a viewport drawn at <paramref name="viewportScale"/>: its inverse, rounded to four significant figures; 1 for a scale that is not positive and finite.</summary>
    public static double FactorFor(double viewportScale)
        {
        if (viewportScale <= 0 || double.IsNaN(viewportScale) || double.IsInfinity(viewportScale))
            return 1;
        double factor = 1 / viewportScale;
        // Four significant figures: a factor of 1/0.3 = 3.3333… has Log10 about 0.52, floor 0, so
        // 3 decimals give 3.333; a factor of 40 gives 2 decimals.
        int decimals = 3 - (int)Math.Floor(Math.Log10(factor));
        // Math.Round takes 0 to 15 decimals; outside that range the value is kept as computed.
        return decimals is >= 0 and <= 15 ? Math.Round(factor, decimals) : factor;
        }

    /// <summary>The display list to pair with a <paramref name="model"/> viewport drawn at <paramref name="viewportScale"/> — the model list itself when the factor is 1, when the list is too large, or when it is not the model space's.</summary>
    public DisplayList For(DisplayList model, double viewportScale)
        {
        double factor = FactorFor(viewportScale);
        // A factor within 1e-9 of 1 draws the same as the model list, so no copy is made; lists of
        // paper space or blocks are never copied.
        if (Math.Abs(factor - 1) < 1e-9 || model.LeafCount > MaxLeaves || !ReferenceEquals(model.Space, model.Document.ModelSpace))
            return model;
        lock (SyncRoot)
            {
            Document document = model.Document;
            // Factors are compared exactly, which is sound because FactorFor rounds, so nearby
            // scales share one entry.
            Entry? cached = _entries.Find(c => ReferenceEquals(c.Document, document) && c.Factor == factor);
            if (cached == null)
                {
                var builder = new DisplayListBuilder(_text) { ViewColor = _viewColor, LineTypeFactor = factor };
                cached = new Entry(document, factor, builder, builder.Build(document, null));
                Builds++;
                // The handler is attached once per document, however many factors it has, so each
                // change is recorded once per entry.
                if (_entries.TrueForAll(c => !ReferenceEquals(c.Document, document)))
                    document.Changed += OnChanged;
                _entries.Add(cached);
                // A new entry is stamped before eviction, so with a full cache an older entry is
                // dropped rather than the list about to be returned.
                cached.LastUse = ++_useClock;
                EvictDown();
                }
            else if (cached.List.IsDisposed || Math.Abs(document.Settings.LineTypeScale - cached.List.LineTypeScaleUsed) > 1e-12)
                {
                // A disposed list or a changed line-type scale is rebuilt from the document's
                // current state.
                Rebuild(cached);
                }
            else if (cached.Pending.Count > 0)
                {
                // Apply the changes recorded since the list was last handed out; one the builder
                // cannot take incrementally rebuilds the whole list.
                foreach (DocumentChange change in cached.Pending)
                    {
                    // Once one change forces a rebuild, the rest are already in the new list, so
                    // the loop stops.
                    if (change.RequiresFullRegen || !cached.Builder.Update(cached.List, change))
                        {
                        Rebuild(cached);
                        break;
                        }
                    }
                }
            // Cleared on every path: a new or rebuilt list already reflects the document, and
            // applied changes must not be applied twice.
            cached.Pending.Clear();
            // The clock only rises, so the smallest LastUse is always the least recently used.
            cached.LastUse = ++_useClock;
            return cached.List;
            }
        }

    // Built from the document's current state; the list it replaces is disposed.
    private void Rebuild(Entry cached)
        {
        DisplayList old = cached.List;
        // The new list is built before the old one is disposed, so a failed build leaves the entry
        // holding its old list.
        cached.List = cached.Builder.Build(cached.Document, null);
        old.Dispose();
        Builds++;
        }

    /// <summary>
    /// Raised by the document's edit, possibly on another thread, hence the lock; changes are only
    /// queued here, the work waits for For.
    /// </summary>
    private void OnChanged(object? sender, DocumentChange change)
        {
        lock (SyncRoot)
            foreach (Entry c in _entries)
                if (ReferenceEquals(c.Document, sender))
                    c.Pending.Add(change);
        }

    private void EvictDown()
        {
        // One entry is dropped per pass until the count fits, which also trims after a lowered
        // Capacity.
        while (_entries.Count > Capacity)
            {
            Entry oldest = _entries.MinBy(c => c.LastUse)!;
            Drop(oldest);
            }
        }

    private void Drop(Entry cached)
        {
        _entries.Remove(cached);
        cached.List.Dispose();
        // The handler is detached only with the document's last entry, mirroring how it was
        // attached in For.
        if (_entries.TrueForAll(c => !ReferenceEquals(c.Document, cached.Document)))
            cached.Document.Changed -= OnChanged;
        }

    /// <summary>Drops the lists kept for <paramref name="document"/>, as when it closes.</summary>
    public void Forget(Document document)
        {
        lock (SyncRoot)
            foreach (Entry c in _entries.Where(c => ReferenceEquals(c.Document, document)).ToList())
                Drop(c);
        }

    public void Dispose()
        {
        lock (SyncRoot)
            foreach (Entry c in _entries.ToList())
                Drop(c);
        }

    private sealed class Entry
        {
        private readonly Document _document;
        private readonly double _factor;
        private readonly DisplayListBuilder _builder;
        private DisplayList _list;
        private readonly List<DocumentChange> _pending;
        private long _lastUse;
        public Entry(Document document, double factor, DisplayListBuilder builder, DisplayList list) { _document = document; _factor = factor; _builder = builder; _list = list; _pending = new(); }
        public Document Document { get => _document; }
        public double Factor { get => _factor; }
        public DisplayListBuilder Builder { get => _builder; }
        public DisplayList List { get => _list; set => _list = value; }
        public List<DocumentChange> Pending { get => _pending; }
        public long LastUse { get => _lastUse; set => _lastUse = value; }
        }
    }
