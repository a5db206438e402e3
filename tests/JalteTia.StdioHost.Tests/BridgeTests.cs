/*
 * Each test starts the bridge as a separate process through BridgeProcess and talks JSON-RPC over
 * its stdio. Without any instance, initialize and tools/list answer from the bridge alone. A
 * tools/call is relayed to a FakeInstance whose folder is passed as --instances-folder, unless
 * --pid names another process. --version prints the assembly version.
 */
using System.Text.Json.Nodes;
using JalteTia.McpBridge;

namespace JalteTia.StdioHost.Tests;

public class BridgeTests
{
    /// <summary>
    /// Sent first in most tests with id 1, and the reply is expected to echo the same
    /// protocolVersion.
    /// </summary>
    private const string Initialize = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""";

    [Fact]
    public async Task Initialize_and_tools_list_without_instance_answer_with_the_bridge_and_its_two_tools()
    {
        var empty = Directory.CreateTempSubdirectory("bridge-test-").FullName;
        // The empty folder holds no instance, yet the bridge still answers both requests itself.
        using (var bridge = new BridgeProcess("--instances-folder", empty))
        {
            bridge.Send(Initialize);
            var init = await bridge.ReplyToAsync(1);
            Assert.Equal("2025-06-18", (string?)init["result"]!["protocolVersion"]);
            Assert.NotNull(init["result"]!["serverInfo"]);

            bridge.Send("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
            var tools = (await bridge.ReplyToAsync(2))["result"]!["tools"]!.AsArray();
            // Exactly these two tool names, in this order.
            Assert.Equal([BridgeCore.ListInstancesTool, BridgeCore.SelectInstanceTool], tools.Select(t => (string?)t!["name"]));
        }
        // Deleted after the using block, once Dispose has waited for the bridge to exit.
        Directory.Delete(empty, true);
    }

    [Fact]
    public async Task Tools_call_is_relayed_to_the_instance_and_the_reply_id_mapped_back()
    {
        await using var instance = new FakeInstance();
        // --pid is this test process's id, and the FakeInstance runs in this same process.
        using var bridge = new BridgeProcess("--pid", Environment.ProcessId.ToString(), "--instances-folder", instance.Folder);
        bridge.Send(Initialize);
        await bridge.ReplyToAsync(1);

        bridge.Send("""{"jsonrpc":"2.0","id":"call-7","method":"tools/call","params":{"name":"Umbrella.status","arguments":{}}}""");
        var reply = await bridge.ReplyToAsync("call-7");

        var text = (string?)reply["result"]!["content"]![0]!["text"];
        // The instance saw the bridge's own numeric key, not the client's id.
        Assert.StartsWith("upstream id ", text);
        // A reply that echoes the upstream id but not "call-7" shows the bridge swapped the client
        // id for its own key and mapped the reply back.
        Assert.DoesNotContain("call-7", text);
    }

    [Fact]
    public async Task Pid_flag_from_the_app_binds_only_that_instance()
    {
        await using var instance = new FakeInstance();
        // No process has this pid, so the FakeInstance in the folder is not used even though it is
        // present.
        using var bridge = new BridgeProcess("--pid", "999999999", "--instances-folder", instance.Folder);
        bridge.Send("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"Umbrella.status","arguments":{}}}""");
        var result = (await bridge.ReplyToAsync(3))["result"]!;
        Assert.True((bool?)result["isError"]);
        Assert.DoesNotContain("upstream id", (string?)result["content"]![0]!["text"]);
    }

    [Fact]
    public async Task Version_flag_prints_the_version()
    {
        using var bridge = new BridgeProcess("--version");
        // ToString(3) gives major.minor.build, which is the only line the bridge is expected to
        // print.
        Assert.Equal(typeof(BridgeCore).Assembly.GetName().Version!.ToString(3), await bridge.ReadLineAsync());
    }
}
