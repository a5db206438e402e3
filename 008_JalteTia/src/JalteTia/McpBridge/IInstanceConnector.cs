using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalteTia.Assistant.Mcp;
namespace JalteTia.McpBridge;
/// <summary>
/// Abstracts how running instances are found and reached, so callers can work with a listing step
/// and a connect step without knowing the transport.
/// </summary>
public interface IInstanceConnector
{
  /// <summary>
  /// Returns a read-only snapshot of the instances known at call time. The contract does not
  /// promise that an instance is still reachable when ConnectAsync is later called with it.
  /// </summary>
  IReadOnlyList<InstanceInfo> List();
  /// <summary>
  /// Opens a stream to the given instance. The caller receives the stream and is responsible for
  /// disposing it. Cancellation is passed through so a pending connect can be abandoned.
  /// </summary>
  Task<Stream> ConnectAsync(InstanceInfo instance, CancellationToken cancellationToken);
}
