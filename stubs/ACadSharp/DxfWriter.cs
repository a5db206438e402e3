// Stands in for ACadSharp.IO.DxfWriter: writes a document as ASCII DXF (HEADER, TABLES, BLOCKS,
// ENTITIES, OBJECTS) for the entities, tables and objects this stand-in models. Binary DXF is refused.
using System.Globalization;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Exceptions;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO;

public static class DxfWriter
{
    public static void Write(string path, CadDocument document, bool binary, DxfWriterConfiguration configuration = null, NotificationEventHandler notification = null)
    {
        // Binary output is refused here with CadNotSupportedException, unlike ACadSharp, whose
        // DxfWriter can write binary DXF as well as ASCII.
        if (binary) throw new CadNotSupportedException("Binary DXF is not supported; write ASCII DXF.");
        using FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
        Write(stream, document, configuration, notification);
    }

    /// <summary>
    /// The configuration argument is accepted but never read in this stub, so it changes nothing in
    /// the output; ACadSharp's writer applies its DxfWriterConfiguration, for example to choose
    /// which header variables are written.
    /// </summary>
    public static void Write(Stream stream, CadDocument document, DxfWriterConfiguration configuration = null, NotificationEventHandler notification = null)
    {
        using StreamWriter writer = new(stream, new System.Text.UTF8Encoding(false), 65536, leaveOpen: true) { NewLine = "\r\n" };
        new Writer(writer, document, notification).WriteDocument();
    }

    private sealed class Writer
    {
        private readonly StreamWriter w;
        private readonly CadDocument doc;
        private readonly NotificationEventHandler notify;

        public Writer(StreamWriter writer, CadDocument document, NotificationEventHandler notification)
        {
            w = writer;
            doc = document;
            notify = notification;
        }

        private void P(int code, string value)
        {
            w.WriteLine(code.ToString(CultureInfo.InvariantCulture).PadLeft(3));
            w.WriteLine(value ?? string.Empty);
        }

        private void P(int code, double value) => P(code, value.ToString("R", CultureInfo.InvariantCulture));
        private void P(int code, int value) => P(code, value.ToString(CultureInfo.InvariantCulture));
        private void P(int code, bool value) => P(code, value ? 1 : 0);
        private void H(int code, ulong handle) => P(code, handle.ToString("X", CultureInfo.InvariantCulture));
        private void H(int code, CadObject obj) => H(code, obj?.Handle ?? 0);
        private void Deg(int code, double radians) => P(code, radians * 180.0 / Math.PI);

        private void Xyz(int code, XYZ p)
        {
            P(code, p.X);
            P(code + 10, p.Y);
            P(code + 20, p.Z);
        }

        private void Xy(int code, XY p)
        {
            P(code, p.X);
            P(code + 10, p.Y);
        }

        /// <summary>Handles for the records only the file has (empty tables, SEQEND), taken above the document's seed.</summary>
        private ulong nextExtra;

        private ulong NewHandle() => nextExtra++;

        public void WriteDocument()
        {
            nextExtra = doc.Header.HandleSeed;
            WriteHeader();
            // The CLASSES section is always written empty here, whereas ACadSharp writes the
            // document's DXF class entries into it.
            P(0, "SECTION"); P(2, "CLASSES"); P(0, "ENDSEC");
            WriteTables();
            WriteBlocks();
            WriteEntities();
            WriteObjects();
            P(0, "EOF");
        }

        // ---------------------------------------------------------------- HEADER

