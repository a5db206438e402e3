/*
 * Hosts BridgeCore over standard input and output, giving it a discovery folder and an optional
 * pid taken from the command line.
 */
using System.Globalization;
using System.Text;
using JalteTia.Assistant.Mcp;
using JalteTia.McpBridge;
namespace StdioHost
{
internal class Program
{
private static async Task<int> Main(string[] args)
{
int? pid = null;
string folder = InstanceInfo.DefaultFolder();
for (int i = 0; i < args.Length; i++)
{
string arg = args[i];
// A pid flag without a following integer is ignored, and the next argument is then read as a flag,
// so "--pid x" leaves pid null.
if (arg == Resources.StringResources.GetString38() || arg == "--pid") // the app passes --pid (002 BridgeProbe, AssistantWorkspace.McpConfig)
{
if (i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
{
pid = value;
i++;
}
continue;
}
if (arg == Resources.StringResources.GetString39())
{
if (i + 1 < args.Length)
{
// The next argument is taken as is, and a trailing flag with no value keeps the default folder.
folder = args[++i];
}
continue;
}
if (arg == Resources.StringResources.GetString40())
{
Console.Out.WriteLine(typeof(BridgeCore).Assembly.GetName().Version?.ToString(3));
return 0;
}
}
// Without a BOM, the first bytes on standard output are the bridge's own text.
UTF8Encoding encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
using StreamReader input = new StreamReader(Console.OpenStandardInput(), encoding);
await using StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), encoding)
{
AutoFlush = true,
NewLine = Resources.StringResources.GetString41()
};
await new BridgeCore(input, output, new PipeInstanceConnector(folder), pid, static (message) =>
{
// Log messages go to standard error, so they never mix into the standard output stream.
Console.Error.WriteLine(Resources.StringResources.GetString42() + message);
}).RunAsync(CancellationToken.None);
// No cancellation is supplied, so the host runs until RunAsync returns on its own and then exits
// with 0.
return 0;
}
}
}
