using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTia.App.Services.Voice;

/// <summary>A microphone: raises 16 kHz mono samples while started.</summary>
public interface IAudioSource : IDisposable
{
    /// <summary>A chunk of samples, in [-1, 1].</summary>
    event Action<float[]>? Samples;

    void Start();

    void Stop();
}

/// <summary>Turns 16 kHz mono samples into text.</summary>
public interface ISpeechTranscriber : IDisposable
{
    /// <summary>The backend in use ("cpu", "gpu", "cuda"), once known.</summary>
    string? Device { get; }

    Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken);
}

/// <summary>The microphone could not be opened or started; the message is shown to the user.</summary>
public sealed class MicrophoneException(string message, Exception? inner = null) : Exception(message, inner);
