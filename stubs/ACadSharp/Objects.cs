// Stands in for ACadSharp.Objects: the non-graphical objects (dictionaries, records, layouts, groups,
// image definitions, draw order, table styles...) that 010 reads and writes.
using System.Collections;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects;

/// <summary>A named non-graphical object.</summary>
public abstract class NonGraphicalObject : CadObject
{
    protected NonGraphicalObject() { }
    protected NonGraphicalObject(string name) { Name = name; }
    /// <summary>Entry name under which the owning dictionary holds it.</summary>
    public string Name { get; set; }
}

/// <summary>A dictionary of named objects.</summary>
public class CadDictionary : NonGraphicalObject, IEnumerable<NonGraphicalObject>
{
    public const string Root = "ROOT";
    public const string AcadLayout = "ACAD_LAYOUT";
    public const string AcadGroup = "ACAD_GROUP";
    public const string AcadImageDict = "ACAD_IMAGE_DICT";
    public const string AcadImageVars = "ACAD_IMAGE_VARS";
    public const string AcadPlotSettings = "ACAD_PLOTSETTINGS";
    public const string AcadSortEnts = "ACAD_SORTENTS";
    public const string AcadTableStyle = "ACAD_TABLESTYLE";
    public const string AcadMLeaderStyle = "ACAD_MLEADERSTYLE";

    private readonly List<KeyValuePair<string, NonGraphicalObject>> entries = new();

    public CadDictionary() { }
    public CadDictionary(string name) : base(name) { }
    public override string ObjectName => "DICTIONARY";
    public int Count => entries.Count;
    public IEnumerable<string> EntryNames => entries.Select(e => e.Key).ToList();
    public NonGraphicalObject this[string name] => TryGetEntry(name, out NonGraphicalObject value) ? value : null;

    public bool ContainsKey(string name) => entries.Any(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));

    public void Add(string name, NonGraphicalObject value)
    {
        if (ContainsKey(name)) throw new ArgumentException($"The dictionary already holds {name}.", nameof(name));
        value.Name ??= name;
        value.Owner = this;
        entries.Add(new(name, value));
        Document?.RegisterObject(value);
    }

    /// <summary>Adds under the object's own name.</summary>
    public void Add(NonGraphicalObject value) => Add(value.Name, value);

    public bool Remove(string name) => Remove(name, out _);

    public bool Remove(string name, out NonGraphicalObject removed)
    {
        int index = entries.FindIndex(e => string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0) { removed = null; return false; }
        removed = entries[index].Value;
        entries.RemoveAt(index);
        removed.Owner = null;
        Document?.UnregisterObject(removed);
        return true;
    }

    public bool TryGetEntry<T>(string name, out T value) where T : NonGraphicalObject
    {
        foreach (KeyValuePair<string, NonGraphicalObject> e in entries)
            if (string.Equals(e.Key, name, StringComparison.OrdinalIgnoreCase) && e.Value is T typed) { value = typed; return true; }
        value = null;
        return false;
    }

    /// <summary>The entries with their keys.</summary>
    public IEnumerable<KeyValuePair<string, NonGraphicalObject>> Entries => entries;

    internal override IEnumerable<CadObject> Children() => base.Children().Concat(entries.Select(e => e.Value));

    public IEnumerator<NonGraphicalObject> GetEnumerator() => entries.Select(e => e.Value).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A record of (group code, value) pairs.</summary>
public class XRecord : NonGraphicalObject
{
    private readonly List<Entry> entries = new();
    public XRecord() { }
    public XRecord(string name) : base(name) { }
    public override string ObjectName => "XRECORD";
    public IEnumerable<Entry> Entries => entries;

    public void CreateEntry(int code, object value) => entries.Add(new Entry(code, value, this));

