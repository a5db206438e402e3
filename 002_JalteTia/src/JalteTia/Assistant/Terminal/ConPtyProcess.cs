using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace JalteTia.Assistant.Terminal;

/// <summary>
/// A program running inside a Windows pseudo console (ConPTY): its screen output arrives as
/// VT text through <see cref="Output"/>, keystrokes go back through <see cref="Write"/>.
/// Windows only; elsewhere the assistant runs headless.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ConPtyProcess : IDisposable
{
    private readonly IntPtr _console;
    private readonly SafeFileHandle _processHandle;
    private readonly FileStream _input;
    private readonly FileStream _output;
    private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _disposed;

    /// <summary>Screen output as it arrives (on a background thread).</summary>
    public event Action<string>? Output;

    /// <summary>The exit code, once the program ends.</summary>
    public Task<int> Exited => _exited.Task;

    /// <summary>
    /// One thread reads screen output and one waits for the exit; both are background threads, so
    /// neither keeps the process alive.
    /// </summary>
    private ConPtyProcess(IntPtr console, SafeFileHandle process, FileStream input, FileStream output)
    {
        _console = console;
        _processHandle = process;
        _input = input;
        _output = output;
        new Thread(ReadLoop) { IsBackground = true, Name = "ConPTY output" }.Start();
        new Thread(WaitLoop) { IsBackground = true, Name = "ConPTY exit" }.Start();
    }

    /// <summary>Starts <paramref name="file"/> with the arguments in a pseudo console of the given size.</summary>
    public static ConPtyProcess Start(string file, IReadOnlyList<string> arguments, string? workingDirectory, int columns, int rows)
    {
        // Two pipes: inRead/inWrite carry keystrokes in, outRead/outWrite carry the screen out.
        if (!CreatePipe(out var inRead, out var inWrite, IntPtr.Zero, 0) ||
            !CreatePipe(out var outRead, out var outWrite, IntPtr.Zero, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Returns an HRESULT, where nonzero is failure. Sizes are cast to short, so values over
        // 32767 do not fit.
        var hr = CreatePseudoConsole(new Coord((short)columns, (short)rows), inRead, outWrite, 0, out var console);
        // The pseudo console keeps its own ends, so this side releases them.
        inRead.Dispose();
        outWrite.Dispose();
        if (hr != 0) throw new Win32Exception(hr);

        var size = IntPtr.Zero;
        // This first call only reports the size the list needs; its false return is expected.
        InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
        var attributes = Marshal.AllocHGlobal(size);
        try
        {
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size) ||
                !UpdateProcThreadAttribute(attributes, 0, (IntPtr)0x00020016, console, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var startup = new StartupInfoEx { AttributeList = attributes };
            // cb must be the extended size, or CreateProcess ignores AttributeList.
            startup.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
            // CreateProcess may write into the command line buffer, hence a StringBuilder and not
            // a string.
            var commandLine = new StringBuilder(Quote(file));
            foreach (var argument in arguments) commandLine.Append(' ').Append(Quote(argument));
            const uint ExtendedStartupInfoPresent = 0x00080000, UnicodeEnvironment = 0x00000400;
            // Handles are not inherited: the child reaches its console through the attribute, not
            // through inherited pipe handles.
            if (!CreateProcess(null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    ExtendedStartupInfoPresent | UnicodeEnvironment, IntPtr.Zero,
                    string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory, ref startup, out var info))
            {
                var error = Marshal.GetLastWin32Error();
                // The console is closed before throwing so it does not outlive the failed start.
                ClosePseudoConsole(console);
                throw new Win32Exception(error);
            }
            // Only the process handle is kept, for the exit wait.
            CloseHandle(info.hThread);
            return new ConPtyProcess(console, new SafeFileHandle(info.hProcess, true),
                new FileStream(inWrite, FileAccess.Write), new FileStream(outRead, FileAccess.Read));
        }
        finally
        {
            // The attribute list is freed on both success and failure.
            DeleteProcThreadAttributeList(attributes);
            Marshal.FreeHGlobal(attributes);
        }
    }

    /// <summary>Sends typed text (or key sequences) to the program.</summary>
    public void Write(string text)
    {
        // Writes after Dispose, or after the program has gone, are dropped silently.
        if (Volatile.Read(ref _disposed) != 0) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _input.Write(bytes, 0, bytes.Length);
            _input.Flush();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    /// <summary>Changes the pseudo console's size.</summary>
    public void Resize(int columns, int rows)
    {
        if (Volatile.Read(ref _disposed) == 0)
            ResizePseudoConsole(_console, new Coord((short)columns, (short)rows));
    }

    public void Dispose()
    {
        // The exchange makes Dispose run once even when called from several threads.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Closing the pseudo console ends the program attached to it and breaks the output pipe.
        ClosePseudoConsole(_console);
        // _output is not disposed here; ReadLoop disposes it when its read ends.
        _input.Dispose();
        _processHandle.Dispose();
    }

    private void ReadLoop()
    {
        var buffer = new byte[8192];
        // The decoder carries a UTF-8 sequence split between two reads into the next one. chars is
        // sized for the worst case of a full buffer.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        try
        {
            int read;
            while ((read = _output.Read(buffer, 0, buffer.Length)) > 0)
            {
                var count = decoder.GetChars(buffer, 0, read, chars, 0);
                // Output runs on this reader thread. A read holding only part of a character
                // yields zero chars and raises nothing.
                if (count > 0) Output?.Invoke(new string(chars, 0, count));
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        finally { _output.Dispose(); }
    }

    private void WaitLoop()
    {
        // uint.MaxValue waits without limit. The exit code is -1 if it cannot be read.
        WaitForSingleObject(_processHandle.DangerousGetHandle(), uint.MaxValue);
        _exited.TrySetResult(GetExitCodeProcess(_processHandle.DangerousGetHandle(), out var code) ? (int)code : -1);
    }

    /// <summary>
    /// A non-empty value with no space, tab or quote passes unchanged. Anything else is wrapped and
    /// its quotes escaped: my file becomes "my file", and an empty value becomes "".
    /// </summary>
    private static string Quote(string value) =>
        value.Length > 0 && value.IndexOfAny([' ', '\t', '"']) < 0 ? value : "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Field order and sizes must match the native COORD.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct Coord(short x, short y)
    {
        public readonly short X = x;
        public readonly short Y = y;
    }

    /// <summary>
    /// Field order and sizes mirror the native STARTUPINFOW; moving a field breaks CreateProcess.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        public StartupInfo StartupInfo;
        public IntPtr AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcess(string? application, StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory,
        ref StartupInfoEx startup, out ProcessInformation info);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
}
