using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalteTia.App;
using JalteTia.Editor;

namespace JalteTia.App.Services.Voice;

/// <summary>The voice-dictation state shown in the composer.</summary>
public enum DictationState
{
    /// <summary>
    /// Idle is the only state from which StartAsync begins a session.
    /// </summary>
    Idle,
    Downloading,
    Listening,
    Transcribing,
}

/// <summary>Dictate a prompt into the composer: microphone → transcriber → text.
/// Toggle rather than push-to-talk: press once to start, again to stop.
///
/// Text grows in the composer LIVE while listening: the open segment is
/// re-transcribed as a draft, and a pause or the segment cap seals it into a
/// chunk that is kept. With auto-stop on, a silence after speech finishes the
/// dictation by itself.</summary>
public sealed class Dictation : IDisposable
{
    /// <summary>The whole-dictation safety cap: ten minutes.</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromMinutes(10);

    /// <summary>With auto-stop on, the silence after speech that finishes
    /// dictation by itself.</summary>
    public static readonly TimeSpan EndSilence = TimeSpan.FromSeconds(3);

    /// <summary>With auto-stop on, how long dictation waits for any speech at all
    /// before giving up.</summary>
    public static readonly TimeSpan NoSpeechTimeout = TimeSpan.FromSeconds(8);

    /// <summary>A silence this long seals the open segment into a chunk.</summary>
    public static readonly TimeSpan Pause = TimeSpan.FromSeconds(0.7);

    /// <summary>The longest segment handed to the transcriber in one piece. A
    /// segment reaching it is sealed, cut at its last fall back to quiet when that
    /// lies more than eight seconds in.</summary>
    public static readonly TimeSpan MaxSegment = TimeSpan.FromSeconds(22);

    // Audio kept before the first voiced sample of a segment.
    private static readonly TimeSpan PreRoll = TimeSpan.FromSeconds(0.5);

    public const double MinSpeechLevel = 0.06;

    public const double StartMargin = 0.1;

    // The highest level the first measured noise floor may start at.
    private const double MaxInitialFloor = 0.45;

    /// <summary>
    /// This message is not used in this class, which reports problems through Strings.
    /// </summary>
    private const string NothingHeard = "Não ouvi nada. Confira se o microfone certo está ativo no Windows e fale um pouco mais perto dele.";

    public double DownloadProgress { get; private set; }

    /// <summary>Live text while dictating: the sealed chunks followed by the
    /// latest draft of the open segment.</summary>
    public event Action<string>? Partial;

    /// <summary>Raised once dictation has stopped with the transcribed text.</summary>
    public event Action<string>? Transcribed;

    /// <summary>How often the open segment is re-transcribed while listening.</summary>
    public static TimeSpan DraftInterval { get; set; } = TimeSpan.FromMilliseconds(300);

    private readonly Func<IAudioSource> _microphone;
    private readonly Func<string, ISpeechTranscriber> _transcriberFactory;
    private CancellationTokenSource? _loadCancellation;
    private CancellationTokenSource? _transcribeCancellation;

    private Task _loop;

    private readonly object _gate;

    /// <summary>The open segment's un-transcribed 16 kHz samples, pre-roll included.</summary>
    private readonly List<float> _samples;
    public event Action? Changed;

    private IAudioSource? _source;
    private ISpeechTranscriber? _transcriber;
    private string? _modelPath;
    private string _committed;

    private string? _draft;

    private bool _segmentOpen, _segmentFresh;

    /// <summary>Samples of silence since the last voiced sample of the open segment.</summary>
    private int _segmentSilence;

    /// <summary>The point the open segment may be cut at when it hits
    /// <see cref="MaxSegment"/>: the last fall back to quiet after speech.</summary>
    private int _cutPoint;

    private long _recorded;
    private double _peakLevel;

    /// <summary>The tracked noise floor of the room.</summary>
    private double _noiseFloor;

    private bool _heardSpeech;

    /// <summary>Samples of silence since the last voiced sample of the session.</summary>
    private int _quietSamples;

    public SpeechModels Models { get; }
    private bool _autoStopThisSession;
    private bool _finishing;

    public bool AutoStop { get; set; }

    public string ModelId { get; set; }

    public DictationState State { get; private set; } = DictationState.Idle;

    public double Level { get; private set; }

    public string? Problem { get; private set; }

    /// <summary>The device the loaded transcriber runs on; <see langword="null"/> before it is loaded.</summary>
    public string? Device => _transcriber?.Device;