    public override CadObject Clone()
    {
        XRecord clone = (XRecord)base.Clone();
        typeof(XRecord).GetField(nameof(entries), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(clone, new List<Entry>(entries.Select(e => new Entry(e.Code, e.Value, clone))));
        return clone;
    }

    public class Entry
    {
        internal Entry(int code, object value, XRecord owner) { Code = code; Value = value; Owner = owner; }
        public int Code { get; }
        public object Value { get; set; }
        public XRecord Owner { get; }
    }
}

/// <summary>A named group of entities.</summary>
public class Group : NonGraphicalObject
{
    public Group() { }
    public Group(string name) : base(name) { }
    public override string ObjectName => "GROUP";
    public string Description { get; set; } = string.Empty;
    public bool Selectable { get; set; } = true;
    public bool IsUnnamed { get; set; }
    public List<Entity> Entities { get; } = new();
    public void Add(Entity entity) => Entities.Add(entity);
}

public enum ImageDisplayQuality : byte
{
    Draft = 0,
    High = 1,
}

public enum ImageUnits : byte
{
    None = 0, Millimeters = 1, Centimeters = 2, Meters = 3, Kilometers = 4, Inches = 5, Feet = 6, Yards = 7, Miles = 8,
}

/// <summary>Image settings of the drawing (ACAD_IMAGE_VARS).</summary>
public class RasterVariables : NonGraphicalObject
{
    public RasterVariables() : base(CadDictionary.AcadImageVars) { }
    public override string ObjectName => "RASTERVARIABLES";
    public int ClassVersion { get; set; }
    public bool IsDisplayFrameShown { get; set; } = true;
    public ImageDisplayQuality DisplayQuality { get; set; } = ImageDisplayQuality.High;
    public ImageUnits Units { get; set; }
}

/// <summary>A referenced raster image file.</summary>
public class ImageDefinition : NonGraphicalObject
{
    public override string ObjectName => "IMAGEDEF";
    public string FileName { get; set; } = string.Empty;
    public XY Size { get; set; }
    public XY DefaultSize { get; set; } = new(1, 1);
    public bool IsLoaded { get; set; } = true;
    public ImageUnits Units { get; set; }
}

public enum PlotPaperUnits : short
{
    Inches = 0,
    Millimeters = 1,
    Pixels = 2,
}

public enum PlotRotation : short
{
    NoRotation = 0,
    Degrees90 = 1,
    Degrees180 = 2,
    Degrees270 = 3,
}

public enum PlotType : short
{
    Display = 0,
    Extents = 1,
    Limits = 2,
    View = 3,
    Window = 4,
    Layout = 5,
}

[Flags]
public enum PlotFlags
{
    None = 0,
    PlotViewportBorders = 1,
    ShowPlotStyles = 2,
    PlotCentered = 4,
    PlotHiddenLines = 8,
    UseStandardScale = 16,
    PlotPlotStyles = 32,
    ScaleLineweights = 64,
    PrintLineweights = 128,
    DrawViewportsFirst = 512,
    ModelType = 1024,
    UpdatePaper = 2048,
    ZoomToPaperOnUpdate = 4096,
    Initializing = 8192,
    PrevPlotInit = 16384,
}

/// <summary>Plot settings of a page setup or layout.</summary>
public class PlotSettings : NonGraphicalObject
{
    public PlotSettings() { }
    public PlotSettings(string name) : base(name) { }
    public override string ObjectName => "PLOTSETTINGS";
    public string PageName { get; set; } = string.Empty;
    public string SystemPrinterName { get; set; } = string.Empty;
    public string PaperSize { get; set; } = string.Empty;
    public string StyleSheet { get; set; } = string.Empty;
    public string PlotViewName { get; set; } = string.Empty;
    public double UnprintableMargin { get; set; }
    public PaperMargin UnprintableMargins { get; set; } = new();
    public double PaperWidth { get; set; }
    public double PaperHeight { get; set; }
    public XY PlotOrigin { get; set; }
    public XY WindowLowerLeft { get; set; }
    public XY WindowUpperRight { get; set; }
    public double NumeratorScale { get; set; } = 1;
    public double DenominatorScale { get; set; } = 1;
    public double PrintScale => DenominatorScale == 0 ? 1 : NumeratorScale / DenominatorScale;
    public PlotFlags Flags { get; set; }
    public PlotPaperUnits PaperUnits { get; set; } = PlotPaperUnits.Millimeters;
    public PlotRotation PaperRotation { get; set; }
    public PlotType PlotType { get; set; } = PlotType.Extents;
    public short StandardScale { get; set; }
    public double ScaleFactor { get; set; } = 1;
    public XY PaperImageOrigin { get; set; }
}

/// <summary>Unprintable paper margins.</summary>
public class PaperMargin
{
    public double Left { get; set; }
    public double Bottom { get; set; }
    public double Right { get; set; }
    public double Top { get; set; }
}

[Flags]
public enum LayoutFlags : short
{
    None = 0,
    PaperSpaceLinetypeScaling = 1,
    NonZeroLimitsChecking = 2,
}

/// <summary>A layout tab: plot settings plus the block record holding its entities.</summary>
public class Layout : PlotSettings
{
    public const string ModelLayoutName = "Model";
    public const string PaperLayoutName = "Layout1";

    public Layout() { }
    /// <summary>A new layout with its own paper-space block record of that name.</summary>
    public Layout(string name, string blockName) : base(name)
    {
        AssociatedBlock = new BlockRecord(blockName) { Layout = this };
    }
    public Layout(string name) : this(name, BlockRecord.PaperSpaceName) { }

