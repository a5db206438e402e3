using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net;
using Whisper.net.LibraryLoader;

namespace JalteTia.App.Services.Voice;

/// <summary>
/// Transcrição com whisper.cpp embutido via Whisper.net (P/Invoke direto na DLL, sem
/// `whisper-cli`/Python externos nem processo de fundo).
/// </summary>
public sealed partial class WhisperTranscriber : ISpeechTranscriber, IDisposable
{
    private string _modelPath;
    private WhisperFactory? _factory;

    /// <summary>
    /// Vocabulário inicial passado como prompt, que dá ao modelo o viés para os termos do app.
    /// </summary>
    public const string Prompt =
        "Desenho técnico no JalteTia: camada, bloco, lote, quadra, gleba, loteamento, testada, cota, polilinha, hachura, azimute, rumo.";

    public WhisperTranscriber(string modelPath) => _modelPath = modelPath;

    // "cuda"/"gpu"/"cpu", conforme a biblioteca nativa carregada; só informativo.
    public string? Device { get; private set; }

    public async Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken)
    {
        // The model loads lazily on the first call and is reused; Dispose clears it so a later
        // call loads it again.
        _factory ??= WhisperFactory.FromPath(_modelPath);
        Device ??= DeviceOf();

        await using var processor = _factory.CreateBuilder()
            .WithLanguage("pt")
            .WithPrompt(Prompt)
            .WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 1, 8))
            .Build();

        var text = new StringBuilder();
        // Segments are joined with no separator; Clean collapses the whitespace afterwards.
        await foreach (var segment in processor.ProcessAsync(samples, cancellationToken).ConfigureAwait(false))
            text.Append(segment.Text);

        return Clean(text.ToString());
    }

    /// <summary>
    /// Nome curto do backend nativo que o Whisper.net carregou.
    /// </summary>
    private static string DeviceOf()
    {
        var loaded = RuntimeOptions.LoadedLibrary;
        // Any backend other than Cuda, Vulkan or Metal, including none loaded, is reported as
        // "cpu".
        return loaded?.ToString() switch
        {
            "RuntimeLibrary.Cuda" => "cuda",
            "RuntimeLibrary.Vulkan" or "RuntimeLibrary.Metal" => "gpu",
            _ => "cpu",
        };
    }

    /// <summary>
    /// O modelo devolve anotações de fala ("[risos]", "(música)", "*tosse*") e, em
    /// silêncio, repete a frase do prompt; aqui isso nunca chega à caixa de comando.
    /// </summary>
    public static string Clean(string text)
    {
        var cleaned = Annotation().Replace(text, " ");
        cleaned = Spaces().Replace(cleaned, " ").Trim();
        // Exact matches only, after trimming and collapsing spaces; these are short English
        // phrases the model produces on near silence.
        if (cleaned is "you" or "thank you." or "bye.")
            return string.Empty;
        if (VocabularyEcho(cleaned))
            return string.Empty;
        return cleaned;
    }

    private static bool VocabularyEcho(string text)
        => text.Contains("quadra, gleba, loteamento", StringComparison.OrdinalIgnoreCase)
           || (text.StartsWith("desenho técnico", StringComparison.OrdinalIgnoreCase) && text.Length < 60)
           || text.StartsWith("prompt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Bracket, parenthesis and asterisk spans are not nested; an unclosed opener is left as it is.
    /// </summary>
    [GeneratedRegex(@"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*")]
    private static partial Regex Annotation();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    public void Dispose()
    {
        _factory?.Dispose();
        _factory = null;
    }
}
