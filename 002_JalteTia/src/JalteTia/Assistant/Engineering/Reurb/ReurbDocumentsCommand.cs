using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using StringTable = global::Localization.StringTable;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The nucleus' whole document package (<see cref="ReurbDocuments"/>): memorials, plans and
/// tables of every lot, written to the nucleus's documents folder.</summary>
public sealed class ReurbDocumentsCommand : EditorCommand
{
    public override string Name => StringTable.ReurbDocsCmd();
    public override string LocalName => StringTable.ReurbDocsTitle();
    public override string Description => StringTable.ReurbDocsHelp();

    /// <summary>The files written by the last run.</summary>
    public static IReadOnlyList<string> LastFiles { get; private set; } = [];

    /// <summary>
    /// The nucleus's documents folder: beside the drawing (in Documents when it was never saved),
    /// named after the nucleus.
    /// </summary>
    public static string DefaultFolder(Document d)
    {
        var name = (ReurbStore.Nucleus(d)?.Nucleus.Name ?? string.Empty).Trim();
        if (name.Length == 0) name = string.IsNullOrEmpty(d.FilePath) ? "REURB" : Path.GetFileNameWithoutExtension(d.FilePath);
        var root = string.IsNullOrEmpty(d.FilePath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "REURB")
            : Path.GetDirectoryName(Path.GetFullPath(d.FilePath))!;
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(root, "REURB - " + safe);
    }

    public override async Task RunAsync(EditorSession s)
    {
        if (await GenerateAsync(s, folder => new ReurbDocRequest { Folder = folder, OccupantList = true, Crf = true }) is not { } result) return;
        foreach (var f in result.Files) s.Ui.WriteLine(Strings.reurb_wrote + f);
    }

    /// <summary>
    /// Writes the package <paramref name="request"/> asks for (given the nucleus's folder) and reports its
    /// problems; null when there is no nucleus or the run is interrupted.
    /// </summary>
    private static async Task<ReurbDocResult?> GenerateAsync(EditorSession s, Func<string, ReurbDocRequest> request)
    {
        var doc = s.Document;
        // Everything in the package belongs to a nucleus.
        if (ReurbStore.Nucleus(doc) is not { } nucleus) { s.Ui.WriteLine(Strings.reurb_no_nucleus); return null; }

        var job = ReurbDocuments.Prepare(doc, request(DefaultFolder(doc)), ReurbOccupancy.All(doc, nucleus.Nucleus));
        ReurbDocResult result;
        try
        {
            result = await s.WorkAsync(StringTable.ReurbDocsWorking(), w => ReurbDocuments.Run(job, w), true);
        }
        catch (OperationCanceledException) { s.Ui.WriteLine(Strings.interrupted); return null; }

        foreach (var p in result.Problems) s.Ui.WriteLine(p);
        LastFiles = result.Files;
        return result;
    }

    /// <summary>
    /// One lot's documents (the panel's "current" button): the package limited to that lot. Null when
    /// there is no nucleus, the run is interrupted or nothing was written; the flag says whether the
    /// single file itself (rather than its folder) is to be opened.
    /// </summary>
    public static async Task<(ReurbDocResult Result, bool OpenFile)?> GenerateSingleAsync(EditorSession s, ReurbSingle single)
    {
        var result = await GenerateAsync(s, folder => new ReurbDocRequest { Folder = folder, Lots = [single.Lot], PerimeterMemorial = false, GeneralPlan = false });
        return result is null || result.Files.Count == 0 ? null : (result, result.Files.Count == 1);
    }
}
