using System.Globalization;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace JalteTia.Assistant.GallebexCode;

/// <summary>
/// The first line of a repair: is the bridge serving the application it will work against?
/// </summary>
public static class BridgeProbe
{
    /// <summary>
    /// Starts the bridge and calls Umbrella.status. Returns null when the bridge answers without
    /// an error, otherwise a message describing what went wrong.
    /// </summary>
    public static async Task<string?> TestAsync(
        string bridgePath, int processId, string? instancesFolder,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(bridgePath)) return $"The bridge program is missing: {bridgePath}";
        // Linked so that either the caller's token or the 30-second budget stops the probe.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(TimeSpan.FromSeconds(30));
        var transport = new StdioClientTransport(new()
        {
            Name = AssistantWorkspace.ServerName,
            Command = bridgePath,
            Arguments = ["--pid", processId.ToString(CultureInfo.InvariantCulture), "--instances-folder", instancesFolder!],
        });
        try
        {
            // Disposing the client on every path also ends the bridge process it started.
            await using var client = await McpClient.CreateAsync(transport, cancellationToken: budget.Token).ConfigureAwait(false);
            var result = await client.CallToolAsync("Umbrella.status", new Dictionary<string, object?>(), cancellationToken: budget.Token).ConfigureAwait(false);
            // IsError is nullable; only an explicit true counts as failure, and the returned text
            // joins just the text blocks, so it may be empty.
            return result.IsError == true
                ? string.Join("\n", result.Content.OfType<TextContentBlock>().Select(block => block.Text))
                : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return "The bridge did not answer within 30s. Anything older than JalteTia.Bridge 0.20.16 has no timeout on the discovery round trip and hangs here.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or ModelContextProtocol.McpException)
        {
            return ex.Message;
        }
    }
}