    public bool IsActive => State != DictationState.Idle;

    /// <summary>How many chunks this session has already sealed.</summary>
    internal int ClosedSegments { get; private set; }

    public Dictation(Func<IAudioSource> microphone, Func<string, ISpeechTranscriber> transcriber,
        SpeechModels models)
    {
        _microphone = microphone;
        _transcriberFactory = transcriber;
        _gate = new object();
        _samples = [];
        _loop = Task.CompletedTask;
        _committed = string.Empty;
        _noiseFloor = double.MaxValue;
        Models = models;
        ModelId = SpeechModels.Fast.Id;
    }

    /// <summary>Press once to start, again to stop — the dictation hotkey.</summary>
    public Task ToggleAsync() => State switch
    {
        DictationState.Idle => StartAsync(),
        DictationState.Listening => StopAsync(),
        _ => Task.CompletedTask,
    };

    /// <summary>Begin listening. <paramref name="autoStop"/> overrides the
    /// silence-stops policy for THIS session only; it never touches
    /// <see cref="AutoStop"/>.</summary>
    public async Task StartAsync(bool? autoStop = null)
    {
        if (State != DictationState.Idle)
            return;
        _autoStopThisSession = autoStop ?? AutoStop;
        Problem = null;
        var loadCancellation = new CancellationTokenSource();
        _loadCancellation = loadCancellation;
        var model = SpeechModels.ById(ModelId);
        string modelPath;
        try
        {
            if (!Models.IsReady(model))
            {
                // First use of this Whisper size — fetch it before listening.
                SetState(DictationState.Downloading);
                DownloadProgress = 0;
                modelPath = await Models.EnsureAsync(model,
                    new Progress(this), loadCancellation.Token).ConfigureAwait(true);
            }
            else
            {
                modelPath = Models.PathOf(model)!;
            }
        }
        catch (OperationCanceledException)
        {
            SetState(DictationState.Idle);
            return;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            Fail(Strings.VoiceModelFailed + error.Message);
            return;
        }

        // A Cancel during the download can land after EnsureAsync has returned, so the token is
        // checked again before the microphone opens.
        if (loadCancellation.IsCancellationRequested)
        {
            SetState(DictationState.Idle);
            return;
        }
        // A different model file makes the loaded transcriber stale. It is dropped here and
        // rebuilt from the new path on first use.
        if (_modelPath != modelPath)
        {
            _transcriber?.Dispose();
            _transcriber = null;
            _modelPath = modelPath;
        }
        // State is reset before the source starts, so the first OnSamples call sees a fresh
        // session.
        lock (_gate)
        {
            _samples.Clear();
            _committed = string.Empty;
            ClosedSegments = 0;
            _draft = null;
            _segmentOpen = _segmentFresh = false;
            _segmentSilence = 0;
            _cutPoint = 0;
            _recorded = 0;
            _peakLevel = 0;
            _noiseFloor = double.MaxValue;
            _heardSpeech = false;
            _quietSamples = 0;
            _finishing = false;
        }
        var input = _microphone();
        input.Samples += OnSamples;
        try
        {
            input.Start();
        }
        catch (MicrophoneException failure)
        {
            // Unsubscribing before Dispose means a failed source cannot call back into this
            // dictation.
            input.Samples -= OnSamples;
            input.Dispose();
            Fail(failure.Message);
            return;
        }
        _source = input;
        Level = 0;
        var transcriberCancellation = new CancellationTokenSource();
        _transcribeCancellation = transcriberCancellation;
        SetState(DictationState.Listening);
        // The loop gets the load token, not the transcribe token, for its transcriptions. Stop
        // ends the loop without aborting a final transcription, and only Cancel aborts the model
        // load and transcriptions.
        _loop = BackgroundWork.GuardAsync(AppDiagnostics.BackgroundCrashes,
            () => Task.Run(() => RunAsync(transcriberCancellation.Token, loadCancellation.Token)));
    }

