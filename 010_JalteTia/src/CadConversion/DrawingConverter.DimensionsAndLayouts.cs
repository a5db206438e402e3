/*
 * Writes a core drawing model into an ACadSharp CadDocument: dimension styles and header dimension
 * settings, dimensions with their graphics blocks, layouts with page setups and paper viewports,
 * plus small value converters for colors, line weights, transforms and text alignment.
 * ImportLayouts reconciles removed and current model layouts against the drawing's existing layout
 * objects and returns (model block, block record) pairs, always starting with model space.
 * Dimensions are built in two steps: CreateDimension picks the ACadSharp subtype and
 * ApplyDimension fills it. ApplyDimension finds a named style only if it is already in
 * cadDocument.DimensionStyles, which ImportDimensionStyles fills. Shared state is cadDocument,
 * sourceDocument, conversionContext (model-to-drawing links and transforms), saveReport counters
 * and blockCounter.
 */
using ACadSharp;
using ACadSharp.Tables;
using CSMath;
using System.Text.RegularExpressions;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using Color = ACadSharp.Color;
using CadDictionary = ACadSharp.Objects.CadDictionary;
using Dimension = JalteTia.Core.Entities.Dimension;
using Layer = JalteTia.Core.Model.Layer;
using JalteTia.Core.Colors;
using TextHorizontalAlignment = JalteTia.Core.Entities.TextHorizontalAlignment;
using TextVerticalAlignment = JalteTia.Core.Entities.TextVerticalAlignment;
using TextStyle = ACadSharp.Tables.TextStyle;

namespace CadConversion
{
    internal sealed partial class DrawingConverter
    {
        /// <summary>
        /// Reuses the first style whose font file matches under a current-culture, case-insensitive
        /// comparison. Otherwise it adds a shape-flagged style named by a string-table prefix plus
        /// the lowest free integer suffix.
        /// </summary>
        private TextStyle GetOrCreateTextStyle(string fontFile)
        {
            var existing = cadDocument.TextStyles.FirstOrDefault(a => a.Filename.Equals(fontFile, StringComparison.CurrentCultureIgnoreCase));

            if (existing != null)
            {
                return existing;
            }

            var index = 0;

            // Probes suffixes from 0 upward: if prefix0 and prefix1 are taken, the loop ends with
            // index 2.
            while (cadDocument.TextStyles.Contains($"{Resources.StringTable.GetString33()}{index}"))
            {
                index++;
            }

            var style = new TextStyle($"{Resources.StringTable.GetString33()}{index}") { Filename = fontFile, Flags = StyleFlags.IsShape };

            cadDocument.TextStyles.Add(style);

            return style;
        }

        /// <summary>
        /// Looks the style up by exact table name and registers an empty style under that name when
        /// it is missing, so the result is always in cadDocument.TextStyles.
        /// </summary>
        private TextStyle GetTextStyle(string name)
        {
            if (!cadDocument.TextStyles.TryGetValue(name, out TextStyle style))
            {
                style = new TextStyle(name);
                cadDocument.TextStyles.Add(style);
            }

            return style;
        }

        internal static XYZ ToXyz(JalteTia.Core.Geometry.Vector3d s)
            => new(s.X, s.Y, s.Z);

        /// <summary>
        /// ByLayer is checked before ByBlock. Any method other than TrueColor becomes an indexed
        /// color from Index, and only TrueColor reads the RGB components.
        /// </summary>
        internal static Color ToColor(CadColor s) => s.IsByLayer
                ? Color.ByLayer
                : s.IsByBlock ? Color.ByBlock : s.Method != ColorMethod.TrueColor ? new Color(s.Index) : new Color(
                    s.Rgb.R,
                    s.Rgb.G,
                    s.Rgb.B
                );

