namespace TiffIfd;

/// <summary>A decoded IFD entry, straight from the wire (no semantics).</summary>
internal readonly record struct IfdEntry(ushort Type, long Count, long ValueOffset, byte[] Inline);
