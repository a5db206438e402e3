using JalteTia.Core.Model;
using JalteTia.Editor;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    // The attribute defaults of the parameters block, read by tag.
    private struct BlockAttributeContext
    {
        public Dictionary<string, string> attributes;
    }

    // What every text of a drawn table shares: its layer, its style and the session that measures it.
    internal struct DrawingState
    {
        public Layer CurrentLayer;
        public TextStyle ActiveTextStyle;
        public EditorSession Editor2;
    }
}
