// Stands in for ACadSharp.CadDocument: one drawing with its header, tables, blocks, layouts and objects,
// and the handle registry that gives every owned object a unique handle.
using System.Collections;
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace ACadSharp;

/// <summary>A drawing.</summary>
public class CadDocument
{
    private readonly Dictionary<ulong, CadObject> objects = new();

    /// <summary>A new drawing with the default tables, layouts and dictionaries.</summary>
    public CadDocument() : this(true) { }

    /// <param name="createDefaults">Adds the default tables entries, blocks, layouts and dictionaries.</param>
    /// <param name="firstHandle">Seed for the handles of the tables and root dictionary the document starts with.</param>
    internal CadDocument(bool createDefaults, ulong firstHandle = 1)
    {
        Header = new CadHeader(this) { HandleSeed = firstHandle };
        BlockRecords = Attach(new BlockRecordsTable());
        Layers = Attach(new LayersTable());
        LineTypes = Attach(new LineTypesTable());
        TextStyles = Attach(new TextStylesTable());
        DimensionStyles = Attach(new DimensionStylesTable());
        AppIds = Attach(new AppIdsTable());
        RootDictionary = Attach(new CadDictionary(CadDictionary.Root));
        if (createDefaults) CreateDefaults();
    }

    public CadHeader Header { get; internal set; }
    public CadDictionary RootDictionary { get; internal set; }
    public BlockRecordsTable BlockRecords { get; }
    public LayersTable Layers { get; }
    public LineTypesTable LineTypes { get; }
    public TextStylesTable TextStyles { get; }
    public DimensionStylesTable DimensionStyles { get; }
    public AppIdsTable AppIds { get; }
    public DxfClassCollection Classes { get; } = new();

    public ObjectDictionaryCollection<Layout> Layouts => new(this, CadDictionary.AcadLayout);
    public GroupCollection Groups => new(this);
    public ObjectDictionaryCollection<ImageDefinition> ImageDefinitions => new(this, CadDictionary.AcadImageDict);
    public ObjectDictionaryCollection<MultiLeaderStyle> MLeaderStyles => new(this, CadDictionary.AcadMLeaderStyle);
    public ObjectDictionaryCollection<TableStyle> TableStyles => new(this, CadDictionary.AcadTableStyle);

    public BlockRecord ModelSpace => BlockRecords[BlockRecord.ModelSpaceName];
    public BlockRecord PaperSpace => BlockRecords[BlockRecord.PaperSpaceName];
    /// <summary>The model-space entities.</summary>
    public CadObjectCollection<Entity> Entities => ModelSpace.Entities;

    public CadObject GetCadObject(ulong handle) => objects.TryGetValue(handle, out CadObject o) ? o : null;

    public bool TryGetCadObject<T>(ulong handle, out T value) where T : CadObject
    {
        if (objects.TryGetValue(handle, out CadObject o) && o is T typed) { value = typed; return true; }
        value = null;
        return false;
    }

    /// <summary>Every object that holds a handle in this document.</summary>
    public IEnumerable<CadObject> AllObjects => objects.Values;

    private T Attach<T>(T obj) where T : CadObject
    {
        RegisterObject(obj);
        return obj;
    }

    /// <summary>Binds an object (and what it holds) to this document; a free or missing handle is kept, a taken one replaced.</summary>
    internal void RegisterObject(CadObject obj)
    {
        if (obj.Document is not null && !ReferenceEquals(obj.Document, this) && obj.Handle != 0)
            obj.Document.UnregisterObject(obj);
        if (obj.Handle == 0 || (objects.TryGetValue(obj.Handle, out CadObject other) && !ReferenceEquals(other, obj)))
            obj.Handle = Header.HandleSeed;
        objects[obj.Handle] = obj;
        obj.Document = this;
        if (obj.Handle >= Header.HandleSeed) Header.HandleSeed = obj.Handle + 1;
        foreach (CadObject child in obj.Children()) RegisterObject(child);
        if (obj is Layout { AssociatedBlock: { } block } && !BlockRecords.Contains(block.Name)) BlockRecords.Add(block);
    }

