/*
 * Assembles the complete list of assistant tool definitions. GetTools first calls
 * GeoPerimeter.EnsureReactor, then builds the list through CollectTools. BuildTools appends each
 * provider's definitions in a fixed sequence and wraps the result in ReadOnlyListView. Nothing is
 * cached here, so every call builds a new list.
 */
using System.Collections.Generic;
using JalteTia.Assistant.Mcp;

namespace Subdivision2;

// The full tool list, in registration order.
internal static class ToolRegistry
{
    public static IReadOnlyList<ToolDefinition> GetTools()
    {
        // EnsureReactor runs before the list is built, and it runs again on every call to
        // GetTools.
        JalteTia.Assistant.Engineering.GeoPerimeter.EnsureReactor();
        return CollectTools();
    }
    /// <summary>
    /// Definitions appear in the order of the AddRange calls below. Moving a line changes where
    /// that provider's tools sit in the list. Nothing here checks for duplicate tools.
    /// </summary>
    private static IReadOnlyList<ToolDefinition> BuildTools()
    {
        List<ToolDefinition> d = new();
        d.AddRange(DocumentTools.GetToolDefinitions());
        d.AddRange(ToolCatalog3.GetTools());
        d.AddRange(HatchToolDefinitions.GetToolDefinitions());
        d.AddRange(ToolHandlers2.GetToolDefinitions());
        d.AddRange(DrawingToolSet.GetToolDefinitions());
        d.AddRange(AreaLabelTools.GetToolDefinitions());
        d.AddRange(CadToolSet.GetToolDefinitions());
        d.AddRange(AnnotationExport.GetToolDefinitions());
        d.AddRange(PreviewTools.GetToolDefinitions());
        d.AddRange(DocumentTools2.GetDefinitions());
        d.AddRange(FileToolCatalog.GetToolDefinitions());
        d.AddRange(FileToolDefinitions.EnumerateTools());
        d.AddRange(LayoutCommands.GetToolDefinitions());
        d.AddRange(ToolHandlers.GetToolDefinitions());
        d.AddRange(Schemas.DrawingTools.GetToolDefinitions());
        d.AddRange(CadToolCatalog.GetToolDefinitions());
        d.AddRange(TraverseTools.ToolDefinitions());
        d.AddRange(CoordinateTransformTool.CreateToolDefinitions());
        d.AddRange(BlockTools.GetToolDefinitions());
        d.AddRange(BlockSubdivisionTool.ToolDefinitions());
        d.AddRange(LotToolRegistry.GetToolDefinitions());
        d.AddRange(ToolRegistry2.GetToolDefinitions());
        d.AddRange(PointSurveyTools.ToolDefinitions());
        d.AddRange(PerimeterCommands.GetToolDefinitions());
        d.AddRange(MapToolSupport.GetToolDefinitions());
        d.AddRange(OrthoInsertTool.GetToolDefinitions());
        d.AddRange(TerrainToolRegistry.GetToolDefinitions());
        d.AddRange(ReurbToolHandlers.GetToolDefinitions());
        d.AddRange(AreaTracing.UrbanLotTools.Definitions());
        d.AddRange(LotToolDefinitions.GetToolDefinitions());
        d.AddRange(AreaTracing.AreaTraceTools.GetToolDefinitions());
        d.AddRange(DivisionToolSet.GetToolDefinitions());
        d.AddRange(AreaTracing.VertexToolHandlers.GetToolDefinitions());
        d.AddRange(Schemas.AnalyticTableTools.EnumerateTools());
        d.AddRange(GeoSheetToolset.Definitions());
        d.AddRange(GeoSheetBlockTools.EnumerateToolDefinitions());
        d.AddRange(SigefTools.ToolDefinitions());
        d.AddRange(SigefParcelToolSet.EnumerateTools());
        d.AddRange(Schemas.AreaTools.Tools());
        d.AddRange(CadastroToolHandlers.Definitions());
        d.AddRange(DocumentToolSet.GetToolDefinitions());
        d.AddRange(AreaTracing.PanelToolCatalog.GetToolDefinitions());
        d.AddRange(ToolCatalog.GetToolDefinitions());
        // The list is returned through ReadOnlyListView rather than as the List itself.
        return new ReadOnlyListView<ToolDefinition>(d);
    }
    /// <summary>
    /// CollectTools only forwards to BuildTools, so each GetTools call repeats the full build.
    /// </summary>
    private static IReadOnlyList<ToolDefinition> CollectTools() => BuildTools();
}
