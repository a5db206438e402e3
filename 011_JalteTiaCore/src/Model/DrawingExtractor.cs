using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Core.Model;

/// <summary>
/// Builds a fresh <see cref="Document"/> from entities cut out of another one, copying every layer, line
/// type, text style and block definition an entity names. This is the shared route for extracting a model
/// to its own drawing and for importing a model drawing into a product drawing as a block.
/// Pure model - no UI references.
/// </summary>
public sealed class DrawingExtractor
{
    private readonly Document _source;
    /// <summary>
    /// Set only by the fresh-drawing constructor, so an import into an existing drawing never
    /// overwrites that drawing's default text style.
    /// </summary>
    private readonly bool _seedRunningDefaults;
    private readonly Document _target;
    /// <summary>
    /// Keyed by reference so two definitions sharing a name in different sources stay apart, while
    /// one definition used by many inserts is copied once.
    /// </summary>
    private readonly Dictionary<BlockDefinition, BlockDefinition> _blockCache = new(ReferenceEqualityComparer.Instance);

    private DrawingExtractor(Document source, Document target) { _source = source; _target = target; }

    /// <summary>
    /// An extractor into a brand-new drawing whose running defaults mirror <paramref name="source"/>: line type
    /// scale, point display, units, angle conventions, text size, fillet and chamfer values, attribute and image
    /// display and the limits are copied so the new drawing opens as the source was set up. The source's default
    /// text style also replaces the new drawing's entry of that name when it is copied.
    /// </summary>
    private DrawingExtractor(Document source) : this(source, new Document())
    {
        _seedRunningDefaults = true;
        var from = source.Settings;
        var into = _target.Settings;
        into.LineTypeScale = from.LineTypeScale;
        into.PointDisplayMode = from.PointDisplayMode;
        into.PointDisplaySize = from.PointDisplaySize;
        into.InsertionUnits = from.InsertionUnits;
        into.LinearUnitPrecision = from.LinearUnitPrecision;
        into.AngularUnitPrecision = from.AngularUnitPrecision;
        into.LinearUnits = from.LinearUnits;
        into.AngularUnits = from.AngularUnits;
        into.UnitMode = from.UnitMode;
        into.AngleBase = from.AngleBase;
        into.AngleClockwise = from.AngleClockwise;
        into.MirrorText = from.MirrorText;
        into.TextSize = from.TextSize;
        into.FilletRadius = from.FilletRadius;
        into.ChamferA = from.ChamferA;
        into.ChamferB = from.ChamferB;
        into.ChamferLength = from.ChamferLength;
        into.ChamferAngle = from.ChamferAngle;
        into.AttributeDisplay = from.AttributeDisplay;
        into.ImageFrame = from.ImageFrame;
        into.ImageQualityHigh = from.ImageQualityHigh;
        // Union rather than assignment, because the settings' set is read-only here and the new
        // drawing's set starts out as its own.
        into.UnloadedImages.UnionWith(from.UnloadedImages);
        into.LimitsMin = from.LimitsMin;
        into.LimitsMax = from.LimitsMax;
    }

    /// <summary>The drawing the entities are cut from.</summary>
    private Document Source => _source;

    /// <summary>
    /// A fresh drawing holding clones of <paramref name="entities"/>, their layers, line types, text
    /// styles and block definitions (a Block insert carries its definition with it). Entities of other
    /// documents are valid input - typically handles found in a block.
    /// </summary>
    public static Document Extract(Document source, IEnumerable<Entity> entities, Vector3d basePoint)
    {
        var extractor = new DrawingExtractor(source);
        // The insertion base is set after the constructor has copied the source settings, so the
        // given base point is the one that stays.
        extractor._target.Settings.InsertionBase = basePoint;
        foreach (var entity in entities) extractor._target.ModelSpace.Entities.Add(extractor.Copy(entity));
        return extractor._target;
    }

