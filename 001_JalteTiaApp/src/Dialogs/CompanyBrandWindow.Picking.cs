using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

public sealed partial class CompanyBrandWindow
{
    /// <summary>Pede a imagem de um local; devolve o caminho, ou <see langword="null"/> se cancelou.</summary>
    private async Task<string?> PickAsync(BrandSlot slot)
    {
        // A supplied picker replaces the system dialog entirely.
        if (PickImage is { } picker)
            return await picker(slot);

        // Sem escolhedor fornecido, usa o do sistema: só arquivos de imagem.
        var result = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = slot.Label,
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("Imagem") { Patterns = new List<string> { "*.png", "*.jpg", "*.jpeg", "*.cur" } }
            }
        });
        // Cancelling gives an empty result. TryGetLocalPath is null for files without a local
        // path, which is treated like a cancel.
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }
}
