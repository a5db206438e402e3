/*
 * Runs outside programs with System.Diagnostics.Process in three ways: to the end with both
 * outputs captured and a time limit, detached in a console, or live, with the caller trading input
 * and output lines. Info builds the start info for all three and passes each argument separately
 * through ArgumentList. A finished run becomes a ProcessResult, whose Ok holds only for exit code
 * 0 within the limit.
 */
using System.Diagnostics;
using System.Text;

namespace JalteTia.Assistant.GallebexCode;

/// <summary>What a finished process left: its exit code and both output streams.</summary>
public sealed record ProcessResult(int ExitCode, string Output, string Error, bool TimedOut = false)
{
    /// <summary>Finished in time with exit code 0.</summary>
    public bool Ok => !TimedOut && ExitCode == 0;
}

/// <summary>The real <see cref="IProcessRunner"/>: runs programs with System.Diagnostics.Process.</summary>
public sealed class ProcessRunner : IProcessRunner
{
    public static ProcessRunner Instance { get; } = new();

    /// <summary>
    /// With redirect false the streams are not captured and the child keeps the caller's console.
    /// With it true they are read as UTF-8 and no window is made.
    /// </summary>
    private static ProcessStartInfo Info(string file, IReadOnlyList<string> arguments, string? workingDirectory, bool redirect)
    {
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            CreateNoWindow = redirect,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
            RedirectStandardInput = redirect,
            StandardOutputEncoding = redirect ? Encoding.UTF8 : null,
            StandardErrorEncoding = redirect ? Encoding.UTF8 : null,
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        if (!string.IsNullOrEmpty(workingDirectory)) info.WorkingDirectory = workingDirectory;
        return info;
    }

    public async Task<ProcessResult> RunAsync(string file, IReadOnlyList<string> arguments, TimeSpan timeout,
        CancellationToken cancellationToken, Action<string>? onLine = null, string? workingDirectory = null)
    {
        using var process = new Process { StartInfo = Info(file, arguments, workingDirectory, true) };
        var output = new StringBuilder();
        var error = new StringBuilder();
        // The reader events fire off the caller's thread, so lines are appended under a lock. Each
        // stdout line also goes to onLine as it arrives, and a null Data marks the end of the
        // stream.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (output) output.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (error) error.AppendLine(e.Data);
        };
        process.Start();
        // Closing stdin at once means a child that reads input sees end of file instead of waiting
        // forever.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The linked source trips on the caller's token or when the timeout passes. For example,
        // with a 30 s timeout the wait ends 30 s after the start.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed; the InvalidOperationException thrown when the
            // process has already gone is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // A cancellation by the caller is rethrown here, so only a timeout reaches the
            // TimedOut result: exit code -1 and the lines gathered so far.
            cancellationToken.ThrowIfCancellationRequested();
            lock (output) lock (error)
                return new ProcessResult(-1, output.ToString(), error.ToString(), TimedOut: true);
        }
        // The parameterless wait lets the asynchronous readers drain the last lines.
        process.WaitForExit();
        lock (output) lock (error)
            return new ProcessResult(process.ExitCode, output.ToString(), error.ToString());
    }

    public bool StartInConsole(string file, IReadOnlyList<string> arguments, string? workingDirectory)
    {
        var info = Info(file, arguments, workingDirectory, false);
        // A console of its own on Windows; elsewhere the program shares the caller's terminal.
        info.UseShellExecute = OperatingSystem.IsWindows();
        // A Win32Exception, such as a file that cannot be started, and a null from Process.Start
        // both give false.
        try { return Process.Start(info) is not null; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    public IStreamingProcess StartStreaming(string file, IReadOnlyList<string> arguments, string? workingDirectory)
    {
        // EnableRaisingEvents lets the Exited task see the exit. The returned object owns the
        // process, and disposing it kills and frees the process.
        var process = new Process { StartInfo = Info(file, arguments, workingDirectory, true), EnableRaisingEvents = true };
        process.Start();
        return new StreamingProcess(process);
    }

    private sealed class StreamingProcess : IStreamingProcess
    {
        private readonly Process _process;
        private readonly StringBuilder _error = new();

        public StreamingProcess(Process process)
        {
            _process = process;
            _process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                lock (_error) _error.AppendLine(e.Data);
            };
            // Only stderr is read by events; stdout is left for ReadLineAsync, so the caller pulls
            // it line by line.
            _process.BeginErrorReadLine();
            Exited = WaitExitAsync();
        }

        private async Task<int> WaitExitAsync()
        {
            await _process.WaitForExitAsync().ConfigureAwait(false);
            return _process.ExitCode;
        }

        public string ErrorText { get { lock (_error) return _error.ToString(); } }

        public Task<int> Exited { get; }

        public async Task WriteLineAsync(string line)
        {
            await _process.StandardInput.WriteLineAsync(line).ConfigureAwait(false);
            // The flush after each line lets the child see it right away, not when the buffer
            // fills.
            await _process.StandardInput.FlushAsync().ConfigureAwait(false);
        }

        public async Task<string?> ReadLineAsync(CancellationToken cancellationToken = default) =>
            await _process.StandardOutput.ReadLineAsync(cancellationToken).ConfigureAwait(false);

        public void Kill()
        {
            try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        }

        public async ValueTask DisposeAsync()
        {
            Kill();
            // A process that does not end within 5 s after the kill is disposed anyway.
            try { await Exited.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { }
            _process.Dispose();
        }
    }
}
