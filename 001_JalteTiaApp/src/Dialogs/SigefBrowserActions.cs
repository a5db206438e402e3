using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using JalteTia.App.Services.Sigef;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Dialogs;

/// <summary>The services behind the <see cref="SigefBrowserWindow"/>'s buttons, supplied by whoever opens it,
/// so the window does not reach into the IO nor the adapters.</summary>
public sealed record SigefBrowserActions
{
    /// <summary>Files + the parcels taken from each → builds the sheet and opens it as a new drawing.</summary>
    public Func<IReadOnlyList<SigefParcelFile>, IReadOnlySet<string>, Task>? TakeToDrawing { get; init; }

    /// <summary>One memorial's caption → opens it, a fresh sheet.</summary>
    public Func<string, Task>? ImportMemorial { get; init; }

    /// <summary>Opens a file of any kind — a feature, a sheet, a memorial.</summary>
    public Func<Task>? ImportFile { get; init; }

    /// <summary>Its <see cref="SigefParcelFile"/> → opens its features, sheet or memorial (the Downloads
    /// page's reopen).</summary>
    public Func<SigefParcelFile, Task>? ImportPage { get; init; }

    /// <summary>A minimal question, the window's own prompt kind.</summary>
    public Func<MessageRequest, Task<string?>>? Ask { get; init; }

    /// <summary>Opens a url outside the application.</summary>
    public Action<Uri>? OpenOutside { get; init; } = SigefBrowserProfile.OpenInSystemBrowser;
}