    /// <summary>Measures each microphone chunk against the noise floor, collects
    /// the open segment and, when the cap or auto-stop is reached, finishes the
    /// dictation once.</summary>
    private void OnSamples(float[] chunk)
    {
        double squares = 0;
        foreach (float sample in chunk)
            squares += sample * sample;
        double rms = chunk.Length == 0 ? 0 : Math.Sqrt(squares / chunk.Length);
        // The RMS maps to dBFS, and -60 dB to 0 dB is scaled onto 0..1. Example: an RMS of 0.01 is
        // -40 dB, which gives (−40 + 60) / 60 ≈ 0.33. An RMS at or below 1e-6 counts as 0, which
        // keeps Log10 off zero.
        double level = rms <= 1e-6 ? 0 : Math.Clamp((20 * Math.Log10(rms) + 60) / 60, 0, 1);
        double reportedLevel;
        bool holdAtMax, finishOnSilence;
        lock (_gate)
        {
            _recorded += chunk.Length;
            _peakLevel = Math.Max(_peakLevel, level);
            // The first chunk sets the floor, capped at MaxInitialFloor so a loud start cannot
            // lift it out of reach. Afterwards the floor drops at once to any quieter level but
            // climbs only 0.0002 per chunk, so steady speech does not become the floor.
            _noiseFloor = _noiseFloor == double.MaxValue ? Math.Min(level, MaxInitialFloor)
                : level < _noiseFloor ? level : Math.Min(level, _noiseFloor + 0.0002);
            // Before any speech the threshold is the floor plus StartMargin. Once speech was heard
            // it sits 30% of the way from the floor to the peak, with the peak counted at most 0.5
            // above the floor. Example: floor 0.2 and peak 0.9 give 0.2 + 0.3 × 0.5 = 0.35.
            double speechLevel = _heardSpeech
                ? _noiseFloor + 0.3 * (Math.Min(_peakLevel, _noiseFloor + 0.50) - _noiseFloor)
                : _noiseFloor + StartMargin;
            bool voiced = level >= Math.Max(MinSpeechLevel, speechLevel);
            if (voiced)
            {
                // A new segment keeps only the last PreRoll of quiet before it, so the start of
                // the first word is not lost.
                if (!_segmentOpen)
                    TrimTo(_samples, SamplesOf(PreRoll));
                _heardSpeech = true;
                _quietSamples = 0;
                _segmentOpen = _segmentFresh = true;
                _segmentSilence = 0;
                _samples.AddRange(chunk);
            }
            else
            {
                _quietSamples += chunk.Length;
                _segmentSilence += chunk.Length;
                _samples.AddRange(chunk);
                if (_segmentOpen)
                    _cutPoint = _samples.Count;
                else
                    TrimTo(_samples, SamplesOf(PreRoll));
            }
            // The meter shows the larger of the raw level and the level above the floor, where
            // 0.35 above the floor reads as full. A quiet room still shows speech clearly.
            reportedLevel = Math.Max(level, Math.Clamp((level - _noiseFloor) / 0.35, 0, 1));
            holdAtMax = _recorded >= SamplesOf(MaxLength);
            finishOnSilence = false;
            if (_autoStopThisSession)
                finishOnSilence = _heardSpeech ? _quietSamples >= SamplesOf(EndSilence) : _recorded >= SamplesOf(NoSpeechTimeout);
            // Only the first chunk that reaches a limit starts the finishing work. Later chunks
            // that arrive before the source is detached must not start a second stop.
            if ((holdAtMax || finishOnSilence) && _finishing)
                holdAtMax = finishOnSilence = false;
            if (holdAtMax || finishOnSilence)
                _finishing = true;
        }
        Level = reportedLevel;
        Changed?.Invoke();
        if (!(holdAtMax || finishOnSilence))
            return;
        // Auto-stop with no speech at all ends as a problem, not an empty result. Any speech heard
        // goes through StopAsync, so what was said gets transcribed.
        var stopOnSilence = finishOnSilence && !_heardSpeech;
        BackgroundWork.GuardAsync(AppDiagnostics.BackgroundCrashes, async () =>
        {
            // Yielding first moves the stop off the microphone callback, because StopAsync
            // detaches and disposes the source that is raising it.
            await Task.Yield();
            if (stopOnSilence)
            {
                Cancel();
                Fail(Strings.VoiceNoSentence);
                return;
            }
            await StopAsync().ConfigureAwait(false);
        });
    }

    /// <summary>The number of 16 kHz samples in <paramref name="time"/>.</summary>
    private static int SamplesOf(TimeSpan time) => (int)(time.TotalSeconds * 16_000);

    /// <summary>Drops the oldest samples so that at most <paramref name="maximum"/> remain.</summary>
    private static void TrimTo(List<float> list, int maximum)
    {
        if (list.Count > maximum)
            list.RemoveRange(0, list.Count - maximum);
    }

