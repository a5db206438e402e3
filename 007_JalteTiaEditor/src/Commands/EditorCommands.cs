namespace JalteTia.Editor.Commands;

/// <summary>A command the editor can run.</summary>
public abstract class EditorCommand
{
    /// <summary>Canonical command name.</summary>
    public abstract string Name { get; }

    /// <summary>Localized display name.</summary>
    public abstract string LocalName { get; }

    /// <summary>Additional names the command line accepts (e.g. short forms).</summary>
    public virtual IReadOnlyList<string> Aliases => Array.Empty<string>();
    /// <summary>
    /// Text shown when commands are listed.
    /// </summary>
    public abstract string Description { get; }
    /// <summary>Implements the entire command flow: prompts, point/select inputs and the resulting edits.</summary>
    public abstract Task RunAsync(EditorSession session);
}

/// <summary>Registry of the commands that ship with the editor.</summary>
public static class EditorCommands
{
    /// <summary>Every command the command line can start, in listing order.</summary>
    public static IReadOnlyList<EditorCommand> All => s_all;

    /// <summary>
    /// The order here is the listing order. Find also searches this list first, so an earlier entry
    /// wins when two commands share a name or alias.
    /// </summary>
    private static readonly IReadOnlyList<EditorCommand> s_all = new EditorCommand[]
    {
        new LineCommand(),
        new PolylineCommand(),
        new RectangleCommand(),
        new CircleCommand(),
        new ArcCommand(),
        new ClayerCommand(),
        new LineTypeCommand(),
        new EraseCommand(),
        new MoveCommand(),
        new CopyCommand(),
        new RotateCommand(),
        new ScaleCommand(),
        new MirrorCommand(),
        new TrimCommand(),
        new ExtendCommand(),
        new OffsetCommand(),
        new FilletCommand(),
        new ChamferCommand(),
        new BreakCommand(),
        new JoinCommand(),
        new ExplodeCommand(),
        new HatchCommand(),
        new GradientCommand(),
        new HatchEditCommand(),
        new StretchCommand(),
        new ArrayRectCommand(),
        new ArrayPolarCommand(),
        new ArrayPathCommand(),
        new ArrayCommand(),
        new DrawOrderCommand(),
        new ImageAttachCommand(),
        new ImageClipCommand(),
        new ImageTransparencyCommand(),
        new ImageQualityCommand(),
        new ImageAdjustCommand(false),
        new ImageAdjustCommand(true),
        new TextToFrontCommand(),
        new HatchToBackCommand(),
        new UndoCommand(),
        new UCommand(),
        new RedoCommand(),
        new MRedoCommand(),
        new OsnapCommand(),
        new DsettingsCommand(),
        new GridCommand(),
        new SnapCommand(),
        new LimitsCommand(),
        new SelectCommand(),
        new SelectSimilarCommand(),
        new QSelectCommand(),
        new MatchPropCommand(),
        new TextCommand(),
        new MTextCommand(),
        new DimLinearCommand(),
        new DimAlignedCommand(),
        new DimRadiusCommand(),
        new DimDiameterCommand(),
        new DimAngularCommand(),
        new DimOrdinateCommand(),
        new DimContinueCommand(),
        new DimBaselineCommand(),
        new DimEditCommand(),
        new DimTeditCommand(),
        new QLeaderCommand(),
        new LeaderCommand(),
        new DimStyleCommand(),
        new StyleCommand(),
        new TextEditCommand(),
        new AttdefCommand(),
        new BlockCommand(),
        new InsertCommand(),
        new AttdispCommand(),
        new AtteditCommand(),
        new PurgeCommand(),
        new WblockCommand(),
        new RefeditCommand(),
        new RefcloseCommand(),
        new BeditCommand(),
        new BsaveCommand(),
        new BcloseCommand(),
        new ModelSpaceCommand(),
        new PaperSpaceCommand(),
        new MviewCommand(),
        new VpLayerCommand(),
        new LayoutCommand(),
        new CopyClipCommand(),
        new CutClipCommand(),
        new CopyBaseCommand(),
        new PasteClipCommand(),
        new PasteOrigCommand(),
        new PasteBlockCommand(),
        new IsolateObjectsCommand(),
        new HideObjectsCommand(),
        new UnisolateObjectsCommand(),
        new LabelLotCommand(),
        new UpdateLotLabelsCommand(),
        new LabelQuadraCommand(),
        new CheckLotsCommand(),
        new AnnotateScaleCommand(),
        new IdCommand(),
        new DistCommand(),
        new AreaCommand(),
        new StatusCommand(),
        new TimeCommand()
    };

    /// <summary>Finds a command by canonical or localized name, or null.</summary>
    public static EditorCommand? Find(string name)
    {
        // Leading '_', '.', '\'' and '-' are removed before matching, in any mix and number. For
        // example, " _-LINE " is looked up as "LINE".
        var q = name.Trim().TrimStart('_', '.', '\'', '-');
        // Matching ignores case and checks Name, then LocalName, then every alias.
        bool Match(EditorCommand c) =>
            string.Equals(c.Name, q, StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.LocalName, q, StringComparison.OrdinalIgnoreCase)
            || c.Aliases.Any(a => string.Equals(a, q, StringComparison.OrdinalIgnoreCase));

        // Built-in commands are searched before plug-in commands, so a plug-in name or alias that
        // equals a built-in one is never reached.
        EditorCommand? found = s_all.FirstOrDefault(Match) ?? Modules.FirstOrDefault(Match);

        // Dimension system variables (DIMSCALE, DIMTXT, …) are command names too.
        return found ?? (JalteTia.Core.Model.DimensionVariables.Find(q) is { } dv ? new DimVariableCommand(dv) : null);
    }

    /// <summary>
    /// Commands registered at run time by plug-in assemblies, searched after the
    /// built-in ones.
    /// </summary>
    public static IReadOnlyList<EditorCommand> Modules => s_modules;

    /// <summary>
    /// The list is replaced, never changed in place. Readers can enumerate the list they read
    /// without locking.
    /// </summary>
    private static IReadOnlyList<EditorCommand> s_modules = Array.Empty<EditorCommand>();
    /// <summary>
    /// The lock only serializes writers. Readers take no lock.
    /// </summary>
    private static readonly object s_registerLock = new();

    /// <summary>
    /// Registers commands shipped by a plug-in assembly. Names that already exist
    /// are skipped, so an assembly can never shadow or replace a built-in command.
    /// </summary>
    public static void Register(IEnumerable<EditorCommand> commands)
    {
        // Without this lock, two registrations could each copy the old list, and one list's
        // additions would be lost.
        lock (s_registerLock)
        {
            // Changes go into a copy, so readers keep seeing the previous complete list until the
            // swap below.
            var next = s_modules.ToList();
            foreach (EditorCommand c in commands)
            {
                // Duplicates are checked by Name only, ignoring case, against both earlier
                // plug-ins and built-ins. A duplicate within the same batch is also skipped,
                // because 'next' already holds the first one.
                if (!next.Any(x => string.Equals(x.Name, c.Name, StringComparison.OrdinalIgnoreCase))
                    && !s_all.Any(x => string.Equals(x.Name, c.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // The first command registered under a name is kept. Later commands with the
                    // same name are ignored without any notice.
                    next.Add(c);
                }
            }

            // Plug-in commands stay in registration order, which is the order Find searches them.
            s_modules = next; // a single reference swap; readers never see a half-built list
        }
    }
}
