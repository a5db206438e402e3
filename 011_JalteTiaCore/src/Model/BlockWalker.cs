using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Tables;

namespace JalteTia.Core.Model
{
	/// <summary>
	/// Walks resolved geometry out of a document: block references flattened to their space, dimensions descended into,
	/// and the ByLayer / ByBlock, visibility and attribute rules applied.
	/// </summary>
	public sealed class BlockWalker
	{
		/// <summary>
		/// Blocks on the current descent path only. Each is removed in the finally below, so a
		/// block used by two sibling inserts is walked both times, and only a block that reaches
		/// itself again is cut off.
		/// </summary>
		private readonly HashSet<BlockDefinition> _walking = [];

		/// <summary>
		/// How deep to descend into nested block references. A block reached past this depth, or one that refers back
		/// to a block already being walked, is not walked at all.
		/// </summary>
		public int MaxDepth { get; init; } = 32;

		/// <summary>
		/// How attributes are treated: off hides every attribute, on shows every attribute, and normal hides the ones
		/// marked invisible.
		/// </summary>
		public AttributeDisplay Attributes { get; init; } = AttributeDisplay.Normal;

		/// <summary>
		/// Whether transparency is reported. When unset, every context carries no transparency.
		/// </summary>
		public bool ShowTransparency { get; init; } = true;

		/// <summary>
		/// Entities in here are left out. A block reference in the list leaves out everything inside that block.
		/// </summary>
		/// <remarks>
		/// Only at the top of the walk; entities reached through a block are not checked against it.
		/// </remarks>
		public IReadOnlySet<Entity>? Hidden { get; init; }

		/// <summary>A walker set up from the document's display settings and isolation.</summary>
		public static BlockWalker For(Document document) => new()
		{
			Attributes = document.Settings.AttributeDisplay,
			ShowTransparency = document.Settings.TransparencyDisplay,
			Hidden = document.IsolationHidden.Count > 0 ? document.IsolationHidden : null
		};

		/// <summary>
		/// Whether an attribute with these modes shows under the walker's <see cref="Attributes"/>.
		/// </summary>
		public bool ShowsAttribute(AttributeModes modes) => Attributes switch
		{
			AttributeDisplay.Off => false,
			AttributeDisplay.On => true,
			_ => !modes.HasFlag(AttributeModes.Invisible),
		};

		/// <summary>Walks the given entities, descending into every block.</summary>
		public void Walk(IEnumerable<Entity> entities, EntityVisitor visitor)
		{
			// Each top-level entity is its own master, and every piece flattened out of it reports
			// that entity.
			foreach (Entity entity in entities)
				Walk(entity, null, entity, visitor);
		}

		private void Walk(Entity entity, EntityContext? parent, Entity master, EntityVisitor visitor)
		{
			// Hidden is tested only at the top (no parent), so an entity inside a block is never
			// left out by this set. Invisible entities are dropped at every depth.
			if (entity.IsInvisible || (parent == null && Hidden != null && Hidden.Contains(entity))) return;

			// Top-level entities are depth 0, and each block level adds one. The depth is compared
			// with MaxDepth when a block is entered.
			int depth = parent == null ? 0 : parent.Value.Depth + 1;

			// Inside a block, an attribute definition draws only when it is constant, and then as its value.
			if (depth > 0 && entity is AttributeDefinition definition)
			{
				// Inside a block, a non-constant definition draws nothing, because its per-insert
				// value arrives as an AttributeReference instead. A constant one draws as text,
				// and only if the display mode shows it.
				if (definition.IsConstant && ShowsAttribute(definition.Modes))
					visitor(definition.ToValueText(), Resolve(definition, parent, master, depth));
				return;
			}

			// Attribute references are filtered here, before their context is resolved, so a
			// hidden one costs nothing.
			if (entity is AttributeReference reference && !ShowsAttribute(reference.Modes))
				return;

			// The insert or dimension is resolved before descending, so its colour, line type and
			// line weight are what ByBlock children inherit below.
			EntityContext resolved = Resolve(entity, parent, master, depth);

			switch (entity)
			{
				case Insert insert:
					// Attributes are walked with the insert's own parent, not its resolved
					// context. They sit in the insert's space, untouched by the block transforms,
					// and resolve ByBlock against the insert's parent.
					foreach (AttributeReference attribute in insert.Attributes)
						Walk(attribute, parent, master, visitor);

					// One block walk per transform the insert yields, so every copy gets the same
					// resolved context with its own placement.
					foreach (Matrix3d transform in insert.GetBlockTransforms())
					{
						BlockDefinition? block = insert.Block;
						// The block transform is composed onto the context's transform, so
						// placements accumulate down nested inserts.
						EntityContext forBlock = resolved with { Transform = resolved.Transform * transform };
						Walk(block, forBlock, master, visitor);
					}
					break;

				// Only a dimension with a block has geometry to walk. A dimension without one
				// falls through to the next case and draws nothing.
				case Dimension { Block: { } block }:
					EntityContext forDimension = resolved with { Transform = resolved.Transform * ((Dimension)entity).BlockTransform };
					Walk(block, forDimension, master, visitor);
					break;

				case Dimension:
					break;

				default:
					visitor(entity, resolved);
					break;
			}
		}