        private void WriteHeader()
        {
            var h = doc.Header;
            // Only this fixed list of header variables is written, whatever the configuration;
            // ACadSharp picks the variables from the document header according to its writer
            // configuration.
            P(0, "SECTION"); P(2, "HEADER");
            void Var(string name) => P(9, name);
            Var("$ACADVER"); P(1, h.Version == ACadVersion.Unknown ? "AC1032" : h.Version.ToString());
            Var("$DWGCODEPAGE"); P(3, h.CodePage);
            Var("$INSBASE"); Xyz(10, h.ModelSpaceInsertionBase);
            Var("$EXTMIN"); Xyz(10, h.ModelSpaceExtMin);
            Var("$EXTMAX"); Xyz(10, h.ModelSpaceExtMax);
            Var("$LIMMIN"); Xy(10, h.ModelSpaceLimitsMin);
            Var("$LIMMAX"); Xy(10, h.ModelSpaceLimitsMax);
            Var("$LTSCALE"); P(40, h.LineTypeScale);
            Var("$CELTSCALE"); P(40, h.CurrentEntityLinetypeScale);
            Var("$MIRRTEXT"); P(70, h.MirrorText);
            Var("$TEXTSIZE"); P(40, h.TextHeightDefault);
            Var("$TEXTSTYLE"); P(7, h.CurrentTextStyleName);
            Var("$CLAYER"); P(8, h.CurrentLayerName);
            Var("$CELTYPE"); P(6, h.CurrentLineTypeName);
            Var("$CECOLOR"); P(62, h.CurrentEntityColor.IsTrueColor ? 256 : h.CurrentEntityColor.Index);
            Var("$CELWEIGHT"); P(370, (int)h.CurrentEntityLineWeight);
            Var("$THICKNESS"); P(40, h.ThicknessDefault);
            Var("$FILLETRAD"); P(40, h.FilletRadius);
            Var("$CHAMFERA"); P(40, h.ChamferDistance1);
            Var("$CHAMFERB"); P(40, h.ChamferDistance2);
            Var("$CHAMFERC"); P(40, h.ChamferLength);
            Var("$CHAMFERD"); P(40, h.ChamferAngle);
            Var("$ATTMODE"); P(70, (int)h.AttributeVisibility);
            Var("$ANGBASE"); P(50, h.AngleBase);
            Var("$ANGDIR"); P(70, (int)h.AngularDirection);
            Var("$INSUNITS"); P(70, (int)h.InsUnits);
            Var("$LUNITS"); P(70, (int)h.LinearUnitFormat);
            Var("$LUPREC"); P(70, h.LinearUnitPrecision);
            Var("$AUNITS"); P(70, (int)h.AngularUnit);
            Var("$AUPREC"); P(70, h.AngularUnitPrecision);
            Var("$UNITMODE"); P(70, h.UnitMode);
            Var("$PSLTSCALE"); P(70, (int)h.PaperSpaceLineTypeScaling);
            Var("$PLINEGEN"); P(70, h.PolylineLineTypeGeneration);
            Var("$PDMODE"); P(70, h.PointDisplayMode);
            Var("$PDSIZE"); P(40, h.PointDisplaySize);
            Var("$MEASUREMENT"); P(70, (int)h.MeasurementUnits);
            Var("$TILEMODE"); P(70, h.ShowModelSpace);
            Var("$TDCREATE"); P(40, ToJulian(h.CreateDateTime));
            Var("$TDUPDATE"); P(40, ToJulian(h.UpdateDateTime));
            Var("$TDINDWG"); P(40, h.TotalEditingTime.TotalDays);
            Var("$DIMSTYLE"); P(2, h.CurrentDimensionStyleName);
            Var("$DIMASSOC"); P(280, (int)h.DimensionAssociativity);
            Var("$DIMTXSTY"); P(7, h.DimensionTextStyleName);
            Var("$DIMLTYPE"); P(6, h.DimensionLineType);
            Var("$DIMLTEX1"); P(6, h.DimensionTex1);
            Var("$DIMLTEX2"); P(6, h.DimensionTex2);
            Var("$DIMALTMZF"); P(40, h.DimensionAltMzf);
            Var("$DIMALTMZS"); P(6, h.DimensionAltMzs);
            Var("$DIMMZF"); P(40, h.DimensionMzf);
            Var("$DIMMZS"); P(6, h.DimensionMzs);
            foreach (DimVar v in DimVar.All)
            {
                if (v.IsHandle) continue;
                Var("$" + v.Name);
                P(v.HeaderCode, v.Format(h.DimensionstyleOverrides));
            }
            int extras = 3 + doc.BlockRecords.SelectMany(b => b.Entities).Count(e => e is Polyline || e is Insert { Attributes.Count: > 0 });
            // The seed is raised by three for the empty VPORT, VIEW and UCS tables, plus one for
            // each SEQEND. For example, with a seed of 100 and two polylines, the value is 100 + 3
            // + 2 = 105, so handles from NewHandle stay below the written seed.
            Var("$HANDSEED"); H(5, h.HandleSeed + (ulong)extras);
            P(0, "ENDSEC");
        }

        private static double ToJulian(DateTime date) => date.Year <= 1 ? 0 : date.ToOADate() + 2415018.5;

        // ---------------------------------------------------------------- TABLES

        private void TableStart(string name, CadObject table, int count)
        {
            P(0, "TABLE"); P(2, name); H(5, table); H(330, 0);
            P(100, "AcDbSymbolTable"); P(70, count);
        }

        private void EntryStart(string type, TableEntry entry, string subclass, int handleCode = 5)
        {
            P(0, type); H(handleCode, entry); WriteOwnedData(entry); H(330, entry.Owner);
            P(100, "AcDbSymbolTableRecord"); P(100, subclass);
            P(2, entry.Name);
        }

