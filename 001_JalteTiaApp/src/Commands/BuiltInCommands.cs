/*
 * Builds the command registry in three stages. App-level commands are registered one by one. The
 * four partial-method groups (listing, vertex, division, engineering modules) come next. Last,
 * every editor command from EditorCommands.All and EditorCommands.Modules is wrapped in an
 * EditorCommandAdapter under whatever names are still free. The registry is the only state shared
 * between the stages, so the order of registration decides which command owns a contested name or
 * alias.
 */
using System.Linq;
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Editor.Commands;

namespace JalteTia.App.Commands;

public static partial class BuiltInCommands
{
    public static CommandRegistry CreateRegistry()
    {
        // Order matters here: the editor loop at the end checks registry.Contains, so every name
        // registered above takes precedence over an editor command with the same name or alias.
        var registry = new CommandRegistry();
        registry.Register(new ZoomCommand());
        registry.Register(new RegenCommand());
        registry.Register(new LayerCommand());
        registry.Register(new PropertiesCommand());
        registry.Register(new GraphicsConfigCommand());
        registry.Register(new OptionsCommand());
        registry.Register(new AccountCommand());
        registry.Register(new GallebexBrowserCommand());
        registry.Register(new AboutCommand());
        registry.Register(new UpdatesCommand());
        registry.Register(new PageSetupCommand());
        registry.Register(new UnitsCommand());
        registry.Register(new InputSearchOptionsCommand());
        registry.Register(new PreviewCommand());
        registry.Register(new PlotCommand());
        registry.Register(new PublishCommand());
        registry.Register(new SheetSetCommand());
        registry.Register(new ProjectDataCommand());
        registry.Register(new ExportPdfCommand());
        registry.Register(new ExportReviewPdfCommand());
        registry.Register(new NavigationCompassCommand());
        registry.Register(new OpenCommand());
        registry.Register(new NewCommand());
        registry.Register(new CloseCommand());
        registry.Register(new CloseAllCommand());
        registry.Register(new QuitCommand());
        // Three SaveCommand instances share one class and differ by SaveMode (Quick, SaveAs, Save)
        // and by the three strings passed with it, the last of which is wrapped in a one-element
        // array.
        registry.Register(new SaveCommand(cpk.iqh.aTe(), SaveMode.Quick, cpk.iqh.aTF(), new[] { cpk.iqh.aTf() }));
        registry.Register(new SaveCommand(cpk.iqh.aTG(), SaveMode.SaveAs, cpk.iqh.aTg(), new[] { cpk.iqh.aTH() }));
        registry.Register(new SaveCommand(cpk.iqh.aTh(), SaveMode.Save, cpk.iqh.aTI(), new[] { cpk.iqh.aTi() }));
        registry.Register(new HelpCommand());
        registry.Register(new SetVariableCommand());
        registry.Register(new CommandLineOsnapCommand());
        registry.Register(new ViewportScaleCommand());
        registry.Register(new GeographicLocationCommand());
        registry.Register(new GeoRemoveCommand());
        registry.Register(new GeoMapCommand());
        // The reorient-marker editor command is adapted here, ahead of the loop below, with an
        // empty alias list instead of the alias list that loop would derive.
        registry.Register(new EditorCommandAdapter(new GeoReorientMarkerCommand(), []));
        registry.Register(new PanCommand());
        // LIST/DBLIST and the survey-vertex commands rest on Assistant engineering code; each group is
        // in its own file (BuiltInCommands.Listing.cs, .Vertices.cs, .Division.cs), built once that code is.
        RegisterListingCommands(registry);
        RegisterVertexCommands(registry);
        RegisterDivisionCommands(registry);
        registry.Register(new FindCommand());
        registry.Register(new SpellCommand());
        registry.Register(new QuickSelectCommand());
        registry.Register(new AssistantPanelCommand());
        registry.Register(new LotsPanelCommand());
        registry.Register(new ImportPointsCommand());
        // Two OrthoInsertCommand instances differ only in the commandLine flag; CleanScreenCommand
        // further down is likewise registered once for each value of on.
        registry.Register(new OrthoInsertCommand(commandLine: false));
        registry.Register(new OrthoInsertCommand(commandLine: true));
        registry.Register(new ExternalReferencesCommand());
        registry.Register(new SurfacesPaletteCommand());
        registry.Register(new ReurbPaletteCommand());
        registry.Register(new UrbanPaletteCommand());
        registry.Register(new LoteamentoPaletteCommand());
        registry.Register(new PointTableCommand());
        registry.Register(new Surface3DCommand());
        registry.Register(new Drainage3DCommand());
        registry.Register(new ExportPointsCommand());
        registry.Register(new PointsPanelCommand());
        registry.Register(new GeoPanelCommand());
        registry.Register(new ConfrontanteColorsCommand());
        registry.Register(new GeoCardCommand());
        registry.Register(new AnalyticTableCommand());
        registry.Register(new GeoSheetCommand());
        registry.Register(new MakeSheetCommand());
        registry.Register(new PropertyDataCommand());
        registry.Register(new GeoTemplatesCommand());
        registry.Register(new GeoTextStylesCommand());
        registry.Register(new SigefTableCommand());
        registry.Register(new DocumentsCommand());
        registry.Register(new CloseProjectCommand());
        registry.Register(new ExportDwgCommand());
        registry.Register(new ExportCollectorCommand());
        registry.Register(new RecoverCommand());
        registry.Register(new ExportWithoutPersonalDataCommand());
        registry.Register(new ExtractPackageCommand());
        registry.Register(new DocumentTemplatesCommand());
        registry.Register(new CompanyBrandCommand());
        registry.Register(new DocxModelsCommand());
        registry.Register(new SigefGenerateOdsCommand());
        registry.Register(new SigefImportOdsCommand());
        registry.Register(new SigefImportMemorialCommand());
        registry.Register(new SigefBrowserCommand());
        registry.Register(new ConsultAreasCommand());
        registry.Register(new ConsultOverlapCommand());
        registry.Register(new GeoPerimeterCommand());
        registry.Register(new RenumberVerticesCommand());
        registry.Register(new BoundaryVerticesCommand());
        registry.Register(new TraceByImageCommand());
        registry.Register(new DivideCommand());
        registry.Register(new RedoDivisionCommand());
        registry.Register(new CadastroBrowserCommand());
        registry.Register(new TechniciansCommand());
        registry.Register(new GeoConfrontanteCommand());
        registry.Register(new GeoCheckCommand());
        registry.Register(new ArrangeLabelsCommand());
        registry.Register(new BlocksPaletteCommand());
        registry.Register(new RestoreInterfaceLayoutCommand());
        registry.Register(new CleanScreenCommand(on: true));
        registry.Register(new CleanScreenCommand(on: false));
        registry.Register(new WorkspaceCommand());
        // QSelectCommand is adapted with no aliases through the three-argument constructor, which
        // passes an extra string that the other adapter calls in this method do not.
        registry.Register(new EditorCommandAdapter(new global::JalteTia.Editor.Commands.QSelectCommand(), System.Array.Empty<string>(), cpk.iqh.aTJ()));

        // Engineering modules in the Assistant project register their own commands
        // (BuiltInCommands.Engineering.cs, built once those modules are).
        RegisterEngineeringModules();

        // Editor commands live in the Editor assembly. Register each under its
        // *local* name (dropping the "A360" prefix) plus all of its aliases, so
        // dynamic input offers LINE / L rather than A360LINE.
        foreach (var editorCommand in EditorCommands.All.Concat(EditorCommands.Modules))
        {
            // Skips any editor command whose Name is already taken, whether by an explicit
            // registration above or by the same command appearing in both All and Modules.
            if (registry.Contains(editorCommand.Name))
                continue;

            // Candidate names are the aliases plus LocalName, minus the command's own Name and any
            // name already registered, deduplicated case-insensitively. For example, Name
            // A360LINE, LocalName LINE and Aliases [L, line] with L free give [L, line]: Distinct
            // keeps the first of line/LINE.
            var aliases = editorCommand.Aliases.Append(editorCommand.LocalName)
                .Where(a => !string.Equals(a, editorCommand.Name, System.StringComparison.OrdinalIgnoreCase)
                            && !registry.Contains(a))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Names taken by this adapter are seen by the Contains checks of later editor
            // commands, so the first editor command to claim an alias keeps it.
            registry.Register(new EditorCommandAdapter(editorCommand, aliases));
        }

        return registry;
    }

    /// <summary>
    /// None of these partial methods has a body in this part; under C# rules a call to one does
    /// nothing unless another part of the class implements it.
    /// </summary>
    static partial void RegisterEngineeringModules();
    static partial void RegisterListingCommands(CommandRegistry registry);
    static partial void RegisterVertexCommands(CommandRegistry registry);
    static partial void RegisterDivisionCommands(CommandRegistry registry);
}