		private void Walk(BlockDefinition block, EntityContext consumer, Entity master, EntityVisitor visitor)
		{
			// The depth checked is the consumer's, so with MaxDepth 32 an insert at depth 32 still
			// draws its attributes, but its block is skipped. A block already on the path is
			// skipped as well.
			if (consumer.Depth >= MaxDepth || !_walking.Add(block))
			{
				// Past the limit, or back round again: the block is not walked.
				return;
			}

			try
			{
				// A new list is built with the consumer's layer appended, so siblings and outer
				// levels keep their own ancestor chain.
				EntityContext fromBlock = consumer with { AncestorLayers = [.. consumer.AncestorLayers, consumer.EffectiveLayer] };
				foreach (Entity entity in block.DrawOrder())
					Walk(entity, fromBlock, master, visitor);
			}
			finally
			{
				_walking.Remove(block);
			}
		}

		private EntityContext Resolve(Entity entity, EntityContext? parent, Entity master, int depth)
		{
			// Inside a block, layer 0 takes the layer of whatever placed it, and ByLayer colour,
			// line type, line weight and transparency then follow that layer.
			Layer layer = parent != null && entity.Layer.Name == "0" ? parent.Value.EffectiveLayer : entity.Layer;

			// ByBlock at the top level, with no block to inherit from, falls back to white.
			ResolvedColor color = entity.Color.Method switch
			{
				ColorMethod.ByLayer => ResolvedColor.FromLayer(layer),
				ColorMethod.ByBlock => parent?.Color ?? ResolvedColor.FromColor(CadColor.White),
				_ => ResolvedColor.FromColor(entity.Color)
			};

			// With transparency turned off, every context reports none, whatever the entity asks
			// for.
			if (!ShowTransparency)
			{
				color = color with { TransparencyLayer = null, FixedTransparency = 0 };
			}
			else if (entity.Transparency.IsByLayer)
			{
				color = color with { TransparencyLayer = layer, FixedTransparency = 0 };
			}
			else if (entity.Transparency.IsByBlock)
			{
				// Wherever the entity draws, its block is what asked to be drawn there.
				color = color with { TransparencyLayer = parent?.Color.TransparencyLayer, FixedTransparency = parent?.Color.FixedTransparency ?? 0 };
			}
			else
			{
				color = color with { TransparencyLayer = null, FixedTransparency = entity.Transparency.Percent };
			}

			string lineTypeName;
			// ByBlock at the top level yields the ByLayer name itself, which is passed on
			// unresolved.
			if (LineType.IsByLayer(entity.LineTypeName))
				lineTypeName = layer.LineTypeName;
			else if (LineType.IsByBlock(entity.LineTypeName))
				lineTypeName = parent?.LineTypeName ?? LineType.ByLayerName;
			else
				lineTypeName = entity.LineTypeName;

			// ByBlock with no parent falls back to the default line weight.
			LineWeight lineWeight = entity.LineWeight.IsByLayer ? layer.LineWeight
				: entity.LineWeight.IsByBlock ? (parent?.LineWeight ?? LineWeight.Default)
				: entity.LineWeight;

			return new EntityContext(
				Transform: parent?.Transform ?? Matrix3d.Identity,
				EffectiveLayer: layer,
				AncestorLayers: parent?.AncestorLayers ?? [],
				Color: color,
				LineTypeName: lineTypeName,
				LineWeight: lineWeight,
				Root: master,
				Depth: depth);
		}
	}
}
