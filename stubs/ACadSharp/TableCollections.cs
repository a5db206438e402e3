// Stands in for ACadSharp.Tables.Collections: the concrete symbol tables of a drawing.
namespace ACadSharp.Tables.Collections;

/// <summary>
/// Add replaces an entry whose application name matches, ignoring case. ACadSharp keys its
/// dictionary by the AppId object and throws when that key is added twice.
/// </summary>
public class BlockRecordsTable : Table<BlockRecord>
{
    public override string ObjectName => "TABLE";
}

public class LayersTable : Table<Layer>
{
    public override string ObjectName => "TABLE";
}

public class LineTypesTable : Table<LineType>
{
    public override string ObjectName => "TABLE";
}

public class TextStylesTable : Table<TextStyle>
{
    public override string ObjectName => "TABLE";
}

public class DimensionStylesTable : Table<DimensionStyle>
{
    public override string ObjectName => "TABLE";
}

public class AppIdsTable : Table<AppId>
{
    public override string ObjectName => "TABLE";
}
