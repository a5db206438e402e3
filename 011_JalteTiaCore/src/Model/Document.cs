using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Core.Model;

public sealed class Document
{
    /// <summary>Characters reused elsewhere (filenames / DXF group codes) that shouldn't appear in names we control.</summary>
    public static readonly char[] InvalidNameChars = [ '<', '>', '/', '\\', '"', ':', ';', '?', '*', '|', ',', '=', '`' ];

    /// <summary>
    /// The per-document handle allocator. Starts above the DXF reserved range (0–0xF) so legacy
    /// handle-less data can't collide with allocated ones.
    /// </summary>
    private ulong _handleSeed = 0x100;

    private readonly UndoHistory _undo;

    public Document()
    {
        Layers.Add(new Layer("0") { Color = CadColor.FromIndex(7) });
        LineTypes.Add(new LineType("CONTINUOUS", "Solid line"));
        LineTypes.Add(new LineType("ByLayer", "Solid line"));
        LineTypes.Add(new LineType("ByBlock", "Use the current layout's line type"));
        TextStyles.Add(new TextStyle("EmbeddedBCF8Fa2S"));
        DimensionStyles.Add(new DimensionStyle("EmbeddedBCF8Fa2S"));
        _modelSpace = Blocks.Add(new BlockDefinition("*Model_Space"));
        _undo = new UndoHistory(this);
    }

    /// <summary>
    /// The application-wide undo/redo history. Commands don't reference this directly — each records
    /// its own edits through a <see cref="Transaction"/>, which hands the journal to here on commit.
    /// </summary>
    public UndoHistory Undo => _undo;

    /// <summary>
    /// The handle the next allocated object will receive (the DXF $HANDSEED value). The 0–0xF range
    /// is reserved by DXF.
    /// </summary>
    public ulong HandleSeed { get => _handleSeed; set => _handleSeed = value; }

    /// <summary>The transaction currently recording edits, or <see langword="null"/>.</summary>
    public Transaction? ActiveTransaction { get; private set; }

    /// <summary>
    /// Raised after each committed change with the describing <see cref="DocumentChange"/>. Render
    /// surfaces and query/snap runtimes subscribe here to keep their derived state up to date.
    /// </summary>
    public event EventHandler<DocumentChange>? Changed;

    /// <summary>
    /// Post-increment hands out the current seed and then advances it, so a fresh document
    /// allocates 0x100, then 0x101, and so on. Setting HandleSeed lower than a handle already in
    /// use would let the next allocation repeat it.
    /// </summary>
    public ulong AllocateHandle() => _handleSeed++;

    /// <summary>The trial session currently holding uncommitted changes, or <see langword="null"/>.</summary>
    public DocumentTrial? Trial { get; internal set; }

    /// <summary>
    /// Start a trial — a revertible scope the UI can reject wholesale (see <see cref="DocumentTrial"/>).
    /// Only one is open at a time; commit or abort it before beginning the next.
    /// </summary>
    public DocumentTrial BeginTrial(string name)
    {
        // A trial and a transaction exclude each other here, but StartTransaction only checks for
        // another transaction, so a transaction can still open inside a trial.
        if (Trial is not null || ActiveTransaction is not null)
            throw new InvalidOperationException("A trial or transaction is already open.");
        return Trial = new DocumentTrial(this, name);
    }

    internal void RestoreModified(bool modified)
    {
        SetModified(modified);
    }

    public Action<Transaction>? BeforeCommit { get; set; }

    public Transaction StartTransaction(string name)
    {
        // Only one transaction may be open at a time. Its own EndTransaction call is what clears
        // the slot again.
        if (ActiveTransaction is { } open)
            throw new InvalidOperationException($"Cannot start a transaction while '{open.Name}' is still open.");

        return ActiveTransaction = new Transaction(this, name);
    }

    /// <summary>Removes the given transaction if it's the active one (used by <see cref="Transaction"/>).</summary>
    internal void EndTransaction(Transaction transaction)
    {
        // The reference check means a stale or foreign transaction that ends cannot clear a
        // different transaction that is now active.
        if (ReferenceEquals(ActiveTransaction, transaction))
            ActiveTransaction = null;
    }