        private void WriteTables()
        {
            P(0, "SECTION"); P(2, "TABLES");
            // The VPORT table is written with no entries and a handle taken from NewHandle, unlike
            // ACadSharp, which writes the document's viewport table records with their own
            // handles.
            P(0, "TABLE"); P(2, "VPORT"); H(5, NewHandle()); H(330, 0); P(100, "AcDbSymbolTable"); P(70, 0); P(0, "ENDTAB");

            TableStart("LTYPE", doc.LineTypes, doc.LineTypes.Count);
            foreach (LineType lt in doc.LineTypes)
            {
                EntryStart("LTYPE", lt, "AcDbLinetypeTableRecord");
                P(70, 0); P(3, lt.Description ?? string.Empty); P(72, 65);
                P(73, lt.Segments.Count); P(40, lt.PatternLength);
                foreach (LineType.Segment s in lt.Segments)
                {
                    P(49, s.Length); P(74, (int)s.Flags);
                    if (s.Flags.HasFlag(LineTypeShapeFlags.Text) || s.Flags.HasFlag(LineTypeShapeFlags.Shape))
                    {
                        P(75, s.ShapeNumber); H(340, s.Style); P(46, s.Scale); Deg(50, s.Rotation);
                        P(44, s.Offset.X); P(45, s.Offset.Y);
                        if (s.Flags.HasFlag(LineTypeShapeFlags.Text)) P(9, s.Text ?? string.Empty);
                    }
                }
                WriteXData(lt);
            }
            P(0, "ENDTAB");

            TableStart("LAYER", doc.Layers, doc.Layers.Count);
            foreach (Layer layer in doc.Layers)
            {
                EntryStart("LAYER", layer, "AcDbLayerTableRecord");
                P(70, (int)layer.Flags);
                int index = layer.Color.IsTrueColor ? 7 : layer.Color.Index;
                P(62, layer.IsOn ? index : -index);
                if (layer.Color.IsTrueColor) P(420, layer.Color.TrueColor);
                P(6, layer.LineType?.Name ?? LineType.ContinuousName);
                P(290, layer.PlotFlag);
                P(370, (int)layer.LineWeight);
                WriteXData(layer);
            }
            P(0, "ENDTAB");

            TableStart("STYLE", doc.TextStyles, doc.TextStyles.Count);
            foreach (TextStyle style in doc.TextStyles)
            {
                EntryStart("STYLE", style, "AcDbTextStyleTableRecord");
                P(70, (int)style.Flags); P(40, style.Height); P(41, style.Width); Deg(50, style.ObliqueAngle);
                P(71, (int)style.MirrorFlag); P(42, style.LastHeight); P(3, style.Filename ?? string.Empty); P(4, style.BigFontFilename ?? string.Empty);
                WriteXData(style);
            }
            P(0, "ENDTAB");

            // The VIEW and UCS tables are likewise written empty with new handles, while ACadSharp
            // writes the document's view and UCS records.
            P(0, "TABLE"); P(2, "VIEW"); H(5, NewHandle()); H(330, 0); P(100, "AcDbSymbolTable"); P(70, 0); P(0, "ENDTAB");
            P(0, "TABLE"); P(2, "UCS"); H(5, NewHandle()); H(330, 0); P(100, "AcDbSymbolTable"); P(70, 0); P(0, "ENDTAB");

            TableStart("APPID", doc.AppIds, doc.AppIds.Count);
            foreach (AppId app in doc.AppIds)
            {
                EntryStart("APPID", app, "AcDbRegAppTableRecord");
                P(70, 0);
            }
            P(0, "ENDTAB");

            TableStart("DIMSTYLE", doc.DimensionStyles, doc.DimensionStyles.Count);
            P(100, "AcDbDimStyleTable"); P(71, 0);
            foreach (DimensionStyle style in doc.DimensionStyles)
            {
                EntryStart("DIMSTYLE", style, "AcDbDimStyleTableRecord", 105);
                P(70, 0);
                foreach (DimVar v in DimVar.All)
                {
                    if (v.IsHandle) H(v.Code, v.Property.GetValue(style) as CadObject);
                    else P(v.Code, v.Format(style));
                }
                WriteXData(style);
            }
            P(0, "ENDTAB");

            TableStart("BLOCK_RECORD", doc.BlockRecords, doc.BlockRecords.Count);
            foreach (BlockRecord record in doc.BlockRecords)
            {
                EntryStart("BLOCK_RECORD", record, "AcDbBlockTableRecord");
                H(340, record.Layout); P(70, (int)record.Units); P(280, record.IsExplodable); P(281, record.CanScale);
                WriteXData(record);
            }
            P(0, "ENDTAB");
            P(0, "ENDSEC");
        }

        // ---------------------------------------------------------------- BLOCKS / ENTITIES

