// Stands in for ACadSharp.Tables: the named table entries (layers, line types, text and dimension
// styles, block records, application ids) and the generic table that holds them by name.
using System.Collections;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Types.Units;
using CSMath;

namespace ACadSharp.Tables;

/// <summary>A named entry of a symbol table.</summary>
public abstract class TableEntry : CadObject
{
    protected TableEntry(string name) { Name = name; }
    public string Name { get; set; }
    public override string ToString() => Name;
}

/// <summary>A symbol table: entries by case-insensitive name.</summary>
public abstract class Table<T> : CadObject, IEnumerable<T> where T : TableEntry
{
    private readonly List<T> entries = new();

    public int Count => entries.Count;
    public T this[string name] => TryGetValue(name, out T entry) ? entry : null;

    public bool Contains(string name) => name is not null && entries.Any(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool TryGetValue(string name, out T entry)
    {
        entry = name is null ? null : entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
        return entry is not null;
    }

    /// <summary>Adds an entry; a name already present is refused.</summary>
    public virtual void Add(T entry)
    {
        if (Contains(entry.Name)) throw new ArgumentException($"An entry named {entry.Name} already exists.", nameof(entry));
        entry.Owner = this;
        entries.Add(entry);
        Document?.RegisterObject(entry);
    }

    /// <summary>Removes the entry with that name; null when there is none.</summary>
    public virtual T Remove(string name)
    {
        if (!TryGetValue(name, out T entry)) return null;
        entries.Remove(entry);
        entry.Owner = null;
        Document?.UnregisterObject(entry);
        return entry;
    }

    internal override IEnumerable<CadObject> Children() => entries;

    public IEnumerator<T> GetEnumerator() => entries.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[Flags]
public enum LayerFlags : short
{
    None = 0,
    Frozen = 1,
    FrozenNewViewports = 2,
    Locked = 4,
    XrefDependent = 16,
    XrefResolved = 32,
    Referenced = 64,
}

/// <summary>A layer.</summary>
public class Layer : TableEntry
{
    public const string DefaultName = "0";
    public Layer(string name) : base(name) { }
    public static Layer Default => new(DefaultName);
    public override string ObjectName => "LAYER";
    public LayerFlags Flags { get; set; }
    public Color Color { get; set; } = new Color(7);
    /// <summary>Off is stored as a negative colour number in the file.</summary>
    public bool IsOn { get; set; } = true;
    public bool PlotFlag { get; set; } = true;
    public LineType LineType { get; set; }
    public LineWeightType LineWeight { get; set; } = LineWeightType.Default;
}

[Flags]
public enum LineTypeShapeFlags : short
{
    None = 0,
    RotationAbsolute = 1,
    /// <summary>Rotation is taken in the user coordinate system: the same bit as <see cref="RotationAbsolute"/>.</summary>
    UCS = RotationAbsolute,
    Text = 2,
    Shape = 4,
    RotationRelative = 8,
    /// <summary>Rotation relative to the line direction: the same bit as <see cref="RotationRelative"/>.</summary>
    Rotated = RotationRelative,
}

/// <summary>A line type: a pattern of dashes, gaps and embedded text or shapes.</summary>
public class LineType : TableEntry
{
    public const string ByLayerName = "ByLayer";
    public const string ByBlockName = "ByBlock";
    public const string ContinuousName = "Continuous";

    private List<Segment> segments = new();

    public LineType(string name) : base(name) { }
    public static LineType Continuous => new(ContinuousName) { Description = "Solid line" };
    public static LineType ByLayer => new(ByLayerName);
    public static LineType ByBlock => new(ByBlockName);
    public override string ObjectName => "LTYPE";
    public string Description { get; set; }
    public IReadOnlyList<Segment> Segments => segments;
    /// <summary>Sum of the absolute segment lengths.</summary>
    public double PatternLength => segments.Sum(s => Math.Abs(s.Length));

    public void AddSegment(Segment segment)
    {
        segment.LineType = this;
        segments.Add(segment);
    }

    public override CadObject Clone()
    {
        LineType clone = (LineType)base.Clone();
        clone.segments = new List<Segment>();
        foreach (Segment s in segments) clone.AddSegment(s.Clone());
        return clone;
    }

    /// <summary>One element of the pattern.</summary>
    public class Segment
    {
        public double Length { get; set; }
        public LineTypeShapeFlags Flags { get; set; }
        public short ShapeNumber { get; set; }
        public XY Offset { get; set; }
        public double Rotation { get; set; }
        public double Scale { get; set; } = 1;
        public string Text { get; set; }
        public TextStyle Style { get; set; }
        public LineType LineType { get; internal set; }
        public Segment Clone() => (Segment)MemberwiseClone();
    }
}

[Flags]
public enum StyleFlags : short
{
    None = 0,
    IsShape = 1,
    VerticalText = 4,
    XrefDependent = 16,
}

/// <summary>A text style.</summary>
public class TextStyle : TableEntry
{
    public const string DefaultName = "Standard";
    public TextStyle(string name) : base(name) { }
    public static TextStyle Default => new(DefaultName) { Filename = "arial.ttf" };
    public override string ObjectName => "STYLE";
    public StyleFlags Flags { get; set; }
    public string Filename { get; set; } = string.Empty;
    public string BigFontFilename { get; set; } = string.Empty;
    public double Height { get; set; }
    public double Width { get; set; } = 1;
    public double ObliqueAngle { get; set; }
    public double LastHeight { get; set; } = 2.5;
    public TextMirrorFlag MirrorFlag { get; set; }
    public bool IsShapeFile => Flags.HasFlag(StyleFlags.IsShape);
}

/// <summary>A registered application name (for extended data).</summary>
public class AppId : TableEntry
{
    public const string DefaultName = "ACAD";
    public AppId(string name) : base(name) { }
    public static AppId Default => new(DefaultName);
    public override string ObjectName => "APPID";
}

/// <summary>A block record: the owner of a block's (or a layout's) entities.</summary>
public class BlockRecord : TableEntry
{
    public const string ModelSpaceName = "*Model_Space";
    public const string PaperSpaceName = "*Paper_Space";

    public BlockRecord(string name) : base(name)
    {
        Entities = new CadObjectCollection<Entity>(this);
        BlockEntity = new Block(this);
        BlockEnd = new BlockEnd(this);
    }

    public override string ObjectName => "BLOCK_RECORD";
    public CadObjectCollection<Entity> Entities { get; private set; }
    /// <summary>The BLOCK entity that opens the block.</summary>
    public Block BlockEntity { get; private set; }
    public BlockEnd BlockEnd { get; private set; }
    public Layout Layout { get; set; }
    public UnitsType Units { get; set; }
    public bool IsExplodable { get; set; } = true;
    public bool CanScale { get; set; } = true;
    public BlockTypeFlags Flags { get => BlockEntity.Flags; set => BlockEntity.Flags = value; }
    /// <summary>The viewports among the entities.</summary>
    public IEnumerable<Viewport> Viewports => Entities.OfType<Viewport>();
    /// <summary>The draw-order table in the block's extension dictionary, if any.</summary>
    public SortEntitiesTable SortEntitiesTable =>
        XDictionary is { } d && d.TryGetEntry(SortEntitiesTable.DictionaryEntryName, out SortEntitiesTable t) ? t : null;

    public static BlockRecord ModelSpace => new(ModelSpaceName);
    public static BlockRecord PaperSpace => new(PaperSpaceName);

    /// <summary>Answers the draw-order table, creating it when missing.</summary>
    public SortEntitiesTable CreateSortEntitiesTable()
    {
        if (SortEntitiesTable is { } existing) return existing;
        SortEntitiesTable table = new(this);
        CreateExtendedDictionary().Add(SortEntitiesTable.DictionaryEntryName, table);
        return table;
    }

    public override CadObject Clone()
    {
        BlockRecord clone = (BlockRecord)base.Clone();
        clone.Layout = null;
        clone.BlockEntity = (Block)BlockEntity.Clone();
        clone.BlockEntity.Owner = clone;
        clone.BlockEnd = (BlockEnd)BlockEnd.Clone();
        clone.BlockEnd.Owner = clone;
        clone.Entities = new CadObjectCollection<Entity>(clone);
        foreach (Entity entity in Entities) clone.Entities.Add((Entity)entity.Clone());
        clone.XDictionary = null;
        return clone;
    }

    internal override IEnumerable<CadObject> Children() => base.Children().Concat([BlockEntity, BlockEnd]).Concat(Entities);
}
