using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Services;
using MediaColor = Avalonia.Media.Color;
using MediaBrush = Avalonia.Media.Brush;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;

namespace JalteTia.App.Dialogs
{
    /// <summary>
    /// Actions injected into the Publish dialog: add sheets, per-sheet setups,
    /// publish with progress, list load/save, output browsing, review and
    /// per-sheet previews. The App wires the real services.
    /// </summary>
    public sealed class PublishDialogContext
    {
        /// <summary>
        /// Required: defaults to null!, so the dialog fails at first use unless the App assigns it.
        /// Returns the entries to append to the list.
        /// </summary>
        public Func<Task<IReadOnlyList<PublishEntry>>> AddSheets { get; init; } = null!;
        /// <summary>
        /// Defaults to an empty list, so an entry shows no setups until the App supplies this.
        /// </summary>
        public Func<PublishEntry, IReadOnlyList<string>> SetupsOf { get; init; } = _ => Array.Empty<string>();
        /// <summary>
        /// Required like AddSheets. The progress argument may be null; the returned strings are the
        /// messages shown after publishing.
        /// </summary>
        public Func<PublishList, IProgress<string>?, Task<IReadOnlyList<string>>> Publish { get; init; } = null!;
        /// <summary>
        /// Optional; when left null no save action is available.
        /// </summary>
        public Func<PublishList, Task>? SaveList { get; init; }
        public Func<Task<PublishList?>>? LoadList { get; init; }
        /// <summary>Returns the chosen output path.</summary>
        public Func<bool, string, Task<string?>>? BrowseOutput { get; init; }
        /// <summary>Open the review dialog for the list.</summary>
        public Func<PublishList, Task>? Preview { get; init; }
        /// <summary>Shown before Publish: returns true to publish, false to cancel.</summary>
        public Func<PublishList, Task<bool>>? ConfirmPreview { get; init; }
        /// <summary>Synchronous per-sheet paper + png for review/thumbnails.</summary>
        public Func<PublishEntry, (PaperPreviewInfo Info, byte[] Png)?>? Sheet { get; init; }
    }
}