        /// <summary>
        /// The special states are checked in the order ByLayer, ByBlock, Default. Any other value
        /// is cast to LineWeightType by number, so the model value must use the same numeric
        /// encoding as that enum.
        /// </summary>
        internal static LineWeightType ToLineWeight(JalteTia.Core.Model.LineWeight s)
        {
            var t = LineWeightType.ByLayer;

            if (s.IsByLayer)
            {
                return LineWeightType.ByLayer;
            }

            if (s.IsByBlock)
            {
                return LineWeightType.ByBlock;
            }

            if (s.IsDefault)
            {
                return LineWeightType.Default;
            }

            t = (LineWeightType) s.Value;

            return t;
        }

        /// <summary>
        /// Copies the model matrix's top three rows element by element in row order and fixes the
        /// bottom row at 0, 0, 0, 1, so the resulting transform is always affine.
        /// </summary>
        internal static CSMath.Transform ToTransform(JalteTia.Core.Geometry.Matrix3d s) =>
            new(
                new CSMath.Matrix4(
                    s.M00,
                    s.M01,
                    s.M02,
                    s.M03,
                    s.M10,
                    s.M11,
                    s.M12,
                    s.M13,
                    s.M20,
                    s.M21,
                    s.M22,
                    s.M23,
                    0.0,
                    0.0,
                    0.0,
                    1.0
                )
            );

        /// <summary>
        /// Each named model value maps to the ACadSharp value of the same name, and any unlisted
        /// value falls back to Left.
        /// </summary>
        private static ACadSharp.Entities.TextHorizontalAlignment ToHorizontalAlignment(TextHorizontalAlignment s)
        {
            var t = ACadSharp.Entities.TextHorizontalAlignment.Left;

            switch (s)
            {
                case TextHorizontalAlignment.Center:
                    t = ACadSharp.Entities.TextHorizontalAlignment.Center;

                    break;

                case TextHorizontalAlignment.Right:
                    t = ACadSharp.Entities.TextHorizontalAlignment.Right;

                    break;

                case TextHorizontalAlignment.Aligned:
                    t = ACadSharp.Entities.TextHorizontalAlignment.Aligned;

                    break;

                case TextHorizontalAlignment.Middle:
                    t = ACadSharp.Entities.TextHorizontalAlignment.Middle;

                    break;

                case TextHorizontalAlignment.Fit:
                    t = ACadSharp.Entities.TextHorizontalAlignment.Fit;

                    break;

                default:
                    t = ACadSharp.Entities.TextHorizontalAlignment.Left;

                    break;
            }

            return t;
        }

        /// <summary>
        /// Bottom, Middle and Top map directly, and everything else, Baseline included, becomes
        /// Baseline.
        /// </summary>
        private static ACadSharp.Entities.TextVerticalAlignmentType ToVerticalAlignment(TextVerticalAlignment s)
        {
            var t = ACadSharp.Entities.TextVerticalAlignmentType.Baseline;

            switch (s)
            {
                case TextVerticalAlignment.Bottom:
                    t = ACadSharp.Entities.TextVerticalAlignmentType.Bottom;

                    break;

                case TextVerticalAlignment.Middle:
                    t = ACadSharp.Entities.TextVerticalAlignmentType.Middle;

                    break;

                case TextVerticalAlignment.Top:
                    t = ACadSharp.Entities.TextVerticalAlignmentType.Top;

                    break;

                default:
                    t = ACadSharp.Entities.TextVerticalAlignmentType.Baseline;

                    break;
            }

            return t;
        }

        /// <summary>
        /// Returns an empty ACadSharp dimension of the subtype matching the model type, with
        /// Rotated mapped to DimensionLinear. Any other type gives null. Geometry is filled
        /// afterwards by ApplyDimension.
        /// </summary>
        private static ACadSharp.Entities.Dimension CreateDimension(Dimension s)
        {
            ACadSharp.Entities.Dimension t;

            switch (s.Type)
            {
                case DimensionType.Rotated:
                    t = new ACadSharp.Entities.DimensionLinear();

                    break;

                case DimensionType.Aligned:
                    t = new ACadSharp.Entities.DimensionAligned();

                    break;

                case DimensionType.Radius:
                    t = new ACadSharp.Entities.DimensionRadius();

                    break;

                case DimensionType.Diameter:
                    t = new ACadSharp.Entities.DimensionDiameter();

                    break;

                case DimensionType.Angular:
                    t = new ACadSharp.Entities.DimensionAngular2Line();

                    break;

                case DimensionType.Angular3Point:
                    t = new ACadSharp.Entities.DimensionAngular3Pt();

                    break;

                case DimensionType.Ordinate:
                    t = new ACadSharp.Entities.DimensionOrdinate();
                    break;

                default:
                    t = null;

                    break;
            }

            return t;
        }