    /// <summary>Forwarded to <see cref="Changed"/> — the document is the natural event hub.</summary>
    internal void Publish(DocumentChange change, bool runReactors = true)
    {
        // An empty change returns before anything else, so it never reaches a trial, never bumps
        // Revision and never raises Changed.
        if (change.IsEmpty)
            return;
        // While a trial is open, a change is captured and nothing else happens: Revision is not
        // bumped, the document is not marked modified and Changed is not raised.
        if (Trial is { } trial)
        {
            // a trial captured this change for its undo entry; buffer it rather than broadcasting,
            // so nothing reacts to — or persists — a mutation that may be about to be rejected
            trial.Absorb(change);
            return;
        }
        // a regen-requiring change invalidates every derived copy of the geometry — the render
        // surfaces and query/snap indexes all compare against this counter to know they're stale
        if (change.RequiresFullRegen)
            Revision++;
        // With runReactors false the change is still broadcast and can still bump Revision, but
        // the modified flag is left alone. SetIsolationHidden relies on this so hiding entities
        // does not count as an edit.
        if (runReactors)
            MarkModified();
        Changed?.Invoke(this, change);
    }

    /// <summary>Hands a transaction's change on; <paramref name="raiseEvent"/> false (a rollback) announces nothing.</summary>
    internal void NotifyChanges(DocumentChange change, bool raiseEvent)
    {
        if (raiseEvent)
            Publish(change);
    }

    /// <summary>Called once a transaction is committed or aborted, its before-snapshots final: it is no longer the active one.</summary>
    internal void RecordBefores(Transaction transaction) => EndTransaction(transaction);

    /// <summary>Announces the change an undo or redo made.</summary>
    internal void Dispatch(DocumentChange change, bool reachedSavedState) => Publish(change);

    private bool _isModified;

    /// <summary>
    /// <see langword="true"/> once anything has been changed since the document was loaded or last saved —
    /// the source of the modified-document close confirmation.
    /// </summary>
    public bool IsModified
    {
        get => _isModified;
        private set => _isModified = value;
    }

    /// <summary>
    /// Raised whenever <see cref="IsModified"/> actually changes — whether that's a genuine edit or one
    /// cleared by a save.
    /// </summary>
    public event EventHandler? ModifiedChanged;

    /// <summary>
    /// Resets the modified flag to clean as a checkpoint — the project is saved, or a load just
    /// produced a fresh document meant to start out clean.
    /// </summary>
    public void MarkSaved() => SetModified(false);

    /// <summary>
    /// Marks the document modified without recording a document change — for whole-document transforms
    /// (like a loaded project swapping its content) where the per-edit commits aren't the right hook.
    /// </summary>
    public void MarkModified() => SetModified(true);

    /// <summary>
    /// Raised when <see cref="GeoLocation"/> changes — lets a view refresh anything derived from it
    /// without polling the document.
    /// </summary>
    public event EventHandler? GeoLocationChanged;

    /// <summary>
    /// Sets the drawing's geo location as one undo step. Returns <see langword="false"/> if nothing changed.
    /// </summary>
    public bool SetGeoLocation(GeoLocation geo, string localName)
    {
        GeoLocation before = Settings.Geo;
        // Returning before the transaction starts means an unchanged location opens no transaction
        // and leaves no empty undo step.
        if (Equals(before, geo))
            return false;
        using Transaction tx = StartTransaction(localName);
        // The new value is applied first, and the recorded pair only replays it on undo or redo.
        // The before value is captured above so the undo closure restores what was there before
        // this call.
        Apply(geo);
        // The record itself skips reactors, then RunReactors is switched on for the transaction as
        // a whole. SetUnits does not set it.
        tx.Record(() => Apply(before), () => Apply(geo));
        tx.RunReactors = true;
        tx.Commit();
        return true;
    }

