namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    // The attribute defaults of the parameters block, read by tag.
    private struct BlockAttributeContext
    {
        public Dictionary<string, string> attributes;
    }
}
