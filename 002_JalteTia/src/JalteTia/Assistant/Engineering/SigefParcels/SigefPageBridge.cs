namespace JalteTia.Assistant.Engineering.SigefParcels;

using JalteTia.Geo.Sigef;

/// <summary>The window's hooks, as the server reaches them: where it stands, and a way to make
/// the PDF it is showing into a file. `null`s until the window registers them.</summary>
public static class SigefPageBridge
{
    /// <summary>
    /// Shown to the user, in Portuguese, when the window is not on a parcel page.
    /// </summary>
    public const string OpenThePage = "Abra a página da parcela na janela SIGEF e peça de novo";

    /// <summary>Where the window stands.</summary>
    public static Func<SigefPageState?>? State { get; set; }

    /// <summary>Turns the showing PDF into a file.</summary>
    public static Func<Task<SigefPageDownload>>? Download { get; set; }

    /// <summary>The window's state, or all-false while it is closed.</summary>
    public static SigefPageState Current => State?.Invoke() ?? new SigefPageState(false, false, string.Empty, false);

    /// <summary>Clicks asked of the window that it has not made yet; null while none are queued.</summary>
    public static List<string>? PendingClicks { get; set; }
}