        /// <summary>
        /// A style found under the model's StyleName always wins. The string-table fallback style
        /// is applied only when the entity has no style yet, so a style already on a reused entity
        /// survives. Common points, override text and rotation are then copied, followed by
        /// subtype-specific geometry, the rebuilt graphics block, the transform and the override
        /// xdata.
        /// </summary>
        private void ApplyDimension(Dimension s, ACadSharp.Entities.Dimension t)
        {
            if (cadDocument.DimensionStyles.TryGetValue(s.StyleName, out var namedStyle))
            {
                t.Style = namedStyle;
            }
            else if (t.Style == null && cadDocument.DimensionStyles.TryGetValue(Resources.StringTable.GetString15(), out var defaultStyle))
            {
                t.Style = defaultStyle;
            }

            t.DefinitionPoint = ToXyz(s.DefinitionPoint);
            t.TextMiddlePoint = ToXyz(s.TextMiddlePoint);
            t.Normal = ToXyz(s.Normal);

            t.Text = s.TextOverride;
            t.TextRotation = s.TextRotation;

            t.IsTextUserDefinedLocation = s.IsTextUserPositioned;
            // The attachment point is always MiddleCenter, whatever the model's text placement.
            t.AttachmentPoint = ACadSharp.Entities.AttachmentPointType.MiddleCenter;

            // A non-positive spacing factor is replaced with 1 under the AtLeast style, and any
            // positive factor is left as it is.
            if (t.LineSpacingFactor <= 0)
            {
                t.LineSpacingFactor = 1;
                t.LineSpacingStyle = ACadSharp.Entities.LineSpacingStyleType.AtLeast;
            }
            
            // The type pattern takes the first matching case. DimensionLinear is tested before
            // DimensionAligned, and only the linear case copies Rotation.
            switch (t)
            {
                case ACadSharp.Entities.DimensionLinear dimLinear:
                    dimLinear.FirstPoint = ToXyz(s.FirstPoint);
                    dimLinear.SecondPoint = ToXyz(s.SecondPoint);
                    dimLinear.Rotation = s.Rotation;
                    // The model's oblique angle is stored as the extension-line rotation in both
                    // the linear and aligned cases.
                    dimLinear.ExtLineRotation = s.ObliqueAngle;
                    
                    break;

                case ACadSharp.Entities.DimensionAligned dimAligned:
                    dimAligned.FirstPoint = ToXyz(s.FirstPoint);
                    dimAligned.SecondPoint = ToXyz(s.SecondPoint);
                    dimAligned.ExtLineRotation = s.ObliqueAngle;

                    break;

                case ACadSharp.Entities.DimensionRadius dimRadius:
                    // ChordPoint is stored as AngleVertex. The leader length is its distance to
                    // the text middle point: chord (0,0,0) and text (3,4,0) give 5.
                    dimRadius.AngleVertex = ToXyz(s.ChordPoint);
                    dimRadius.LeaderLength = (s.TextMiddlePoint - s.ChordPoint).Length;

                    break;

                case ACadSharp.Entities.DimensionDiameter dimDiameter:
                    dimDiameter.AngleVertex = ToXyz(s.ChordPoint);
                    dimDiameter.LeaderLength = (s.TextMiddlePoint - s.ChordPoint).Length;

                    break;

                case ACadSharp.Entities.DimensionAngular2Line dimAngular2Ln:
                    dimAngular2Ln.FirstPoint = ToXyz(s.FirstPoint);
                    dimAngular2Ln.SecondPoint = ToXyz(s.SecondPoint);
                    // In the two-line angular form, ChordPoint becomes the vertex and ArcPoint
                    // marks where the dimension arc passes.
                    dimAngular2Ln.AngleVertex = ToXyz(s.ChordPoint);
                    dimAngular2Ln.DimensionArc = ToXyz(s.ArcPoint);

                    break;

                case ACadSharp.Entities.DimensionAngular3Pt dimAngular3Pts:
                    dimAngular3Pts.FirstPoint = ToXyz(s.FirstPoint);
                    dimAngular3Pts.SecondPoint = ToXyz(s.SecondPoint);
                    dimAngular3Pts.AngleVertex = ToXyz(s.ChordPoint);

                    break;

                case ACadSharp.Entities.DimensionOrdinate dimOrdinate:
                    // For ordinate dimensions, FirstPoint is the measured feature and SecondPoint
                    // is the leader end. IsOrdinateX selects the measured axis.
                    dimOrdinate.FeatureLocation = ToXyz(s.FirstPoint);
                    dimOrdinate.LeaderEndpoint = ToXyz(s.SecondPoint);
                    dimOrdinate.IsOrdinateTypeX = s.IsOrdinateX;

                    break;
            }

            // Associate with block...
            if (s.Block is BlockDefinition blockDef)
            {
                // A fresh anonymous block record is created when the entity has no block or its
                // block has no owner, so the graphics always live in a block registered in the
                // document.
                if (t.Block == null || t.Block.Owner == null)
                {
                    t.Block = CreateBlockRecord();
                }

                // ToList takes a snapshot so that removing entities does not change the collection
                // being enumerated. Every old graphic is cleared before the new ones are added.
                foreach (var cadEntity in t.Block.Entities.ToList())
                {
                    t.Block.Entities.Remove(cadEntity);
                }

                var xform = s.BlockOffset;

                foreach (var ent in blockDef.Entities)
                {
                    var toSave = ent;

                    // Entities are cloned before TransformBy so the model block definition keeps
                    // its original coordinates, and an identity offset skips the clone.
                    if (!xform.Equals(JalteTia.Core.Geometry.Matrix3d.Identity))
                    {
                        toSave = ent.Clone();
                        toSave.TransformBy(xform);
                    }

                    // Entities that ConvertEntity cannot map come back as null and are left out of
                    // the block.
                    var cadEnt = ConvertEntity(toSave);

                    if (cadEnt != null)
                    {
                        t.Block.Entities.Add(cadEnt);
                    }
                }
            }

            // The offset is recorded for every dimension, including one without a model block.
            conversionContext.SetTransform(t, s.BlockOffset);

            XDataDimensionWriter.WriteDimensionData(t, s.Overrides, cadDocument);
        }