    /// <summary>The listening loop: loads the transcriber up front, then drafts
    /// the open segment every <see cref="DraftInterval"/> until
    /// <paramref name="loop"/> is cancelled.</summary>
    private async Task RunAsync(CancellationToken loop, CancellationToken load)
    {
        try
        {
            // An empty transcription loads the model before the first draft, so the load is not
            // counted against the first draft interval. Load failures are swallowed here and show
            // up on the next real transcription.
            if (_transcriber is null)
                await TranscribeAsync(Array.Empty<float>(), load).ConfigureAwait(false);
        }
        catch (Exception error) when (error is OperationCanceledException || IsEngineFailure(error))
        {
        }
        while (!loop.IsCancellationRequested)
        {
            try
            {
                // Cancelling this token is how StopAsync and Cancel end the loop. The final
                // transcription then happens in StopAsync.
                await Task.Delay(DraftInterval, loop).ConfigureAwait(false);
                await TranscribeSegmentAsync(false, load).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception error) when (IsEngineFailure(error))
            {
                // Cancel first so the microphone is released before the problem is shown.
                Cancel();
                Fail(Strings.VoiceTranscriptionFailed + error.Message);
                return;
            }
        }
    }

    /// <summary>Transcribes the open segment. A pause, the segment cap or
    /// <paramref name="final"/> seals it into the committed text; otherwise the
    /// result is only a draft. Either way the live text is reported.</summary>
    private async Task TranscribeSegmentAsync(bool final, CancellationToken cancellation)
    {
        string? carried = null;
        float[] audio;
        bool seal;
        lock (_gate)
        {
            if (!_segmentOpen)
                return;
            bool full = _samples.Count >= SamplesOf(MaxSegment);
            seal = final || full || _segmentSilence >= SamplesOf(Pause);
            // An unsealed segment with no new voiced audio since the last draft needs no new
            // draft.
            if (!seal && !_segmentFresh)
                return;
            // Nothing new since the last draft: that draft is the segment's text.
            if (seal && !_segmentFresh && _draft is not null)
                carried = _draft;
            // The cut point is used only when the cap alone forced the seal (no pause and not
            // final), when it lies past 8 s, and when it falls strictly inside the buffer.
            // Otherwise the whole buffer is taken.
            int take = full && !final && _segmentSilence < SamplesOf(Pause)
                && _cutPoint > SamplesOf(TimeSpan.FromSeconds(8)) && _cutPoint < _samples.Count
                ? _cutPoint : _samples.Count;
            audio = carried is null ? _samples.Take(take).ToArray() : Array.Empty<float>();
            if (seal)
            {
                _samples.RemoveRange(0, take);
                // Samples left after a cut stay as a new open segment and are marked fresh so the
                // next pass drafts them.
                _segmentOpen = _segmentFresh = _samples.Count > 0;
                _cutPoint = 0;
                if (_samples.Count == 0)
                    _segmentSilence = 0;
            }
            else
            {
                _segmentFresh = false;
            }
        }
        // The transcriber runs outside the lock so OnSamples can keep adding audio meanwhile.
        string text = carried ?? await TranscribeAsync(audio, cancellation).ConfigureAwait(false);
        string shown;
        lock (_gate)
        {
            if (seal)
            {
                _committed = Join(_committed, text);
                ClosedSegments++;
                _draft = null;
                shown = _committed;
            }
            else
            {
                _draft = text;
                shown = Join(_committed, text);
            }
        }
        // A draft that finishes after cancel or stop must not write to the composer.
        if (!cancellation.IsCancellationRequested && State != DictationState.Idle)
            Partial?.Invoke(shown);
    }

    /// <summary>Runs the transcriber, loading it on first use, over the prepared audio.</summary>
    private async Task<string> TranscribeAsync(float[] audio, CancellationToken cancellation)
    {
        _transcriber ??= _transcriberFactory(_modelPath!);
        var transcriber = _transcriber;
        var input = PrepareForTranscriber(audio);
        return await Task.Run(() => transcriber.TranscribeAsync(input, cancellation), cancellation)
            .ConfigureAwait(false);
    }

    /// <summary>Raises quiet speech towards a half-scale peak (at most 40×) and
    /// pads it with 0.2 s of silence, to at least 1.2 s in all.</summary>
    internal static float[] PrepareForTranscriber(float[] samples)
    {
        float peak = 0;
        foreach (float sample in samples)
            peak = Math.Max(peak, Math.Abs(sample));
        // Gain is applied only when the peak is audible (above 0.0005) and below half scale. It
        // raises the peak to 0.5, at most 40×. Example: a peak of 0.05 gets 10×.
        float gain = peak > 0.0005f && peak < 0.5f ? Math.Min(0.5f / peak, 40f) : 1f;
        int tail = 3200;
        // 3200 samples is 0.2 s of trailing silence at 16 kHz, and 19200 samples is the 1.2 s
        // minimum. An empty input, as used for the warm-up load, becomes 1.2 s of silence.
        var padded = new float[Math.Max(samples.Length + tail, 19200)];
        for (int i = 0; i < samples.Length; i++)
            padded[i] = samples[i] * gain;
        return padded;
    }

