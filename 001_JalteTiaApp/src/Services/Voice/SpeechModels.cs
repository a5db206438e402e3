using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net.Ggml;

namespace JalteTia.App.Services.Voice;

/// <summary>One Whisper model the dictation can use: its id, the label shown, and its ggml size.</summary>
public sealed record SpeechModel(string Id, string Label, GgmlType Type)
{
    /// <summary>The model's file name in the models folder.</summary>
    public string FileName => "ggml-" + Id + ".bin";
}

/// <summary>
/// The Whisper models for dictation, kept in one folder; a model that is not there is fetched
/// through Whisper.net's ggml downloader on first use.
/// </summary>
public sealed class SpeechModels(string folder)
{
    /// <summary>The folder models are kept in when none is given.</summary>
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTia", "Whisper");

    /// <summary>The small, fast model (the default).</summary>
    public static SpeechModel Fast { get; } = new("base", "Rápido", GgmlType.Base);

    /// <summary>The larger, more accurate model.</summary>
    public static SpeechModel Accurate { get; } = new("small", "Preciso", GgmlType.Small);

    public static IReadOnlyList<SpeechModel> All { get; } = [Fast, Accurate];

    /// <summary>The model with that id; an unknown id gives <see cref="Fast"/>.</summary>
    public static SpeechModel ById(string? id) => All.FirstOrDefault(m => m.Id == id) ?? Fast;

    public string Folder { get; } = folder;

    /// <summary>The model file's path, or null while it is not downloaded.</summary>
    public string? PathOf(SpeechModel model)
    {
        string path = Path.Combine(Folder, model.FileName);
        return File.Exists(path) ? path : null;
    }

    public bool IsReady(SpeechModel model) => PathOf(model) is not null;

    /// <summary>
    /// Downloads the model when it is missing and returns its path. The file is written under a
    /// temporary name and moved into place only when complete, so a cancelled download leaves nothing.
    /// </summary>
    public async Task<string> EnsureAsync(SpeechModel model, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (PathOf(model) is { } ready)
            return ready;
        Directory.CreateDirectory(Folder);
        string path = Path.Combine(Folder, model.FileName);
        string partial = path + ".part";
        try
        {
            await using (var source = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(model.Type, QuantizationType.NoQuantization, cancellationToken).ConfigureAwait(false))
            await using (var target = File.Create(partial))
            {
                long? total = source.CanSeek ? source.Length : null;
                var buffer = new byte[81920];
                long copied = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    copied += read;
                    if (total is > 0)
                        progress?.Report((double)copied / total.Value);
                }
            }
            File.Move(partial, path, overwrite: true);
            progress?.Report(1.0);
            return path;
        }
        finally
        {
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }
}