        /// <summary>
        /// Builds names from a string-table prefix and the incremented blockCounter, skipping names
        /// already in the table. Because the counter persists, a counter of 4 with prefix5 taken
        /// yields prefix6 and leaves the counter at 6.
        /// </summary>
        private BlockRecord CreateBlockRecord()
        {
            string name;

            do
            {
                name = $"{Resources.StringTable.GetString23()}{++blockCounter}";
            } while (cadDocument.BlockRecords.Contains(name));

            var record = new BlockRecord(name);
            record.Flags |= ACadSharp.Blocks.BlockTypeFlags.Anonymous;
            cadDocument.BlockRecords.Add(record);

            return record;
        }

        /// <summary>
        /// Each model style is matched by exact name or created, and the bridge then copies the
        /// model values onto it, so existing drawing styles take the model's values.
        /// </summary>
        private void ImportDimensionStyles()
        {
            foreach (var style in sourceDocument.DimensionStyles)
            {
                if (!cadDocument.DimensionStyles.TryGetValue(style.Name, out var newStyle))
                {
                    newStyle = new ACadSharp.Tables.DimensionStyle(style.Name);
                    cadDocument.DimensionStyles.Add(newStyle);
                }
                
                DimensionStyleBridge.CopyModelToStyle(style, newStyle, cadDocument);
            }
        }

