namespace JalteTia.App.Commands;

/// <summary>EXPORTPDF: model space to PDF. Paper sheets use PLOT instead.</summary>
public sealed class ExportPdfCommand : CadCommand
{
    public override string Name => "EXPORTPDF";
    public override string LocalName => "EXPORTPDF";
    public override IReadOnlyList<string> Aliases => ["EXPORTPDF"];
    public override string Description => "Exporta o espaço modelo para PDF.";
    /// <summary>
    /// A null argument goes to the export; paper layouts are handled by PLOT.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.ExportPdfAsync(null);
}

/// <summary>Review set as one PDF, through the same export as EXPORTPDF.</summary>
public sealed class ExportReviewPdfCommand : CadCommand
{
    public override string Name => "EXPORTREVIEWPDF";
    public override string Description => "Exporta o conjunto de revisão como PDF único.";
    /// <summary>
    /// Same export path as EXPORTPDF, with the review flag set to produce a single review PDF.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.ExportPdfAsync(null, review: true);
}
