using JalteTia.Core.Model;
using JalteTia.Rendering.Plotting;
// The data side of the Plot dialog: printers, plot style tables, named page setups and the
// callbacks the dialog uses to edit, store, import, preview, place and thumbnail a page.
// This class carries no library state of its own.
namespace JalteTia.App.Dialogs;
/// <summary>The Plot dialog's whole world.</summary>
public sealed class PlotDialogContext
{
    /// <summary>
    /// Printers is required, so every object initializer assigns this field through its init
    /// accessor and replaces the empty array. Reading Printers gives back this field and never a
    /// copy.
    /// </summary>
    private readonly IReadOnlyList<string> printers = Array.Empty<string>();
    /// <summary>
    /// PlotStyles works the same way as Printers: this empty array is replaced whenever the init
    /// accessor runs. EditStyle takes a table name, and its result is another name that callers may
    /// look for in this list.
    /// </summary>
    private readonly IReadOnlyList<string> plotStyles = Array.Empty<string>();
    /// <summary>
    /// NamedSetups is backed here. AddSetup and ImportSetups return their results to the caller and
    /// leave this list as it is, because it is set only at initialization.
    /// </summary>
    private readonly IReadOnlyList<PageSetup> namedSetups = Array.Empty<PageSetup>();

    /// <summary>Installed printers.</summary>
    public required IReadOnlyList<string> Printers { get => printers; init => printers = value; }
    /// <summary>Plot style table names.</summary>
    public required IReadOnlyList<string> PlotStyles { get => plotStyles; init => plotStyles = value; }
    /// <summary>The plot style table editor, handed the chosen table, handing one back.</summary>
    public required Func<string, Task<string>> EditStyle { get; init; }
    /// <summary>
    /// This flag is required, so every object initializer must state it. It stays fixed once the
    /// initializer ends.
    /// </summary>
    public required bool Plot { get; init; }
    /// <summary>Whether model space is plotted rather than a layout.</summary>
    public required bool Model { get; init; }
    /// <summary>The saved page setups.</summary>
    public required IReadOnlyList<PageSetup> NamedSetups { get => namedSetups; init => namedSetups = value; }
    /// <summary>Adds a page setup and hands back the stored one.</summary>
    public required Func<PageSetup, Task<PageSetup>> AddSetup { get; init; }
    /// <summary>Imports page setups.</summary>
    public required Func<Task<IReadOnlyList<PageSetup>>> ImportSetups { get; init; }
    /// <summary>Shows the preview of a plot and awaits the answer.</summary>
    public required Func<PlotRequest, Task<bool>> Preview { get; init; }
    /// <summary>Where the plot region would land on the page; null when there is no placement.</summary>
    public Func<PageSetup, PlotPlacement?>? Place { get; init; }
    /// <summary>The thumbnail of the plotted layout as bytes; null when there is none.</summary>
    public required Func<PageSetup, bool, byte[]?> Thumbnail { get; init; }
    /// <summary>Writes a page setup into the layout tab's page setup.</summary>
    public required Action<PageSetup>? ApplyToLayout { get; init; }
    /// <summary>The last completed plot request; null until one completes.</summary>
    public PlotRequest? Last { get; init; }

    /// <summary>
    /// The world of a dialog opened without a drawing behind it: no printers, styles or saved
    /// setups; an added setup is handed back as is, an import finds nothing, a preview is declined.
    /// </summary>
    public static PlotDialogContext None => new()
    {
        Printers = [], PlotStyles = [], NamedSetups = [], Plot = false, Model = false,
        EditStyle = Task.FromResult, AddSetup = Task.FromResult,
        ImportSetups = () => Task.FromResult<IReadOnlyList<PageSetup>>([]),
        Preview = _ => Task.FromResult(false), Thumbnail = (_, _) => null, ApplyToLayout = null,
    };
}
/// <summary>What the Plot dialog asks of a plot: the page, the number of copies, whether it runs
/// in the background, whether transparency is plotted, whether the plot is saved to the layout,
/// the resolution it is written at and whether it is reviewed.</summary>
public sealed record PlotRequest(PageSetup Page, int Copies = 1, bool Background = true, bool Transparency = false,
                         bool SaveToLayout = false, double Dpi = 200.0, bool Review = false)
{
    /// <summary>Whether a window is picked for the plotted area.</summary>
    public bool PickWindow { get; init; }
}
