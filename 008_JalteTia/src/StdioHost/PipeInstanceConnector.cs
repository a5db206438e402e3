/*
 * Adapts discovery records to the bridge's connector interface: listing reads the given folder
 * with the default liveness filter, and connecting opens a client pipe to a record's pipe name.
 */
using System.IO.Pipes;
using JalteTia.Assistant.Mcp;
using JalteTia.McpBridge;
namespace StdioHost
{
internal sealed class PipeInstanceConnector : IInstanceConnector
{
private string folder;
public PipeInstanceConnector(string folder)
{
this.folder = folder;
}
public IReadOnlyList<InstanceInfo> List()
{
return InstanceInfo.List(folder);
}
public async Task<Stream> ConnectAsync(InstanceInfo instance, CancellationToken cancellationToken)
{
// CurrentUserOnly refuses a pipe whose server runs as another user.
NamedPipeClientStream stream = new NamedPipeClientStream(Resources.StringResources.GetString59(), instance.Pipe, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
try
{
// Waits at most 3000 ms for the server, and a timeout or cancellation surfaces as an exception.
await stream.ConnectAsync(3000, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
return stream;
}
catch (Exception)
{
// On failure the unconnected stream is disposed before rethrowing; on success the caller owns the
// stream and must dispose it.
await stream.DisposeAsync().ConfigureAwait(continueOnCapturedContext: false);
throw;
}
}
}
}
