/*
 * Transfers an in-memory drawing model into an ACadSharp CadDocument, covering both the header
 * settings and the entities. ApplySettings fills the header. ConvertEntity either reuses a
 * same-kind entity that conversionContext finds by source handle, or builds a new one.
 * CopyEntityProperties then copies the per-type data onto it. Most properties go through
 * AssignIfChanged with three arguments: the source value, the target's current value converted to
 * the source's type, and an action bound to a small helper object (HeaderPropertyApplier,
 * EntityBinding or LeaderBinding). That helper's fields must be set before the action is created.
 */
namespace CadConversion;

internal sealed partial class DrawingConverter
	{
		private void ApplySettings()
		{
			// The applier holds the header and settings that every Apply* action reads, so both
			// fields are set before any action is created.
			HeaderPropertyApplier applier = new HeaderPropertyApplier();
			applier.targetHeader = cadDocument.Header;
			applier.sourceSettings = sourceDocument.Settings;
			AssignIfChanged<bool>(applier.sourceSettings.MirrorText, applier.targetHeader.MirrorText, new System.Action(applier.ApplyMirrorText));
			AssignIfChanged<double>(applier.sourceSettings.TextSize, applier.targetHeader.TextHeightDefault, new System.Action(applier.ApplyTextHeight));
			AssignIfChanged<double>(applier.sourceSettings.FilletRadius, applier.targetHeader.FilletRadius, new System.Action(applier.ApplyFilletRadius));
			AssignIfChanged<double>(applier.sourceSettings.ChamferA, applier.targetHeader.ChamferDistance1, new System.Action(applier.ApplyChamferDistance1));
			AssignIfChanged<double>(applier.sourceSettings.ChamferB, applier.targetHeader.ChamferDistance2, new System.Action(applier.ApplyChamferDistance2));
			AssignIfChanged<double>(applier.sourceSettings.ChamferLength, applier.targetHeader.ChamferLength, new System.Action(applier.ApplyChamferLength));
			AssignIfChanged<double>(applier.sourceSettings.ChamferAngle, applier.targetHeader.ChamferAngle, new System.Action(applier.ApplyChamferAngle));
			// Both enums are compared as ints, so only their numeric values must line up.
			AssignIfChanged<int>((int)applier.sourceSettings.AttributeDisplay, (int)applier.targetHeader.AttributeVisibility, new System.Action(applier.ApplyAttributeVisibility));
			// The target insertion base is converted to the source vector type, so Vector3d.Equals
			// decides whether the base is written.
			global::JalteTia.Core.Geometry.Vector3d other = new global::JalteTia.Core.Geometry.Vector3d(applier.targetHeader.ModelSpaceInsertionBase.X, applier.targetHeader.ModelSpaceInsertionBase.Y, applier.targetHeader.ModelSpaceInsertionBase.Z);
			if (!applier.sourceSettings.InsertionBase.Equals(other))
			{
				applier.targetHeader.ModelSpaceInsertionBase = new CSMath.XYZ(applier.sourceSettings.InsertionBase.X, applier.sourceSettings.InsertionBase.Y, applier.sourceSettings.InsertionBase.Z);
			}
			// Limits are compared as (X, Y) tuples only, so a difference in Z alone never triggers
			// a write.
			AssignIfChanged<global::System.ValueTuple<double, double>>(new global::System.ValueTuple<double, double>(applier.sourceSettings.LimitsMin.X, applier.sourceSettings.LimitsMin.Y), new global::System.ValueTuple<double, double>(applier.targetHeader.ModelSpaceLimitsMin.X, applier.targetHeader.ModelSpaceLimitsMin.Y), new System.Action(applier.ApplyModelSpaceMin));
			AssignIfChanged<global::System.ValueTuple<double, double>>(new global::System.ValueTuple<double, double>(applier.sourceSettings.LimitsMax.X, applier.sourceSettings.LimitsMax.Y), new global::System.ValueTuple<double, double>(applier.targetHeader.ModelSpaceLimitsMax.X, applier.targetHeader.ModelSpaceLimitsMax.Y), new System.Action(applier.ApplyModelSpaceMax));
			// The header stores an enum and the source stores a bool, so only
			// AngularDirection.ClockWise counts as true on the target side.
			AssignIfChanged<bool>(applier.sourceSettings.AngleClockwise, applier.targetHeader.AngularDirection == global::ACadSharp.Types.Units.AngularDirection.ClockWise, new System.Action(applier.ApplyAngularDirection));
			AssignIfChanged<double>(applier.sourceSettings.AngleBase, applier.targetHeader.AngleBase, new System.Action(applier.ApplyAngleBase));
			AssignIfChanged<int>(applier.sourceSettings.InsertionUnits, (int)applier.targetHeader.InsUnits, new System.Action(applier.ApplyInsUnits));
			AssignIfChanged<int>(applier.sourceSettings.LinearUnits, (int)applier.targetHeader.LinearUnitFormat, new System.Action(applier.ApplyLinearUnitFormat));
			AssignIfChanged<int>(applier.sourceSettings.AngularUnits, (int)applier.targetHeader.AngularUnit, new System.Action(applier.ApplyAngularUnit));
			AssignIfChanged<int>(applier.sourceSettings.LinearUnitPrecision, (int)applier.targetHeader.LinearUnitPrecision, new System.Action(applier.ApplyLinearPrecision));
			AssignIfChanged<int>(applier.sourceSettings.AngularUnitPrecision, (int)applier.targetHeader.AngularUnitPrecision, new System.Action(applier.ApplyAngularPrecision));
			// Any nonzero UnitMode on the target reads as true.
			AssignIfChanged<bool>(applier.sourceSettings.UnitMode, applier.targetHeader.UnitMode != 0, new System.Action(applier.ApplyUnitMode));
			// A target scale of zero or less is compared as 1.0. For example, with a target scale
			// of 0 and a source scale of 1.0 the two match, so nothing is written.
			AssignIfChanged<double>(applier.sourceSettings.LineTypeScale, ((applier.targetHeader.LineTypeScale > 0.0) ? applier.targetHeader.LineTypeScale : 1.0), new System.Action(applier.ApplyLineTypeScale));
			AssignIfChanged<double>(applier.sourceSettings.CurrentLineTypeScale, ((applier.targetHeader.CurrentEntityLinetypeScale > 0.0) ? applier.targetHeader.CurrentEntityLinetypeScale : 1.0), new System.Action(applier.ApplyCurrentLineTypeScale));
			// Only SpaceLineTypeScaling.Normal maps to true; every other value compares as false
			// against the source flag.
			bool paperSpaceScaling = applier.targetHeader.PaperSpaceLineTypeScaling == global::ACadSharp.Header.SpaceLineTypeScaling.Normal;
			AssignIfChanged<bool>(applier.sourceSettings.PaperSpaceLineTypeScale, paperSpaceScaling, new System.Action(applier.ApplyPaperSpaceScaling));
			AssignIfChanged<bool>(applier.sourceSettings.PolylineLineTypeGeneration, applier.targetHeader.PolylineLineTypeGeneration, new System.Action(applier.ApplyPolylineLineTypeGeneration));
			// A null target name is replaced by a string-table value before the case-insensitive
			// comparison. The name is written only when the target document's LineTypes has an
			// entry for the source name.
			if (!string.Equals(applier.sourceSettings.CurrentLineTypeName, applier.targetHeader.CurrentLineTypeName ?? global::Resources.StringTable.GetString12(), global::System.StringComparison.OrdinalIgnoreCase) && cadDocument.LineTypes.Contains(applier.sourceSettings.CurrentLineTypeName))
			{
				// The name is taken from the line type table entry rather than from the source
				// string.
				applier.targetHeader.CurrentLineTypeName = cadDocument.LineTypes[applier.sourceSettings.CurrentLineTypeName].Name;
			}
			// The target colour and line weight are converted into the source's types, so the
			// comparison happens in the source model's terms.
			AssignIfChanged<global::JalteTia.Core.Colors.CadColor>(applier.sourceSettings.CurrentColor, global::CadConversion.CadDocumentImporter.ConvertColor(applier.targetHeader.CurrentEntityColor), new System.Action(applier.ApplyCurrentColor));
			AssignIfChanged<global::JalteTia.Core.Model.LineWeight>(applier.sourceSettings.CurrentLineWeight, global::CadConversion.CadDocumentImporter.ConvertLineWeight(applier.targetHeader.CurrentEntityLineWeight), new System.Action(applier.ApplyCurrentLineWeight));
			AssignIfChanged<double>(applier.sourceSettings.Thickness, applier.targetHeader.ThicknessDefault, new System.Action(applier.ApplyThicknessDefault));
			AssignIfChanged<int>(applier.sourceSettings.PointDisplayMode, (int)applier.targetHeader.PointDisplayMode, new System.Action(applier.ApplyPointDisplayMode));
			AssignIfChanged<double>(applier.sourceSettings.PointDisplaySize, applier.targetHeader.PointDisplaySize, new System.Action(applier.ApplyPointDisplaySize));
			// The layer name is written only when it differs ignoring case and the layer exists in
			// the target document; here the source string is stored as given.
			if (!string.Equals(applier.sourceSettings.CurrentLayerName, applier.targetHeader.CurrentLayerName, global::System.StringComparison.OrdinalIgnoreCase) && cadDocument.Layers.Contains(applier.sourceSettings.CurrentLayerName))
			{
				applier.targetHeader.CurrentLayerName = applier.sourceSettings.CurrentLayerName;
			}
			// The grid, snap, raster, geo-location and project data are handed to separate
			// mappers. The geo mapper also receives saveReport.
			global::CadConversion.GridSnapMapper.WriteGridSnap(cadDocument, applier.sourceSettings.GridSnap);
			SyncRasterVariables();
			global::CadConversion.GeoLocationMapper.SetGeoLocation(cadDocument, applier.sourceSettings.Geo, saveReport);
			global::CadConversion.ProjectDataMapper.WriteProjectData(cadDocument, applier.sourceSettings.Project);
			// Runs last, after every explicit header assignment above.
			ImportHeaderSettings();
		}

		/// <summary>
		/// Returns the ACadSharp entity for one source entity, or null after logging a warning when
		/// no target can be built. The result has already been filled by CopyEntityProperties.
		/// </summary>
		private global::ACadSharp.Entities.Entity ConvertEntity(global::JalteTia.Core.Entities.Entity s)
		{
			// An entity found by the source handle is reused only when IsSameKind agrees.
			// Otherwise a fresh entity is created below, even when a handle match exists.
			global::ACadSharp.Entities.Entity existing = conversionContext.FindByHandle(s.SourceHandle);
			global::ACadSharp.Entities.Entity converted;
			if (existing != null && IsSameKind(s, existing))
			{
				// The result is a clone of the matched entity, not the instance conversionContext
				// returned.
				converted = (global::ACadSharp.Entities.Entity)existing.Clone();
				if (s is global::JalteTia.Core.Entities.Hatch || s is global::JalteTia.Core.Entities.Dimension)
				{
					// Hatch and dimension clones receive the transform recorded for the original.
					// For hatches, CopyEntityProperties then uses that transform when the clone
					// has paths.
					conversionContext.SetTransform(converted, conversionContext.GetTransform(existing));
					global::ACadSharp.Entities.Dimension clonedDimension = converted as global::ACadSharp.Entities.Dimension;
					if (clonedDimension != null && clonedDimension.Block != null)
					{
						// The dimension's block is cloned and registered under a fresh name, so
						// the clone and the original do not point at the same BlockRecord object.
						clonedDimension.Block = CloneBlockRecord(clonedDimension.Block);
					}
				}
				CopyEntityProperties(s, converted);
				return converted;
			}
			switch (s)
			{
			case global::JalteTia.Core.Entities.Line:
				converted = new global::ACadSharp.Entities.Line();
				break;
			case global::JalteTia.Core.Entities.Arc:
				converted = new global::ACadSharp.Entities.Arc();
				break;
			case global::JalteTia.Core.Entities.Circle:
				converted = new global::ACadSharp.Entities.Circle();
				break;
			case global::JalteTia.Core.Entities.Ellipse:
				// A new ellipse starts as a full one, with ratio 1 and parameter range 0 to 2π.
				// CopyEntityProperties then overwrites these values wherever the source differs.
				converted = new global::ACadSharp.Entities.Ellipse
				{
					RadiusRatio = 1.0,
					EndParameter = 2.0 * global::System.Math.PI
				};
				break;
			case global::JalteTia.Core.Entities.Point:
				converted = new global::ACadSharp.Entities.Point();
				break;
			case global::JalteTia.Core.Entities.Polyline polyline2:
				// Lightweight and Polyline2D map to their own classes; any other kind becomes a
				// Polyline3D, matching IsSameKind.
				switch (polyline2.Kind)
				{
				case global::JalteTia.Core.Entities.PolylineKind.Lightweight:
					converted = new global::ACadSharp.Entities.LwPolyline();
					break;
				case global::JalteTia.Core.Entities.PolylineKind.Polyline2D:
					converted = new global::ACadSharp.Entities.Polyline2D();
					break;
				default:
					converted = new global::ACadSharp.Entities.Polyline3D();
					break;
				}
				break;
			case global::JalteTia.Core.Entities.Spline:
				converted = new global::ACadSharp.Entities.Spline();
				break;
			case global::JalteTia.Core.Entities.AttributeDefinition:
				converted = new global::ACadSharp.Entities.AttributeDefinition();
				break;
			case global::JalteTia.Core.Entities.Text:
				converted = new global::ACadSharp.Entities.TextEntity();
				break;
			case global::JalteTia.Core.Entities.MText:
				converted = new global::ACadSharp.Entities.MText();
				break;
			case global::JalteTia.Core.Entities.Solid:
				converted = new global::ACadSharp.Entities.Solid();
				break;
			case global::JalteTia.Core.Entities.Insert insert:
			{
				// The block definition is converted, or looked up by name, before the Insert can
				// be constructed around it.
				global::ACadSharp.Tables.BlockRecord blockRecord = ConvertBlock(insert.Block);
				converted = ((blockRecord != null) ? new global::ACadSharp.Entities.Insert(blockRecord) : null);
				break;
			}
			case global::JalteTia.Core.Entities.Hatch:
				converted = new global::ACadSharp.Entities.Hatch();
				break;
			case global::JalteTia.Core.Entities.Dimension dimension:
				// Only block-generated dimensions are built here. Any other dimension yields null
				// and falls through to the warning below.
				converted = (dimension.IsBlockGenerated ? CreateDimension(dimension) : null);
				break;
			case global::JalteTia.Core.Entities.Leader:
				converted = new global::ACadSharp.Entities.Leader();
				break;
			case global::JalteTia.Core.Entities.PaperViewport:
				converted = new global::ACadSharp.Entities.Viewport();
				break;
			case global::JalteTia.Core.Entities.RasterImage rasterImage:
				// Raster images are built by their own converter, which may also return null.
				converted = ConvertRasterImage(rasterImage);
				break;
			default:
				converted = null;
				break;
			}
			if (converted == null)
			{
				// The warning names the entity's display name and hex handle; the caller decides
				// what to do with the null result.
				saveReport.Warn(s.DisplayName + global::Resources.StringTable.GetString21() + s.HandleHex + global::Resources.StringTable.GetString22());
				return null;
			}
			CopyEntityProperties(s, converted);
			return converted;
		}

		/// <summary>
		/// Decides whether an existing target entity can stand in for the source. Each source type
		/// must match the ACadSharp class that ConvertEntity would create for it. Circle excludes
		/// Arc and Text excludes AttributeBase because those ACadSharp classes are also Circle and
		/// TextEntity respectively. Any source type not listed gives false.
		/// </summary>
		private static bool IsSameKind(global::JalteTia.Core.Entities.Entity s, global::ACadSharp.Entities.Entity t)
		{
			return s switch
			{
				global::JalteTia.Core.Entities.Line => t is global::ACadSharp.Entities.Line, 
				global::JalteTia.Core.Entities.Arc => t is global::ACadSharp.Entities.Arc, 
				global::JalteTia.Core.Entities.Circle => t is global::ACadSharp.Entities.Circle && !(t is global::ACadSharp.Entities.Arc), 
				global::JalteTia.Core.Entities.Ellipse => t is global::ACadSharp.Entities.Ellipse, 
				global::JalteTia.Core.Entities.Point => t is global::ACadSharp.Entities.Point, 
				global::JalteTia.Core.Entities.Polyline polyline => (polyline.Kind == global::JalteTia.Core.Entities.PolylineKind.Lightweight) ? (t is global::ACadSharp.Entities.LwPolyline) : ((polyline.Kind != global::JalteTia.Core.Entities.PolylineKind.Polyline2D) ? (t is global::ACadSharp.Entities.Polyline3D) : (t is global::ACadSharp.Entities.Polyline2D)), 
				global::JalteTia.Core.Entities.Spline => t is global::ACadSharp.Entities.Spline, 
				global::JalteTia.Core.Entities.AttributeDefinition => t is global::ACadSharp.Entities.AttributeDefinition, 
				global::JalteTia.Core.Entities.AttributeReference => t is global::ACadSharp.Entities.AttributeEntity, 
				global::JalteTia.Core.Entities.Text => t is global::ACadSharp.Entities.TextEntity && !(t is global::ACadSharp.Entities.AttributeBase), 
				global::JalteTia.Core.Entities.MText => t is global::ACadSharp.Entities.MText, 
				global::JalteTia.Core.Entities.Solid => t is global::ACadSharp.Entities.Solid, 
				global::JalteTia.Core.Entities.Insert => t is global::ACadSharp.Entities.Insert, 
				global::JalteTia.Core.Entities.Dimension => t is global::ACadSharp.Entities.Dimension, 
				global::JalteTia.Core.Entities.Hatch => t is global::ACadSharp.Entities.Hatch, 
				global::JalteTia.Core.Entities.RasterImage => t is global::ACadSharp.Entities.RasterImage, 
				global::JalteTia.Core.Entities.Leader => t is global::ACadSharp.Entities.Leader, 
				global::JalteTia.Core.Entities.PaperViewport => t is global::ACadSharp.Entities.Viewport, 
				_ => false, 
			};
		}

		/// <summary>
		/// Copies a block record, names it with the string-table prefix plus the next unused
		/// blockCounter value, and adds it to the document. blockCounter is never reset here, so
		/// numbers keep rising across calls. For example, with the counter at 3 and prefix4 taken,
		/// the loop settles on prefix5.
		/// </summary>
		private global::ACadSharp.Tables.BlockRecord CloneBlockRecord(global::ACadSharp.Tables.BlockRecord s)
		{
			global::ACadSharp.Tables.BlockRecord blockRecord = (global::ACadSharp.Tables.BlockRecord)s.Clone();
			string name;
			do
			{
				name = $"{(global::Resources.StringTable.GetString23())}{++blockCounter}";
			}
			while (cadDocument.BlockRecords.Contains(name));
			blockRecord.Name = name;
			cadDocument.BlockRecords.Add(blockRecord);
			return blockRecord;
		}

		/// <summary>
		/// Returns the block record with the definition's name if the document already has one,
		/// without looking at its contents. Otherwise it builds the record.
		/// </summary>
		private global::ACadSharp.Tables.BlockRecord ConvertBlock(global::JalteTia.Core.Model.BlockDefinition s)
		{
			if (cadDocument.BlockRecords.TryGetValue(s.Name, out global::ACadSharp.Tables.BlockRecord result))
			{
				return result;
			}
			global::ACadSharp.Tables.BlockRecord blockRecord = new global::ACadSharp.Tables.BlockRecord(s.Name);
			blockRecord.BlockEntity.BasePoint = ToXyz(s.BasePoint);
			blockRecord.BlockEntity.Comments = s.Description;
			// The source unit value is carried over numerically through a short cast.
			blockRecord.Units = (global::ACadSharp.Types.Units.UnitsType)(short)s.Units;
			// The record is added before its entities are converted. An Insert of the same block
			// name nested inside therefore resolves through the lookup above instead of converting
			// the block again.
			cadDocument.BlockRecords.Add(blockRecord);
			foreach (global::JalteTia.Core.Entities.Entity entity in s.Entities)
			{
				// Entities that fail to convert are skipped and leave their source Handle
				// unchanged.
				global::ACadSharp.Entities.Entity converted = ConvertEntity(entity);
				if (converted != null)
				{
					blockRecord.Entities.Add(converted);
					// The target entity's handle is written back onto the source entity.
					entity.Handle = converted.Handle;
				}
			}
			return blockRecord;
		}

		/// <summary>
		/// Fills target t from source s. Shared properties go through SyncEntityProperties first;
		/// after that, the first source type that matches picks the type-specific copy. Most
		/// branches return whether or not the target has the matching ACadSharp type, so a
		/// mismatched target keeps only the shared properties.
		/// </summary>
		private void CopyEntityProperties(global::JalteTia.Core.Entities.Entity s, global::ACadSharp.Entities.Entity t)
		{
			SyncEntityProperties(s, t);
			EntityBinding binding = new EntityBinding();
			binding.sourceLine = s as global::JalteTia.Core.Entities.Line;
			if (binding.sourceLine != null)
			{
				binding.targetLine = t as global::ACadSharp.Entities.Line;
				if (binding.targetLine != null)
				{
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceLine.Start, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetLine.StartPoint), new System.Action(binding.ApplyLineStart));
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceLine.End, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetLine.EndPoint), new System.Action(binding.ApplyLineEnd));
				}
				return;
			}
			binding.sourceArc = s as global::JalteTia.Core.Entities.Arc;
			// Unlike the other branches, the return sits inside the target check. An Arc source
			// whose target is not an ACadSharp Arc goes on to the checks below.
			if (binding.sourceArc != null)
			{
				binding.targetArc = t as global::ACadSharp.Entities.Arc;
				if (binding.targetArc != null)
				{
					// The centre and radius are copied through CopyCircle, and only the start and
					// end angles are handled here.
					CopyCircle(binding.sourceArc, binding.targetArc);
					AssignIfChanged<double>(binding.sourceArc.StartAngle, binding.targetArc.StartAngle, new System.Action(binding.ApplyArcStartAngle));
					AssignIfChanged<double>(binding.sourceArc.EndAngle, binding.targetArc.EndAngle, new System.Action(binding.ApplyArcEndAngle));
					return;
				}
			}
			global::JalteTia.Core.Entities.Circle circle = s as global::JalteTia.Core.Entities.Circle;
			if (circle != null)
			{
				global::ACadSharp.Entities.Circle targetCircle = t as global::ACadSharp.Entities.Circle;
				if (targetCircle != null)
				{
					CopyCircle(circle, targetCircle);
				}
				return;
			}
			binding.sourceEllipse = s as global::JalteTia.Core.Entities.Ellipse;
			if (binding.sourceEllipse != null)
			{
				binding.targetEllipse = t as global::ACadSharp.Entities.Ellipse;
				if (binding.targetEllipse != null)
				{
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceEllipse.Center, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetEllipse.Center), new System.Action(binding.ApplyEllipseCenter));
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceEllipse.MajorAxis, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetEllipse.MajorAxisEndPoint), new System.Action(binding.ApplyEllipseMajorAxis));
					AssignIfChanged<double>(binding.sourceEllipse.RadiusRatio, binding.targetEllipse.RadiusRatio, new System.Action(binding.ApplyEllipseRadiusRatio));
					// Normals are converted with ToNormalVector rather than ToVector3d before
					// being compared.
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceEllipse.Normal, global::CadConversion.CadDocumentImporter.ToNormalVector(binding.targetEllipse.Normal), new System.Action(binding.ApplyEllipseNormal));
					AssignIfChanged<double>(binding.sourceEllipse.StartParameter, binding.targetEllipse.StartParameter, new System.Action(binding.ApplyEllipseStartParameter));
					AssignIfChanged<double>(binding.sourceEllipse.EndParameter, binding.targetEllipse.EndParameter, new System.Action(binding.ApplyEllipseEndParameter));
				}
				return;
			}
			binding.sourcePoint = s as global::JalteTia.Core.Entities.Point;
			if (binding.sourcePoint != null)
			{
				binding.targetPoint = t as global::ACadSharp.Entities.Point;
				if (binding.targetPoint != null)
				{
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourcePoint.Location, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetPoint.Location), new System.Action(binding.ApplyPointLocation));
				}
				return;
			}
			global::JalteTia.Core.Entities.PaperViewport paperViewport = s as global::JalteTia.Core.Entities.PaperViewport;
			if (paperViewport != null)
			{
				global::ACadSharp.Entities.Viewport viewport = t as global::ACadSharp.Entities.Viewport;
				if (viewport != null)
				{
					ApplyViewport(paperViewport, viewport);
				}
				return;
			}
			global::JalteTia.Core.Entities.Polyline polyline = s as global::JalteTia.Core.Entities.Polyline;
			if (polyline != null)
			{
				global::ACadSharp.Entities.LwPolyline lwPolyline;
				global::ACadSharp.Entities.Polyline2D polyline2D;
				global::ACadSharp.Entities.Polyline3D polyline3D;
				// The target's concrete polyline class picks the copier, not the source's Kind; a
				// target that is none of the three receives nothing.
				if ((lwPolyline = t as global::ACadSharp.Entities.LwPolyline) != null)
				{
					CopyLwPolyline(polyline, lwPolyline);
				}
				else if ((polyline2D = t as global::ACadSharp.Entities.Polyline2D) != null)
				{
					CopyPolyline2D(polyline, polyline2D);
				}
				else if ((polyline3D = t as global::ACadSharp.Entities.Polyline3D) != null)
				{
					CopyPolyline3D(polyline, polyline3D);
				}
				return;
			}
			global::JalteTia.Core.Entities.Spline spline = s as global::JalteTia.Core.Entities.Spline;
			if (spline != null)
			{
				global::ACadSharp.Entities.Spline targetSpline = t as global::ACadSharp.Entities.Spline;
				if (targetSpline != null)
				{
					CopySpline(spline, targetSpline);
				}
				return;
			}
			global::JalteTia.Core.Entities.Text text = s as global::JalteTia.Core.Entities.Text;
			if (text != null)
			{
				global::ACadSharp.Entities.TextEntity textEntity = t as global::ACadSharp.Entities.TextEntity;
				if (textEntity != null)
				{
					CopyText(text, textEntity);
				}
				return;
			}
			global::JalteTia.Core.Entities.MText mText = s as global::JalteTia.Core.Entities.MText;
			if (mText != null)
			{
				global::ACadSharp.Entities.MText targetMText = t as global::ACadSharp.Entities.MText;
				if (targetMText != null)
				{
					CopyMText(mText, targetMText);
				}
				return;
			}
			binding.sourceSolid = s as global::JalteTia.Core.Entities.Solid;
			if (binding.sourceSolid != null)
			{
				binding.targetSolid = t as global::ACadSharp.Entities.Solid;
				if (binding.targetSolid != null)
				{
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceSolid.Corner1, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetSolid.FirstCorner), new System.Action(binding.ApplySolidFirstCorner));
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceSolid.Corner2, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetSolid.SecondCorner), new System.Action(binding.ApplySolidSecondCorner));
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceSolid.Corner3, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetSolid.ThirdCorner), new System.Action(binding.ApplySolidThirdCorner));
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceSolid.Corner4, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetSolid.FourthCorner), new System.Action(binding.ApplySolidFourthCorner));
					AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceSolid.Normal, global::CadConversion.CadDocumentImporter.ToNormalVector(binding.targetSolid.Normal), new System.Action(binding.ApplySolidNormal));
				}
				return;
			}
			global::JalteTia.Core.Entities.Insert insert = s as global::JalteTia.Core.Entities.Insert;
			if (insert != null)
			{
				global::ACadSharp.Entities.Insert targetInsert = t as global::ACadSharp.Entities.Insert;
				if (targetInsert != null)
				{
					CopyInsert(insert, targetInsert);
				}
				return;
			}
			global::JalteTia.Core.Entities.Hatch hatch = s as global::JalteTia.Core.Entities.Hatch;
			if (hatch != null)
			{
				global::ACadSharp.Entities.Hatch targetHatch = t as global::ACadSharp.Entities.Hatch;
				if (targetHatch != null)
				{
					// A hatch that already has paths gets the source transform applied through
					// ApplyWorldTransform. A hatch without paths only has the transform recorded
					// in conversionContext.
					if (targetHatch.Paths.Count > 0)
					{
						ApplyWorldTransform(targetHatch, hatch.SourceTransform);
					}
					else
					{
						conversionContext.SetTransform(targetHatch, hatch.SourceTransform);
					}
					// SyncHatch runs after the transform has been applied or recorded.
					SyncHatch(hatch, targetHatch);
				}
				return;
			}
			global::JalteTia.Core.Entities.Dimension dimension = s as global::JalteTia.Core.Entities.Dimension;
			if (dimension != null)
			{
				global::ACadSharp.Entities.Dimension targetDimension = t as global::ACadSharp.Entities.Dimension;
				// Block-generated dimensions are fully rewritten. Any other dimension, which can
				// only reach here as a reused clone, is just moved by its BlockOffset.
				if (dimension.IsBlockGenerated && targetDimension != null)
				{
					ApplyDimension(dimension, targetDimension);
				}
				else if (targetDimension != null)
				{
					ApplyWorldTransform(targetDimension, dimension.BlockOffset);
				}
				return;
			}
			global::JalteTia.Core.Entities.RasterImage rasterImage = s as global::JalteTia.Core.Entities.RasterImage;
			if (rasterImage != null)
			{
				global::ACadSharp.Entities.RasterImage targetImage = t as global::ACadSharp.Entities.RasterImage;
				if (targetImage != null)
				{
					SyncRasterImage(rasterImage, targetImage);
				}
				return;
			}
			global::JalteTia.Core.Entities.Leader leader = s as global::JalteTia.Core.Entities.Leader;
			if (leader != null)
			{
				global::ACadSharp.Entities.Leader targetLeader = t as global::ACadSharp.Entities.Leader;
				if (targetLeader != null)
				{
					CopyLeaderProperties(leader, targetLeader);
				}
			}
		}

		/// <summary>
		/// Brings a target leader in line with a source leader: vertices, flags, text sizes,
		/// direction vectors, hook side and dimension style.
		/// </summary>
		private void CopyLeaderProperties(global::JalteTia.Core.Entities.Leader s, global::ACadSharp.Entities.Leader t)
		{
			LeaderBinding binding = new LeaderBinding();
			binding.targetLeader = t;
			binding.sourceLeader = s;
			// The vertex list is replaced as a whole when the counts differ, or when any pair
			// differs after conversion to source vectors. The count check runs first, so Zip only
			// ever pairs lists of equal length.
			if (binding.targetLeader.Vertices.Count != binding.sourceLeader.Vertices.Count || global::System.Linq.Enumerable.Any(global::System.Linq.Enumerable.Zip(global::System.Linq.Enumerable.Select<CSMath.XYZ, global::JalteTia.Core.Geometry.Vector3d>(binding.targetLeader.Vertices, global::CadConversion.CadDocumentImporter.ToVector3d), binding.sourceLeader.Vertices), pair => !pair.First.Equals(pair.Second)))
			{
				binding.targetLeader.Vertices = global::System.Linq.Enumerable.ToList<CSMath.XYZ>(global::System.Linq.Enumerable.Select<global::JalteTia.Core.Geometry.Vector3d, CSMath.XYZ>(binding.sourceLeader.Vertices, ToXyz));
			}
			AssignIfChanged<bool>(binding.sourceLeader.HasArrow, binding.targetLeader.ArrowHeadEnabled, new System.Action(binding.ApplyArrowHead));
			// The source bool maps to LeaderPathType.Spline; false compares as any other path
			// type.
			AssignIfChanged<bool>(binding.sourceLeader.IsSpline, binding.targetLeader.PathType == global::ACadSharp.Entities.LeaderPathType.Spline, new System.Action(binding.ApplyPathType));
			AssignIfChanged<int>(binding.sourceLeader.AnnotationType, (int)binding.targetLeader.CreationType, new System.Action(binding.ApplyCreationType));
			AssignIfChanged<double>(binding.sourceLeader.TextHeight, binding.targetLeader.TextHeight, new System.Action(binding.ApplyLeaderTextHeight));
			AssignIfChanged<double>(binding.sourceLeader.TextWidth, binding.targetLeader.TextWidth, new System.Action(binding.ApplyTextWidth));
			AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceLeader.HorizontalDirection, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetLeader.HorizontalDirection), new System.Action(binding.ApplyHorizontalDirection));
			AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceLeader.AnnotationOffset, global::CadConversion.CadDocumentImporter.ToVector3d(binding.targetLeader.AnnotationOffset), new System.Action(binding.ApplyAnnotationOffset));
			AssignIfChanged<global::JalteTia.Core.Geometry.Vector3d>(binding.sourceLeader.Normal, global::CadConversion.CadDocumentImporter.ToNormalVector(binding.targetLeader.Normal), new System.Action(binding.ApplyNormal));
			// The hook side is derived from the last segment rather than read from the source. It
			// defaults to Opposite, and lists with fewer than two vertices keep that default.
			global::ACadSharp.Entities.HookLineDirection hookLineDirection = global::ACadSharp.Entities.HookLineDirection.Opposite;
			if (binding.sourceLeader.Vertices.Count >= 2)
			{
				global::System.Collections.Generic.List<global::JalteTia.Core.Geometry.Vector3d> vertices = binding.sourceLeader.Vertices;
				global::JalteTia.Core.Geometry.Vector3d item = vertices[vertices.Count - 1];
				// A negative dot product means the last segment runs against the horizontal
				// direction. For example, vertices (0,0,0) then (-5,0,0) with direction (1,0,0)
				// give -5, which selects Same.
				if (global::JalteTia.Core.Geometry.Vector3d.Dot(item - vertices[vertices.Count - 2], binding.sourceLeader.HorizontalDirection) < 0.0)
				{
					hookLineDirection = global::ACadSharp.Entities.HookLineDirection.Same;
				}
			}
			// hookDirection must be set before ApplyHookLineDirection runs, because the action
			// reads it from the binding.
			binding.hookDirection = hookLineDirection;
			AssignIfChanged<int>((int)binding.hookDirection, (int)binding.targetLeader.HookLineDirection, new System.Action(binding.ApplyHookLineDirection));
			// A target without a style has a null name, which never equals a non-null source name.
			// The style is changed only when it differs ignoring case and DimensionStyles holds
			// the source name.
			if (!string.Equals(binding.targetLeader.Style?.Name, binding.sourceLeader.StyleName, global::System.StringComparison.OrdinalIgnoreCase) && cadDocument.DimensionStyles.TryGetValue(binding.sourceLeader.StyleName, out global::ACadSharp.Tables.DimensionStyle result))
			{
				binding.targetLeader.Style = result;
			}
		}
	}
