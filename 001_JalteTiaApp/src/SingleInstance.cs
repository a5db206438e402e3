using System.IO.Pipes;
using Avalonia.Threading;
using JalteTia.App.Services;

namespace JalteTia.App;

/// <summary>
/// Hands a file opened from outside to the instance already running: the first instance listens
/// on a pipe named after the user; a later start forwards its file there and ends.
/// </summary>
public static class SingleInstance
{
    private static readonly string PipeName = "JalteTia.open." + Environment.UserName;
    private static int _listening;

    /// <summary>Sends <paramref name="path"/> to a running instance; false when none answers in
    /// <paramref name="timeoutMs"/>.</summary>
    public static bool TryForward(string path, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(timeoutMs);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(Path.GetFullPath(path));
            writer.Flush();
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Listens for forwarded files; each is handed to <paramref name="open"/> on the UI thread.</summary>
    public static void Listen(Action<string> open)
    {
        if (Interlocked.Exchange(ref _listening, 1) == 1) return;
        _ = BackgroundWork.Run("instância única", async () =>
        {
            while (true)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync();
                    using var reader = new StreamReader(pipe);
                    if (await reader.ReadLineAsync() is { Length: > 0 } path)
                        Dispatcher.UIThread.Post(() => open(path));
                }
                catch (IOException ex)
                {
                    AppLog.Warn("instância única: " + ex.Message);
                    await Task.Delay(1000);
                }
            }
        });
    }
}
