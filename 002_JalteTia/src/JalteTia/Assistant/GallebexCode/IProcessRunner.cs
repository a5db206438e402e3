namespace JalteTia.Assistant.GallebexCode;

/// <summary>Runs an external process (the Gallebex CLI) asynchronously. Kept behind an interface
/// so the setup flow is testable without spawning real processes.</summary>
public interface IProcessRunner
{
    /// <summary>Runs and waits for the exit. <paramref name="onLine"/> receives each standard
    /// output line as it arrives (used to follow an Ollama download). Throws on timeout or
    /// cancellation.</summary>
    Task<ProcessResult> RunAsync(string file, IReadOnlyList<string> arguments, TimeSpan timeout,
        CancellationToken cancellationToken, Action<string>? onLine = null, string? workingDirectory = null);

    /// <summary>Starts a process in a visible console window (installers and interactive logins).</summary>
    bool StartInConsole(string file, IReadOnlyList<string> arguments, string? workingDirectory);

    /// <summary>Starts a background process with piped standard error and input. For the Ollama
    /// session, which keeps the model loaded between prompts.</summary>
    IStreamingProcess StartStreaming(string file, IReadOnlyList<string> arguments,
        string? workingDirectory);
}

/// <summary>A long-lived process exchanging lines with it. The standard output is read one line
/// at a time (<see cref="ReadLineAsync"/>) until the end-of-reply marker.</summary>
public interface IStreamingProcess : IAsyncDisposable
{
    /// <summary>Writes a line and confirms the stream flushed — otherwise the pipe could sit
    /// buffered while the reading side waits.</summary>
    Task WriteLineAsync(string line);

    /// <summary>Reads the next standard output line, or null at the end of the
    /// stream (the process closed).</summary>
    Task<string?> ReadLineAsync(CancellationToken cancellationToken = default);

    /// <summary>Standard error so far — for diagnostics after the process stops.</summary>
    string ErrorText { get; }

    /// <summary>The exit code (or a task that waits for it).</summary>
    Task<int> Exited { get; }

    /// <summary>Ends the process (the console after the user closes it, or the application).</summary>
    void Kill();
}