        /// <summary>
        /// The current style name changes only when the names differ case-insensitively and the
        /// drawing has that style, and it takes the table's own casing. Header dimension values are
        /// then overwritten only when the model's current values differ from them.
        /// </summary>
        private void ImportHeaderSettings()
        {
            var header = cadDocument.Header;
            var settings = sourceDocument.Settings;

            if (!string.Equals(settings.CurrentDimensionStyleName, header.CurrentDimensionStyleName,
                    StringComparison.OrdinalIgnoreCase))
            {
                if (cadDocument.DimensionStyles.TryGetValue(settings.CurrentDimensionStyleName, out var dimStyle))
                {
                    header.CurrentDimensionStyleName = dimStyle.Name;
                }
            }

            // Associativity is compared and assigned as its integer value, cast straight to
            // DimensionAssociation.
            AssignIfChanged(settings.DimensionAssociativity, (int) header.DimensionAssociativity, () => header.DimensionAssociativity = (ACadSharp.Types.DimensionAssociation) settings.DimensionAssociativity);

            // A temporary model style receives the header's current values so both sides can be
            // compared in the same form.
            var headerValues = new JalteTia.Core.Model.DimensionStyle(settings.CurrentDimensionStyleName);

            DimensionStyleBridge.CopyHeaderToModel(header, headerValues);

            var currentValues = sourceDocument.CurrentDimensionValues();

            // One difference is enough to copy the whole current value set into the header.
            if (currentValues.Differences(headerValues, false).Any())
            {
                DimensionStyleBridge.CopyModelToHeader(currentValues, header, cadDocument);

                // The text style name is read from the current values under a string-table key and
                // applied only when it is non-empty.
                var textStyleName = currentValues.Text(Resources.StringTable.GetString34());

                if ((textStyleName != null) && (textStyleName.Length > 0))
                {
                    header.DimensionTextStyleName = textStyleName;
                }
            }
        }

