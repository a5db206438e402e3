// Stands in for ACadSharp.IO.DxfReader: reads an ASCII DXF file (R12 and later) into a document:
// header variables, the LTYPE/LAYER/STYLE/APPID/DIMSTYLE/BLOCK_RECORD tables, blocks, the entities
// this stand-in models and the OBJECTS section (dictionaries, xrecords, layouts, groups, image
// definitions, draw order). Other entities and objects are skipped with a notification. Binary DXF
// is refused with CadNotSupportedException.
using System.Globalization;
using System.Text;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Exceptions;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Types;
using ACadSharp.Types.Units;
using ACadSharp.XData;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// This stub has only static Read methods, whereas ACadSharp's DxfReader can also be created from a
/// stream or path and then read through its instance Read method.
/// </summary>
public static class DxfReader
{
    public static CadDocument Read(Stream stream, DxfReaderConfiguration configuration, NotificationEventHandler notification = null)
    {
        using MemoryStream copy = new();
        stream.CopyTo(copy);
        byte[] bytes = copy.ToArray();
        // A binary DXF file is refused here with CadNotSupportedException, unlike ACadSharp, which
        // reads binary DXF as well as ASCII.
        if (bytes.Length >= 22 && Encoding.ASCII.GetString(bytes, 0, 22).StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            throw new CadNotSupportedException("Binary DXF is not supported; save the drawing as ASCII DXF.");
        string text = new UTF8Encoding(false, false).GetString(bytes);
        return new Reader(text, configuration ?? new DxfReaderConfiguration(), notification).ReadDocument();
    }

    public static CadDocument Read(string path, NotificationEventHandler notification = null)
    {
        using FileStream stream = File.OpenRead(path);
        return Read(stream, new DxfReaderConfiguration(), notification);
    }

    private sealed class Reader
    {
        private readonly List<(int Code, string Value)> pairs = new();
        private readonly DxfReaderConfiguration config;
        private readonly NotificationEventHandler notify;
        /// <summary>First handle of the objects the reader's document starts with, far above any file's handles.</summary>
        private const ulong StartHandles = 0x7FFF_0000_0000;
        private readonly CadDocument doc = new(false, StartHandles);
        private readonly Dictionary<ulong, CadObject> byHandle = new();
        private readonly List<Action> deferred = new();
        private readonly List<(NonGraphicalObject Object, ulong Owner)> objects = new();
        private readonly List<(CadDictionary Dictionary, string Name, ulong Handle)> dictionaryEntries = new();
        private readonly Dictionary<string, BlockRecord> blocksByName = new(StringComparer.OrdinalIgnoreCase);
        private int pos;

        public Reader(string text, DxfReaderConfiguration configuration, NotificationEventHandler notification)
        {
            config = configuration;
            notify = notification;
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new FormatException($"Line {i + 1}: '{lines[i].Trim()}' is not a DXF group code.");
                pairs.Add((code, lines[i + 1].TrimEnd('\r')));
            }
        }

        private void Note(string message, NotificationType type = NotificationType.Warning) =>
            notify?.Invoke(this, new NotificationEventArgs(message, type));

        private bool More => pos < pairs.Count;
        private (int Code, string Value) Current => pairs[pos];
        private bool At(int code, string value) => More && Current.Code == code && Current.Value.Trim() == value;

        private static double D(string v) => double.Parse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        private static int I(string v) => (int)long.Parse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        private static ulong Hx(string v) => ulong.TryParse(v.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong h) ? h : 0;
        private static double Rad(string v) => D(v) * Math.PI / 180.0;

        private CadObject Find(ulong handle) => handle != 0 && byHandle.TryGetValue(handle, out CadObject o) ? o : null;

        private void Later(Action action) => deferred.Add(action);

        public CadDocument ReadDocument()
        {
            while (More)
            {
                if (At(0, "SECTION"))
                {
                    pos++;
                    string name = More && Current.Code == 2 ? Current.Value.Trim() : string.Empty;
                    pos++;
                    switch (name)
                    {
                        case "HEADER": ReadHeader(); break;
                        case "TABLES": ReadTables(); break;
                        case "BLOCKS": ReadBlocks(); break;
                        case "ENTITIES": ReadEntitiesSection(); break;
                        case "OBJECTS": ReadObjects(); break;
                        // CLASSES and every other section not named above are skipped, whereas
                        // ACadSharp reads the CLASSES section into the document's class
                        // collection.
                        default: SkipSection(); break;
                    }
                }
                else if (At(0, "EOF")) break;
                else pos++;
            }
            Finish();
            return doc;
        }

        private void SkipSection()
        {
            while (More && !At(0, "ENDSEC")) pos++;
            pos++;
        }

        // ---------------------------------------------------------------- HEADER

        private void ReadHeader()
        {
            var h = doc.Header;
            while (More && !At(0, "ENDSEC"))
            {
                if (Current.Code != 9) { pos++; continue; }
                string name = Current.Value.Trim();
                pos++;
                List<(int Code, string Value)> values = new();
                while (More && Current.Code != 9 && Current.Code != 0) { values.Add(Current); pos++; }
                if (values.Count == 0) continue;
                string v = values[0].Value;
                XYZ Pt() => new(Get(values, 10), Get(values, 20), Get(values, 30));
                try
                {
                    switch (name)
                    {
                        case "$ACADVER": h.Version = Enum.TryParse(v.Trim(), out ACadVersion ver) ? ver : ACadVersion.Unknown; break;
                        case "$DWGCODEPAGE": h.CodePage = v.Trim(); break;
                        case "$HANDSEED": h.HandleSeed = Hx(v); break;
                        case "$INSBASE": h.ModelSpaceInsertionBase = Pt(); break;
                        case "$EXTMIN": h.ModelSpaceExtMin = Pt(); break;
                        case "$EXTMAX": h.ModelSpaceExtMax = Pt(); break;
                        case "$LIMMIN": h.ModelSpaceLimitsMin = new XY(Get(values, 10), Get(values, 20)); break;
                        case "$LIMMAX": h.ModelSpaceLimitsMax = new XY(Get(values, 10), Get(values, 20)); break;
                        case "$LTSCALE": h.LineTypeScale = D(v); break;
                        case "$CELTSCALE": h.CurrentEntityLinetypeScale = D(v); break;
                        case "$MIRRTEXT": h.MirrorText = I(v) != 0; break;
                        case "$TEXTSIZE": h.TextHeightDefault = D(v); break;
                        case "$TEXTSTYLE": h.CurrentTextStyleName = v.Trim(); break;
                        case "$CLAYER": h.CurrentLayerName = v.Trim(); break;
                        case "$CELTYPE": h.CurrentLineTypeName = v.Trim(); break;
                        case "$CECOLOR": h.CurrentEntityColor = new Color((short)I(v)); break;
                        case "$CELWEIGHT": h.CurrentEntityLineWeight = (LineWeightType)I(v); break;
                        case "$THICKNESS": h.ThicknessDefault = D(v); break;
                        case "$FILLETRAD": h.FilletRadius = D(v); break;
                        case "$CHAMFERA": h.ChamferDistance1 = D(v); break;
                        case "$CHAMFERB": h.ChamferDistance2 = D(v); break;
                        case "$CHAMFERC": h.ChamferLength = D(v); break;
                        case "$CHAMFERD": h.ChamferAngle = D(v); break;
                        case "$ATTMODE": h.AttributeVisibility = (Header.AttributeVisibilityMode)I(v); break;
                        case "$ANGBASE": h.AngleBase = D(v); break;
                        case "$ANGDIR": h.AngularDirection = (AngularDirection)I(v); break;
                        case "$INSUNITS": h.InsUnits = (UnitsType)I(v); break;
                        case "$LUNITS": h.LinearUnitFormat = (LinearUnitFormat)I(v); break;
                        case "$LUPREC": h.LinearUnitPrecision = (short)I(v); break;
                        case "$AUNITS": h.AngularUnit = (AngularUnitFormat)I(v); break;
                        case "$AUPREC": h.AngularUnitPrecision = (short)I(v); break;
                        case "$UNITMODE": h.UnitMode = (short)I(v); break;
                        case "$PSLTSCALE": h.PaperSpaceLineTypeScaling = (Header.SpaceLineTypeScaling)I(v); break;
                        case "$PLINEGEN": h.PolylineLineTypeGeneration = I(v) != 0; break;
                        case "$PDMODE": h.PointDisplayMode = (short)I(v); break;
                        case "$PDSIZE": h.PointDisplaySize = D(v); break;
                        case "$MEASUREMENT": h.MeasurementUnits = (Header.MeasurementUnits)I(v); break;
                        case "$TILEMODE": h.ShowModelSpace = I(v) != 0; break;
                        case "$TDCREATE": h.CreateDateTime = FromJulian(D(v)); break;
                        case "$TDUPDATE": h.UpdateDateTime = FromJulian(D(v)); break;
                        case "$TDINDWG": h.TotalEditingTime = TimeSpan.FromDays(D(v)); break;
                        case "$DIMSTYLE": h.CurrentDimensionStyleName = v.Trim(); break;
                        case "$DIMASSOC": h.DimensionAssociativity = (DimensionAssociation)I(v); break;
                        case "$DIMTXSTY": h.DimensionTextStyleName = v.Trim(); break;
                        case "$DIMLTYPE": h.DimensionLineType = v.Trim(); break;
                        case "$DIMLTEX1": h.DimensionTex1 = v.Trim(); break;
                        case "$DIMLTEX2": h.DimensionTex2 = v.Trim(); break;
                        case "$DIMALTMZF": h.DimensionAltMzf = D(v); break;
                        case "$DIMALTMZS": h.DimensionAltMzs = v; break;
                        case "$DIMMZF": h.DimensionMzf = D(v); break;
                        case "$DIMMZS": h.DimensionMzs = v; break;
                        default:
                            if (DimVar.All.FirstOrDefault(d => "$" + d.Name == name && !d.IsHandle) is { } dim)
                                dim.Parse(h.DimensionstyleOverrides, v);
                            break;
                    }
                }
                catch (FormatException)
                {
                    Note($"Header variable {name} has an unreadable value '{v}'.");
                }
            }
            pos++;
        }

        private static double Get(List<(int Code, string Value)> values, int code)
        {
            foreach (var (c, v) in values) if (c == code) return D(v);
            return 0;
        }

        private static DateTime FromJulian(double julian) => julian <= 2415018.5 ? default : DateTime.FromOADate(julian - 2415018.5);

        // ---------------------------------------------------------------- reading one record

        /// <summary>The pairs of the record at the cursor (after its 0 code), up to the next 0 code.</summary>
        private List<(int Code, string Value)> Record()
        {
            pos++;
            List<(int, string)> list = new();
            while (More && Current.Code != 0) { list.Add(Current); pos++; }
            return list;
        }

        /// <summary>Handle, reactors, extension dictionary and extended data, common to every object.</summary>
        private ulong ReadCommon(CadObject obj, List<(int Code, string Value)> rec, int handleCode = 5)
        {
            ulong owner = 0;
            string group = null;
            for (int i = 0; i < rec.Count; i++)
            {
                var (code, value) = rec[i];
                if (code == 102) { group = value.Trim().StartsWith('{') ? value.Trim() : null; continue; }
                if (group == "{ACAD_REACTORS" && code == 330)
                {
                    ulong h = Hx(value);
                    Later(() => { if (Find(h) is { } r) obj.AddReactor(r); });
                    continue;
                }
                if (group == "{ACAD_XDICTIONARY" && code == 360)
                {
                    ulong h = Hx(value);
                    Later(() => { if (Find(h) is CadDictionary d) { obj.XDictionary = d; d.Owner = obj; } });
                    continue;
                }
                if (code == handleCode && obj.Handle == 0) { obj.Handle = Hx(value); byHandle[obj.Handle] = obj; }
                else if (code == 330 && owner == 0) owner = Hx(value);
                else if (code == 1001) { ReadXData(obj, rec, i); break; }
            }
            return owner;
        }

        private void ReadXData(CadObject obj, List<(int Code, string Value)> rec, int start)
        {
            string app = null;
            List<ExtendedDataRecord> records = null;
            void Flush()
            {
                if (app is null) return;
                string name = app;
                List<ExtendedDataRecord> list = records;
                Later(() =>
                {
                    if (!doc.AppIds.TryGetValue(name, out AppId id)) doc.AppIds.Add(id = new AppId(name));
                    obj.ExtendedData.Add(id, new ExtendedData(list));
                });
            }
            for (int i = start; i < rec.Count; i++)
            {
                var (code, v) = rec[i];
                switch (code)
                {
                    case 1001: Flush(); app = v.Trim(); records = new(); break;
                    case 1000: records?.Add(new ExtendedDataString(v)); break;
                    case 1002: records?.Add(new ExtendedDataControlString(v.Trim() == "}")); break;
                    case 1003: records?.Add(new ExtendedDataLayer(Hx(v))); break;
                    case 1004: records?.Add(new ExtendedDataBinaryChunk(Convert.FromHexString(v.Trim()))); break;
                    case 1005: records?.Add(new ExtendedDataHandle(Hx(v))); break;
                    case 1010:
                        double y = i + 1 < rec.Count && rec[i + 1].Code == 1020 ? D(rec[++i].Value) : 0;
                        double z = i + 1 < rec.Count && rec[i + 1].Code == 1030 ? D(rec[++i].Value) : 0;
                        records?.Add(new ExtendedDataCoordinate(new XYZ(D(v), y, z)));
                        break;
                    case 1040: records?.Add(new ExtendedDataReal(D(v))); break;
                    case 1041: records?.Add(new ExtendedDataDistance(D(v))); break;
                    case 1042: records?.Add(new ExtendedDataScale(D(v))); break;
                    case 1070: records?.Add(new ExtendedDataInteger16((short)I(v))); break;
                    case 1071: records?.Add(new ExtendedDataInteger32(I(v))); break;
                }
            }
            Flush();
        }

        /// <summary>The pairs before the extended data.</summary>
        private static IEnumerable<(int Code, string Value)> Body(List<(int Code, string Value)> rec) => rec.TakeWhile(p => p.Code != 1001);

        // ---------------------------------------------------------------- TABLES

        private void ReadTables()
        {
            while (More && !At(0, "ENDSEC"))
            {
                if (!At(0, "TABLE")) { pos++; continue; }
                var head = Record();
                string table = head.FirstOrDefault(p => p.Code == 2).Value?.Trim() ?? string.Empty;
                CadObject tableObject = table switch
                {
                    "LTYPE" => doc.LineTypes, "LAYER" => doc.Layers, "STYLE" => doc.TextStyles, "APPID" => doc.AppIds,
                    "DIMSTYLE" => doc.DimensionStyles, "BLOCK_RECORD" => doc.BlockRecords, _ => null,
                };
                if (tableObject is not null && head.FirstOrDefault(p => p.Code == 5).Value is { } th && Hx(th) is var tableHandle and not 0
                    && !byHandle.ContainsKey(tableHandle))
                {
                    doc.UnregisterObject(tableObject);
                    tableObject.Handle = tableHandle;
                    doc.RegisterObject(tableObject);
                    byHandle[tableHandle] = tableObject;
                }
                while (More && !At(0, "ENDTAB"))
                {
                    string type = Current.Value.Trim();
                    var rec = Record();
                    try
                    {
                        ReadTableEntry(type, rec);
                    }
                    catch (Exception error) when (config.Failsafe && error is FormatException or ArgumentException or OverflowException)
                    {
                        Note($"Table entry {type} could not be read: {error.Message}", NotificationType.Error);
                    }
                }
                pos++;
            }
            pos++;
        }

        private static string Name(List<(int Code, string Value)> rec) => rec.FirstOrDefault(p => p.Code == 2).Value?.Trim() ?? string.Empty;

        private void ReadTableEntry(string type, List<(int Code, string Value)> rec)
        {
            string name = Name(rec);
            // Entries of the VPORT, VIEW and UCS tables match no case below and are dropped,
            // whereas ACadSharp reads those tables into the document.
            switch (type)
            {
                case "LTYPE":
                {
                    LineType lt = new(name);
                    ReadCommon(lt, rec);
                    LineType.Segment seg = null;
                    foreach (var (c, v) in Body(rec))
                    {
                        switch (c)
                        {
                            case 3: lt.Description = v; break;
                            case 49: seg = new LineType.Segment { Length = D(v) }; lt.AddSegment(seg); break;
                            case 74 when seg is not null: seg.Flags = (LineTypeShapeFlags)I(v); break;
                            case 75 when seg is not null: seg.ShapeNumber = (short)I(v); break;
                            case 340 when seg is not null:
                                ulong h = Hx(v);
                                LineType.Segment target = seg;
                                Later(() => target.Style = Find(h) as TextStyle);
                                break;
                            case 46 when seg is not null: seg.Scale = D(v); break;
                            case 50 when seg is not null: seg.Rotation = Rad(v); break;
                            case 44 when seg is not null: seg.Offset = new XY(D(v), seg.Offset.Y); break;
                            case 45 when seg is not null: seg.Offset = new XY(seg.Offset.X, D(v)); break;
                            case 9 when seg is not null: seg.Text = v; break;
                        }
                    }
                    AddEntry(doc.LineTypes, lt);
                    break;
                }
                case "LAYER":
                {
                    Layer layer = new(name);
                    ReadCommon(layer, rec);
                    string lineType = null;
                    foreach (var (c, v) in Body(rec))
                    {
                        switch (c)
                        {
                            case 70: layer.Flags = (LayerFlags)I(v); break;
                            case 62:
                                int color = I(v);
                                layer.IsOn = color >= 0;
                                layer.Color = new Color((short)Math.Abs(color));
                                break;
                            case 420: layer.Color = Color.FromTrueColor(I(v)); break;
                            case 6: lineType = v.Trim(); break;
                            case 290: layer.PlotFlag = I(v) != 0; break;
                            case 370: layer.LineWeight = (LineWeightType)I(v); break;
                        }
                    }
                    if (lineType is not null) Later(() => layer.LineType = doc.LineTypes[lineType]);
                    AddEntry(doc.Layers, layer);
                    break;
                }
                case "STYLE":
                {
                    TextStyle style = new(name);
                    ReadCommon(style, rec);
                    foreach (var (c, v) in Body(rec))
                    {
                        switch (c)
                        {
                            case 70: style.Flags = (StyleFlags)I(v); break;
                            case 40: style.Height = D(v); break;
                            case 41: style.Width = D(v); break;
                            case 50: style.ObliqueAngle = Rad(v); break;
                            case 71: style.MirrorFlag = (TextMirrorFlag)I(v); break;
                            case 42: style.LastHeight = D(v); break;
                            case 3: style.Filename = v; break;
                            case 4: style.BigFontFilename = v; break;
                        }
                    }
                    // A shape file has no name; it is not a text style of the table.
                    if (name.Length == 0) { if (style.Handle != 0) byHandle[style.Handle] = style; break; }
                    AddEntry(doc.TextStyles, style);
                    break;
                }
                case "APPID":
                {
                    AppId app = new(name);
                    ReadCommon(app, rec);
                    AddEntry(doc.AppIds, app);
                    break;
                }
                case "DIMSTYLE":
                {
                    DimensionStyle style = new(name);
                    ReadCommon(style, rec, rec.Any(p => p.Code == 105) ? 105 : 5);
                    foreach (var (c, v) in Body(rec))
                    {
                        if (DimVar.All.FirstOrDefault(d => d.Code == c) is not { } dim) continue;
                        if (dim.IsHandle)
                        {
                            ulong h = Hx(v);
                            Later(() => { if (Find(h) is { } o && dim.Property.PropertyType.IsInstanceOfType(o)) dim.Property.SetValue(style, o); });
                        }
                        else if (c != 5 && c != 105)
                        {
                            try { dim.Parse(style, v); }
                            catch (FormatException) { Note($"Dimension style {name}: {dim.Name} '{v}' is unreadable."); }
                        }
                    }
                    AddEntry(doc.DimensionStyles, style);
                    break;
                }
                case "BLOCK_RECORD":
                {
                    BlockRecord record = new(name);
                    ReadCommon(record, rec);
                    foreach (var (c, v) in Body(rec))
                    {
                        switch (c)
                        {
                            case 70: record.Units = (UnitsType)I(v); break;
                            case 280: record.IsExplodable = I(v) != 0; break;
                            case 281: record.CanScale = I(v) != 0; break;
                        }
                    }
                    AddEntry(doc.BlockRecords, record);
                    blocksByName[name] = record;
                    break;
                }
            }
        }

        private void AddEntry<T>(Table<T> table, T entry) where T : TableEntry
        {
            if (table.Contains(entry.Name))
            {
                Note($"Duplicate table entry {entry.Name} was skipped.");
                return;
            }
            ulong handle = entry.Handle;
            table.Add(entry);
            if (handle != 0) byHandle[handle] = entry;
        }

        // ---------------------------------------------------------------- BLOCKS

        private BlockRecord RecordFor(string name)
        {
            if (blocksByName.TryGetValue(name, out BlockRecord record)) return record;
            record = doc.BlockRecords[name];
            if (record is null)
            {
                record = new BlockRecord(name);
                doc.BlockRecords.Add(record);
            }
            blocksByName[name] = record;
            return record;
        }

        private void ReadBlocks()
        {
            while (More && !At(0, "ENDSEC"))
            {
                if (!At(0, "BLOCK")) { pos++; continue; }
                var rec = Record();
                string name = Name(rec);
                BlockRecord record = RecordFor(name);
                Block block = record.BlockEntity;
                ulong blockHandle = 0;
                foreach (var (c, v) in Body(rec))
                {
                    switch (c)
                    {
                        case 5: blockHandle = Hx(v); break;
                        case 70: block.Flags = (BlockTypeFlags)I(v); break;
                        case 10: block.BasePoint = new XYZ(D(v), block.BasePoint.Y, block.BasePoint.Z); break;
                        case 20: block.BasePoint = new XYZ(block.BasePoint.X, D(v), block.BasePoint.Z); break;
                        case 30: block.BasePoint = new XYZ(block.BasePoint.X, block.BasePoint.Y, D(v)); break;
                        case 1: block.XRefPath = v; break;
                        case 4: block.Comments = v; break;
                        case 8: string layer = v.Trim(); Later(() => block.Layer = doc.Layers[layer]); break;
                    }
                }
                Rehandle(block, blockHandle);
                bool layoutSpace = string.Equals(name, BlockRecord.ModelSpaceName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, BlockRecord.PaperSpaceName, StringComparison.OrdinalIgnoreCase);
                while (More && !At(0, "ENDBLK") && !At(0, "ENDSEC"))
                {
                    if (ReadEntity() is { } entity)
                    {
                        // Entities of the two layout blocks belong in the ENTITIES section; R12 files may list them here too.
                        AddToRecord(layoutSpace && entity.Item2 ? doc.PaperSpace ?? record : record, entity.Item1);
                    }
                }
                if (At(0, "ENDBLK"))
                {
                    var end = Record();
                    if (end.FirstOrDefault(p => p.Code == 5).Value is { } eh) Rehandle(record.BlockEnd, Hx(eh));
                }
            }
            pos++;
        }

        /// <summary>Gives an object that is already in the document the handle the file gave it.</summary>
        private void Rehandle(CadObject obj, ulong handle)
        {
            if (handle == 0 || obj.Handle == handle || byHandle.ContainsKey(handle)) return;
            if (obj.Document is { } owner)
            {
                owner.UnregisterObject(obj);
                obj.Handle = handle;
                owner.RegisterObject(obj);
            }
            else obj.Handle = handle;
            byHandle[handle] = obj;
        }

        private void AddToRecord(BlockRecord record, Entity entity)
        {
            ulong handle = entity.Handle;
            record.Entities.Add(entity);
            if (handle != 0 && entity.Handle != handle) Note($"Handle {handle:X} was used twice; the entity got {entity.Handle:X}.");
        }

        // ---------------------------------------------------------------- ENTITIES

        private void ReadEntitiesSection()
        {
            EnsureLayoutBlocks();
            while (More && !At(0, "ENDSEC"))
            {
                if (ReadEntity() is { } entity)
                    AddToRecord(entity.Item2 ? doc.PaperSpace : doc.ModelSpace, entity.Item1);
            }
            pos++;
        }

        private void EnsureLayoutBlocks()
        {
            RecordFor(BlockRecord.ModelSpaceName);
            RecordFor(BlockRecord.PaperSpaceName);
        }

        /// <summary>Reads the entity at the cursor (with its VERTEX/ATTRIB children); null when its kind is not modelled.</summary>
        private (Entity, bool)? ReadEntity()
        {
            string type = Current.Value.Trim();
            var rec = Record();
            Entity entity;
            try
            {
                entity = Build(type, rec);
            }
            catch (Exception error) when (config.Failsafe && error is FormatException or ArgumentException or OverflowException or InvalidOperationException)
            {
                Note($"Entity {type} could not be read: {error.Message}", NotificationType.Error);
                SkipChildren();
                return null;
            }
            if (entity is null)
            {
                Note($"Entity {type} is not supported and was skipped.", NotificationType.NotSupported);
                SkipChildren();
                return null;
            }
            bool paper = rec.Any(p => p.Code == 67 && I(p.Value) == 1);
            ReadCommon(entity, rec);
            ReadEntityCommon(entity, rec);
            switch (entity)
            {
                case Polyline polyline:
                    while (At(0, "VERTEX"))
                    {
                        var vrec = Record();
                        Vertex vertex = polyline is Polyline3D ? new Vertex3D() : new Vertex2D();
                        ReadCommon(vertex, vrec);
                        ReadEntityCommon(vertex, vrec);
                        Pts pts = new(vrec);
                        vertex.Location = pts[10];
                        foreach (var (c, v) in Body(vrec))
                        {
                            switch (c)
                            {
                                case 40: vertex.StartWidth = D(v); break;
                                case 41: vertex.EndWidth = D(v); break;
                                case 42: vertex.Bulge = D(v); break;
                                case 70: vertex.Flags = (VertexFlags)I(v); break;
                            }
                        }
                        polyline.Vertices.Add(vertex);
                    }
                    if (At(0, "SEQEND")) Record();
                    break;
                case Insert insert when rec.Any(p => p.Code == 66 && I(p.Value) == 1) || At(0, "ATTRIB"):
                    while (At(0, "ATTRIB"))
                    {
                        var arec = Record();
                        AttributeEntity attribute = new();
                        ReadCommon(attribute, arec);
                        ReadEntityCommon(attribute, arec);
                        ReadText(attribute, arec);
                        insert.Attributes.Add(attribute);
                    }
                    if (At(0, "SEQEND")) Record();
                    break;
            }
            return (entity, paper);
        }

        private void SkipChildren()
        {
            while (At(0, "VERTEX") || At(0, "ATTRIB")) Record();
            if (At(0, "SEQEND")) Record();
        }

        private void ReadEntityCommon(Entity e, List<(int Code, string Value)> rec)
        {
            bool common = true;
            foreach (var (c, v) in Body(rec))
            {
                if (c == 100) { common = v.Trim() == "AcDbEntity"; continue; }
                if (!common) continue;
                switch (c)
                {
                    case 8: string layer = v.Trim(); Later(() => e.Layer = doc.Layers[layer] ?? AddLayer(layer)); break;
                    case 6: string lt = v.Trim(); Later(() => e.LineType = doc.LineTypes[lt]); break;
                    case 62: e.Color = new Color((short)I(v)); break;
                    case 420: e.Color = Color.FromTrueColor(I(v)); break;
                    case 370: e.LineWeight = (LineWeightType)I(v); break;
                    case 48: e.LineTypeScale = D(v); break;
                    case 60: e.IsInvisible = I(v) != 0; break;
                    case 440: e.Transparency = Transparency.FromAlphaValue(I(v)); break;
                }
            }
            if (!rec.Any(p => p.Code == 8)) Later(() => e.Layer = doc.Layers[Layer.DefaultName]);
        }

        private Layer AddLayer(string name)
        {
            Layer layer = new(name);
            doc.Layers.Add(layer);
            return layer;
        }

        /// <summary>Single points of a record by their X code (10, 11, ... 210...), taken from the pairs after AcDbEntity.</summary>
        private sealed class Pts
        {
            private readonly Dictionary<int, XYZ> points = new();

            public Pts(List<(int Code, string Value)> rec, int skipBefore = 0)
            {
                foreach (var (c, v) in Body(rec).Skip(skipBefore))
                {
                    int baseCode = c switch
                    {
                        >= 10 and <= 18 => c, >= 20 and <= 28 => c - 10, >= 30 and <= 38 => c - 20,
                        >= 210 and <= 213 => c, >= 220 and <= 223 => c - 10, >= 230 and <= 233 => c - 20,
                        _ => -1,
                    };
                    if (baseCode < 0) continue;
                    points.TryGetValue(baseCode, out XYZ p);
                    double d = D(v);
                    if (c == baseCode) p.X = d;
                    else if (c == baseCode + 10) p.Y = d;
                    else p.Z = d;
                    points[baseCode] = p;
                }
            }

            public XYZ this[int code] => points.TryGetValue(code, out XYZ p) ? p : XYZ.Zero;
            public bool Has(int code) => points.ContainsKey(code);
            public XYZ Normal => Has(210) ? this[210] : XYZ.AxisZ;
        }

        /// <summary>Repeated points (vertices, control points...) of one X code, in order.</summary>
        private static List<XYZ> Series(IEnumerable<(int Code, string Value)> pairs, int x)
        {
            List<XYZ> list = new();
            foreach (var (c, v) in pairs)
            {
                if (c == x) list.Add(new XYZ(D(v), 0, 0));
                else if (c == x + 10 && list.Count > 0) list[^1] = new XYZ(list[^1].X, D(v), list[^1].Z);
                else if (c == x + 20 && list.Count > 0) list[^1] = new XYZ(list[^1].X, list[^1].Y, D(v));
            }
            return list;
        }

        /// <summary>The pairs after the record's own subclass marker; all pairs when the file writes no markers.</summary>
        private static IEnumerable<(int Code, string Value)> Subclass(List<(int Code, string Value)> rec) =>
            Body(rec).Any(p => p.Code == 100 && p.Value.Trim() != "AcDbEntity")
                ? Body(rec).SkipWhile(p => !(p.Code == 100 && p.Value.Trim() != "AcDbEntity")).Skip(1)
                : Body(rec);

        private Entity Build(string type, List<(int Code, string Value)> rec)
        {
            Pts pts = new(rec);
            double Val(int code, double fallback = 0) => Body(rec).Where(p => p.Code == code).Select(p => D(p.Value)).DefaultIfEmpty(fallback).First();
            int Int(int code, int fallback = 0) => Body(rec).Where(p => p.Code == code).Select(p => I(p.Value)).DefaultIfEmpty(fallback).First();
            string Str(int code) => Body(rec).Where(p => p.Code == code).Select(p => p.Value).FirstOrDefault();
            switch (type)
            {
                case "LINE":
                    return new Line { StartPoint = pts[10], EndPoint = pts[11], Thickness = Val(39), Normal = pts.Normal };
                case "POINT":
                    return new Point { Location = pts[10], Thickness = Val(39), Normal = pts.Normal, Rotation = Val(50) * Math.PI / 180 };
                case "CIRCLE":
                    return new Circle { Center = pts[10], Radius = Val(40), Thickness = Val(39), Normal = pts.Normal };
                case "ARC":
                    return new Arc { Center = pts[10], Radius = Val(40), Thickness = Val(39), Normal = pts.Normal, StartAngle = Val(50) * Math.PI / 180, EndAngle = Val(51) * Math.PI / 180 };
                case "ELLIPSE":
                    return new Ellipse { Center = pts[10], MajorAxisEndPoint = pts[11], Normal = pts.Normal, RadiusRatio = Val(40, 1), StartParameter = Val(41), EndParameter = Val(42, 2 * Math.PI) };
                case "LWPOLYLINE":
                {
                    LwPolyline lw = new() { Flags = (LwPolylineFlags)Int(70), ConstantWidth = Val(43), Elevation = Val(38), Thickness = Val(39), Normal = pts.Normal };
                    foreach (var (c, v) in Subclass(rec))
                    {
                        switch (c)
                        {
                            case 10: lw.Vertices.Add(new LwPolyline.Vertex(D(v), 0)); break;
                            case 20 when lw.Vertices.Count > 0: lw.Vertices[^1].Location = new XY(lw.Vertices[^1].Location.X, D(v)); break;
                            case 40 when lw.Vertices.Count > 0: lw.Vertices[^1].StartWidth = D(v); break;
                            case 41 when lw.Vertices.Count > 0: lw.Vertices[^1].EndWidth = D(v); break;
                            case 42 when lw.Vertices.Count > 0: lw.Vertices[^1].Bulge = D(v); break;
                            case 91 when lw.Vertices.Count > 0: lw.Vertices[^1].Id = I(v); break;
                        }
                    }
                    return lw;
                }
                case "POLYLINE":
                {
                    PolylineFlags flags = (PolylineFlags)Int(70);
                    // Polygon meshes and polyface meshes give null here and are skipped with a
                    // notification, whereas ACadSharp reads them as mesh entities with their
                    // vertices and faces.
                    if (flags.HasFlag(PolylineFlags.PolygonMesh) || flags.HasFlag(PolylineFlags.PolyfaceMesh)) return null;
                    Polyline pl = flags.HasFlag(PolylineFlags.Polyline3D) ? new Polyline3D() : new Polyline2D();
                    pl.Flags = flags;
                    pl.Elevation = pts[10].Z;
                    pl.Thickness = Val(39);
                    pl.StartWidth = Val(40);
                    pl.EndWidth = Val(41);
                    pl.Normal = pts.Normal;
                    return pl;
                }
                case "SPLINE":
                {
                    int flags = Int(70);
                    Spline sp = new() { Degree = Int(71, 3), IsClosed = (flags & 1) != 0, IsPeriodic = (flags & 2) != 0, IsRational = (flags & 4) != 0, Normal = pts.Normal };
                    sp.Knots.AddRange(Body(rec).Where(p => p.Code == 40).Select(p => D(p.Value)));
                    sp.Weights.AddRange(Body(rec).Where(p => p.Code == 41).Select(p => D(p.Value)));
                    sp.ControlPoints.AddRange(Series(Body(rec), 10));
                    sp.FitPoints.AddRange(Series(Body(rec), 11));
                    if (sp.Weights.Count == 0) sp.Weights.AddRange(sp.ControlPoints.Select(_ => 1.0));
                    return sp;
                }
                case "SOLID":
                case "TRACE":
                    return new Solid { FirstCorner = pts[10], SecondCorner = pts[11], ThirdCorner = pts[12], FourthCorner = pts.Has(13) ? pts[13] : pts[12], Thickness = Val(39), Normal = pts.Normal };
                case "TEXT":
                {
                    TextEntity t = new();
                    ReadText(t, rec);
                    return t;
                }
                case "ATTDEF":
                {
                    AttributeDefinition ad = new() { Prompt = Str(3) ?? string.Empty };
                    ReadText(ad, rec);
                    return ad;
                }
                case "MTEXT":
                {
                    MText m = new();
                    ReadMText(m, Subclass(rec).ToList());
                    return m;
                }
                case "INSERT":
                {
                    string name = Str(2)?.Trim() ?? string.Empty;
                    Insert ins = new(null)
                    {
                        InsertPoint = pts[10], XScale = Val(41, 1), YScale = Val(42, 1), ZScale = Val(43, 1), Rotation = Val(50) * Math.PI / 180,
                        ColumnCount = Int(70, 1), RowCount = Int(71, 1), ColumnSpacing = Val(44), RowSpacing = Val(45), Normal = pts.Normal,
                    };
                    Later(() => ins.Block = doc.BlockRecords[name]);
                    return ins;
                }
                case "DIMENSION":
                    return ReadDimension(rec, pts);
                case "HATCH":
                    return ReadHatch(rec);
                case "LEADER":
                {
                    List<(int Code, string Value)> body = Subclass(rec).ToList();
                    Pts lp = new(rec);
                    Leader le = new()
                    {
                        ArrowHeadEnabled = Int(71, 1) != 0, PathType = (LeaderPathType)Int(72), CreationType = (LeaderCreationType)Int(73, 3),
                        HookLineDirection = (HookLineDirection)Int(74), HasHookline = Int(75) != 0, TextHeight = Val(40), TextWidth = Val(41),
                        Normal = lp.Normal, HorizontalDirection = lp.Has(211) ? lp[211] : new XYZ(1, 0, 0), BlockOffset = lp[212], AnnotationOffset = lp[213],
                    };
                    le.Vertices.AddRange(Series(body, 10));
                    string style = Str(3)?.Trim();
                    if (style is not null) Later(() => le.Style = doc.DimensionStyles[style]);
                    if (body.FirstOrDefault(p => p.Code == 340).Value is { } annotation)
                    {
                        ulong h = Hx(annotation);
                        Later(() => le.AssociatedAnnotation = Find(h) as Entity);
                    }
                    return le;
                }
                case "VIEWPORT":
                {
                    Viewport vp = new()
                    {
                        Center = pts[10], Width = Val(40), Height = Val(41), Id = (short)Int(69), ViewCenter = new XY(pts[12].X, pts[12].Y),
                        ViewDirection = pts.Has(16) ? pts[16] : XYZ.AxisZ, ViewTarget = pts[17], ViewHeight = Val(45), TwistAngle = Val(51) * Math.PI / 180,
                        Status = (ViewportFlags)Int(90),
                    };
                    foreach (var (c, v) in Body(rec))
                    {
                        if (c == 331) { ulong h = Hx(v); Later(() => { if (Find(h) is Layer l) vp.FrozenLayers.Add(l); }); }
                        if (c == 340) { ulong h = Hx(v); Later(() => vp.Boundary = Find(h) as Entity); }
                    }
                    return vp;
                }
                case "IMAGE":
                {
                    RasterImage img = new(null)
                    {
                        InsertPoint = pts[10], UVector = pts[11], VVector = pts[12], Size = new XY(pts[13].X, pts[13].Y), Flags = (ImageDisplayFlags)Int(70),
                        ClippingState = Int(280) != 0, Brightness = (byte)Int(281, 50), Contrast = (byte)Int(282, 50), Fade = (byte)Int(283),
                        ClipType = (ClipType)Int(71, 1), ClipMode = (ClipMode)Int(290),
                    };
                    img.ClipBoundaryVertices.AddRange(Series(Body(rec), 14).Select(p => new XY(p.X, p.Y)));
                    if (Str(340) is { } def) { ulong h = Hx(def); Later(() => img.Definition = Find(h) as ImageDefinition); }
                    return img;
                }
                default:
                    // Any entity type without a case above, such as 3DFACE, RAY, XLINE or MLINE,
                    // gives null and is skipped, whereas ACadSharp reads those types.
                    return null;
            }
        }

        private void ReadText(TextEntity t, List<(int Code, string Value)> rec)
        {
            Pts pts = new(rec);
            t.InsertPoint = pts[10];
            t.AlignmentPoint = pts.Has(11) ? pts[11] : pts[10];
            t.Normal = pts.Normal;
            int embedded = rec.FindIndex(p => p.Code == 101);
            var body = (embedded < 0 ? Body(rec) : rec.Take(embedded)).ToList();
            foreach (var (c, v) in body)
            {
                switch (c)
                {
                    case 1: t.Value = v; break;
                    case 39: t.Thickness = D(v); break;
                    case 40: t.Height = D(v); break;
                    case 50: t.Rotation = Rad(v); break;
                    case 41: t.WidthFactor = D(v); break;
                    case 51: t.ObliqueAngle = Rad(v); break;
                    case 7: string style = v.Trim(); Later(() => t.Style = doc.TextStyles[style]); break;
                    case 71: t.Mirror = (TextMirrorFlag)I(v); break;
                    case 72: t.HorizontalAlignment = (TextHorizontalAlignment)I(v); break;
                    case 73 when t is not AttributeBase: t.VerticalAlignment = (TextVerticalAlignmentType)I(v); break;
                    case 74 when t is AttributeBase: t.VerticalAlignment = (TextVerticalAlignmentType)I(v); break;
                }
            }
            if (t is AttributeBase a)
            {
                // The attribute's own subclass follows the text subclass; 2 is the tag, 70 the flags.
                var own = body.SkipWhile(p => !(p.Code == 100 && p.Value.Trim() is "AcDbAttribute" or "AcDbAttributeDefinition")).ToList();
                foreach (var (c, v) in own.Count > 0 ? own : body)
                {
                    switch (c)
                    {
                        case 2: a.Tag = v.Trim(); break;
                        case 70: a.Flags = (AttributeFlags)I(v); break;
                        case 280: a.IsLocked = I(v) != 0; break;
                        case 3 when a is AttributeDefinition d: d.Prompt = v; break;
                    }
                }
                if (embedded >= 0)
                {
                    a.MText = new MText();
                    ReadMText(a.MText, rec.Skip(embedded + 1).TakeWhile(p => p.Code != 1001).ToList());
                    a.AttributeType = AttributeType.MultiLine;
                }
            }
        }

        private void ReadMText(MText m, List<(int Code, string Value)> body)
        {
            StringBuilder text = new();
            string last = null;
            bool columns = false;
            XYZ insert = default, dir = new(1, 0, 0), normal = XYZ.AxisZ;
            foreach (var (c, v) in body)
            {
                switch (c)
                {
                    case 10: insert.X = D(v); break;
                    case 20: insert.Y = D(v); break;
                    case 30: insert.Z = D(v); break;
                    case 11: dir.X = D(v); break;
                    case 21: dir.Y = D(v); break;
                    case 31: dir.Z = D(v); break;
                    case 210: normal.X = D(v); break;
                    case 220: normal.Y = D(v); break;
                    case 230: normal.Z = D(v); break;
                    case 40: m.Height = D(v); break;
                    case 41: m.RectangleWidth = D(v); break;
                    case 46: m.RectangleHeight = D(v); break;
                    case 71: m.AttachmentPoint = (AttachmentPointType)I(v); break;
                    case 72: m.DrawingDirection = (DrawingDirectionType)I(v); break;
                    case 3: text.Append(v); break;
                    case 1: last = v; break;
                    case 7: string style = v.Trim(); Later(() => m.Style = doc.TextStyles[style]); break;
                    case 50 when !columns: m.Rotation = D(v); break;
                    case 50: m.ColumnData.Heights.Add(D(v)); break;
                    case 73: m.LineSpacingStyle = (LineSpacingStyleType)I(v); break;
                    case 44: m.LineSpacing = D(v); break;
                    case 90: m.BackgroundFillFlags = (BackgroundFillFlags)I(v); break;
                    case 63: m.BackgroundColor = new Color((short)I(v)); break;
                    case 421: m.BackgroundColor = Color.FromTrueColor(I(v)); break;
                    case 45: m.BackgroundScale = D(v); break;
                    case 441: m.BackgroundTransparency = Transparency.FromAlphaValue(I(v)); break;
                    case 75: m.ColumnData.ColumnType = (ColumnType)I(v); columns = true; break;
                    case 76: m.ColumnData.ColumnCount = I(v); columns = true; break;
                    case 78: m.ColumnData.FlowReversed = I(v) != 0; break;
                    case 79: m.ColumnData.AutoHeight = I(v) != 0; break;
                    case 48: m.ColumnData.Width = D(v); break;
                    case 49: m.ColumnData.Gutter = D(v); break;
                }
            }
            m.Value = text.Append(last ?? string.Empty).ToString();
            m.InsertPoint = insert;
            m.AlignmentPoint = dir;
            m.Normal = normal;
        }

        private Entity ReadDimension(List<(int Code, string Value)> rec, Pts pts)
        {
            List<(int Code, string Value)> body = Body(rec).ToList();
            double Val(int code) => body.Where(p => p.Code == code).Select(p => D(p.Value)).DefaultIfEmpty(0).First();
            int type = body.Where(p => p.Code == 70).Select(p => I(p.Value)).DefaultIfEmpty(0).First();
            bool rotated = body.Any(p => p.Code == 100 && p.Value.Trim() == "AcDbRotatedDimension") || (type & 15) == 0;
            Dimension d = (type & 15) switch
            {
                0 when rotated => new DimensionLinear { FirstPoint = pts[13], SecondPoint = pts[14], Rotation = Val(50) * Math.PI / 180, ExtLineRotation = Val(52) * Math.PI / 180 },
                0 or 1 => new DimensionAligned { FirstPoint = pts[13], SecondPoint = pts[14], ExtLineRotation = Val(52) * Math.PI / 180 },
                2 => new DimensionAngular2Line { FirstPoint = pts[13], SecondPoint = pts[14], AngleVertex = pts[15], DimensionArc = pts[16] },
                3 => new DimensionDiameter { AngleVertex = pts[15], LeaderLength = Val(40) },
                4 => new DimensionRadius { AngleVertex = pts[15], LeaderLength = Val(40) },
                5 => new DimensionAngular3Pt { FirstPoint = pts[13], SecondPoint = pts[14], AngleVertex = pts[15] },
                6 => new DimensionOrdinate { FeatureLocation = pts[13], LeaderEndpoint = pts[14], IsOrdinateTypeX = (type & 64) != 0 },
                _ => null,
            };
            if (d is null) return null;
            d.DefinitionPoint = pts[10];
            d.TextMiddlePoint = pts[11];
            d.Normal = pts.Normal;
            d.IsTextUserDefinedLocation = (type & 128) != 0;
            foreach (var (c, v) in body)
            {
                switch (c)
                {
                    case 1: d.Text = v; break;
                    case 53: d.TextRotation = Rad(v); break;
                    case 51: d.HorizontalDirection = Rad(v); break;
                    case 71: d.AttachmentPoint = (AttachmentPointType)I(v); break;
                    case 72: d.LineSpacingStyle = (LineSpacingStyleType)I(v); break;
                    case 41: d.LineSpacingFactor = D(v); break;
                    case 2: string block = v.Trim(); Later(() => d.Block = doc.BlockRecords[block]); break;
                    case 3: string style = v.Trim(); Later(() => d.Style = doc.DimensionStyles[style]); break;
                }
            }
            return d;
        }

        private Entity ReadHatch(List<(int Code, string Value)> rec)
        {
            List<(int Code, string Value)> body = Subclass(rec).ToList();
            Hatch h = new() { Pattern = null, GradientColor = new HatchGradientPattern() };
            int i = 0;
            (int Code, string Value) Next() => body[i++];
            bool Peek(int code) => i < body.Count && body[i].Code == code;
            double Dv(int code) => Peek(code) ? D(Next().Value) : 0;
            XY Xy(int code) => new(Dv(code), Dv(code + 10));
            XYZ normal = XYZ.AxisZ;
            HatchPattern.Line patternLine = null;
            GradientColor stop = null;
            while (i < body.Count)
            {
                var (c, v) = Next();
                switch (c)
                {
                    case 30: h.Elevation = D(v); break;
                    case 210: normal.X = D(v); break;
                    case 220: normal.Y = D(v); break;
                    case 230: normal.Z = D(v); break;
                    case 2: h.Pattern = new HatchPattern(v.Trim()); break;
                    case 70: h.IsSolid = I(v) != 0; break;
                    case 71: h.IsAssociative = I(v) != 0; break;
                    case 91:
                        int paths = I(v);
                        for (int p = 0; p < paths && i < body.Count; p++)
                        {
                            Hatch.BoundaryPath path = new();
                            while (i < body.Count && !Peek(92)) i++;
                            if (i >= body.Count) break;
                            path.Flags = (BoundaryPathFlags)I(Next().Value);
                            if (path.Flags.HasFlag(BoundaryPathFlags.Polyline))
                            {
                                Hatch.BoundaryPath.Polyline poly = new() { HasBulge = Peek(72) && I(Next().Value) != 0 };
                                poly.IsClosed = !Peek(73) || I(Next().Value) != 0;
                                int count = Peek(93) ? I(Next().Value) : 0;
                                for (int k = 0; k < count; k++)
                                {
                                    XY xy = Xy(10);
                                    poly.Vertices.Add(new XYZ(xy.X, xy.Y, Peek(42) ? D(Next().Value) : 0));
                                }
                                path.Edges.Add(poly);
                            }
                            else
                            {
                                int edges = Peek(93) ? I(Next().Value) : 0;
                                for (int k = 0; k < edges && Peek(72); k++)
                                {
                                    switch (I(Next().Value))
                                    {
                                        case 1: path.Edges.Add(new Hatch.BoundaryPath.Line { Start = Xy(10), End = Xy(11) }); break;
                                        case 2:
                                            path.Edges.Add(new Hatch.BoundaryPath.Arc { Center = Xy(10), Radius = Dv(40), StartAngle = Dv(50) * Math.PI / 180, EndAngle = Dv(51) * Math.PI / 180, CounterClockWise = !Peek(73) || I(Next().Value) != 0 });
                                            break;
                                        case 3:
                                            path.Edges.Add(new Hatch.BoundaryPath.Ellipse { Center = Xy(10), MajorAxisEndPoint = Xy(11), RadiusRatio = Dv(40), StartAngle = Dv(50) * Math.PI / 180, EndAngle = Dv(51) * Math.PI / 180, CounterClockWise = !Peek(73) || I(Next().Value) != 0 });
                                            break;
                                        case 4:
                                            Hatch.BoundaryPath.Spline s = new() { Degree = (int)Dv(94) };
                                            s.Rational = Peek(73) && I(Next().Value) != 0;
                                            s.Periodic = Peek(74) && I(Next().Value) != 0;
                                            int knots = Peek(95) ? I(Next().Value) : 0, ctrl = Peek(96) ? I(Next().Value) : 0;
                                            for (int q = 0; q < knots; q++) s.Knots.Add(Dv(40));
                                            for (int q = 0; q < ctrl; q++)
                                            {
                                                XY cp = Xy(10);
                                                s.ControlPoints.Add(new XYZ(cp.X, cp.Y, Peek(42) ? D(Next().Value) : 1));
                                            }
                                            int fit = Peek(97) ? I(Next().Value) : 0;
                                            for (int q = 0; q < fit; q++) s.FitPoints.Add(Xy(11));
                                            if (fit > 0) { s.StartTangent = Xy(12); s.EndTangent = Xy(13); }
                                            path.Edges.Add(s);
                                            break;
                                    }
                                }
                            }
                            int sources = Peek(97) ? I(Next().Value) : 0;
                            for (int k = 0; k < sources && Peek(330); k++)
                            {
                                ulong handle = Hx(Next().Value);
                                Hatch.BoundaryPath target = path;
                                Later(() => { if (Find(handle) is Entity e) target.Entities.Add(e); });
                            }
                            h.Paths.Add(path);
                        }
                        break;
                    case 75: h.Style = (HatchStyleType)I(v); break;
                    case 76: h.PatternType = (HatchPatternType)I(v); break;
                    case 52: h.PatternAngle = Rad(v); break;
                    case 41: h.PatternScale = D(v); break;
                    case 77: h.IsDouble = I(v) != 0; break;
                    case 53:
                        patternLine = new HatchPattern.Line { Angle = Rad(v) };
                        (h.Pattern ??= new HatchPattern(string.Empty)).Lines.Add(patternLine);
                        break;
                    case 43 when patternLine is not null: patternLine.BasePoint = new XY(D(v), patternLine.BasePoint.Y); break;
                    case 44 when patternLine is not null: patternLine.BasePoint = new XY(patternLine.BasePoint.X, D(v)); break;
                    case 45 when patternLine is not null: patternLine.Offset = new XY(D(v), patternLine.Offset.Y); break;
                    case 46 when patternLine is not null: patternLine.Offset = new XY(patternLine.Offset.X, D(v)); break;
                    case 49 when patternLine is not null: patternLine.DashLengths.Add(D(v)); break;
                    case 47: h.PixelSize = D(v); break;
                    case 98:
                        int seeds = I(v);
                        for (int k = 0; k < seeds && Peek(10); k++) h.SeedPoints.Add(Xy(10));
                        break;
                    case 450: h.GradientColor.Enabled = I(v) != 0; break;
                    case 452: h.GradientColor.IsSingleColorGradient = I(v) != 0; break;
                    case 460: h.GradientColor.Angle = D(v); break;
                    case 461: h.GradientColor.Shift = D(v); break;
                    case 462: h.GradientColor.ColorTint = D(v); break;
                    case 463: stop = new GradientColor { Value = D(v) }; h.GradientColor.Colors.Add(stop); break;
                    case 63 when stop is not null: stop.Color = new Color((short)I(v)); break;
                    case 421 when stop is not null: stop.Color = Color.FromTrueColor(I(v)); break;
                    case 470: h.GradientColor.Name = v.Trim(); break;
                }
            }
            h.Normal = normal;
            h.Pattern ??= HatchPattern.Solid;
            return h;
        }

        // ---------------------------------------------------------------- OBJECTS

        private void ReadObjects()
        {
            while (More && !At(0, "ENDSEC"))
            {
                string type = Current.Value.Trim();
                var rec = Record();
                NonGraphicalObject obj;
                try
                {
                    obj = BuildObject(type, rec);
                }
                catch (Exception error) when (config.Failsafe && error is FormatException or ArgumentException or OverflowException)
                {
                    Note($"Object {type} could not be read: {error.Message}", NotificationType.Error);
                    continue;
                }
                if (obj is null)
                {
                    Note($"Object {type} is not supported and was skipped.", NotificationType.NotSupported);
                    continue;
                }
                ulong owner = ReadCommon(obj, rec);
                objects.Add((obj, owner));
            }
            pos++;
        }

        private NonGraphicalObject BuildObject(string type, List<(int Code, string Value)> rec)
        {
            var body = Subclass(rec).ToList();
            double Val(int code, double fallback = 0) => body.Where(p => p.Code == code).Select(p => D(p.Value)).DefaultIfEmpty(fallback).First();
            int Int(int code, int fallback = 0) => body.Where(p => p.Code == code).Select(p => I(p.Value)).DefaultIfEmpty(fallback).First();
            string Str(int code) => body.Where(p => p.Code == code).Select(p => p.Value).FirstOrDefault() ?? string.Empty;
            switch (type)
            {
                case "DICTIONARY":
                case "ACDBDICTIONARYWDFLT":
                {
                    CadDictionary d = new();
                    string key = null;
                    foreach (var (c, v) in body)
                    {
                        if (c == 3) key = v;
                        else if ((c == 350 || c == 360) && key is not null) { dictionaryEntries.Add((d, key, Hx(v))); key = null; }
                    }
                    return d;
                }
                case "XRECORD":
                {
                    XRecord x = new();
                    foreach (var (c, v) in body.SkipWhile(p => p.Code == 280).Where(p => p.Code != 1001))
                        x.CreateEntry(c, XRecordValue(c, v));
                    return x;
                }
                case "LAYOUT":
                case "PLOTSETTINGS":
                {
                    PlotSettings p = type == "LAYOUT" ? new Layout() : new PlotSettings();
                    var settings = body.TakeWhile(q => !(q.Code == 100 && q.Value.Trim() == "AcDbLayout")).ToList();
                    double S(int code, double fallback = 0) => settings.Where(q => q.Code == code).Select(q => D(q.Value)).DefaultIfEmpty(fallback).First();
                    int SI(int code) => settings.Where(q => q.Code == code).Select(q => I(q.Value)).DefaultIfEmpty(0).First();
                    string SS(int code) => settings.Where(q => q.Code == code).Select(q => q.Value).FirstOrDefault() ?? string.Empty;
                    p.PageName = SS(1); p.SystemPrinterName = SS(2); p.PaperSize = SS(4); p.PlotViewName = SS(6);
                    p.UnprintableMargins = new PaperMargin { Left = S(40), Bottom = S(41), Right = S(42), Top = S(43) };
                    p.PaperWidth = S(44); p.PaperHeight = S(45); p.PlotOrigin = new XY(S(46), S(47));
                    p.WindowLowerLeft = new XY(S(48), S(49)); p.WindowUpperRight = new XY(S(140), S(141));
                    p.NumeratorScale = S(142, 1); p.DenominatorScale = S(143, 1); p.Flags = (PlotFlags)SI(70);
                    p.PaperUnits = (PlotPaperUnits)SI(72); p.PaperRotation = (PlotRotation)SI(73); p.PlotType = (PlotType)SI(74);
                    p.StyleSheet = SS(7); p.StandardScale = (short)SI(75); p.ScaleFactor = S(147, 1); p.PaperImageOrigin = new XY(S(148), S(149));
                    if (p is Layout l)
                    {
                        var own = body.Skip(settings.Count + 1).ToList();
                        Pts lp = new(own.Select(q => q).ToList());
                        l.Name = own.Where(q => q.Code == 1).Select(q => q.Value).FirstOrDefault() ?? string.Empty;
                        l.LayoutFlags = (LayoutFlags)own.Where(q => q.Code == 70).Select(q => I(q.Value)).DefaultIfEmpty(0).First();
                        l.TabOrder = own.Where(q => q.Code == 71).Select(q => I(q.Value)).DefaultIfEmpty(0).First();
                        l.MinLimits = new XY(lp[10].X, lp[10].Y); l.MaxLimits = new XY(lp[11].X, lp[11].Y);
                        l.InsertionBasePoint = lp[12]; l.MinExtents = lp[14]; l.MaxExtents = lp[15];
                        if (own.FirstOrDefault(q => q.Code == 330).Value is { } block)
                        {
                            ulong h = Hx(block);
                            Later(() =>
                            {
                                if (Find(h) is BlockRecord r) { l.AssociatedBlock = r; r.Layout = l; }
                            });
                        }
                    }
                    else p.Name = p.PageName;
                    return p;
                }
                case "GROUP":
                {
                    Group g = new() { Description = Str(300), IsUnnamed = Int(70) != 0, Selectable = Int(71, 1) != 0 };
                    foreach (var (c, v) in body.Where(p => p.Code == 340))
                    {
                        ulong h = Hx(v);
                        Later(() => { if (Find(h) is Entity e) g.Entities.Add(e); });
                    }
                    return g;
                }
                case "IMAGEDEF":
                {
                    Pts p = new(body.ToList());
                    return new ImageDefinition { FileName = Str(1), Size = new XY(p[10].X, p[10].Y), DefaultSize = new XY(p[11].X, p[11].Y), IsLoaded = Int(280, 1) != 0, Units = (ImageUnits)Int(281) };
                }
                case "RASTERVARIABLES":
                    return new RasterVariables { ClassVersion = Int(90), IsDisplayFrameShown = Int(70, 1) != 0, DisplayQuality = (ImageDisplayQuality)Int(71, 1), Units = (ImageUnits)Int(72) };
                case "SORTENTSTABLE":
                {
                    SortEntitiesTable st = new();
                    ulong blockHandle = body.Where(p => p.Code == 330).Select(p => Hx(p.Value)).FirstOrDefault();
                    List<(ulong Entity, ulong Sort)> sorts = new();
                    ulong pending = 0;
                    foreach (var (c, v) in body)
                    {
                        if (c == 331) pending = Hx(v);
                        else if (c == 5 && pending != 0) { sorts.Add((pending, Hx(v))); pending = 0; }
                    }
                    Later(() =>
                    {
                        st.BlockOwner = Find(blockHandle) as BlockRecord;
                        foreach (var (e, s) in sorts) if (Find(e) is Entity entity) st.Add(entity, s);
                    });
                    // The sort handles use group 5 too; only the first 5 (before the subclass) is the table's own handle.
                    return st;
                }
                case "MLEADERSTYLE":
                {
                    MultiLeaderStyle ml = new();
                    if (body.FirstOrDefault(p => p.Code == 342).Value is { } ts) { ulong h = Hx(ts); Later(() => ml.TextStyle = Find(h) as TextStyle); }
                    if (body.FirstOrDefault(p => p.Code == 340).Value is { } lt) { ulong h = Hx(lt); Later(() => ml.LeaderLineType = Find(h) as LineType); }
                    return ml;
                }
                case "TABLESTYLE":
                {
                    TableStyle ts = new() { HorizontalCellMargin = Val(40, 0.06), VerticalCellMargin = Val(41, 0.06) };
                    TableStyle.CellStyle[] cells = [ts.DataCellStyle, ts.TitleCellStyle, ts.HeaderCellStyle];
                    int index = -1;
                    foreach (var (c, v) in body)
                    {
                        if (c == 7) { index++; if (index < 3) { var cell = cells[index]; ulong h = Hx(v); Later(() => cell.TextStyle = Find(h) as TextStyle); } }
                        else if (c == 140 && index is >= 0 and < 3) cells[index].TextHeight = D(v);
                        else if (c == 170 && index is >= 0 and < 3) { cells[index].CellAlignment = (TableStyle.CellAlignmentType)I(v); cells[index].Alignment = I(v); }
                    }
                    return ts;
                }
                default:
                    // Object types without a case above, such as MLINESTYLE, SCALE or
                    // DICTIONARYVAR, give null and are skipped, whereas ACadSharp reads those
                    // objects.
                    return null;
            }
        }

        private static object XRecordValue(int code, string v) => code switch
        {
            >= 10 and <= 59 or >= 110 and <= 149 or >= 210 and <= 239 or >= 1010 and <= 1059 => D(v),
            >= 90 and <= 99 or 1071 => I(v),
            >= 60 and <= 79 or >= 170 and <= 179 or >= 270 and <= 289 or >= 370 and <= 389 or >= 400 and <= 409 or 1070 => (short)I(v),
            >= 290 and <= 299 => I(v) != 0,
            _ => v,
        };

        // ---------------------------------------------------------------- finishing

        private void Finish()
        {
            EnsureLayoutBlocks();
            // The first dictionary of the OBJECTS section is the root.
            var dictionaries = objects.Where(o => o.Object is CadDictionary).ToList();
            CadDictionary root = dictionaries.FirstOrDefault(o => o.Owner == 0).Object as CadDictionary
                ?? dictionaries.FirstOrDefault().Object as CadDictionary;
            if (root is not null)
            {
                ulong rootHandle = root.Handle;
                doc.UnregisterObject(doc.RootDictionary);
                root.Handle = 0;
                doc.RootDictionary = root;
                root.Name = CadDictionary.Root;
                root.Handle = rootHandle;
                doc.RegisterObject(root);
            }
            foreach (Action action in deferred) action();
            // Dictionary entries: each object joins the dictionary that lists it.
            HashSet<CadObject> placed = new(ReferenceEqualityComparer.Instance) { doc.RootDictionary };
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (var (dictionary, name, handle) in dictionaryEntries)
                {
                    if (placed.Contains(Find(handle)) || !placed.Contains(dictionary)) continue;
                    if (Find(handle) is NonGraphicalObject child && child.Owner is null && !dictionary.ContainsKey(name))
                    {
                        child.Name ??= name;
                        dictionary.Add(name, child);
                        placed.Add(child);
                        progress = true;
                    }
                }
            }
            // Extension dictionaries hang off their owners (set by the deferred steps above).
            foreach (var (obj, _) in objects)
            {
                if (placed.Contains(obj) || obj is not CadDictionary xd || xd.Owner is not { } holder || holder.XDictionary != xd) continue;
                foreach (var (dictionary, name, handle) in dictionaryEntries.Where(e => ReferenceEquals(e.Dictionary, xd)))
                    if (Find(handle) is NonGraphicalObject child && child.Owner is null && !xd.ContainsKey(name)) xd.Add(name, child);
                if (holder.Document is not null) doc.RegisterObject(xd);
            }
            EnsureDefaults();
            // Objects the file gave no handle keep the reader's start handles until here; they follow the file's handles.
            ulong fileSeed = doc.Header.HandleSeed >= StartHandles ? 1 : doc.Header.HandleSeed;
            foreach (CadObject o in doc.AllObjects) if (o.Handle < StartHandles && o.Handle >= fileSeed) fileSeed = o.Handle + 1;
            doc.Header.HandleSeed = fileSeed;
            doc.Rehandle(StartHandles);
        }

