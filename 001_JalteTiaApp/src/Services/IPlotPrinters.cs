using JalteTia.Rendering.Plotting;

namespace JalteTia.App.Services;

/// <summary>The printers Plot can send sheets to directly.</summary>
public interface IPlotPrinters
{
    /// <summary>The installed printers' names; empty where direct printing is not supported.</summary>
    IReadOnlyList<string> Names { get; }

    /// <summary>Prints the sheets; the result is the message shown to the user.</summary>
    Task<string> PrintAsync(string printer, IReadOnlyList<PlotSheet> sheets, int copies, string title);
}