        /// <summary>
        /// Model space is always the first pair. Without the layout dictionary entry in the root
        /// dictionary, a warning is logged and only model space is returned. Otherwise removed
        /// layouts are deleted or swapped first, then each current layout is matched or created and
        /// synchronised, and a named page-setup warning follows.
        /// </summary>
        private List<(JalteTia.Core.Model.BlockDefinition blockDef, BlockRecord blockRec)> ImportLayouts()
        {
            List<(JalteTia.Core.Model.BlockDefinition blockDef, BlockRecord blockRec)> blocks = [(sourceDocument.ModelSpace, cadDocument.ModelSpace)];
            
            if (cadDocument.RootDictionary?.TryGetEntry(Resources.StringTable.GetString35(), out CadDictionary layouts) != true)
            {
                saveReport.Warn(Resources.StringTable.GetString36());

                return blocks;
            }

            // Only removed layouts with a non-zero handle are processed, since a zero handle finds
            // no drawing layout.
            foreach (var layout in sourceDocument.RemovedLayouts.Where(a => a.Handle != 0))
            {
                var target = FindLayout(layout);

                if (target != null)
                {
                    // When the target's block carries the same string-table name that CreateLayout
                    // uses as its numbering prefix, the target is handed to another layout instead
                    // of being deleted.
                    if (string.Equals(target.AssociatedBlock.Name, Resources.StringTable.GetString6(), StringComparison.OrdinalIgnoreCase))
                    {
                        SwapLayoutBlocks(layout, target, layouts);
                    }
                    else
                    {
                        RemoveLayout(target, layouts);
                    }
                }

                // The handle is cleared even when no target was found, so the removed layout is
                // not processed again.
                layout.Handle = 0;
            }

            foreach (var layout in sourceDocument.Layouts)
            {
                // A layout whose handle finds no drawing layout is matched to a reusable one or
                // newly created by CreateLayout, which also stores the handle.
                var target = FindLayout(layout) ?? CreateLayout(layout);

                // The names are compared ordinally, so a change in case alone is still written.
                if (!string.Equals(target.Name, layout.Name, StringComparison.Ordinal))
                {
                    target.Name = layout.Name;
                }

                // Records the name as written, for later comparisons against the drawing.
                layout.LoadedName = layout.Name;

                AssignIfChanged(layout.TabOrder, target.TabOrder, () => target.TabOrder = layout.TabOrder);

                AssignIfChanged((layout.LimitsMin.X, layout.LimitsMin.Y), (target.MinLimits.X, target.MinLimits.Y), () =>
                {
                    target.MinLimits = new XY(layout.LimitsMin.X, layout.LimitsMin.Y);
                });

                AssignIfChanged((layout.LimitsMax.X, layout.LimitsMax.Y), (target.MaxLimits.X, target.MaxLimits.Y), () =>
                {
                    target.MaxLimits = new XY(layout.LimitsMax.X, layout.LimitsMax.Y);
                });

                // The model's boolean is compared with the presence of the
                // PaperSpaceLinetypeScaling bit, and only that bit is set or cleared.
                var (ltScaleValue, layFlagValue) = (layout.PaperSpaceLineTypeScale, target.LayoutFlags.HasFlag(ACadSharp.Objects.LayoutFlags.PaperSpaceLinetypeScaling));

                AssignIfChanged(ltScaleValue, layFlagValue, () =>
                {
                    if (ltScaleValue)
                    {
                        target.LayoutFlags |= ACadSharp.Objects.LayoutFlags.PaperSpaceLinetypeScaling;
                    }
                    else
                    {
                        target.LayoutFlags &= ~ACadSharp.Objects.LayoutFlags.PaperSpaceLinetypeScaling;
                    }
                });

                CopyPageSetup(layout.Page, target);

                // Each layout's model block is paired with its drawing block record for later
                // entity conversion.
                blocks.Add((layout.Block, target.AssociatedBlock));
            }

            // Named page setups are not written. Their names are joined into one warning.
            if (sourceDocument.PageSetups.Count > 0)
            {
                saveReport.Warn(Resources.StringTable.GetString37() + String.Join(Resources.StringTable.GetString38(), sourceDocument.PageSetups.Select(p => p.Name)) + Resources.StringTable.GetString39());
            }

            return blocks;
        }

        /// <summary>
        /// Returns null for a zero handle, an unknown handle, a layout detached from a document or
        /// one without an associated block.
        /// </summary>
        private ACadSharp.Objects.Layout FindLayout(Layout s)
        {
            if ((s.Handle == 0)
                || !cadDocument.TryGetCadObject(s.Handle, out ACadSharp.Objects.Layout t)
                || t.Document == null
                || t.AssociatedBlock == null)
            {
                return null;
            }

            return t;
        }

