/*
 * Runs assistant tools against an in-memory Document through a stub IAssistantHost that approves
 * every request and records reports. Each test finds a tool by name, in the engine's offered list
 * or the tool definitions. It then either calls the tool with JSON arguments through a ToolContext
 * or reads its declared schema, and checks the drawing, the schema or a script transcript.
 */
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using Localization;

namespace JalteTia.Assistant.Tests;

/// <summary>The MCP tool list the engine offers, and one draw_line call from the model changing
/// the open drawing as one undo step.</summary>
public sealed class AssistantEngineTests
{
    /// <summary>
    /// InvokeAsync runs the work inline, rendering yields an empty image and every approval request
    /// is approved, so no tool call waits on a user.
    /// </summary>
    private sealed class Host(Document document) : IAssistantHost
    {
        public List<AssistantActivity> Reports { get; } = [];
        public Task<T> InvokeAsync<T>(Func<Task<T>> work) => work();
        public Document? Document => document;
        public string DocumentName => "test";
        public bool IsCommandActive => false;
        public AssistantMode Mode => AssistantMode.ApplyDirectly;
        /// <summary>
        /// Sessions made for tools work on the same document the test later inspects.
        /// </summary>
        public EditorSession CreateSession(IEditorUi ui) => new(document, ui, () => null, null);
        public byte[] RenderPng(int width, int height, BoundingBox3d? area) => [];
        public (int Width, int Height) ViewSize => (800, 600);
        public void ZoomTo(BoundingBox3d area) { }
        public Task<ApprovalDecision> RequestApprovalAsync(ApprovalRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(ApprovalDecision.Approve);
        public void Report(AssistantActivity activity) => Reports.Add(activity);
        public IReadOnlyList<Entity> Selection => [];
    }

    [Fact(Skip = "hidden strings: AreaTraceTools' static culture (AreaTracing/AreaTraceTools.cs:25) is CultureInfo.GetCultureInfo(StringTable.GetString1097()); the getter answers its name, no culture, so its type initializer throws (CultureNotFoundException) and the tool list fails")]
    public async Task ToolListAndDrawLineChangeTheDocument()
    {
        var document = new Document();
        var host = new Host(document);
        var engine = new AssistantEngine(host);

        // Without file services or dialogs, the file and asking tools are not offered.
        var offered = engine.AvailableTools.ToList();
        Assert.Contains(offered, t => t.Name == StringTable.GetString416());
        Assert.DoesNotContain(offered, t => t.Kind is ToolKind.Files or ToolKind.Ask);

        // The argument holds two [x, y] pairs, (0, 0) and (10, 0), which is why the line's end X
        // is expected to be 10.
        var outcome = await engine.CallForModelAsync(StringTable.GetString416(),
            new JsonObject { [StringTable.GetString224()] = new JsonArray(new JsonArray(0, 0), new JsonArray(10, 0)) },
            CancellationToken.None);

        Assert.False(outcome.IsError, outcome.Text);
        var line = Assert.IsType<Line>(Assert.Single(document.CurrentSpace.Entities));
        Assert.Equal(10, line.End.X, 6);
        Assert.Equal(ToolLevel.Work, host.Reports[^1].Level);
        // UndoLastRequest must return a result and remove the line, so the call was recorded as a
        // single undo step.
        Assert.NotNull(engine.UndoLastRequest(document));
        Assert.Empty(document.CurrentSpace.Entities);
    }

    [Fact]
    public async Task Extend_refuses_a_zero_length_line_and_leaves_it_unchanged()
    {
        var document = new Document();
        // Start and end are both (5, 5, 0): the line has zero length.
        var line = new Line(document.CurrentLayer, new Vector3d(5, 5, 0), new Vector3d(5, 5, 0));
        using (var tx = document.StartTransaction("line"))
        {
            tx.Add(line);
            tx.Commit();
        }
        var extend = Subdivision2.ToolHandlers.GetToolDefinitions().Single(t => t.Name == StringTable.ExtendToolName());
        var args = new JsonObject
        {
            [StringTable.GetString1046()] = line.Handle.ToString("X"),
            [StringTable.PointKey()] = new JsonArray(5, 5),
            [StringTable.NewLengthKey()] = 10,
        };
        var context = new ToolContext(new Host(document), document, new ToolArgs(args), new AssistantLimits(), DateTime.UtcNow.AddMinutes(1), "extend");

        await Assert.ThrowsAsync<ToolArgumentException>(() => extend.Run(context));
        // The end still at X = 5 shows the refusal left the line as it was.
        Assert.Equal(5, line.End.X);
    }

    [Fact]
    public void The_shared_scale_of_a_tool_is_declared_a_number()
    {
        var divide = Subdivision2.ToolHandlers.GetToolDefinitions().Single(t => t.Name == StringTable.DivideToolName());

        // The type is read through properties, then scale_mm_per_pixel; it must be the JSON Schema
        // type name number, not integer or string.
        Assert.Equal("number", (string?)divide.InputSchema["properties"]!["scale_mm_per_pixel"]!["type"]);
    }

    [Fact]
    public async Task A_script_run_in_a_given_session_answers_its_prompts_from_the_script()
    {
        var document = new Document();
        var context = new ToolContext(new Host(document), document, new ToolArgs(new JsonObject()), new AssistantLimits(), DateTime.UtcNow.AddMinutes(1), "id");
        // A ScriptEditorUi session lets the script's own lines answer the prompts.
        var session = new EditorSession(document, new JalteTia.Editor.Scripting.ScriptEditorUi(), () => null!);

        // The script has two lines: ID, then 5,7 for the point it asks for.
        var result = await Subdivision2.ScriptTools.RunScriptAsync(context, "ID\n5,7", null, session);

        // The point is the ID command's answer, not a command of its own.
        Assert.Null(result.Refused);
        Assert.Equal(1, result.Commands);
        // The X = text in the transcript comes from the ID command answering with the scripted
        // point.
        Assert.Contains("X = ", result.Transcript);
    }
}
