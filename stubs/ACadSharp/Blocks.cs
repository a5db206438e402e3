// Stands in for ACadSharp.Blocks: the BLOCK / ENDBLK entities that open and close a block record.
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Blocks;

[Flags]
public enum BlockTypeFlags : short
{
    None = 0,
    Anonymous = 1,
    NonConstantAttributeDefinitions = 2,
    XRef = 4,
    XRefOverlay = 8,
    XRefDependent = 16,
    XRefResolved = 32,
    Referenced = 64,
}

/// <summary>The BLOCK entity of a block record.</summary>
public class Block : Entity
{
    public Block(BlockRecord record) { Owner = record; }
    public override string ObjectName => "BLOCK";
    public BlockRecord BlockOwner => Owner as BlockRecord;
    public string Name => BlockOwner?.Name;
    public BlockTypeFlags Flags { get; set; }
    public XYZ BasePoint { get; set; }
    public string XRefPath { get; set; }
    public string Comments { get; set; }
}

/// <summary>The ENDBLK entity of a block record.</summary>
public class BlockEnd : Entity
{
    public BlockEnd(BlockRecord record) { Owner = record; }
    public override string ObjectName => "ENDBLK";
}