        private ACadSharp.Objects.Layout CreateLayout(Layout s)
        {
            // Handles still claimed by model layouts; a drawing layout carrying one of these is
            // never reused for this new layout. When no unclaimed layout is found, any unclaimed
            // layout whose name fits the numbered pattern is taken as an orphan.
            var claimedHandles = sourceDocument.Layouts
                .Where(a => a.Handle != 0)
                .Select(a => a.Handle)
                .ToHashSet();

            // Check new layouts for a matching original object...
            var reused = cadDocument.Layouts.FirstOrDefault(a => !claimedHandles.Contains(a.Handle) && a.AssociatedBlock != cadDocument.ModelSpace);

            // For new layouts whose target handle is gone, find an orphaned 'Layout#' object...
            reused ??= cadDocument.Layouts.FirstOrDefault(a => !claimedHandles.Contains(a.Handle) && Regex.IsMatch(a.Name, @"Layout\d+"));

            // Assign model content to a new (or orphaned) target...
            if (reused != null)
            {
                // A paper view that is not yet linked is linked to the first viewport of the
                // reused layout's block, and its settings are then applied.
                var paperView = s.PaperView;

                if ((paperView != null) && !conversionContext.Links.ContainsKey(paperView))
                {
                    // No link between paper view and viewport...
                    var viewport = reused.AssociatedBlock.Viewports.FirstOrDefault();

                    if (viewport != null)
                    {
                        conversionContext.Link(paperView, viewport);
                        ApplyViewport(paperView, viewport);
                    }
                }

                // Assign model layout...
                sourceDocument.RenameLayoutBlock(s.Block, reused.AssociatedBlock.Name);
                // Storing the handle lets later FindLayout calls resolve this model layout to the
                // reused drawing layout.
                s.Handle = reused.Handle;

                return reused;
            }

            // No originals found, append new...
            if (cadDocument.BlockRecords.Contains(s.Block.Name))
            {
                // A paperspace block with the name exists already...
                for (var index = 0; ; index++)
                {
                    // Tries prefix0, prefix1 and so on, taking the first name used neither by a
                    // drawing block record nor by a model block.
                    var blockName = $"{Resources.StringTable.GetString6()}{index}";

                    if (!cadDocument.BlockRecords.Contains(blockName) && !sourceDocument.Blocks.Contains(blockName))
                    {
                        sourceDocument.RenameLayoutBlock(s.Block, blockName);

                        break;
                    }
                }
            }

            // The layout is created with the model layout's name, tab order and block name, which
            // may have just been renamed.
            var created = new ACadSharp.Objects.Layout(s.Name, s.Block.Name) { TabOrder = s.TabOrder };

            cadDocument.Layouts.Add(created);

            var newPaperView = s.PaperView;

            if ((newPaperView != null) && !conversionContext.Links.ContainsKey(newPaperView))
            {
                // No link between paper view and viewport...
                var newViewport = created.AssociatedBlock.Viewports.FirstOrDefault();

                if (newViewport != null)
                {
                    conversionContext.Link(newPaperView, newViewport);
                    ApplyViewport(newPaperView, newViewport);
                }
            }

            // Assign model layout...
            s.Handle = created.Handle;
            // Each layout created here is counted in the save report.
            saveReport.Created++;

            return created;
        }

        /// <summary>
        /// Called when a removed layout's target carries the block name checked in ImportLayouts.
        /// The first remaining ordered layout takes that target over: its own old drawing layout is
        /// removed, the removed layout's viewport link is passed to it, and the block names are
        /// swapped. With no layouts left, the target is simply removed.
        /// </summary>
        private void SwapLayoutBlocks(Layout s, ACadSharp.Objects.Layout t, CadDictionary layouts)
        {
            var first = sourceDocument.OrderedLayouts.FirstOrDefault();

            if (first == null)
            {
                RemoveLayout(t, layouts);
                return;
            }

            var firstTarget = FindLayout(first);

            // Old layout exists...
            if (firstTarget != null)
            {
                // The first layout's entities are tracked in the conversion context before its old
                // drawing layout and block record are removed.
                foreach (var entity in first.Block.Entities)
                {
                    conversionContext.TrackEntity(entity);
                }

                RemoveLayout(firstTarget, layouts);
            }

            // Relink re-added model viewport...
            var paperView = s.PaperView;

            // A viewport already linked to the removed layout's paper view is relinked to the
            // first layout's paper viewport.
            if ((paperView != null) && conversionContext.Links.TryGetValue(paperView, out var viewport))
            {
                conversionContext.TrackEntity(paperView);

                if (first.PaperView is PaperViewport firstPaperView)
                {
                    conversionContext.Link(firstPaperView, viewport);
                }
            }

            // Swap, to preserve layout view...
            var firstBlockName = first.Block.Name;
            // The first layout's block takes the target's block name, and the removed layout's
            // block takes the first layout's old name, so the two names never collide.
            sourceDocument.RenameLayoutBlock(first.Block, t.AssociatedBlock.Name);
            sourceDocument.RenameLayoutBlock(s.Block, firstBlockName);
            // The first layout now points at the kept drawing layout, so FindLayout resolves it
            // there.
            first.Handle = t.Handle;
        }