        /// <summary>Entries every drawing has, added when the file lacks them (files of other programs, R12).</summary>
        private void EnsureDefaults()
        {
            if (!doc.AppIds.Contains(AppId.DefaultName)) doc.AppIds.Add(AppId.Default);
            foreach (LineType lt in new[] { LineType.ByLayer, LineType.ByBlock, LineType.Continuous })
                if (!doc.LineTypes.Contains(lt.Name)) doc.LineTypes.Add(lt);
            if (!doc.Layers.Contains(Layer.DefaultName)) doc.Layers.Add(Layer.Default);
            if (!doc.TextStyles.Contains(TextStyle.DefaultName)) doc.TextStyles.Add(TextStyle.Default);
            if (!doc.DimensionStyles.Contains(DimensionStyle.DefaultName)) doc.DimensionStyles.Add(DimensionStyle.Default);
            foreach (string name in new[] { CadDictionary.AcadGroup, CadDictionary.AcadLayout, CadDictionary.AcadImageDict, CadDictionary.AcadMLeaderStyle, CadDictionary.AcadTableStyle, CadDictionary.AcadPlotSettings })
                if (!doc.RootDictionary.ContainsKey(name)) doc.RootDictionary.Add(name, new CadDictionary());
            var layouts = doc.Layouts;
            if (doc.ModelSpace.Layout is null)
                layouts.Add(new Layout(Layout.ModelLayoutName, BlockRecord.ModelSpaceName) { TabOrder = 0 }, doc.ModelSpace);
            if (doc.PaperSpace.Layout is null)
            {
                string name = Layout.PaperLayoutName;
                for (int n = 2; layouts.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)); n++) name = "Layout" + n;
                layouts.Add(new Layout(name, BlockRecord.PaperSpaceName) { TabOrder = 1 }, doc.PaperSpace);
            }
        }
    }
}