    /// <summary>Gives every object whose handle is at or above <paramref name="from"/> a new one from the seed.</summary>
    internal void Rehandle(ulong from)
    {
        foreach (CadObject obj in objects.Values.Where(o => o.Handle >= from).ToList())
        {
            objects.Remove(obj.Handle);
            obj.Handle = Header.HandleSeed++;
            objects[obj.Handle] = obj;
        }
    }

    internal void UnregisterObject(CadObject obj)
    {
        if (objects.TryGetValue(obj.Handle, out CadObject held) && ReferenceEquals(held, obj)) objects.Remove(obj.Handle);
        obj.Document = null;
        foreach (CadObject child in obj.Children()) UnregisterObject(child);
    }

    private void CreateDefaults()
    {
        AppIds.Add(AppId.Default);
        LineTypes.Add(LineType.ByLayer);
        LineTypes.Add(LineType.ByBlock);
        LineTypes.Add(LineType.Continuous);
        Layer layer0 = Layer.Default;
        Layers.Add(layer0);
        layer0.LineType = LineTypes[LineType.ContinuousName];
        TextStyles.Add(TextStyle.Default);
        DimensionStyle standard = DimensionStyle.Default;
        DimensionStyles.Add(standard);
        standard.Style = TextStyles[TextStyle.DefaultName];

        RootDictionary.Add(CadDictionary.AcadGroup, new CadDictionary());
        RootDictionary.Add(CadDictionary.AcadLayout, new CadDictionary());
        RootDictionary.Add(CadDictionary.AcadImageDict, new CadDictionary());
        RootDictionary.Add(CadDictionary.AcadMLeaderStyle, new CadDictionary());
        RootDictionary.Add(CadDictionary.AcadTableStyle, new CadDictionary());
        RootDictionary.Add(CadDictionary.AcadPlotSettings, new CadDictionary());

        BlockRecord model = BlockRecord.ModelSpace;
        BlockRecords.Add(model);
        Layouts.Add(new Layout(Layout.ModelLayoutName, BlockRecord.ModelSpaceName) { TabOrder = 0 }, model);
        BlockRecord paper = BlockRecord.PaperSpace;
        BlockRecords.Add(paper);
        Layouts.Add(new Layout(Layout.PaperLayoutName, BlockRecord.PaperSpaceName) { TabOrder = 1 }, paper);
    }
}

/// <summary>The objects held by one named dictionary of the root dictionary (layouts, image definitions, styles...).</summary>
public class ObjectDictionaryCollection<T> : IEnumerable<T> where T : NonGraphicalObject
{
    private readonly CadDocument document;
    private readonly string entryName;

    internal ObjectDictionaryCollection(CadDocument document, string entryName)
    {
        this.document = document;
        this.entryName = entryName;
    }

    /// <summary>The dictionary behind the collection, created when missing.</summary>
    public CadDictionary Dictionary
    {
        get
        {
            if (document.RootDictionary.TryGetEntry(entryName, out CadDictionary d)) return d;
            d = new CadDictionary();
            document.RootDictionary.Add(entryName, d);
            return d;
        }
    }

    public void Add(T item) => Dictionary.Add(item.Name, item);

    /// <summary>Adds a layout bound to an existing block record.</summary>
    internal void Add(T item, BlockRecord existing)
    {
        if (item is Layout layout)
        {
            layout.AssociatedBlock = existing;
            existing.Layout = layout;
        }
        Add(item);
    }

    public bool Remove(string name) => Dictionary.Remove(name);

    public IEnumerator<T> GetEnumerator() =>
        (document.RootDictionary.TryGetEntry(entryName, out CadDictionary d) ? d.OfType<T>() : Enumerable.Empty<T>()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The groups of a drawing (ACAD_GROUP).</summary>
public class GroupCollection : ObjectDictionaryCollection<Group>
{
    internal GroupCollection(CadDocument document) : base(document, CadDictionary.AcadGroup) { }

    public Group CreateGroup(string name, IEnumerable<Entity> entities)
    {
        Group group = new(name);
        group.Entities.AddRange(entities);
        Add(group);
        return group;
    }
}