    public override string ObjectName => "LAYOUT";
    public int TabOrder { get; set; }
    public LayoutFlags LayoutFlags { get; set; } = LayoutFlags.PaperSpaceLinetypeScaling;
    public XY MinLimits { get; set; }
    public XY MaxLimits { get; set; } = new(12, 9);
    public XYZ InsertionBasePoint { get; set; }
    public XYZ MinExtents { get; set; }
    public XYZ MaxExtents { get; set; }
    public double Elevation { get; set; }
    public BlockRecord AssociatedBlock { get; set; }
}

/// <summary>Draw order of a block's entities (ACAD_SORTENTS).</summary>
public class SortEntitiesTable : NonGraphicalObject, IEnumerable<SortEntitiesTable.Sorter>
{
    public const string DictionaryEntryName = CadDictionary.AcadSortEnts;
    private readonly List<Sorter> sorters = new();

    public SortEntitiesTable() : base(DictionaryEntryName) { }
    public SortEntitiesTable(BlockRecord owner) : this() { BlockOwner = owner; }
    public override string ObjectName => "SORTENTSTABLE";
    public BlockRecord BlockOwner { get; set; }

    public void Add(Entity entity, ulong sortHandle) => sorters.Add(new Sorter(entity, sortHandle));
    public void Clear() => sorters.Clear();
    public bool Remove(Entity entity) => sorters.RemoveAll(s => ReferenceEquals(s.Entity, entity)) > 0;
    /// <summary>Removes the entries whose entity the predicate picks; answers how many went.</summary>
    public int UmbrellaRemoveWhere(Func<Entity, bool> predicate) => sorters.RemoveAll(s => s.Entity is not null && predicate(s.Entity));

    public IEnumerator<Sorter> GetEnumerator() => sorters.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public class Sorter
    {
        internal Sorter(Entity entity, ulong handle) { Entity = entity; SortHandle = handle; }
        public Entity Entity { get; }
        public ulong SortHandle { get; internal set; }
    }
}

/// <summary>A colour from a colour book.</summary>
public class BookColor : NonGraphicalObject
{
    public override string ObjectName => "DBCOLOR";
    public Color Color { get; set; }
    public string BookName { get; set; } = string.Empty;
}

/// <summary>A material.</summary>
public class Material : NonGraphicalObject
{
    public Material() { }
    public Material(string name) : base(name) { }
    public override string ObjectName => "MATERIAL";
}

/// <summary>A visual style.</summary>
public class VisualStyle : NonGraphicalObject
{
    public override string ObjectName => "VISUALSTYLE";
}

/// <summary>A proxy object of an application that is not present.</summary>
public class ProxyObject : NonGraphicalObject
{
    public override string ObjectName => "ACAD_PROXY_OBJECT";
}

/// <summary>An object of a kind this library does not model.</summary>
public class UnknownNonGraphicalObject : NonGraphicalObject
{
    public UnknownNonGraphicalObject(string dxfName) { DxfName = dxfName; }
    public string DxfName { get; }
    public override string ObjectName => DxfName;
}

public class AecWallStyle : NonGraphicalObject
{
    public override string ObjectName => "AEC_WALL_STYLE";
}

public class AecCleanupGroup : NonGraphicalObject
{
    public override string ObjectName => "AEC_CLEANUP_GROUP_DEF";
}

/// <summary>A multileader style.</summary>
public class MultiLeaderStyle : NonGraphicalObject
{
    public MultiLeaderStyle() { }
    public MultiLeaderStyle(string name) : base(name) { }
    public override string ObjectName => "MLEADERSTYLE";
    public TextStyle TextStyle { get; set; }
    public LineType LeaderLineType { get; set; }
}

/// <summary>A table style with its cell styles.</summary>
public class TableStyle : NonGraphicalObject
{
    public TableStyle() { }
    public TableStyle(string name) : base(name) { }
    public override string ObjectName => "TABLESTYLE";
    public double HorizontalCellMargin { get; set; } = 0.06;
    public double VerticalCellMargin { get; set; } = 0.06;
    public CellStyle DataCellStyle { get; set; } = new();
    public CellStyle TitleCellStyle { get; set; } = new();
    public CellStyle HeaderCellStyle { get; set; } = new();
    public CellStyle TableCellStyle { get; set; }

    public enum CellAlignmentType
    {
        TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6,
        BottomLeft = 7, BottomCenter = 8, BottomRight = 9,
    }

    [Flags]
    public enum MarginFlags
    {
        None = 0,
        Override = 1,
    }

    public class CellStyle
    {
        public CellAlignmentType CellAlignment { get; set; } = CellAlignmentType.TopCenter;
        public int Alignment { get; set; } = 2;
        public double TextHeight { get; set; }
        public TextStyle TextStyle { get; set; }
        public MarginFlags MarginOverrideFlags { get; set; }
        public double HorizontalMargin { get; set; }
        public double VerticalMargin { get; set; }
    }
}