    /// <summary>
    /// A fresh drawing holding one block's geometry at its own base point, in the block's units or, when
    /// it has none, the source drawing's insertion units.
    /// </summary>
    public static Document ExtractBlock(Document source, BlockDefinition block)
    {
        var extractor = new DrawingExtractor(source);
        extractor._target.Settings.InsertionBase = block.BasePoint;
        // A block units value of 0 means unitless, so the source drawing's insertion units are
        // used instead.
        extractor._target.Settings.InsertionUnits = block.Units != 0 ? block.Units : source.Settings.InsertionUnits;
        foreach (var entity in block.Entities) extractor._target.ModelSpace.Entities.Add(extractor.Copy(entity));
        return extractor._target;
    }

    /// <summary>
    /// A fresh drawing holding everything in model space - used by extraction, which takes the whole
    /// drawing region of a file into its own file.
    /// </summary>
    public static Document ExtractAll(Document source)
    {
        var target = Extract(source, source.ModelSpace.DrawOrder(), source.Settings.InsertionBase);
        // The source's current layer is kept only if some copied entity brought it across;
        // otherwise layer "0" becomes current.
        target.Settings.CurrentLayerName = target.Layers.Contains(source.Settings.CurrentLayerName)
            ? source.Settings.CurrentLayerName : Strings.Zero;
        return target;
    }

    /// <summary>
    /// Adds a block definition named <paramref name="name"/> to <paramref name="target"/>, holding clones
    /// of the drawing in <paramref name="source"/>'s model space; its layers, line types, text styles
    /// and nested blocks are copied into the target too. <paramref name="name"/> must not already be
    /// defined in the target - the caller resolves duplicates first.
    /// </summary>
    public static BlockDefinition ImportAsBlock(Document target, Document source, string name)
    {
        var extractor = new DrawingExtractor(source, target);
        var definition = new BlockDefinition(name)
        {
            BasePoint = source.Settings.InsertionBase,
            Units = source.Settings.InsertionUnits,
        };
        foreach (var entity in source.ModelSpace.DrawOrder()) definition.Entities.Add(extractor.Copy(entity));
        // The definition goes into the table only after its entities are copied, so nested blocks
        // copied along the way are added before it.
        return target.Blocks.Add(definition);
    }

    /// <summary>
    /// Clones <paramref name="entities"/> into <paramref name="target"/>, copying every layer, line type
    /// and text style they name and re-pointing each Block insert at the target's own definition - the
    /// source's is cloned across only when the target does not already define that name. Each clone and
    /// each attribute of an insert gets a new handle from the target. Returns the clones, not yet added.
    /// </summary>
    public static List<Entity> ImportEntities(Document target, Document source, IEnumerable<Entity> entities)
    {
        var extractor = new DrawingExtractor(source, target);
        return entities.Select(extractor.Copy).ToList();
    }

    /// <summary>
    /// A copy of <paramref name="entity"/> whose every symbol reference - layer, line type, text style,
    /// block - points at the target drawing's table entry. Attributes of an insert are copied and
    /// re-pointed as well, each under its own handle and clear of the source handle.
    /// </summary>
    private Entity Copy(Entity entity)
    {
        var copy = entity.Clone();
        // Handles come from the target so clones never clash with entities already in it.
        copy.Handle = _target.AllocateHandle();
        // Cleared so the clone carries no link back to the entity it was copied from.
        copy.SourceHandle = 0;
        copy.Layer = this.Copy(entity.Layer);
        // The entity's line type name is kept as is; only the table entry is brought across so the
        // name resolves in the target.
        this.Copy(entity.LineTypeName);
        switch (copy)
        {
            case Entities.Text text:
                text.Style = this.Copy(text.Style);
                break;
            case MText mtext:
                mtext.Style = this.Copy(mtext.Style);
                break;
            case Insert insert:
                insert.Block = this.Copy(insert.Block);
                for (var i = 0; i < insert.Attributes.Count; i++)
                {
                    var attribute = insert.Attributes[i];
                    attribute.Handle = _target.AllocateHandle();
                    attribute.SourceHandle = 0;
                    attribute.Layer = this.Copy(attribute.Layer);
                    attribute.Style = this.Copy(attribute.Style);
                }
                break;
            case Dimension dim:
                // A dimension without a block definition is left as is; only one that has a block
                // gets it copied.
                if (dim.Block != null) dim.Block = this.Copy(dim.Block);
                break;
            case PaperViewport viewport:
                // Frozen layers belong to the drawing the viewport is drawn in as well: the layer has to
                // exist there to be named.
                var frozen = viewport.FrozenLayers.Select(this.Copy).ToList();
                viewport.FrozenLayers.Clear();
                viewport.FrozenLayers.AddRange(frozen);
                break;
        }
        return copy;
    }