    private static string Join(string before, string after)
    {
        if (before.Length == 0)
            return after;
        if (after.Length == 0)
            return before;
        return before + Strings.VoiceChunkSeparator + after;
    }

    /// <summary>The failures of the transcription engine and its native bridge.</summary>
    private static bool IsEngineFailure(Exception error) =>
        error is IOException or InvalidOperationException or DllNotFoundException
            or BadImageFormatException or EntryPointNotFoundException;

    /// <summary>Stop listening, transcribe what is left and deliver the text with
    /// <see cref="Transcribed"/>. When nothing was transcribed, <see cref="Problem"/>
    /// says whether speech was heard at all.</summary>
    public async Task StopAsync()
    {
        IAudioSource? source;
        lock (_gate)
        {
            // The lock makes the move from Listening to Transcribing happen once, even when the
            // hotkey and an auto-stop race.
            if (State != DictationState.Listening)
                return;
            source = _source;
            _source = null;
            State = DictationState.Transcribing;
        }
        Level = 0;
        Changed?.Invoke();
        if (source is not null)
        {
            source.Samples -= OnSamples;
            source.Stop();
            source.Dispose();
        }
        // StopAsync only gets here after a StartAsync that set the load source. A fresh source is
        // a fallback whose token is never cancelled.
        var cancellation = _loadCancellation ?? new CancellationTokenSource();
        try
        {
            _transcribeCancellation?.Cancel();
            // Awaiting the loop means no draft is still writing to _draft or _committed when the
            // final pass seals the segment.
            await _loop.ConfigureAwait(true);
            // A Cancel or an engine failure inside the loop may already have returned the state to
            // Idle. In that case there is nothing to deliver.
            if (State != DictationState.Transcribing)
                return;
            await TranscribeSegmentAsync(true, cancellation.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            SetState(DictationState.Idle);
            return;
        }
        catch (Exception error) when (IsEngineFailure(error))
        {
            Fail(Strings.VoiceTranscriptionFailed + error.Message);
            return;
        }
        string text;
        bool heard;
        lock (_gate)
        {
            text = _committed;
            heard = _heardSpeech;
            _samples.Clear();
        }
        if (text.Length == 0)
        {
            // An empty result is reported as not understood when speech was heard, and as nothing
            // said otherwise.
            Fail(heard ? Strings.VoiceNotUnderstood : Strings.VoiceNoSentence);
            return;
        }
        SetState(DictationState.Idle);
        Transcribed?.Invoke(text);
    }

    private void Fail(string problem)
    {
        Problem = problem;
        SetState(DictationState.Idle);
    }

    private void SetState(DictationState state)
    {
        State = state;
        Changed?.Invoke();
    }

    /// <summary>Stop silently, discarding the phrase — used at app shutdown,
    /// when no dictation result is wanted.</summary>
    public void Cancel()
    {
        _loadCancellation?.Cancel();
        _transcribeCancellation?.Cancel();
        IAudioSource? source;
        lock (_gate)
        {
            source = _source;
            _source = null;
            _samples.Clear();
            _segmentOpen = false;
        }
        if (source is not null)
        {
            source.Samples -= OnSamples;
            source.Stop();
            source.Dispose();
        }
        // Downloading is left alone here because the cancelled load token makes StartAsync return
        // to Idle by itself.
        if (State is DictationState.Listening or DictationState.Transcribing)
            SetState(DictationState.Idle);
    }

    /// <summary>Release the microphone and the transcriber — app shutdown.</summary>
    public void Dispose()
    {
        Cancel();
        _transcriber?.Dispose();
        _transcriber = null;
        _loadCancellation?.Dispose();
    }

    /// <summary>Reports the model download's progress to the owner.</summary>
    private sealed class Progress : IProgress<double>
    {
        private readonly Dictation _owner;

        public Progress(Dictation owner)
        {
            _owner = owner;
        }

        public void Report(double value)
        {
            _owner.DownloadProgress = value;
            _owner.Changed?.Invoke();
        }
    }
}
