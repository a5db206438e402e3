/*
 * Captures the default microphone by running the ALSA recorder as a child process that writes raw
 * 16-bit little-endian mono samples at 16 kHz to its standard output. Start launches it and reads
 * its output on a thread-pool task. Each chunk is converted to floats and raised through Samples
 * on that task's thread. Stop kills and disposes the process, which ends the read loop.
 */
using System.Diagnostics;

namespace JalteTia.App.Services.Voice;

/// <summary>
/// The default microphone, read as 16 kHz mono through the system's ALSA recorder (<c>arecord</c>);
/// where it cannot be started, <see cref="Start"/> throws a <see cref="MicrophoneException"/>.
/// </summary>
public sealed class MicrophoneCapture : IAudioSource
{
    private Process? _recorder;

    public event Action<float[]>? Samples;

    public void Start()
    {
        // A second Start while recording does nothing.
        if (_recorder is not null) return;
        try
        {
            _recorder = Process.Start(new ProcessStartInfo("arecord", "-q -t raw -f S16_LE -r 16000 -c 1")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }) ?? throw new MicrophoneException("The microphone could not be opened.");
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new MicrophoneException("The microphone could not be opened: " + ex.Message, ex);
        }
        // The local copy keeps the reader on this process even after Stop clears the field.
        var recorder = _recorder;
        _ = Task.Run(() => Read(recorder));
    }

    public void Stop()
    {
        var recorder = _recorder;
        _recorder = null;
        if (recorder is null) return;
        try { if (!recorder.HasExited) recorder.Kill(); }
        catch (InvalidOperationException) { }
        recorder.Dispose();
    }

    public void Dispose() => Stop();

    // 100 ms chunks of 16-bit samples, scaled to [-1, 1].
    private void Read(Process recorder)
    {
        // 3200 bytes hold 1600 samples, which is 100 ms at 16 kHz.
        var buffer = new byte[3200];
        try
        {
            var stream = recorder.StandardOutput.BaseStream;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var samples = new float[read / 2];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = BitConverter.ToInt16(buffer, i * 2) / 32768f;
                Samples?.Invoke(samples);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The recorder was stopped.
        }
    }
}
