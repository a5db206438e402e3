using JalteTia.App.Services.Voice;

namespace JalteTia.App.Tests;

// The assistant panel's dictation as the main window builds it (MainWindow.A), with a stand-in
// microphone: no speech model can be had here, so the first press ends in the download failure.
public class DictationTests
{
    sealed class QuietMicrophone : IAudioSource
    {
        public event Action<float[]>? Samples;
        public void Start() => Samples?.Invoke(new float[1600]);
        public void Stop() { }
        public void Dispose() { }
    }

    [Fact]
    public async Task First_press_without_a_model_ends_in_the_download_failure()
    {
        // The model download stays on this machine: its requests go to a closed loopback port.
        System.Net.Http.HttpClient.DefaultProxy = new System.Net.WebProxy("http://127.0.0.1:9");
        MainWindow.DictationMicrophone = () => new QuietMicrophone();
        var dictation = new Dictation(MainWindow.DictationMicrophone, MainWindow.DictationTranscriber, new SpeechModels(MainWindow.DictationFolder));

        await dictation.ToggleAsync();

        Assert.StartsWith(Strings.VoiceModelFailed, dictation.Problem);
        Assert.Equal(DictationState.Idle, dictation.State);
    }

    [Fact]
    public void A_dictated_command_naming_a_gleba_is_kept()
    {
        Assert.Equal("mover gleba 2", WhisperTranscriber.Clean("mover gleba 2"));
    }
}