        private static bool IsLayoutSpace(BlockRecord record) =>
            string.Equals(record.Name, BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(record.Name, BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase);

        private void WriteBlocks()
        {
            P(0, "SECTION"); P(2, "BLOCKS");
            foreach (BlockRecord record in doc.BlockRecords)
            {
                Block block = record.BlockEntity;
                bool paper = record.Layout is not null && !string.Equals(record.Name, BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase);
                P(0, "BLOCK"); H(5, block); H(330, record); P(100, "AcDbEntity");
                if (paper) P(67, 1);
                P(8, block.Layer?.Name ?? Layer.DefaultName); P(100, "AcDbBlockBegin");
                P(2, record.Name); P(70, (int)block.Flags); Xyz(10, block.BasePoint); P(3, record.Name);
                P(1, block.XRefPath ?? string.Empty);
                if (!string.IsNullOrEmpty(block.Comments)) P(4, block.Comments);
                if (!IsLayoutSpace(record))
                    foreach (Entity entity in record.Entities) WriteEntity(entity, record, false);
                P(0, "ENDBLK"); H(5, record.BlockEnd); H(330, record); P(100, "AcDbEntity");
                if (paper) P(67, 1);
                P(8, block.Layer?.Name ?? Layer.DefaultName); P(100, "AcDbBlockEnd");
            }
            P(0, "ENDSEC");
        }

        private void WriteEntities()
        {
            P(0, "SECTION"); P(2, "ENTITIES");
            if (doc.ModelSpace is { } model)
                foreach (Entity entity in model.Entities) WriteEntity(entity, model, false);
            if (doc.PaperSpace is { } paper)
                foreach (Entity entity in paper.Entities) WriteEntity(entity, paper, true);
            P(0, "ENDSEC");
        }

        private void WriteOwnedData(CadObject obj)
        {
            if (obj.Reactors.Count > 0)
            {
                P(102, "{ACAD_REACTORS");
                foreach (CadObject r in obj.Reactors) H(330, r);
                P(102, "}");
            }
            if (obj.XDictionary is { } xd)
            {
                P(102, "{ACAD_XDICTIONARY"); H(360, xd); P(102, "}");
            }
        }

        private void EntityStart(string name, Entity e, CadObject owner, bool paper)
        {
            P(0, name); H(5, e); WriteOwnedData(e); H(330, owner); P(100, "AcDbEntity");
            if (paper) P(67, 1);
            P(8, e.Layer?.Name ?? Layer.DefaultName);
            if (e.LineType is not null) P(6, e.LineType.Name);
            if (!e.Color.IsByLayer) P(62, e.Color.IsTrueColor ? 256 : e.Color.Index);
            if (e.Color.IsTrueColor) P(420, e.Color.TrueColor);
            if (e.LineWeight != LineWeightType.ByLayer) P(370, (int)e.LineWeight);
            if (e.LineTypeScale != 1) P(48, e.LineTypeScale);
            if (e.IsInvisible) P(60, 1);
            if (!e.Transparency.IsByLayer) P(440, Transparency.ToAlphaValue(e.Transparency));
        }

        private void Normal(XYZ n)
        {
            if (n != XYZ.AxisZ) Xyz(210, n);
        }

        private void WriteText(TextEntity t, bool attribute)
        {
            P(100, "AcDbText");
            if (t.Thickness != 0) P(39, t.Thickness);
            Xyz(10, t.InsertPoint); P(40, t.Height); P(1, t.Value ?? string.Empty);
            Deg(50, t.Rotation); P(41, t.WidthFactor); Deg(51, t.ObliqueAngle);
            if (t.Style is not null) P(7, t.Style.Name);
            P(71, (int)t.Mirror); P(72, (int)t.HorizontalAlignment); Xyz(11, t.AlignmentPoint); Normal(t.Normal);
            if (!attribute)
            {
                P(100, "AcDbText"); P(73, (int)t.VerticalAlignment);
            }
        }

        private void WriteEntity(Entity e, CadObject owner, bool paper)
        {
            switch (e)
            {
                case Line l:
                    EntityStart("LINE", e, owner, paper); P(100, "AcDbLine");
                    if (l.Thickness != 0) P(39, l.Thickness);
                    Xyz(10, l.StartPoint); Xyz(11, l.EndPoint); Normal(l.Normal);
                    break;
                case Point pt:
                    EntityStart("POINT", e, owner, paper); P(100, "AcDbPoint");
                    Xyz(10, pt.Location); if (pt.Thickness != 0) P(39, pt.Thickness); Normal(pt.Normal); Deg(50, pt.Rotation);
                    break;
                case Arc a:
                    EntityStart("ARC", e, owner, paper); P(100, "AcDbCircle");
                    if (a.Thickness != 0) P(39, a.Thickness);
                    Xyz(10, a.Center); P(40, a.Radius); Normal(a.Normal);
                    P(100, "AcDbArc"); Deg(50, a.StartAngle); Deg(51, a.EndAngle);
                    break;
                case Circle c:
                    EntityStart("CIRCLE", e, owner, paper); P(100, "AcDbCircle");
                    if (c.Thickness != 0) P(39, c.Thickness);
                    Xyz(10, c.Center); P(40, c.Radius); Normal(c.Normal);
                    break;
                case Ellipse el:
                    EntityStart("ELLIPSE", e, owner, paper); P(100, "AcDbEllipse");
                    Xyz(10, el.Center); Xyz(11, el.MajorAxisEndPoint); Normal(el.Normal);
                    P(40, el.RadiusRatio); P(41, el.StartParameter); P(42, el.EndParameter);
                    break;
                case LwPolyline lw:
                    EntityStart("LWPOLYLINE", e, owner, paper); P(100, "AcDbPolyline");
                    P(90, lw.Vertices.Count); P(70, (int)lw.Flags); P(43, lw.ConstantWidth);
                    if (lw.Elevation != 0) P(38, lw.Elevation);
                    if (lw.Thickness != 0) P(39, lw.Thickness);
                    foreach (LwPolyline.Vertex v in lw.Vertices)
                    {
                        Xy(10, v.Location);
                        if (v.Id != 0) P(91, v.Id);
                        if (v.StartWidth != 0 || v.EndWidth != 0) { P(40, v.StartWidth); P(41, v.EndWidth); }
                        if (v.Bulge != 0) P(42, v.Bulge);
                    }
                    Normal(lw.Normal);
                    break;
                case Polyline pl:
                    EntityStart("POLYLINE", e, owner, paper);
                    P(100, pl is Polyline3D ? "AcDb3dPolyline" : "AcDb2dPolyline");
                    P(66, 1); Xyz(10, new XYZ(0, 0, pl.Elevation)); P(70, (int)pl.Flags);
                    if (pl.Thickness != 0) P(39, pl.Thickness);
                    if (pl.StartWidth != 0 || pl.EndWidth != 0) { P(40, pl.StartWidth); P(41, pl.EndWidth); }
                    Normal(pl.Normal);
                    foreach (Vertex v in pl.Vertices)
                    {
                        EntityStart("VERTEX", v, pl, paper); P(100, "AcDbVertex");
                        P(100, pl is Polyline3D ? "AcDb3dPolylineVertex" : "AcDb2dVertex");
                        Xyz(10, v.Location);
                        if (v.StartWidth != 0 || v.EndWidth != 0) { P(40, v.StartWidth); P(41, v.EndWidth); }
                        if (v.Bulge != 0) P(42, v.Bulge);
                        P(70, (int)v.Flags);
                    }
                    WriteSeqEnd(pl, paper);
                    break;
                case Spline sp:
                    EntityStart("SPLINE", e, owner, paper); P(100, "AcDbSpline");
                    Normal(sp.Normal);
                    bool rational = sp.IsRational || sp.Weights.Any(x => x != 1);
                    P(70, (sp.IsClosed ? 1 : 0) | (sp.IsPeriodic ? 2 : 0) | (rational ? 4 : 0) | 8);
                    P(71, sp.Degree); P(72, sp.Knots.Count); P(73, sp.ControlPoints.Count); P(74, sp.FitPoints.Count);
                    foreach (double k in sp.Knots) P(40, k);
                    if (rational) foreach (double wgt in sp.Weights) P(41, wgt);
                    foreach (XYZ c in sp.ControlPoints) Xyz(10, c);
                    foreach (XYZ f in sp.FitPoints) Xyz(11, f);
                    break;
                case Solid so:
                    EntityStart("SOLID", e, owner, paper); P(100, "AcDbTrace");
                    Xyz(10, so.FirstCorner); Xyz(11, so.SecondCorner); Xyz(12, so.ThirdCorner); Xyz(13, so.FourthCorner);
                    if (so.Thickness != 0) P(39, so.Thickness);
                    Normal(so.Normal);
                    break;
                case AttributeDefinition ad:
                    EntityStart("ATTDEF", e, owner, paper); WriteText(ad, true);
                    P(100, "AcDbAttributeDefinition"); P(3, ad.Prompt ?? string.Empty); P(2, ad.Tag ?? string.Empty);
                    P(70, (int)ad.Flags); P(74, (int)ad.VerticalAlignment); P(280, ad.IsLocked);
                    WriteAttributeMText(ad);
                    break;
                case AttributeEntity at:
                    EntityStart("ATTRIB", e, owner, paper); WriteText(at, true);
                    P(100, "AcDbAttribute"); P(2, at.Tag ?? string.Empty); P(70, (int)at.Flags);
                    P(74, (int)at.VerticalAlignment); P(280, at.IsLocked);
                    WriteAttributeMText(at);
                    break;
                case TextEntity t:
                    EntityStart("TEXT", e, owner, paper); WriteText(t, false);
                    break;
                case MText m:
                    EntityStart("MTEXT", e, owner, paper); WriteMTextBody(m);
                    break;
                case TableEntity:
                    Unsupported(e);
                    return;
                case Insert ins:
                    EntityStart("INSERT", e, owner, paper); P(100, "AcDbBlockReference");
                    if (ins.Attributes.Count > 0) P(66, 1);
                    P(2, ins.Block?.Name ?? string.Empty); Xyz(10, ins.InsertPoint);
                    P(41, ins.XScale); P(42, ins.YScale); P(43, ins.ZScale); Deg(50, ins.Rotation);
                    P(70, ins.ColumnCount); P(71, ins.RowCount); P(44, ins.ColumnSpacing); P(45, ins.RowSpacing);
                    Normal(ins.Normal);
                    if (ins.Attributes.Count > 0)
                    {
                        foreach (AttributeEntity a in ins.Attributes) WriteEntity(a, ins, paper);
                        WriteSeqEnd(ins, paper);
                    }
                    break;
                case Dimension d:
                    WriteDimension(d, owner, paper);
                    break;
                case Hatch ha:
                    WriteHatch(ha, owner, paper);
                    break;
                case Leader le:
                    EntityStart("LEADER", e, owner, paper); P(100, "AcDbLeader");
                    P(3, le.Style?.Name ?? DimensionStyle.DefaultName); P(71, le.ArrowHeadEnabled); P(72, (int)le.PathType);
                    P(73, (int)le.CreationType); P(74, (int)le.HookLineDirection); P(75, le.HasHookline);
                    P(40, le.TextHeight); P(41, le.TextWidth); P(76, le.Vertices.Count);
                    foreach (XYZ v in le.Vertices) Xyz(10, v);
                    if (le.AssociatedAnnotation is not null) H(340, le.AssociatedAnnotation);
                    Normal(le.Normal); Xyz(211, le.HorizontalDirection); Xyz(212, le.BlockOffset); Xyz(213, le.AnnotationOffset);
                    break;
                case Viewport vp:
                    EntityStart("VIEWPORT", e, owner, paper); P(100, "AcDbViewport");
                    Xyz(10, vp.Center); P(40, vp.Width); P(41, vp.Height); P(69, vp.Id);
                    Xy(12, vp.ViewCenter); Xyz(16, vp.ViewDirection); Xyz(17, vp.ViewTarget); P(45, vp.ViewHeight); Deg(51, vp.TwistAngle);
                    foreach (Layer frozen in vp.FrozenLayers) H(331, frozen);
                    P(90, (int)vp.Status);
                    if (vp.Boundary is not null) H(340, vp.Boundary);
                    break;
                case RasterImage img:
                    EntityStart("IMAGE", e, owner, paper); P(100, "AcDbRasterImage"); P(90, 0);
                    Xyz(10, img.InsertPoint); Xyz(11, img.UVector); Xyz(12, img.VVector); Xy(13, img.Size);
                    H(340, img.Definition); P(70, (int)img.Flags); P(280, img.ClippingState);
                    P(281, img.Brightness); P(282, img.Contrast); P(283, img.Fade);
                    P(71, (int)img.ClipType); P(91, img.ClipBoundaryVertices.Count);
                    foreach (XY v in img.ClipBoundaryVertices) Xy(14, v);
                    P(290, (int)img.ClipMode);
                    break;
                // Entity types without a case here are skipped and only reported through the
                // notification handler. No extended data is written for them, because this branch
                // returns before WriteXData.
                default:
                    Unsupported(e);
                    return;
            }
            WriteXData(e);
        }

        private void WriteAttributeMText(AttributeBase a)
        {
            if (a.MText is null) return;
            P(101, "Embedded Object");
            WriteMTextBody(a.MText, embedded: true);
        }

        private void WriteMTextBody(MText m, bool embedded = false)
        {
            if (!embedded) P(100, "AcDbMText");
            Xyz(10, m.InsertPoint); P(40, m.Height); P(41, m.RectangleWidth); P(46, m.RectangleHeight);
            P(71, (int)m.AttachmentPoint); P(72, (int)m.DrawingDirection);
            string text = m.Value ?? string.Empty;
            int i = 0;
            for (; text.Length - i > 250; i += 250) P(3, text.Substring(i, 250));
            P(1, text[i..]);
            if (m.Style is not null) P(7, m.Style.Name);
            Normal(m.Normal); Xyz(11, m.AlignmentPoint); P(50, m.Rotation);
            P(73, (int)m.LineSpacingStyle); P(44, m.LineSpacing);
            if (m.BackgroundFillFlags != BackgroundFillFlags.None)
            {
                P(90, (int)m.BackgroundFillFlags); P(63, m.BackgroundColor.IsTrueColor ? 256 : m.BackgroundColor.Index);
                if (m.BackgroundColor.IsTrueColor) P(421, m.BackgroundColor.TrueColor);
                P(45, m.BackgroundScale); P(441, Transparency.ToAlphaValue(m.BackgroundTransparency));
            }
            if (m.ColumnData.ColumnType != ColumnType.NoColumns)
            {
                P(75, (int)m.ColumnData.ColumnType); P(76, m.ColumnData.ColumnCount); P(78, m.ColumnData.FlowReversed);
                P(79, m.ColumnData.AutoHeight); P(48, m.ColumnData.Width); P(49, m.ColumnData.Gutter);
                foreach (double h in m.ColumnData.Heights) P(50, h);
            }
        }

        private void WriteSeqEnd(Entity owner, bool paper)
        {
            P(0, "SEQEND"); H(5, NewHandle()); H(330, owner); P(100, "AcDbEntity");
            if (paper) P(67, 1);
            P(8, owner.Layer?.Name ?? Layer.DefaultName);
        }

        private void Unsupported(Entity e) =>
            notify?.Invoke(this, new NotificationEventArgs($"Entity {e.ObjectName} ({e.Handle:X}) is not written to DXF.", NotificationType.NotImplemented));

        private void WriteDimension(Dimension d, CadObject owner, bool paper)
        {
            EntityStart("DIMENSION", d, owner, paper); P(100, "AcDbDimension");
            P(2, d.Block?.Name ?? string.Empty); Xyz(10, d.DefinitionPoint); Xyz(11, d.TextMiddlePoint);
            int type = d.DimensionTypeCode | 32 | (d.IsTextUserDefinedLocation ? 128 : 0);
            if (d is DimensionOrdinate { IsOrdinateTypeX: true }) type |= 64;
            P(70, type); P(71, (int)d.AttachmentPoint); P(72, (int)d.LineSpacingStyle); P(41, d.LineSpacingFactor);
            P(1, d.Text ?? string.Empty); Deg(53, d.TextRotation); Deg(51, d.HorizontalDirection);
            Normal(d.Normal); P(3, d.Style?.Name ?? DimensionStyle.DefaultName);
            switch (d)
            {
                case DimensionLinear lin:
                    P(100, "AcDbAlignedDimension"); Xyz(13, lin.FirstPoint); Xyz(14, lin.SecondPoint);
                    Deg(50, lin.Rotation); Deg(52, lin.ExtLineRotation); P(100, "AcDbRotatedDimension");
                    break;
                case DimensionAligned al:
                    P(100, "AcDbAlignedDimension"); Xyz(13, al.FirstPoint); Xyz(14, al.SecondPoint); Deg(52, al.ExtLineRotation);
                    break;
                case DimensionRadius r:
                    P(100, "AcDbRadialDimension"); Xyz(15, r.AngleVertex); P(40, r.LeaderLength);
                    break;
                case DimensionDiameter di:
                    P(100, "AcDbDiametricDimension"); Xyz(15, di.AngleVertex); P(40, di.LeaderLength);
                    break;
                case DimensionAngular2Line a2:
                    P(100, "AcDb2LineAngularDimension"); Xyz(13, a2.FirstPoint); Xyz(14, a2.SecondPoint);
                    Xyz(15, a2.AngleVertex); Xyz(16, a2.DimensionArc);
                    break;
                case DimensionAngular3Pt a3:
                    P(100, "AcDb3PointAngularDimension"); Xyz(13, a3.FirstPoint); Xyz(14, a3.SecondPoint); Xyz(15, a3.AngleVertex);
                    break;
                case DimensionOrdinate o:
                    P(100, "AcDbOrdinateDimension"); Xyz(13, o.FeatureLocation); Xyz(14, o.LeaderEndpoint);
                    break;
            }
            WriteXData(d);
        }

        private void WriteHatch(Hatch h, CadObject owner, bool paper)
        {
            EntityStart("HATCH", h, owner, paper); P(100, "AcDbHatch");
            Xyz(10, new XYZ(0, 0, h.Elevation)); Xyz(210, h.Normal);
            P(2, h.Pattern?.Name ?? "SOLID"); P(70, h.IsSolid); P(71, h.IsAssociative);
            P(91, h.Paths.Count);
            foreach (Hatch.BoundaryPath path in h.Paths)
            {
                var poly = path.Edges.OfType<Hatch.BoundaryPath.Polyline>().FirstOrDefault();
                P(92, (int)(path.Flags | (poly is not null ? BoundaryPathFlags.Polyline : 0)));
                if (poly is not null)
                {
                    P(72, poly.HasBulge); P(73, poly.IsClosed); P(93, poly.Vertices.Count);
                    foreach (XYZ v in poly.Vertices)
                    {
                        P(10, v.X); P(20, v.Y);
                        if (poly.HasBulge) P(42, v.Z);
                    }
                }
                else
                {
                    P(93, path.Edges.Count);
                    foreach (Hatch.BoundaryPath.Edge edge in path.Edges)
                    {
                        P(72, (int)edge.Type);
                        switch (edge)
                        {
                            case Hatch.BoundaryPath.Line l: Xy(10, l.Start); Xy(11, l.End); break;
                            case Hatch.BoundaryPath.Arc a:
                                Xy(10, a.Center); P(40, a.Radius); Deg(50, a.StartAngle); Deg(51, a.EndAngle); P(73, a.CounterClockWise);
                                break;
                            case Hatch.BoundaryPath.Ellipse el:
                                Xy(10, el.Center); Xy(11, el.MajorAxisEndPoint); P(40, el.RadiusRatio);
                                Deg(50, el.StartAngle); Deg(51, el.EndAngle); P(73, el.CounterClockWise);
                                break;
                            case Hatch.BoundaryPath.Spline s:
                                P(94, s.Degree); P(73, s.Rational); P(74, s.Periodic); P(95, s.Knots.Count); P(96, s.ControlPoints.Count);
                                foreach (double k in s.Knots) P(40, k);
                                foreach (XYZ c in s.ControlPoints)
                                {
                                    P(10, c.X); P(20, c.Y);
                                    if (s.Rational) P(42, c.Z);
                                }
                                P(97, s.FitPoints.Count);
                                foreach (XY f in s.FitPoints) Xy(11, f);
                                if (s.FitPoints.Count > 0) { Xy(12, s.StartTangent); Xy(13, s.EndTangent); }
                                break;
                        }
                    }
                }
                P(97, path.Entities.Count);
                foreach (Entity source in path.Entities) H(330, source);
            }
            P(75, (int)h.Style); P(76, (int)h.PatternType);
            if (!h.IsSolid)
            {
                Deg(52, h.PatternAngle); P(41, h.PatternScale); P(77, h.IsDouble);
                var lines = h.Pattern?.Lines ?? new List<HatchPattern.Line>();
                P(78, lines.Count);
                foreach (HatchPattern.Line l in lines)
                {
                    Deg(53, l.Angle); P(43, l.BasePoint.X); P(44, l.BasePoint.Y); P(45, l.Offset.X); P(46, l.Offset.Y);
                    P(79, l.DashLengths.Count);
                    foreach (double dash in l.DashLengths) P(49, dash);
                }
            }
            P(47, h.PixelSize); P(98, h.SeedPoints.Count);
            foreach (XY s in h.SeedPoints) Xy(10, s);
            if (h.GradientColor is { Enabled: true } g)
            {
                P(450, 1); P(451, 0); P(452, g.IsSingleColorGradient); P(453, g.Colors.Count); P(460, g.Angle); P(461, g.Shift);
                P(462, g.ColorTint);
                foreach (GradientColor c in g.Colors)
                {
                    P(463, c.Value); P(63, c.Color.IsTrueColor ? 256 : c.Color.Index);
                    if (c.Color.IsTrueColor) P(421, c.Color.TrueColor);
                }
                P(470, g.Name ?? string.Empty);
            }
            WriteXData(h);
        }

        private void WriteXData(CadObject obj)
        {
            foreach (var (app, data) in obj.ExtendedData)
            {
                P(1001, app.Name);
                foreach (ExtendedDataRecord r in data.Records)
                {
                    switch (r)
                    {
                        case ExtendedDataControlString c: P(1002, c.IsClosing ? "}" : "{"); break;
                        case ExtendedDataCoordinate c: Xyz(1010, c.Value); break;
                        case ExtendedDataBinaryChunk b: P(1004, Convert.ToHexString(b.Value)); break;
                        case IExtendedDataHandleReference href: H(r.Code, href.Value); break;
                        case ExtendedDataInteger16 i: P(1070, i.Value); break;
                        case ExtendedDataInteger32 i: P(1071, i.Value); break;
                        case ExtendedDataRecord<double> d: P(r.Code, d.Value); break;
                        case ExtendedDataString s: P(1000, s.Value); break;
                    }
                }
            }
        }

        // ---------------------------------------------------------------- OBJECTS

        private void WriteObjects()
        {
            P(0, "SECTION"); P(2, "OBJECTS");
            HashSet<CadObject> written = new(ReferenceEqualityComparer.Instance);
            WriteObject(doc.RootDictionary, written);
            // Extension dictionaries of tables, entries and entities.
            foreach (CadObject o in doc.AllObjects.ToList())
                if (o is not NonGraphicalObject && o.XDictionary is { } xd) WriteObject(xd, written);
            P(0, "ENDSEC");
        }

        private void ObjectStart(string name, NonGraphicalObject o)
        {
            P(0, name); H(5, o); WriteOwnedData(o); H(330, o.Owner);
        }

        private void WriteObject(NonGraphicalObject o, HashSet<CadObject> written)
        {
            if (!written.Add(o)) return;
            switch (o)
            {
                case CadDictionary d:
                    ObjectStart("DICTIONARY", d); P(100, "AcDbDictionary"); P(281, 1);
                    foreach (var (key, value) in d.Entries) { P(3, key); H(350, value); }
                    break;
                case XRecord x:
                    ObjectStart("XRECORD", x); P(100, "AcDbXrecord"); P(280, 1);
                    foreach (XRecord.Entry e in x.Entries) WriteGroupValue(e.Code, e.Value);
                    break;
                case Layout l:
                    ObjectStart("LAYOUT", l); WritePlotSettings(l);
                    P(100, "AcDbLayout"); P(1, l.Name); P(70, (int)l.LayoutFlags); P(71, l.TabOrder);
                    Xy(10, l.MinLimits); Xy(11, l.MaxLimits); Xyz(12, l.InsertionBasePoint); Xyz(14, l.MinExtents); Xyz(15, l.MaxExtents);
                    P(146, l.Elevation); H(330, l.AssociatedBlock);
                    break;
                case PlotSettings ps:
                    ObjectStart("PLOTSETTINGS", ps); WritePlotSettings(ps);
                    break;
                case Group g:
                    ObjectStart("GROUP", g); P(100, "AcDbGroup"); P(300, g.Description ?? string.Empty);
                    P(70, g.IsUnnamed); P(71, g.Selectable);
                    foreach (Entity e in g.Entities) H(340, e);
                    break;
                case ImageDefinition idf:
                    ObjectStart("IMAGEDEF", idf); P(100, "AcDbRasterImageDef"); P(90, 0); P(1, idf.FileName ?? string.Empty);
                    Xy(10, idf.Size); Xy(11, idf.DefaultSize); P(280, idf.IsLoaded); P(281, (int)idf.Units);
                    break;
                case RasterVariables rv:
                    ObjectStart("RASTERVARIABLES", rv); P(100, "AcDbRasterVariables"); P(90, rv.ClassVersion);
                    P(70, rv.IsDisplayFrameShown); P(71, (int)rv.DisplayQuality); P(72, (int)rv.Units);
                    break;
                case SortEntitiesTable st:
                    ObjectStart("SORTENTSTABLE", st); P(100, "AcDbSortentsTable"); H(330, st.BlockOwner);
                    foreach (SortEntitiesTable.Sorter s in st) { H(331, s.Entity); H(5, s.SortHandle); }
                    break;
                case MultiLeaderStyle ml:
                    ObjectStart("MLEADERSTYLE", ml); P(100, "AcDbMLeaderStyle"); H(342, ml.TextStyle); H(340, ml.LeaderLineType);
                    break;
                case TableStyle ts:
                    ObjectStart("TABLESTYLE", ts); P(100, "AcDbTableStyle"); P(3, ts.Name ?? string.Empty);
                    P(40, ts.HorizontalCellMargin); P(41, ts.VerticalCellMargin);
                    foreach (TableStyle.CellStyle cs in new[] { ts.DataCellStyle, ts.TitleCellStyle, ts.HeaderCellStyle })
                    {
                        H(7, cs.TextStyle); P(140, cs.TextHeight); P(170, (int)cs.CellAlignment);
                    }
                    break;
                // Object types without a case are reported and skipped. Their extended data,
                // extension dictionary and, for dictionaries, children are not written, because
                // this branch returns early.
                default:
                    notify?.Invoke(this, new NotificationEventArgs($"Object {o.ObjectName} ({o.Handle:X}) is not written to DXF.", NotificationType.NotImplemented));
                    return;
            }
            WriteXData(o);
            if (o.XDictionary is { } xd) WriteObject(xd, written);
            if (o is CadDictionary dict)
                foreach (NonGraphicalObject child in dict) WriteObject(child, written);
        }

        private void WriteGroupValue(int code, object value)
        {
            switch (value)
            {
                case string s: P(code, s); break;
                case double d: P(code, d); break;
                case float f: P(code, f); break;
                case bool b: P(code, b); break;
                case ulong h: H(code, h); break;
                case CadObject o: H(code, o); break;
                case XYZ p: Xyz(code, p); break;
                case XY p: Xy(code, p); break;
                case IConvertible c: P(code, Convert.ToString(c, CultureInfo.InvariantCulture)); break;
                default: P(code, value?.ToString() ?? string.Empty); break;
            }
        }

        private void WritePlotSettings(PlotSettings p)
        {
            P(100, "AcDbPlotSettings"); P(1, p.PageName ?? string.Empty); P(2, p.SystemPrinterName ?? string.Empty);
            P(4, p.PaperSize ?? string.Empty); P(6, p.PlotViewName ?? string.Empty);
            P(40, p.UnprintableMargins.Left); P(41, p.UnprintableMargins.Bottom); P(42, p.UnprintableMargins.Right); P(43, p.UnprintableMargins.Top);
            P(44, p.PaperWidth); P(45, p.PaperHeight); P(46, p.PlotOrigin.X); P(47, p.PlotOrigin.Y);
            P(48, p.WindowLowerLeft.X); P(49, p.WindowLowerLeft.Y); P(140, p.WindowUpperRight.X); P(141, p.WindowUpperRight.Y);
            P(142, p.NumeratorScale); P(143, p.DenominatorScale); P(70, (int)p.Flags); P(72, (int)p.PaperUnits);
            P(73, (int)p.PaperRotation); P(74, (int)p.PlotType); P(7, p.StyleSheet ?? string.Empty); P(75, p.StandardScale);
            P(147, p.ScaleFactor); P(148, p.PaperImageOrigin.X); P(149, p.PaperImageOrigin.Y);
        }
    }
}
