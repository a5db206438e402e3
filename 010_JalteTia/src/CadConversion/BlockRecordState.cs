namespace CadConversion;

/// <summary>
/// One block being compared: its record, its entities in document order
/// (<see cref="Order"/>), how many of them were rebuild rows, and the rebuild
/// rows still to be matched against this block.
/// </summary>
internal sealed class BlockRecordState(ACadSharp.Tables.BlockRecord blockRecord, int capacity)
{
    /// <summary>
    /// The record is fixed; Order and Pending may be replaced or set to null.
    /// </summary>
    public ACadSharp.Tables.BlockRecord Record { get; } = blockRecord;

    /// <summary>Entities of the block in document order.</summary>
    public System.Collections.Generic.List<object>? Order { get; set; } = new(capacity);

    /// <summary>How many of the block's entities were rebuild rows.</summary>
    public int Rebuilt { get; set; }

    /// <summary>Rebuild rows to match when this block is entered again.</summary>
    public System.Collections.Generic.List<object>? Pending { get; set; }
}