    /// <summary>The target's own layer of the given <paramref name="layer"/> name, cloned across (with its line type) the first time it is named.</summary>
    private Layer Copy(Layer layer)
    {
        // The target's layer of that name wins, so its color, line type and flags are left
        // untouched by the import.
        var existing = _target.Layers[layer.Name];
        if (existing != null) return existing;
        // The layer's line type goes in first so the new layer never names a line type the target
        // lacks.
        this.Copy(layer.LineTypeName);
        return _target.Layers.Add(new Layer(layer.Name)
        {
            Color = layer.Color,
            LineTypeName = layer.LineTypeName,
            LineWeight = layer.LineWeight,
            IsOn = layer.IsOn,
            IsFrozen = layer.IsFrozen,
            IsLocked = layer.IsLocked,
            IsPlottable = layer.IsPlottable,
            Transparency = layer.Transparency,
            FrozenInNewViewports = layer.FrozenInNewViewports,
        });
    }

    /// <summary>Clones <paramref name="definition"/> into the target, keeping shared definitions (and nested-block references) shared.</summary>
    private BlockDefinition Copy(BlockDefinition definition)
    {
        // The cache is checked before the target table so a block already seen in this run returns
        // the same object, even when that block is the one being copied right now.
        if (_blockCache.TryGetValue(definition, out var copy)) return copy;
        var existing = _target.Blocks[definition.Name];
        if (existing != null)
        {
            // An existing target block of that name is used as is, and the source's contents are
            // not merged into it.
            _blockCache[definition] = existing;
            return existing;
        }
        copy = new BlockDefinition(definition.Name)
        {
            BasePoint = definition.BasePoint,
            Description = definition.Description,
            Units = definition.Units,
            IsXref = definition.IsXref,
        };
        // The copy is cached and added before its entities are copied, so a nested reference back
        // to this block finds the copy and does not recurse forever.
        _blockCache[definition] = copy;
        _target.Blocks.Add(copy);
        foreach (var entity in definition.Entities) copy.Entities.Add(this.Copy(entity));
        return copy;
    }

    /// <summary>Carries the source's line type definition into the target's table when the target has not it.</summary>
    private void Copy(string lineTypeName)
    {
        if (_target.LineTypes.Contains(lineTypeName)) return;
        // A name the source does not define either is skipped, so the target may still name a line
        // type missing from its table.
        if (Source.LineTypes[lineTypeName] is { } lineType) _target.LineTypes.Add(lineType);
    }

    /// <summary>
    /// Carries the source's text style into the target's table, the target's own entry kept when it already
    /// has one - except in a fresh drawing made by extraction, where the source's default text style
    /// overwrites the fresh drawing's entry of that name.
    /// </summary>
    private TextStyle? Copy(TextStyle? style)
    {
        if (style == null) return null;
        if (_target.TextStyles[style.Name] is { } existing)
        {
            // The new drawing's default style is replaced by the source's, so text opens with the
            // source's standard font and size.
            if (_seedRunningDefaults && string.Equals(style.Name, Strings.DefaultTextStyleName, StringComparison.OrdinalIgnoreCase))
                existing.CopyFrom(style);
            return existing;
        }
        var copy = new TextStyle(style.Name);
        copy.CopyFrom(style);
        return _target.TextStyles.Add(copy);
    }
}
