using System.Collections.Generic;
using JalteTia.Assistant.Mcp;

namespace Subdivision2;

internal static partial class CoordinateTransformTool
{
    /// <summary>The coordinate and geometry tools, in registration order.</summary>
    public static IEnumerable<ToolDefinition> CreateToolDefinitions() => new ToolDefinitionEnumerator(-2);

    // The iterator's fields: its position, the tool it yields and the thread that made it.
    private sealed partial class ToolDefinitionEnumerator
    {
        private int state;
        private ToolDefinition current = null!;
        private readonly int threadId;

        public ToolDefinitionEnumerator(int state)
        {
            this.state = state;
            threadId = Environment.CurrentManagedThreadId;
        }

        void IDisposable.Dispose() { }
    }
}