        /// <summary>
        /// Removes the dictionary entry by layout name, and the associated block record too if the
        /// table still holds its name. Each call adds one to the erased count.
        /// </summary>
        private void RemoveLayout(
            ACadSharp.Objects.Layout layout,
            CadDictionary layouts
        )
        {
            var block = layout.AssociatedBlock;

            layouts.Remove(layout.Name);

            if ((block != null) && cadDocument.BlockRecords.Contains(block.Name))
            {
                cadDocument.BlockRecords.Remove(block.Name);
            }

            saveReport.Erased++;
        }

        /// <summary>
        /// Loads the target's current settings into a fresh PageSetup and compares every writable
        /// public property with Equals. The model setup is written only when at least one value
        /// differs, so unchanged plot settings are left alone.
        /// </summary>
        private static void CopyPageSetup(PageSetup s, ACadSharp.Objects.PlotSettings t)
        {
            var current = new PageSetup();

            PageSetupMapper.LoadPageSetup(t, current);

            var properties = typeof(PageSetup)
                .GetProperties()
                .Where(a => a.CanWrite);

            if (properties.Any(p => !p.GetValue(current, null).Equals(p.GetValue(s, null))))
            {
                PageSetupMapper.SavePageSetup(s, t);
            }
        }

        /// <summary>
        /// Each viewport property is written through AssignIfChanged, so only differing values are
        /// set. Status is compared and cast as an integer.
        /// </summary>
        private void ApplyViewport(PaperViewport s, ACadSharp.Entities.Viewport t)
        {
            AssignIfChanged(s.Center, CadDocumentImporter.ToVector3d(t.Center), () => t.Center = ToXyz(s.Center));
            AssignIfChanged(s.Width, t.Width, () => t.Width = s.Width);
            AssignIfChanged(s.Height, t.Height, () => t.Height = s.Height);
            AssignIfChanged(s.ViewTarget, CadDocumentImporter.ToVector3d(t.ViewTarget), () => t.ViewTarget = ToXyz(s.ViewTarget));

            AssignIfChanged((s.ViewCenter.X, s.ViewCenter.Y), (t.ViewCenter.X, t.ViewCenter.Y), () =>
            {
                t.ViewCenter = new XY(s.ViewCenter.X, s.ViewCenter.Y);
            });

            AssignIfChanged(s.ViewHeight, t.ViewHeight, () => t.ViewHeight = s.ViewHeight);
            AssignIfChanged(s.TwistAngle, t.TwistAngle, () => t.TwistAngle = s.TwistAngle);
            AssignIfChanged((int) s.Status, (int) t.Status, () => t.Status = (ACadSharp.Entities.ViewportFlags) s.Status);

            // Frozen layers are compared as case-insensitive name sets, and equal sets leave the
            // viewport's list untouched.
            var sourceFrozen = s.FrozenLayers.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var targetFrozen = t.FrozenLayers.Select(a => a.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (sourceFrozen.SetEquals(targetFrozen))
            {
                return;
            }

            // The list is rebuilt from the model names, and a name with no layer in the drawing's
            // layer table is dropped.
            t.FrozenLayers.Clear();

            foreach (var name in sourceFrozen)
            {
                if (cadDocument.Layers.TryGetValue(name, out ACadSharp.Tables.Layer layer))
                {
                    t.FrozenLayers.Add(layer);
                }
            }
        }

        /// <summary>
        /// Checks direct links first, then each block attachment's slot entities, and returns the
        /// first match. On failure the out value is null.
        /// </summary>
        private bool TryGetLinkedEntity(Entity s, out ACadSharp.Entities.Entity t)
        {
            if (conversionContext.Links.TryGetValue(s, out t))
            {
                return true;
            }

            foreach (var attachment in blockAttachments)
            {
                var entity = attachment.FindSlotEntity(s);

                if (entity != null)
                {
                    t = entity;

                    return true;
                }
            }

            t = null;

            return false;
        }
    }
}
