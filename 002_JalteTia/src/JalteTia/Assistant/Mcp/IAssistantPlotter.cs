/*
 * Interface that hands assistant tools the printer names, plot styles, display-list builders and
 * open documents, and prints sheets asynchronously, returning a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core.Model;
using JalteTia.Rendering;
using JalteTia.Rendering.Plotting;

namespace JalteTia.Assistant.Mcp;

public interface IAssistantPlotter
{
    IReadOnlyList<string> Printers { get; }

    PlotStyleLibrary Styles { get; }

    DisplayListBuilder CreateBuilder();

    IReadOnlyList<Document> OpenDocuments { get; }

    Task<string> PrintAsync(string printer, IReadOnlyList<PlotSheet> sheets, int copies, string title);
}
