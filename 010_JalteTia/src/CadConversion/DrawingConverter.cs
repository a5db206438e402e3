/*
 * Writes an edited in-memory drawing back into the ACadSharp `CadDocument` held by the session it
 * was loaded with. `Save` runs a fixed sequence: it reserves handles, syncs the line type, layer
 * and text style tables, applies settings and syncs block definitions. It then erases CAD entities
 * whose source entity is gone, adds or updates entities per block, rebuilds hatch boundaries,
 * leaders and draw order, and purges table entries nothing references. The session's `Links` map
 * from source entities to CAD entities is the shared state tying these steps together, and
 * `saveReport` counts created, modified and erased entities. Handles flow both ways: source
 * handles seed new CAD entities, and final CAD handles are written back into the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

using JalteTia.Core.Colors;
using JalteTia.Core.Model;
using JalteTia.IO;

using SC = JalteTia.Core.Entities;
using SE = ACadSharp.Entities;
using ST = ACadSharp.Tables;

namespace CadConversion
{
    internal sealed partial class DrawingConverter
    {
        private const string PaperSpaceBlockName = "*Paper_Space";
        private readonly Document sourceDocument;
        private readonly DocumentSession conversionContext;
        private readonly CadDocument cadDocument;
        private readonly SaveReport saveReport;
        private int blockCounter;
        private JalteTia.Core.Model.Layer currentLayer;
        private ST.Layer currentCadLayer;
        private JalteTia.Core.Model.TextStyle currentTextStyle;
        private ST.TextStyle currentCadTextStyle;

        /// <summary>
        /// Reactor lists of CAD entities removed in the erase pass of `Save`, captured before
        /// removal so a source entity that replaces an erased one can inherit them. Keyed by
        /// reference, so value-equal entities stay distinct.
        /// </summary>
        private readonly Dictionary<Entity, List<CadObject>> erasedEntityReactors =
            new(ReferenceEqualityComparer.Instance);

        private readonly List<(JalteTia.Core.Entities.Hatch, Hatch)>
            hatchPairs = new();

        /// <summary>
        /// One entry per block record for which the session has a lean-space state. Filled by
        /// `SyncBlockEntities` and consumed by `RebuildBlockEntities` as one of the last steps of
        /// `Save`.
        /// </summary>
        private readonly List<BlockAttachment> blockAttachments = new();

        private readonly HashSet<Entity> annotationTargets =
            new(ReferenceEqualityComparer.Instance);

        public DrawingConverter(Document document, DocumentSession session, SaveReport report)
        {
            sourceDocument = document;
            conversionContext = session;
            // The converter writes into the session's own CAD document, not into a copy.
            cadDocument = session.Cad;
            saveReport = report;
        }

        public void Save()
        {
            // Carries state shared with the lambdas below: the model space record, the model-space
            // visibility flag and the sorted-block test.
            BlockRecordFilter filter = new() { Owner = this };
            // Runs before any table entry or entity is created, so later objects get handles above
            // the source document's handle seed.
            ReserveHandleSpace();
            SyncTables();
            ApplySettings();
            this.SyncBlockDefinitions();

            filter.BlockRecord = cadDocument.ModelSpace;
            // Draw order is taken before any entity changes. It is computed only when the source
            // has sort keys or the CAD model space already has a sort table; null means model
            // space order is not rewritten later.
            IReadOnlyList<JalteTia.Core.Entities.Entity> modelSpaceOrder =
                sourceDocument.ModelSpace.SortKeys.Count > 0 ||
                filter.BlockRecord.SortEntitiesTable != null
                    ? sourceDocument.ModelSpace.DrawOrder()
                    : null;
            List<(BlockDefinition, BlockRecord)> blocks = ImportLayouts();
            // For the other blocks that `IsOtherSortedBlock` accepts, the entity list is
            // snapshotted now, in its current order, and used as the target draw order after
            // syncing.
            var sortedBlocks = blocks.Where((pair) => filter.IsOtherSortedBlock(pair)).Select((pair) =>
            {
                (JalteTia.Core.Model.BlockDefinition definition, BlockRecord _) = pair;
                var list = definition.Entities.ToList();
                return (pair.Item1, pair.Item2, list as IReadOnlyList<JalteTia.Core.Entities.Entity>);
            }).ToList();

            var activeLayout = sourceDocument.ActiveLayout;
            // True only when there is an active layout and its block name matches the resource
            // string, ignoring case; a null active layout gives false.
            filter.ShowModelSpaceFlag = activeLayout != null &&
                                        string.Equals(activeLayout.Block.Name, Resources.StringTable.GetString6(),
                                            StringComparison.OrdinalIgnoreCase);

            // Passes the wanted value, the negation of the flag, with the header's current value,
            // so the header setting is compared before it is applied.
            AssignIfChanged(!filter.ShowModelSpaceFlag, cadDocument.Header.ShowModelSpace,
                filter.ApplyModelSpaceVisibility);

            // Every source entity in every block returned by `ImportLayouts`, with capacity sized
            // to their total count and compared by reference.
            HashSet<JalteTia.Core.Entities.Entity>
                retained = new(blocks.Sum((pair) => pair.Item1.Entities.Count()),
                    ReferenceEqualityComparer.Instance);
            foreach ((BlockDefinition definition, _) in blocks)
            {
                foreach (JalteTia.Core.Entities.Entity entity in definition.Entities) retained.Add(entity);
            }

            // Any linked CAD entity whose source entity is no longer in any block is detached from
            // its owning block record and counted as erased. Its reactors are saved first for a
            // possible replacement. Targets with no block record owner are left alone.
            foreach (KeyValuePair<JalteTia.Core.Entities.Entity, Entity> link in conversionContext.Links)
            {
                (JalteTia.Core.Entities.Entity source, Entity target) = link;
                if (!retained.Contains(source))
                {
                    BlockRecord owner = target.Owner as BlockRecord;
                    if (owner != null)
                    {
                        erasedEntityReactors[target] = target.Reactors.ToList();
                        owner.Entities.Remove(target);
                        saveReport.Erased++;
                    }
                }
            }

            // Adds, reattaches or updates each block's entities; this may undo some of the
            // erasures above when a replacement is found.
            foreach ((BlockDefinition definition, BlockRecord record) in blocks)
                SyncBlockEntities(definition, record, retained);

            // Runs only after every block has its entities.
            AssociateHatchBoundaries();
            SyncLeaderAnnotations();
            // Sorting comes after syncing because `SortBlockEntities` skips entities that have no
            // owner.
            if (modelSpaceOrder != null)
                SortBlockEntities(sourceDocument.ModelSpace, filter.BlockRecord, modelSpaceOrder);
            foreach ((BlockDefinition definition, BlockRecord record,
                         IReadOnlyList<JalteTia.Core.Entities.Entity> entities) in sortedBlocks)
                SortBlockEntities(definition, record, entities);

            // Attachments collected during the sync are rebuilt after sorting.
            foreach (BlockAttachment attachment in blockAttachments) RebuildBlockEntities(attachment);
            PurgeUnusedTables();
            // Raises the source seed to the CAD header's seed when that is higher and never lowers
            // it, so the next source allocation does not reuse a CAD handle.
            sourceDocument.HandleSeed = Math.Max(sourceDocument.HandleSeed, cadDocument.Header.HandleSeed);
        }

        private void ReserveHandleSpace()
        {
            // Nothing to reserve when the CAD seed already reaches the source seed.
            if (cadDocument.Header.HandleSeed >= sourceDocument.HandleSeed)
                return;

            // przesunij Handseed nad wszystkie istniejące obiekty,
            // żeby nowe encje i dokumenty uniknęły konfliktów
            CadDictionary placeholder = new();
            // The placeholder takes a handle from the source sequence, then is added and removed
            // under the same key, so it is not left in the root dictionary.
            CadConversion.EntityCopier.AssignHandle(placeholder, sourceDocument.AllocateHandle());
            cadDocument.RootDictionary.Add(Resources.StringTable.GetString7(), placeholder);
            cadDocument.RootDictionary.Remove(Resources.StringTable.GetString7());
        }

        /// <summary>
        /// For each source entity in definition order, a linked CAD entity is reattached if it has
        /// no owner and updated if edited. An unlinked entity fills an attachment slot when one
        /// exists, otherwise it is converted fresh, reusing the identity of an erased predecessor
        /// where `FindReplacedEntity` finds one.
        /// </summary>
        private void SyncBlockEntities(BlockDefinition definition, BlockRecord record,
            HashSet<JalteTia.Core.Entities.Entity> retained)
        {
            BlockAttachment attachment;
            // No lean-space state means no attachment, so `added` is null and the `?.` calls below
            // do nothing.
            BlockRecordState state = conversionContext.GetLeanSpace(record);
            attachment = state != null ? new BlockAttachment(state, retained) : null;
            if (attachment != null) blockAttachments.Add(attachment);

            List<Entity> added = attachment?.Added;
            foreach (JalteTia.Core.Entities.Entity entity in definition.Entities)
            {
                Entity cadEntity;
                if (conversionContext.Links.TryGetValue(entity, out cadEntity))
                {
                    // A linked CAD entity with no owner is put back into this record and counted
                    // as created, not modified.
                    if (cadEntity.Owner == null)
                    {
                        record.Entities.Add(cadEntity);
                        added?.Add(cadEntity);
                        saveReport.Created++;
                    }

                    if (conversionContext.HasBeenEdited(entity))
                    {
                        CopyEntityProperties(entity, cadEntity);
                        saveReport.Modified++;
                    }
                }
                else
                {
                    bool slotFilled = false;
                    if (attachment != null)
                    {
                        // A negative index means the entity has no slot in this attachment.
                        int slot = attachment.IndexOfSlot(entity);
                        if (slot >= 0)
                        {
                            Entity slotEntity = ConvertSlotEntity(entity);
                            if (slotEntity != null)
                            {
                                // A slot entity takes the source handle, is attached with
                                // `UmbrellaAttach` and stored in its slot. It is not added to
                                // `Links`, and it counts as modified only when edited, never as
                                // created.
                                CadConversion.EntityCopier.AssignHandle(slotEntity, entity.Handle);
                                record.Entities.UmbrellaAttach(slotEntity, false);
                                attachment.Slots[slot] = slotEntity;
                                attachment.Attached++;
                                if (conversionContext.HasBeenEdited(entity)) saveReport.Modified++;
                                cadEntity = slotEntity;
                                slotFilled = true;
                            }
                        }
                    }

                    if (!slotFilled)
                    {
                        // A null conversion skips the entity entirely: no revision is recorded and
                        // no handle is written back.
                        cadEntity = ConvertEntity(entity);
                        if (cadEntity == null) continue;
                        // Reuses an erased predecessor's CAD identity. For example, if B replaces
                        // A with the same handle and A was erased above, `Erased` goes from 1 to 0
                        // and `Modified` rises by 1, so the pair counts as one change.
                        Entity replaced = FindReplacedEntity(entity, retained);
                        if (replaced != null)
                        {
                            CadConversion.EntityCopier.CopyEntityData(replaced, cadEntity, entity.Handle);
                            saveReport.Erased--;
                            saveReport.Modified++;
                        }
                        else
                        {
                            // Handle 0 means none. Otherwise the source handle is reused only when
                            // no CAD object holds it yet; if one does, the new entity keeps the
                            // handle it already has.
                            if (entity.Handle != 0UL)
                                if (!cadDocument.TryGetCadObject<CadObject>(entity.Handle, out _))
                                    CadConversion.EntityCopier.AssignHandle(cadEntity, entity.Handle);
                            saveReport.Created++;
                        }

                        record.Entities.Add(cadEntity);
                        added?.Add(cadEntity);
                        // Reactors move after the entity joins the record; if none were captured
                        // for the replaced entity, an empty list is passed.
                        if (replaced != null)
                            CadConversion.EntityCopier.TransferReactors(replaced, cadEntity,
                                erasedEntityReactors.GetValueOrDefault(replaced) ?? new List<CadObject>());
                        // Linking here lets later syncs and the sorting step find this CAD entity.
                        conversionContext.Link(entity, cadEntity);
                    }
                }

                conversionContext.RecordRevision(entity);

                // Writes the final CAD handle back into the source, so the handle-based sort keys
                // computed later match the CAD side.
                entity.Handle = cadEntity.Handle;
                SC.Insert insert;
                SE.Insert cadInsert;
                // Attribute handles are copied pairwise up to the shorter list. With 3 source
                // attributes and 2 CAD ones, the first two are copied and the third keeps its
                // handle.
                if ((insert = entity as SC.Insert) != null)
                    if ((cadInsert = cadEntity as SE.Insert) != null)
                        for (int i = 0;
                             i < insert.Attributes.Count && i < cadInsert.Attributes.Count;
                             i++)
                            insert.Attributes[i].Handle = cadInsert.Attributes[i].Handle;
            }
        }

        /// <summary>
        ///     Zmienione definicje bloków zastępujemy całkowicie.
        /// </summary>
        private void SyncBlockDefinitions()
        {
            foreach (JalteTia.Core.Model.BlockDefinition definition in sourceDocument.Blocks.ToList())
            {
                // Layouts, model space and external references are not handled here.
                if (definition.IsLayout || definition == sourceDocument.ModelSpace || definition.IsXref) continue;
                BlockRecord record;
                // A definition with no CAD record is converted as a new block and its modified
                // flag cleared.
                if (!cadDocument.BlockRecords.TryGetValue(definition.Name, out record))
                {
                    ConvertBlock(definition);
                    definition.IsContentModified = false;
                }
                else
                {
                    Block blockEntity = record.BlockEntity;
                    // A null comment is compared as empty, so a null comment against an empty
                    // description causes no write.
                    if (blockEntity != null)
                        if (!string.Equals(blockEntity.Comments ?? string.Empty, definition.Description,
                                StringComparison.Ordinal))
                            blockEntity.Comments = definition.Description;
                    // Only definitions flagged as content-modified are rebuilt.
                    if (definition.IsContentModified)
                    {
                        UpdateBlockContent(definition, record);
                        definition.IsContentModified = false;
                    }
                }
            }
        }

        private void UpdateBlockContent(BlockDefinition definition, BlockRecord record)
        {
            // Rebuilds a record wholesale: sets the base point, removes every entity, converts
            // each source entity anew and writes the new handle back. Entities whose conversion
            // returns null are dropped, and a warning is reported every time this runs.
            record.BlockEntity.BasePoint = ToXyz(definition.BasePoint);
            // Iterates over a copy because entities are removed from the collection being walked.
            foreach (Entity existing in record.Entities.ToList()) record.Entities.Remove(existing);
            foreach (JalteTia.Core.Entities.Entity entity in definition.Entities)
            {
                Entity cadEntity = ConvertEntity(entity);
                if (cadEntity != null)
                {
                    record.Entities.Add(cadEntity);
                    entity.Handle = cadEntity.Handle;
                }
            }

            saveReport.Warn(Resources.StringTable.GetString8() + definition.Name +
                            Resources.StringTable.GetString9());
        }

        private void PurgeUnusedTables()
        {
            // `NameSets` is a struct (its fields are assigned without construction), so it is
            // passed by `ref` to collect names. By use below, `ReservedNames` keeps layers,
            // `ExistingNames` keeps line types and `IgnoredNames` keeps text styles.
            NameSets names;
            HashSet<string> usedBlocks = new(StringComparer.OrdinalIgnoreCase);
            names.ReservedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Resources.StringTable.GetString10(),
                Resources.StringTable.GetString11()
            };
            names.ExistingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Resources.StringTable.GetString12(),
                Resources.StringTable.GetString13(),
                Resources.StringTable.GetString14()
            };
            names.IgnoredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                Resources.StringTable.GetString15(),
                cadDocument.Header.CurrentTextStyleName ?? Resources.StringTable.GetString15()
            };
            // Every entity in every block record adds the layer, line type and style names it
            // uses.
            foreach (ST.BlockRecord blockRecord in cadDocument.BlockRecords)
            foreach (SE.Entity entity in blockRecord.Entities)
            {
                CollectReferencedNames(entity, ref names);
                switch (entity)
                {
                    // Inserts mark their block as used and add names from their attributes;
                    // dimensions with a block mark that block as used.
                    case Insert insert:
                    {
                        ST.BlockRecord insertedBlock = insert.Block;
                        if (insertedBlock != null) usedBlocks.Add(insertedBlock.Name);
                        foreach (AttributeEntity attribute in insert.Attributes)
                            CollectReferencedNames(attribute, ref names);
                        break;
                    }
                    case Dimension dimension when dimension.Block != null:
                        usedBlocks.Add(dimension.Block.Name);
                        break;
                }
            }

            // Line types referenced by any layer are kept.
            foreach (ST.Layer layer in cadDocument.Layers)
            {
                ST.LineType layerLineType = layer.LineType;
                if (layerLineType != null) names.ExistingNames.Add(layerLineType.Name);
            }

            // Each dimension style keeps its text style and its three line types.
            foreach (ST.DimensionStyle dimensionStyle in cadDocument.DimensionStyles)
            {
                ST.TextStyle dimensionTextStyle = dimensionStyle.Style;
                if (dimensionTextStyle != null) names.IgnoredNames.Add(dimensionTextStyle.Name);

                ST.LineType[] array = new[]
                {
                    dimensionStyle.LineType,
                    dimensionStyle.LineTypeExt1,
                    dimensionStyle.LineTypeExt2
                };
                foreach (ST.LineType dimensionLineType in array)
                    if (dimensionLineType != null)
                        names.ExistingNames.Add(dimensionLineType.Name);
            }

            {
                IEnumerable<MultiLeaderStyle> leaderStyles = cadDocument.MLeaderStyles;
                // A null leader style collection is treated as empty.
                foreach (MultiLeaderStyle leaderStyle in leaderStyles ?? Enumerable.Empty<MultiLeaderStyle>())
                {
                    ST.TextStyle leaderTextStyle = leaderStyle.TextStyle;
                    if (leaderTextStyle != null) names.IgnoredNames.Add(leaderTextStyle.Name);
                    ST.LineType leaderLineType = leaderStyle.LeaderLineType;
                    if (leaderLineType != null) names.ExistingNames.Add(leaderLineType.Name);
                }

                // Complex line type segments that reference a text style keep that style.
                foreach (ST.LineType lineType in cadDocument.LineTypes)
                foreach (ST.LineType.Segment segment in lineType.Segments)
                {
                    ST.TextStyle segmentStyle = segment.Style;
                    if (segmentStyle != null) names.IgnoredNames.Add(segmentStyle.Name);
                }
            }

            // Each table is walked over a snapshot so removals do not break enumeration. A line
            // type goes only when it is neither in the source nor referenced.
            using (IEnumerator<ST.LineType> enumerator = cadDocument.LineTypes.ToList().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ST.LineType lineType = enumerator.Current;
                    if (!sourceDocument.LineTypes.Contains(lineType.Name) &&
                        !names.ExistingNames.Contains(lineType.Name))
                    {
                        cadDocument.LineTypes.Remove(lineType.Name);
                        saveReport.Warn(Resources.StringTable.GetString16() + lineType.Name +
                                        Resources.StringTable.GetString17());
                    }
                }
            }

            using (IEnumerator<ST.TextStyle> enumerator2 = cadDocument.TextStyles.ToList().GetEnumerator())
            {
                while (enumerator2.MoveNext())
                {
                    ST.TextStyle textStyle = enumerator2.Current;
                    // Unnamed styles, shape-file styles, styles in the source and referenced
                    // styles are kept.
                    if (!string.IsNullOrEmpty(textStyle.Name) && !textStyle.IsShapeFile &&
                        !sourceDocument.TextStyles.Contains(textStyle.Name) &&
                        !names.IgnoredNames.Contains(textStyle.Name))
                    {
                        cadDocument.TextStyles.Remove(textStyle.Name);
                        saveReport.Warn(Resources.StringTable.GetString18() + textStyle.Name +
                                        Resources.StringTable.GetString17());
                    }
                }
            }

            using (IEnumerator<ST.BlockRecord> enumerator3 = cadDocument.BlockRecords.ToList().GetEnumerator())
            {
                while (enumerator3.MoveNext())
                {
                    ST.BlockRecord blockRecord = enumerator3.Current;
                    // Records whose name begins with '*', external references, blocks in the
                    // source and blocks used by inserts or dimensions are kept.
                    if (!blockRecord.Name.StartsWith('*') && !blockRecord.Flags.HasFlag(BlockTypeFlags.XRef) &&
                        !sourceDocument.Blocks.Contains(blockRecord.Name) && !usedBlocks.Contains(blockRecord.Name))
                    {
                        cadDocument.BlockRecords.Remove(blockRecord.Name);
                        saveReport.Warn(Resources.StringTable.GetString8() + blockRecord.Name +
                                        Resources.StringTable.GetString17());
                    }
                }
            }

            // The header's current layer is never removed, compared ignoring case, in addition to
            // source layers and reserved names.
            string currentLayerName = cadDocument.Header.CurrentLayerName;
            using IEnumerator<ST.Layer> enumerator4 = cadDocument.Layers.ToList().GetEnumerator();
            while (enumerator4.MoveNext())
            {
                ST.Layer layer = enumerator4.Current;
                if (!sourceDocument.Layers.Contains(layer.Name) && !names.ReservedNames.Contains(layer.Name) &&
                    !string.Equals(layer.Name, currentLayerName, StringComparison.OrdinalIgnoreCase))
                {
                    cadDocument.Layers.Remove(layer.Name);
                    saveReport.Warn(Resources.StringTable.GetString19() + layer.Name +
                                    Resources.StringTable.GetString20());
                }
            }
        }

        /// <summary>
        /// Expresses the target draw order through sort handles. Entities that are linked and owned
        /// are taken in order, their handles are sorted ascending, and the i-th entity gets the
        /// i-th smallest handle. For handles [10, 30, 20] the sorted list is [10, 20, 30]: the
        /// first entry matches and is skipped, the second gets 20 and the third gets 30.
        /// </summary>
        private void SortBlockEntities(BlockDefinition definition, BlockRecord record,
            IReadOnlyList<JalteTia.Core.Entities.Entity> ordered)
        {
            SortEntityFilter filter = new();
            List<JalteTia.Core.Entities.Entity> linkedEntities = new(ordered.Count);
            List<SE.Entity> cadEntities = new(ordered.Count);
            foreach (JalteTia.Core.Entities.Entity entity in ordered)
            {
                Entity cadEntity;
                // Entities without a link or without an owner are left out of both the order and
                // the table.
                if (TryGetLinkedEntity(entity, out cadEntity) && cadEntity.Owner != null)
                {
                    linkedEntities.Add(entity);
                    cadEntities.Add(cadEntity);
                }
            }

            // These are the source handles written back from the CAD side in `SyncBlockEntities`.
            List<ulong> handles = linkedEntities.Select((entity) => entity.Handle).Order()
                .ToList();
            filter.ownedEntitySet = new HashSet<Entity>(cadEntities, ReferenceEqualityComparer.Instance);
            SortEntitiesTable table = record.CreateSortEntitiesTable();
            // Existing table entries accepted by `IsOwnedAndUnretained` are kept; everything else
            // is cleared before new entries are added.
            List<SortEntitiesTable.Sorter> kept = table.Where(filter.IsOwnedAndUnretained).ToList();
            table.Clear();
            foreach (SortEntitiesTable.Sorter sorter in kept) table.Add(sorter.Entity, sorter.SortHandle);

            // `SortKeys` is refilled with only the entries whose sort handle differs from their
            // own handle, mirroring what is added to the table.
            definition.SortKeys.Clear();
            for (int i = 0; i < linkedEntities.Count; i++)
                if (handles[i] != linkedEntities[i].Handle)
                {
                    table.Add(cadEntities[i], handles[i]);
                    definition.SortKeys[linkedEntities[i]] = handles[i];
                }
        }

        private Entity FindReplacedEntity(JalteTia.Core.Entities.Entity entity,
            HashSet<JalteTia.Core.Entities.Entity> retained)
        {
            // Walks the `Replaces` chain, and the first predecessor with a link decides the
            // result. Its CAD entity is returned only when that predecessor is no longer retained,
            // its CAD entity has no owner (was erased) and its handle equals the new entity's;
            // otherwise null is returned without looking further.
            for (JalteTia.Core.Entities.Entity previous = entity.Replaces;
                 previous != null;
                 previous = previous.Replaces)
            {
                Entity cadEntity;
                if (conversionContext.Links.TryGetValue(previous, out cadEntity))
                {
                    if (retained.Contains(previous) || cadEntity.Owner != null || previous.Handle != entity.Handle)
                        return null;
                    return cadEntity;
                }
            }

            return null;
        }

        private void SyncTables()
        {
            // Line types whose names `IsByLayerOrBlockName` accepts are skipped. Missing ones are
            // created with all their segments; existing ones are updated only when
            // `LineTypeMatches` reports a difference.
            foreach (JalteTia.Core.Model.LineType lineType in sourceDocument.LineTypes)
                if (!IsByLayerOrBlockName(lineType.Name))
                {
                    ST.LineType cadLineType;
                    if (!cadDocument.LineTypes.TryGetValue(lineType.Name, out cadLineType))
                    {
                        ST.LineType created = new(lineType.Name)
                        {
                            Description = lineType.Description
                        };
                        foreach (JalteTia.Core.Model.LineTypeElement element in lineType.Elements)
                            created.AddSegment(ToSegment(element));

                        cadDocument.LineTypes.Add(created);
                    }
                    else if (!LineTypeMatches(cadLineType, lineType))
                    {
                        UpdateLineType(cadLineType, lineType);
                    }
                }

            using (IEnumerator<JalteTia.Core.Model.Layer> layers = sourceDocument.Layers.GetEnumerator())
            {
                while (layers.MoveNext())
                {
                    LayerPropertyApplier applier = new()
                    {
                        owner = this,
                        sourceLayer = layers.Current
                    };
                    // When no CAD layer has the source name, a renamed layer is detected through
                    // its loaded name. For example, a layer loaded as A and renamed to B renames
                    // the CAD layer A, keeping its identity. If another source layer is still
                    // called A, a new CAD layer B is created instead.
                    if (!cadDocument.Layers.TryGetValue(applier.sourceLayer.Name, out applier.targetLayer))
                    {
                        string loadedName = applier.sourceLayer.LoadedName;
                        ST.Layer renamedLayer;
                        if (loadedName != null && !sourceDocument.Layers.Contains(loadedName) &&
                            cadDocument.Layers.TryGetValue(loadedName, out renamedLayer))
                        {
                            renamedLayer.Name = applier.sourceLayer.Name;
                            applier.targetLayer = renamedLayer;
                        }
                        else
                        {
                            applier.targetLayer = new ST.Layer(applier.sourceLayer.Name);
                            cadDocument.Layers.Add(applier.targetLayer);
                        }
                    }

                    // CAD values are first converted to source form (display color, transparency,
                    // line weight, flag bits), so each property is compared like for like before
                    // being applied.
                    AssignIfChanged(applier.sourceLayer.Color,
                        CadDocumentImporter.ConvertDisplayColor(applier.targetLayer.Color), applier.ApplyColor);
                    AssignIfChanged(applier.sourceLayer.IsOn, applier.targetLayer.IsOn, applier.ApplyIsOn);
                    AssignIfChanged(applier.sourceLayer.IsFrozen,
                        applier.targetLayer.Flags.HasFlag(ST.LayerFlags.Frozen), applier.ApplyFrozen);
                    AssignIfChanged(applier.sourceLayer.IsLocked,
                        applier.targetLayer.Flags.HasFlag(ST.LayerFlags.Locked), applier.ApplyLocked);
                    AssignIfChanged(applier.sourceLayer.IsPlottable, applier.targetLayer.PlotFlag, applier.ApplyPlot);
                    AssignIfChanged(applier.sourceLayer.FrozenInNewViewports,
                        applier.targetLayer.Flags.HasFlag(ST.LayerFlags.FrozenNewViewports),
                        applier.ApplyFrozenInNewViewports);
                    AssignIfChanged(applier.sourceLayer.Transparency,
                        LayerTransparency.GetTransparency(applier.targetLayer), applier.ApplyTransparency);
                    AssignIfChanged(applier.sourceLayer.LineWeight,
                        CadDocumentImporter.ConvertLineWeight(applier.targetLayer.LineWeight),
                        applier.ApplyLineWeight);
                    // A CAD layer with no line type compares as the resource default name; on a
                    // mismatch the line type is looked up with `GetLineTypeOrDefault`.
                    if (!string.Equals(applier.sourceLayer.LineTypeName,
                            applier.targetLayer.LineType?.Name ?? Resources.StringTable.GetString14(),
                            StringComparison.OrdinalIgnoreCase))
                        applier.targetLayer.LineType = GetLineTypeOrDefault(applier.sourceLayer.LineTypeName);
                }
            }

            // Missing text styles are created; every source style, new or existing, then has its
            // properties copied.
            foreach (JalteTia.Core.Model.TextStyle style in sourceDocument.TextStyles)
            {
                if (!cadDocument.TextStyles.TryGetValue(style.Name, out ST.TextStyle cadStyle))
                {
                    cadStyle = new ST.TextStyle(style.Name);
                    cadDocument.TextStyles.Add(cadStyle);
                }

                CopyTextStyle(style, cadStyle);
            }

            ImportDimensionStyles();
        }

        private static void CopyTextStyle(JalteTia.Core.Model.TextStyle source, ST.TextStyle target)
        {
            TextStylePropertyApplier applier = new()
            {
                targetStyle = target,
                sourceStyle = source
            };
            // Values are normalized before comparing: null file names count as empty and a width
            // of 0 or less counts as 1.0. So a target width of 0 against a source width factor of
            // 1.0 causes no write.
            AssignIfChanged(applier.sourceStyle.FontFile, applier.targetStyle.Filename ?? string.Empty,
                applier.ApplyFontFile);
            AssignIfChanged(applier.sourceStyle.BigFontFile, applier.targetStyle.BigFontFilename ?? string.Empty,
                applier.ApplyBigFontFile);
            AssignIfChanged(applier.sourceStyle.FixedHeight, applier.targetStyle.Height, applier.ApplyFixedHeight);
            AssignIfChanged(applier.sourceStyle.WidthFactor,
                applier.targetStyle.Width > 0.0 ? applier.targetStyle.Width : 1.0, applier.ApplyWidthFactor);
            AssignIfChanged(applier.sourceStyle.ObliqueAngle, applier.targetStyle.ObliqueAngle,
                applier.ApplyObliqueAngle);
            // Builds the mirror flag from two booleans; both true gives `Backward | UpsideDown`,
            // and the flags are compared as integers.
            applier.mirrorFlag =
                (applier.sourceStyle.IsBackward ? TextMirrorFlag.Backward : TextMirrorFlag.None) |
                (applier.sourceStyle.IsUpsideDown ? TextMirrorFlag.UpsideDown : TextMirrorFlag.None);
            AssignIfChanged((int)applier.mirrorFlag, (int)applier.targetStyle.MirrorFlag, applier.ApplyMirrorFlag);
            AssignIfChanged(applier.sourceStyle.IsVertical,
                applier.targetStyle.Flags.HasFlag(ST.StyleFlags.VerticalText), applier.ApplyVertical);
        }
    }
}