    private void Apply(GeoLocation geo)
    {
        Settings.Geo = geo;
        GeoLocationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised when <see cref="DrawingUnitSettings"/> changes. A view layer can subscribe to refresh
    /// derived rendering such as dimensions without coupling the core model to drawing controls.
    /// </summary>
    public event EventHandler? UnitsChanged;

    /// <summary>
    /// Sets the drawing unit contract as one undo step. Geometry coordinates are unchanged; derived
    /// dimensions use the selected internal-unit conventions.
    /// </summary>
    public bool SetUnits(DrawingUnitSettings units, string localName)
    {
        DrawingUnitSettings before = DrawingUnitSettings.From(Settings);
        // The units are normalized before the comparison, so two inputs that normalize to the same
        // settings count as no change and return false.
        DrawingUnitSettings after = units.Normalized();
        if (before == after)
            return false;

        using Transaction tx = StartTransaction(localName);
        Apply(after);
        tx.Record(() => Apply(before), () => Apply(after));
        tx.Commit();
        return true;
    }

    private void Apply(DrawingUnitSettings units)
    {
        units.ApplyTo(Settings);
        UnitsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Direct entity edits (a grip drag, an inference pick) go through here so anything tracking the
    /// entity — queries, snaps, hit-testing — learns it's changed.
    /// </summary>
    public void TouchEntity(Entity entity)
    {
        entity.MarkEdited();
        MarkModified();
    }

    private void SetModified(bool modified)
    {
        // The event is raised only on a real transition. Repeated MarkModified calls during one
        // edit therefore notify ModifiedChanged once.
        if (_isModified == modified)
            return;
        _isModified = modified;
        ModifiedChanged?.Invoke(this, EventArgs.Empty);
    }

    public string? FilePath { get; set; }

    /// <summary>
    /// The minimal opaque handle needed to write back the opaque side of an externally imported file (a
    /// <c>.ctx</c> project or <c>.cct/.ctmpl</c> template). Set once at import, never read by the geometry
    /// or identity-mapping machinery — kept out of the entity payload contract entirely.
    /// </summary>
    public object? SourceSession { get; set; }

    /// <summary>
    /// Source file format, if this document started from an external open/import rather than native
    /// export: <c>"Dxf"</c>, <c>"Ctx"</c>, <c>"Cct"</c>, <c>"Ctmpl"</c>, … empty for a fresh untitled document.
    /// </summary>
    public string? SourceFormat { get; set; } = string.Empty;

    /// <summary>
    /// Why this document opens as a read-only mirror of some other source rather than as an editable
    /// copy of it, or <c>null</c> if it's an ordinary editable document.
    /// </summary>
    public string? ReadOnlyReason { get; set; }

    private readonly NamedCollection<Layer> _layers = new(static x => x.Name);
    private readonly NamedCollection<LineType> _lineTypes = new(static x => x.Name);
    private readonly NamedCollection<TextStyle> _textStyles = new(static x => x.Name);
    private readonly NamedCollection<DimensionStyle> _dimensionStyles = new(static x => x.Name);
    private readonly NamedCollection<BlockDefinition> _blocks = new(static x => x.Name);
    private readonly BlockDefinition _modelSpace;
    private readonly List<EntityGroup> _groups = [];
    private string? _savedLayoutName;
    private readonly List<Layout> _layouts = [];
    private readonly List<Layout> _removedLayouts = [];
    private readonly List<PageSetup> _pageSetups = [];
    private readonly System.Collections.Generic.HashSet<Entity> _isolationHidden = new(ReferenceEqualityComparer.Instance);
    private PageSetup _modelPage = PageSetup.ForModel();
    private readonly DrawingSettings _settings = new();

    /// <summary>The entities currently hidden by isolation, compared by reference.</summary>
    public System.Collections.Generic.IReadOnlySet<Entity> IsolationHidden => _isolationHidden;

    public void SetIsolationHidden(IEnumerable<Entity> hidden)
    {
        // This replaces the whole set rather than adding to it. An empty sequence clears
        // isolation.
        _isolationHidden.Clear();
        _isolationHidden.UnionWith(hidden);
        // Isolation changes what is drawn, not the entities themselves, so it forces a full regen
        // to make the derived copies go stale.
        var change = new DocumentChange { RequiresFullRegen = true };
        Publish(change, runReactors: false);
    }

    public NamedCollection<Layer> Layers => _layers;
    public NamedCollection<LineType> LineTypes => _lineTypes;
    public NamedCollection<TextStyle> TextStyles => _textStyles;
    public NamedCollection<DimensionStyle> DimensionStyles => _dimensionStyles;
    public DimensionStyle CurrentDimensionStyle
        => DimensionStyles[Settings.CurrentDimensionStyleName] ?? DimensionStyles.First();
    /// <summary>The single style all consumers should read — the current style with the queued
    /// next-entity <see cref="Settings.DimensionOverrides"/> applied.</summary>
    public DimensionStyle CurrentDimensionValues()
        => CurrentDimensionStyle.With(Settings.DimensionOverrides);
    public NamedCollection<BlockDefinition> Blocks => _blocks;
    /// <summary>The always-present, non-removable anonymous model-space block.</summary>
    public BlockDefinition ModelSpace => _modelSpace;
    public List<EntityGroup> Groups => _groups;
    /// <summary>Entity count across model space and every layout except the current space.</summary>
    public int OtherSpaceEntityCount
    {
        get
        {
            var currentSpace = CurrentSpace;
            // When model space is current its entities are left out. Every layout block that is
            // not the current space is added.
            int sum = ReferenceEquals(currentSpace, ModelSpace) ? 0 : ModelSpace.Entities.Count;
            foreach (var layout in Layouts)
                if (!ReferenceEquals(layout.Block, currentSpace))
                    sum += layout.Block.Entities.Count;
            return sum;
        }
    }
    public string? SavedLayoutName { get => _savedLayoutName; set => _savedLayoutName = value; }
    public List<Layout> Layouts => _layouts;
    /// <summary>The layouts in the user's tab order.</summary>
    public IEnumerable<Layout> OrderedLayouts => Layouts.OrderBy(static l => l.TabOrder);

    /// <summary>
    /// Layouts an undo has removed but hasn't yet re-inserted — kept here rather than in
    /// <see cref="Layouts"/> because most readers (overlays, snaps, enumerators) shouldn't see a
    /// half-undone tab.
    /// </summary>
    public List<Layout> RemovedLayouts => _removedLayouts;

    /// <summary>Docwide named page setups — see <see cref="PageSetup"/>.</summary>
    public List<PageSetup> PageSetups => _pageSetups;

    /// <summary>Finds a named page setup by name, case-insensitively.</summary>
    public PageSetup? FindPageSetup(string name)
        => PageSetups.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Model space's own combined plot and viewport settings.
    /// </summary>
    public PageSetup ModelPage { get => _modelPage; set => _modelPage = value; }

    /// <summary>
    /// Renames a block definition and keeps <see cref="Blocks"/> keyed to match. Every entry
    /// point that renames a block goes through here so a future one can't forget the second half.
    /// </summary>
    public void RenameLayoutBlock(BlockDefinition block, string name)
    {
        var oldKey = block.Name;
        block.Rename(name);
        // The old key is rekeyed only if it still resolved to this very block, so a different
        // block already filed under that name keeps its entry.
        if (ReferenceEquals(Blocks[oldKey], block))
            Blocks.Rekey(block, oldKey);
    }

    /// <summary>
    /// Looks up a user layout by name, case-insensitively — names are user-facing text, unlike
    /// block/style/type keys which use ordinal comparison. Returns null if no such layout exists.
    /// </summary>
    public Layout? FindLayout(string name)
        => Layouts.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The layout whose paperspace is the current space, or null when model space is active (the
    /// default). See <see cref="SetActiveLayout"/>.
    /// </summary>
    public Layout? ActiveLayout { get => _activeLayout; private set => _activeLayout = value; }
    private Layout? _activeLayout;

    /// <summary>
    /// The viewport currently acting as the active model space while inside a paperspace layout (its
    /// MSPACE-style state). Null in model space, and null inside a paperspace layout where no viewport
    /// has been activated yet.
    /// </summary>
    public PaperViewport? ActiveViewport { get => _activeViewport; private set => _activeViewport = value; }
    private PaperViewport? _activeViewport;

    /// <summary>True when a layout is active but no viewport within it has been activated (PSPACE style).</summary>
    public bool IsPaperSpace => ActiveLayout != null && ActiveViewport == null;

    /// <summary>
    /// The block definition entities are currently added to and drawn from: in-place block editing
    /// wins when active; otherwise model space, or the active paperspace layout's anonymous block while in one.
    /// </summary>
    public BlockDefinition CurrentSpace
    {
        get
        {
            // An in-place block edit wins over both paperspace and model space. The ActiveLayout!
            // is sound because IsPaperSpace already required a layout.
            var space = EditingBlock
                ?? (IsPaperSpace ? ActiveLayout!.Block : ModelSpace);
            return space;
        }
    }

    public BlockDefinition? EditingBlock { get => _editingBlock; private set => _editingBlock = value; }
    private BlockDefinition? _editingBlock;

    /// <summary>
    /// Switches which block new entities are added to and drawn from — never touches an entity
    /// itself, so the enclosing transaction's undo handling is unaffected.
    /// </summary>
    public void SetEditingBlock(BlockDefinition? block)
    {
        // Setting the same block again raises no SpaceChanged, so canvases are not rebuilt for
        // nothing.
        if (ReferenceEquals(block, EditingBlock))
            return;

        EditingBlock = block;
        SpaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raised when the current space changes (model ↔ paperspace, or a viewport is (de)activated) — the canvases and render surfaces rebuild from the new <see cref="CurrentSpace"/>.</summary>
    public event EventHandler? SpaceChanged;
    /// <summary>Raised when the layout set changes (create/delete/rename, including undo/redo of one) so the tab strip can rerender without polling.</summary>
    public event EventHandler? LayoutsChanged;

    /// <summary>
    /// Raises <see cref="LayoutsChanged"/> for a layout-set mutation; also marks the document modified
    /// (a layout create/delete/rename/reorder, including undo/redo, is a real document change).
    /// </summary>
    public void RaiseLayoutsChanged()
    {
        MarkModified();
        LayoutsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Switches which space's entities the canvas shows and you edit: <paramref name="layout"/> null =
    /// model space, otherwise that layout's paperspace.
    /// </summary>
    public void SetActiveLayout(Layout? layout)
    {
        // Reselecting the current layout is a no-op only when already in paperspace. With a
        // viewport active, the same call drops back to paperspace and still raises SpaceChanged.
        if (ReferenceEquals(layout, ActiveLayout) && ActiveViewport is null)
            return;
        ActiveLayout = layout;
        ActiveViewport = null; // always start in PSPACE — no view translates between two sheets' spaces
        SpaceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Activates a viewport inside the active layout (MSPACE), or returns to its paperspace when
    /// <paramref name="viewport"/> is null. Does nothing in model space. The activated viewport is
    /// remembered as the layout's last one.
    /// </summary>
    public void SetActiveViewport(PaperViewport? viewport)
    {
        // In model space this is ignored. Passing the viewport that is already active changes
        // nothing.
        if (ActiveLayout is null || ReferenceEquals(viewport, ActiveViewport))
            return;
        ActiveViewport = viewport;
        // Returning to paperspace with null keeps LastViewport as it was.
        if (viewport is not null)
            ActiveLayout.LastViewport = viewport;
        SpaceChanged?.Invoke(this, EventArgs.Empty);
    }

    public DrawingSettings Settings => _settings;

    /// <summary>
    /// Bumped whenever geometry needs a full regen — the query runtime compares this against the revision
    /// its spatial index was built at, to know whether it needs to rebuild. Starts at 0.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>The layer every add-mode entity defaults to — nothing is ever drawn on null.</summary>
    public Layer DefaultLayer => Layers["0"];

    /// <summary>The layer new entities go on.</summary>
    public Layer CurrentLayer => Layers[Settings.CurrentLayerName] ?? DefaultLayer;

    /// <summary>Creates a zero-default layer on first use (the .scr's <c>-LAYER M</c>/<c>C</c> sequence), so a fresh document still never draws on null.</summary>
    public Layer GetOrAddLayer(string name) => Layers[name] ?? Layers.Add(new Layer(name));

    /// <summary>Renames a layer, updating anything that referenced the old name. Returns null on success, or a reason it failed.</summary>
    public string? RenameLayer(Layer layer, string newName)
    {
        // Trimming comes first, so names that differ only by surrounding whitespace match the
        // current name and return success without a change.
        newName = newName.Trim();
        if (string.Equals(layer.Name, newName, StringComparison.Ordinal))
            return null;
        // These reserved checks use the old name. "0" is compared exactly and "Defpoints" ignores
        // case, matching CannotDeleteLayer.
        if (layer.Name == "0" || string.Equals(layer.Name, "Defpoints", StringComparison.OrdinalIgnoreCase))
            return $"Layer '{layer.Name}' can't be renamed.";
        if (newName.Length == 0 || newName.IndexOfAny(InvalidNameChars) >= 0)
            return "That's not a valid name.";
        var existing = Layers[newName];
        // A match on the layer itself is allowed, which lets a rename that only changes case get
        // through when the collection's lookup ignores case.
        if (existing is not null && !ReferenceEquals(existing, layer))
            return $"A layer named '{newName}' already exists.";

        var oldName = layer.Name;
        // Keep the name the file last loaded/saved as, if this is the first rename away from it.
        layer.LoadedName ??= oldName;
        layer.Name = newName;
        // Rekey is given the old name because layer.Name has already been changed on the line
        // above.
        Layers.Rekey(layer, oldName);
        // The comparison ignores case here, unlike the ordinal identity check at the top of the
        // method.
        if (string.Equals(Settings.CurrentLayerName, oldName, StringComparison.OrdinalIgnoreCase))
            Settings.CurrentLayerName = newName;

        layer.RaiseChanged();
        OnLayersChanged();
        return null;
    }

    /// <summary>Raised when the layer set, or a layer's name or visibility, changes — matches the <c>*Changed</c> event convention used by <see cref="SpaceChanged"/>.</summary>
    public event EventHandler? LayersChanged;

    /// <remarks>
    /// Marks the document modified, like every other document change, then raises <see cref="LayersChanged"/>.
    /// </remarks>
    private void OnLayersChanged()
    {
        MarkModified();
        LayersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// First free numbered name (<c>Layer1</c>, <c>Layer2</c>, ...) for a newly added layer.
    /// </summary>
    public string NextLayerName()
    {
        // There is no upper bound. The loop returns the lowest unused number, so after deleting
        // Layer2 from Layer1..Layer3 the next name is Layer2 again.
        for (int n = 1; ; n++)
        {
            string candidate = "Layer" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!Layers.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// Appends a new layer and returns it. By default its color/line type/lineweight/transparency/plot flag copy
    /// <paramref name="template"/>; <paramref name="frozen"/> defaults to visible so the new layer is
    /// immediately usable.
    /// </summary>
    public Layer AddNewLayer(Layer? template = null, bool frozen = false)
    {
        // The name is chosen before Layers.Add, and nothing is added in between, so the name is
        // still free when the layer is added.
        var layer = new Layer(NextLayerName());
        if (template is not null)
        {
            layer.Color = template.Color;
            layer.LineTypeName = template.LineTypeName;
            layer.LineWeight = template.LineWeight;
            layer.Transparency = template.Transparency;
            layer.IsPlottable = template.IsPlottable;
        }
        // The frozen state is set after the template copy, so it is never taken from the template.
        layer.IsFrozen = frozen;
        Layers.Add(layer);
        OnLayersChanged();
        return layer;
    }

    /// <summary>Every layer some entity — across every block definition, including an insert's own attribute references — still names.</summary>
    public HashSet<Layer> LayersInUse()
    {
        // This collects layers from every block definition, including ones that are never
        // inserted, so a layer used only inside an unused block still counts as in use.
        var used = new HashSet<Layer>();
        foreach (var block in Blocks)
            foreach (var entity in block.Entities)
            {
                used.Add(entity.Layer);
                if (entity is Insert insert)
                    foreach (var attribute in insert.Attributes)
                        used.Add(attribute.Layer);
            }
        return used;
    }

    /// <summary>
    /// Why a layer can't be deleted, or <see langword="null"/> if it can — "0" and "Defpoints"
    /// can never be deleted; nor can the layer new entities currently go on, or a layer some entity —
    /// or an insert's own attribute reference — still names.
    /// </summary>
    public string? CannotDeleteLayer(Layer layer, ISet<Layer>? inUse = null)
    {
        if (layer.Name == "0" || string.Equals(layer.Name, "Defpoints", StringComparison.OrdinalIgnoreCase))
            return "\"0\" and \"Defpoints\" can't be deleted.";
        if (ReferenceEquals(layer, CurrentLayer))
            return "You can't delete the current layer.";
        // A caller checking many layers can pass one precomputed set instead of walking every
        // block for each layer.
        if ((inUse ?? LayersInUse()).Contains(layer))
            return $"Layer '{layer.Name}' can't be deleted because it's still used here.";
        return null;
    }

    /// <summary>Removes a layer no entity still names (see <see cref="CannotDeleteLayer"/>). Returns null on success, or a reason it failed.</summary>
    public string? DeleteLayer(Layer layer)
    {
        var reason = CannotDeleteLayer(layer);
        if (reason is not null)
            return reason;
        Layers.Remove(layer);
        OnLayersChanged();
        return null;
    }

    /// <summary>Makes <paramref name="layer"/> current — new entities go on it. Returns null on success, or a reason it failed (a frozen layer can't be made current).</summary>
    public string? SetCurrentLayer(Layer layer)
    {
        // A frozen layer is refused even if it is already current.
        if (layer.IsFrozen)
            return "A frozen layer can't be made current.";
        // When the layer is already current nothing is written, and neither the modified flag nor
        // CurrentLayerChanged is touched.
        if (!ReferenceEquals(layer, CurrentLayer))
        {
            Settings.CurrentLayerName = layer.Name;
            MarkModified();
            CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
        }
        return null;
    }

    /// <summary>Raised when <see cref="Settings.CurrentLayerName"/> changes — kept distinct from
    /// <see cref="LayersChanged"/> since only the current-layer choice (not the table as a whole)
    /// changed.</summary>
    public event EventHandler? CurrentLayerChanged;

    /// <summary>Freezes/thaws a layer. Returns null on success, or a reason it failed (the current layer can't be frozen).</summary>
    public string? SetLayerFrozen(Layer layer, bool frozen)
    {
        // Only freezing is guarded, so thawing the current layer always succeeds. This method
        // marks the document modified and raises LayersChanged.
        if (frozen && ReferenceEquals(layer, CurrentLayer))
            return "You can't freeze the current layer.";
        layer.IsFrozen = frozen;
        OnLayersChanged();
        return null;
    }

    /// <summary>Looks up a line type by name.</summary>
    public LineType FindLineType(string name) => LineTypes[name];

    /// <summary>
    /// Requests a full geometry rebuild for a condition no entity mutation can represent, by bumping
    /// <see cref="Revision"/>.
    /// </summary>
    public void MarkGeometryChanged() => Revision++;

    /// <summary>
    /// Extents of <paramref name="space"/> (model space by default). An empty document reports
    /// <see cref="BoundingBox3d.Empty"/> rather than a degenerate box.
    /// </summary>
    public BoundingBox3d ComputeExtents(GeometryContext? context = null,
        BlockDefinition? space = null)
        => ComputeExtents((space ?? ModelSpace).Entities, context);

    /// <summary>
    /// The extents of the given entities, skipping frozen ones.
    /// </summary>
    public BoundingBox3d ComputeExtents(IEnumerable<Entity> entities, GeometryContext? context = null)
    {
        // Without a context, a fresh one is built for this document on every call.
        context ??= new GeometryContext(this);
        var sink = new ExtentsSink(context.Measurer);
        // walked, like the bbox, since extents must count a block's content at its inserts
        BlockWalker.For(this).Walk(entities, (Entity entity, in EntityContext ctx) =>
        {
            // Frozen state comes from the walk context rather than the entity alone, so the
            // content of a block insert is skipped as a whole when the walk reports it frozen.
            if (ctx.IsFrozen)
                return;
            entity.BuildGeometry(context, ctx.Transform, sink);
        });
        return sink.Extents;
    }

    /// <summary>The drawing's reference underlay clipping (its settings').</summary>
    public XClipSettings XClip => Settings.XClip;
    /// <summary>Opens an undo group: the steps until <see cref="FlushUndoGroup"/> undo as one.</summary>
    public void StartUndoGroup() => Undo.BeginGroup();

    /// <summary>Closes the undo group <see cref="StartUndoGroup"/> opened.</summary>
    public void FlushUndoGroup() => Undo.EndGroup();

    /// <summary>The layer of the given name, if the drawing has one.</summary>
    public bool TryGet(string name, out Layer? layer) => Layers.TryGet(name, out layer);

    /// <summary>What keeps the drawing whole while a copy of it is taken: the document itself.</summary>
    public Document IntegrityGuardian => this;

    /// <summary>Builds every entity's geometry here, so a copy written on another thread finds it done.</summary>
    public void ConsolidateForSnapshot() => ComputeExtents();
}
