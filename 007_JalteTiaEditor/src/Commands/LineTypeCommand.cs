/*
 * Manages an editor session's line types, either through a dialog or through a command-line loop
 * of keyword options. When dialogs are in use and the UI has a line type dialog, a single dialog
 * round does everything in its own transaction. Otherwise RunAsync opens one transaction and
 * repeats the option prompt until the user cancels or gives another answer. Load and Set record
 * their document changes in that transaction. The "?" listing and Create never change the
 * document: one writes to the console, the other writes to a .lin file. Successful file reads
 * store the file in LastLineTypeFile.
 */
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// LINETYPE — lista os tipos carregados e define a corrente (SET), carrega tipos de um
/// arquivo .lin (Load), mostra o conteúdo de um arquivo .lin (? Nome do arquivo) e
/// cria uma definição nova em um arquivo .lin (Create).
/// </summary>
public sealed class LineTypeCommand : EditorCommand
{
    /// <summary>Options prompt of the command line form.</summary>
    public const string OptionsPrompt = "Inserir uma opção [?/CRiar/Carregar/Definir]:";

    /// <summary>Names prompt for the Load option.</summary>
    public const string LoadNamesPrompt = "Inserir tipo(s) de linha a carregar:";

    /// <summary>File prompt for the Load option; "{0}" is the default file name.</summary>
    public const string LoadFilePrompt = "Inserir nome do arquivo de tipo de linha a pesquisar <{0}>:";

    /// <summary>File prompt for the "? filename" list option; "{0}" is the default file name.</summary>
    public const string ListFilePrompt = "Inserir nome do arquivo de tipo de linha a relacionar <{0}>:";

    /// <summary>Name prompt for the Set option; "{0}" is the current name.</summary>
    public const string SetPrompt = "Especificar nome do tipo de linha ou [?] <{0}>:";

    /// <summary>Names prompt for the "?" listing option.</summary>
    public const string ListLoadedPrompt = "Inserir nome(s) de tipo(s) de linha a relacionar <*>:";

    /// <summary>Name prompt for the Create option.</summary>
    public const string CreateNamePrompt = "Inserir nome do tipo de linha a ser criado:";

    /// <summary>File prompt for the Create option; "{0}" is the default file name.</summary>
    public const string CreateFilePrompt = "Inserir nome do arquivo de tipo de linha para nova definição de tipo de linha <{0}>:";

    /// <summary>Description prompt for the Create option.</summary>
    public const string DescriptionPrompt = "Texto descritivo:";

    /// <summary>Message shown before the pattern prompt for the Create option.</summary>
    public const string PatternMessage = "Inserir padrão de tipo de linha (na próxima vez):";

    /// <summary>Pattern prompt for the Create option.</summary>
    public const string PatternPrompt = "A,";

    /// <summary>
    /// Parsed once per type from the local and global keyword strings; RunAsync matches every
    /// option answer against this list.
    /// </summary>
    private static readonly KeywordList OptionKeywords = KeywordList.Parse(
        Strings.LineType_OptionKeywords(),
        Strings.LineType_OptionKeywordsGlobal());

    /// <summary>
    /// Both the local and global forms are "?", so the Set option can tell a typed "?" apart from a
    /// line type name.
    /// </summary>
    private static readonly KeywordList QuestionKeywords = KeywordList.Parse(
        Strings.QuestionMark(),
        Strings.QuestionMark());

    /// <summary>
    /// Shared by the reload and overwrite confirmations, which use different defaults: Yes for
    /// reload, No for overwrite.
    /// </summary>
    private static readonly KeywordList YesNoKeywords = KeywordList.Parse(
        Strings.YesNoKeywords(),
        Strings.YesNoKeywordsGlobal());

    /// <inheritdoc />
    public override string Name => Strings.LineType();

    /// <inheritdoc />
    public override string LocalName => Strings.LineType_Local();

    /// <inheritdoc />
    public override IReadOnlyList<string> Aliases => [Strings.LineType_Alias(), Strings.LineType_Alias_2()];

    /// <inheritdoc />
    public override string Description => Strings.LineType_Description();

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        // Both conditions must hold for the dialog path; it opens and commits its own transaction,
        // so the command-line loop below never runs after it.
        if (s.UseDialogs && s.Ui.HasLineTypeDialog)
        {
            await ShowDialogAsync(s);
            return;
        }

        // Shows the current name with DisplayName, the same formatting the Set prompt uses for its
        // default.
        s.WriteLine(Strings.LineType_Current() + LineTypeTools.DisplayName(s.Document.Settings.CurrentLineTypeName) + Strings.Quote());

        // When the command was invoked in command-line form, the transaction name carries the
        // command-line prefix.
        var name = s.CommandLineForm ? Strings.CommandLinePrefix() + LocalName : LocalName;
        // One transaction covers every option chosen in this run, so all the loads and
        // current-type changes undo together; the using disposes it on every exit, exceptions
        // included.
        using var t = s.StartTransaction(name);

        while (true)
        {
            // AllowNone lets a bare Enter through. Such an answer is neither a cancel nor one of
            // the four keywords, so it ends the command at the check below.
            var opt = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = Strings.LineType_OptionsPrompt(), Keywords = OptionKeywords, AllowNone = true,
            });

            // Cancelling still commits, so changes made by earlier options in the same run are
            // kept.
            if (opt.IsCancel)
            {
                t.Commit();
                return;
            }

            // Any answer other than the four options ends the command the same way a cancel does.
            if (!opt.IsKeyword(Strings.QuestionMark()) && !opt.IsKeyword(Strings.LineType_CreateOption())
                && !opt.IsKeyword(Strings.LineType_LoadOption()) && !opt.IsKeyword(Strings.LineType_SetOption()))
            {
                t.Commit();
                return;
            }

            // Only Load and Set receive the transaction, because only they change the document.
            if (opt.IsKeyword(Strings.LineType_LoadOption()))
            {
                await LoadOptionAsync(s, t);
            }
            else if (opt.IsKeyword(Strings.LineType_SetOption()))
            {
                await SetOptionAsync(s, t);
            }
            else if (opt.IsKeyword(Strings.QuestionMark()))
            {
                await ListFileOptionAsync(s);
            }
            else
            {
                // Only the Create keyword can reach this branch, since the check above has already
                // returned on everything else.
                await CreateOptionAsync(s);
            }
        }
    }

    /// <summary>
    /// Shows the line type dialog, then loads the chosen types, sets the current one
    /// and applies the global and current scales in one transaction.
    /// </summary>
    private static async Task ShowDialogAsync(EditorSession s)
    {
        var document = s.Document;
        // A snapshot for the dialog: loaded types as name and description pairs, the current name,
        // both scales and the default file.
        var state = new LineTypeDialogState(
            document.LineTypes.Select(item => new LineTypeDialogItem(item.Name, item.Description)).ToList(),
            document.Settings.CurrentLineTypeName,
            document.Settings.LineTypeScale,
            document.Settings.CurrentLineTypeScale,
            LineTypeTools.DefaultFile(s));

        // The callback lets the dialog browse another .lin file without loading anything. It
        // returns that file's items, or null when ReadFile has no value.
        var result = await s.Ui.ShowLineTypeDialogAsync(state, file =>
        {
            var read = s.LineTypes.ReadFile(file, LineTypeTools.Metric(s));
            if (!read.HasValue)
            {
                return null;
            }

            return read.Value.Item2.Select(item => new LineTypeDialogItem(item.Name, item.Description)).ToList();
        });
        // A null result means the dialog was dismissed; no transaction has been started yet, so
        // nothing is recorded.
        if (result is null)
        {
            return;
        }

        using var t = s.StartTransaction(Strings.LineType_Local());

        var loadFile = result.LoadFile;
        // Loading happens only when the dialog returned both a file and at least one name. The
        // file is read again here, and names are matched against its entries without regard to
        // case.
        if (loadFile is not null && result.Load.Count > 0)
        {
            var read = s.LineTypes.ReadFile(loadFile, LineTypeTools.Metric(s));
            if (read.HasValue)
            {
                var (path, lineTypes) = read.Value;
                // Only the file name is stored, not the directory part of the resolved path.
                s.LastLineTypeFile = Path.GetFileName(path);
                foreach (var lineType in lineTypes.Where(item => result.Load.Contains(item.Name, StringComparer.OrdinalIgnoreCase)))
                {
                    LineTypeTools.Load(document, t, lineType);
                }
            }
        }

        // Runs after loading, so a type loaded just above can become current. When the indexer
        // returns null the current type is left unchanged.
        var current = document.LineTypes[result.Current];
        if (current is not null)
        {
            LineTypeTools.SetCurrent(document, t, current.Name);
        }

        var settings = document.Settings;
        // A scale is applied only when it is positive and differs from the stored value by more
        // than 1e-12. For example, 1.0 against a stored 1.0 records nothing, and 0 or a negative
        // value is ignored. The setting is changed first and then the undo and redo actions are
        // recorded.
        if (result.GlobalScale > 0d && Math.Abs(result.GlobalScale - settings.LineTypeScale) > 1e-12)
        {
            var oldGlobalScale = settings.LineTypeScale;
            var newGlobalScale = result.GlobalScale;
            settings.LineTypeScale = newGlobalScale;
            t.Record(() => settings.LineTypeScale = oldGlobalScale, () => settings.LineTypeScale = newGlobalScale, true);
        }

        if (result.CurrentScale > 0d && Math.Abs(result.CurrentScale - settings.CurrentLineTypeScale) > 1e-12)
        {
            var oldCurrentScale = settings.CurrentLineTypeScale;
            var newCurrentScale = result.CurrentScale;
            settings.CurrentLineTypeScale = newCurrentScale;
            t.Record(() => settings.CurrentLineTypeScale = oldCurrentScale, () => settings.CurrentLineTypeScale = newCurrentScale, false);
        }

        t.Commit();
    }

    /// <summary>
    /// <c>Load</c>: prompts for the names (wildcards allowed) and the .lin file, then
    /// loads every matching line type; an already loaded type is reloaded only after
    /// a confirmation.
    /// </summary>
    private static async Task LoadOptionAsync(EditorSession s, JalteTia.Core.Model.Editing.Transaction t)
    {
        var namesResult = await s.GetStringAsync(Strings.LineType_LoadNamesPrompt(), false);
        // A non-OK result or a blank names answer ends Load before the file prompt is shown.
        if (!namesResult.IsOk || namesResult.Text.Trim().Length == 0)
        {
            return;
        }

        var defaultFile = LineTypeTools.DefaultFile(s);
        var fileResult = await s.GetStringAsync(string.Format(Strings.LineType_LoadFilePrompt(), defaultFile), false);
        if (fileResult.IsCancel)
        {
            return;
        }

        // Whitespace is trimmed first and then surrounding double quotes, so a quoted path works;
        // an empty answer falls back to the default file.
        var file = fileResult.Text.Trim().Trim('"');
        if (file.Length == 0)
        {
            file = defaultFile;
        }

        var read = s.LineTypes.ReadFile(file, LineTypeTools.Metric(s));
        if (!read.HasValue)
        {
            // The message shows the file as typed, not a resolved path.
            s.WriteLine(Strings.LineType_FileNotFound() + file + Strings.NotFoundTail());
            return;
        }

        // A successful read yields the resolved path and the definitions it holds.
        var (path, lineTypes) = read.Value;
        s.LastLineTypeFile = Path.GetFileName(path);

        var pattern = namesResult.Text.Trim();
        // The whole trimmed names answer is used as a single pattern and matched against every
        // definition in the file.
        var matches = lineTypes.Where(item => WildcardPattern.IsMatch(item.Name, pattern)).ToList();
        if (matches.Count == 0)
        {
            s.WriteLine(Strings.LineType_NoMatchInFile() + path + Strings.SentenceEnd());
            return;
        }

        foreach (var lineType in matches)
        {
            // A type that is already loaded is replaced only after confirmation; because the
            // default is Yes, pressing Enter reloads it.
            if (s.Document.LineTypes.Contains(lineType.Name))
            {
                var answer = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = Strings.LineType_ReloadPrompt() + lineType.Name + Strings.LineType_ReloadPromptTail(),
                    Keywords = YesNoKeywords,
                    Default = Strings.Yes,
                });
                if (answer.IsCancel)
                {
                    // A cancel skips the remaining matches, but types already loaded in this loop
                    // stay recorded in the transaction.
                    return;
                }

                if (answer.IsKeyword(Strings.No))
                {
                    // Answering No skips only this type, and the loop moves on to the next match.
                    continue;
                }

                LineTypeTools.Load(s.Document, t, lineType);
                s.WriteLine(Strings.LineType_LinetypePrefix() + lineType.Name + Strings.LineType_ReloadedTail());
            }
            else
            {
                LineTypeTools.Load(s.Document, t, lineType);
                s.WriteLine(Strings.LineType_LinetypePrefix() + lineType.Name + Strings.LineType_LoadedTail());
            }
        }

        // Reached only when the loop finishes; each early return above skips the flush.
        t.Flush();
    }

    /// <summary>
    /// <c>Set</c>: prompts for the name of the new current line type. <c>?</c> lists
    /// the loaded types; a type that is not loaded is looked up in the default .lin
    /// file and loaded from there, otherwise the prompt is repeated.
    /// </summary>
    private static async Task SetOptionAsync(EditorSession s, JalteTia.Core.Model.Editing.Transaction t)
    {
        var document = s.Document;

        // The loop repeats only when the typed name is neither loaded nor found in the default
        // file.
        while (true)
        {
            // Recomputed on each pass, so the prompt default stays in step with the current
            // setting.
            var current = LineTypeTools.DisplayName(document.Settings.CurrentLineTypeName);
            var result = await s.GetStringAsync(string.Format(Strings.LineType_SetPrompt(), current), false);
            if (!result.IsOk || result.Text.Trim().Length == 0)
            {
                return;
            }

            // "?" lists the loaded types and then ends the Set option instead of asking for a name
            // again.
            if (QuestionKeywords.Match(result.Text.Trim()) == Strings.QuestionMark())
            {
                var listResult = await s.GetStringAsync(Strings.LineType_ListLoadedPrompt(), false);
                if (listResult.IsCancel)
                {
                    return;
                }

                // A blank answer lists everything through the all-wildcard pattern.
                var pattern = listResult.Text.Trim().Length == 0 ? Strings.AllWildcard() : listResult.Text.Trim();
                s.WriteLine(Strings.LineType_ListLoadedHeader());
                s.WriteLine(string.Empty);
                s.WriteLine(Strings.LineType_ListLoadedColumns());
                s.WriteLine(Strings.LineType_ListLoadedRule());
                // The ByLayer and ByBlock entries are left out of the list even when the pattern
                // matches them.
                foreach (var lineType in document.LineTypes.Where(item =>
                    !LineType.IsByLayer(item.Name) && !LineType.IsByBlock(item.Name) && WildcardPattern.IsMatch(item.Name, pattern)))
                {
                    s.WriteLine(LineTypeTools.ListRow(lineType.Name, lineType.Description));
                }

                return;
            }

            // The raw text is normalized; if nothing remains, Set ends without changing anything.
            var name = LineTypeTools.NormalizeName(result.Text);
            if (name.Length == 0)
            {
                return;
            }

            var loaded = document.LineTypes[name];
            if (loaded is not null)
            {
                // The stored name is passed rather than the typed text, so the current setting
                // keeps the loaded type's own spelling.
                LineTypeTools.SetCurrent(document, t, loaded.Name);
                return;
            }

            // Only the default file is searched, and names are compared without regard to case; a
            // match is loaded and then made current, with both changes recorded in t.
            var defaultFile = LineTypeTools.DefaultFile(s);
            var read = s.LineTypes.ReadFile(defaultFile, LineTypeTools.Metric(s));
            if (read.HasValue)
            {
                var found = read.Value.Item2.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (found is not null)
                {
                    LineTypeTools.Load(document, t, found);
                    LineTypeTools.SetCurrent(document, t, found.Name);
                    return;
                }
            }

            // After this message the loop prompts again, and its default still shows the unchanged
            // current name.
            s.WriteLine($"{Strings.LineType_LinetypePrefix()}{name}{Strings.LineType_NotFoundInFile()}{defaultFile}{Strings.SentenceEnd()}");
            s.WriteLine(Strings.LineType_SetRetry());
        }
    }

    /// <summary>
    /// <c>?</c>: prompts for a .lin file and lists the line types it defines.
    /// </summary>
    private static async Task ListFileOptionAsync(EditorSession s)
    {
        var defaultFile = LineTypeTools.DefaultFile(s);
        var fileResult = await s.GetStringAsync(string.Format(Strings.LineType_ListFilePrompt(), defaultFile), false);
        if (fileResult.IsCancel)
        {
            return;
        }

        // The answer is cleaned up the same way as in Load: trimmed, then unquoted, with an empty
        // answer meaning the default file.
        var file = fileResult.Text.Trim().Trim('"');
        if (file.Length == 0)
        {
            file = defaultFile;
        }

        var read = s.LineTypes.ReadFile(file, LineTypeTools.Metric(s));
        if (!read.HasValue)
        {
            s.WriteLine(Strings.LineType_FileNotFound() + file + Strings.NotFoundTail());
            return;
        }

        var (path, lineTypes) = read.Value;
        // The file name is recorded even though this option loads nothing.
        s.LastLineTypeFile = Path.GetFileName(path);
        s.WriteLine(Strings.LineType_ListFileHeader() + path + Strings.HeaderTail());
        s.WriteLine(Strings.LineType_ListColumns());
        s.WriteLine(Strings.LineType_ListRule());
        // Every definition in the file is listed with no name filter.
        foreach (var lineType in lineTypes)
        {
            s.WriteLine(LineTypeTools.ListRow(lineType.Name, lineType.Description));
        }
    }

    /// <summary>
    /// <c>Create</c>: prompts for the name of a new line type and the .lin file
    /// (pressing Enter keeps the default file). A protected folder is refused; when
    /// the file already defines the name, the definition is shown and answering "no"
    /// asks for the name again. The description and pattern are then written to the
    /// file.
    /// </summary>
    private static async Task CreateOptionAsync(EditorSession s)
    {
        while (true)
        {
            var nameResult = await s.GetStringAsync(Strings.LineType_CreateNamePrompt(), false);
            // A result that is not OK counts as an empty name, and an empty name ends Create.
            var name = nameResult.IsOk ? nameResult.Text.Trim().Trim('"') : string.Empty;
            if (name.Length == 0)
            {
                return;
            }

            // Create takes its default file from CreateDefaultFile, unlike the other options,
            // which use DefaultFile.
            var defaultFile = LineTypeTools.CreateDefaultFile(s);
            var fileResult = await s.GetStringAsync(string.Format(Strings.LineType_CreateFilePrompt(), defaultFile), true);
            if (fileResult.IsCancel)
            {
                return;
            }

            var path = fileResult.Text.Trim().Trim('"');
            // An empty answer keeps the default file as it is. The extension from
            // LineType_LinExtension is added only when the typed path has none, so "meus" gets it
            // and "meus.txt" is kept unchanged.
            if (path.Length == 0)
            {
                path = defaultFile;
            }
            else if (!Path.HasExtension(path))
            {
                path += Strings.LineType_LinExtension();
            }

            // A relative path is resolved against the default file's folder rather than the
            // working directory; for example, "x.lin" with a default of "C:\a\b.lin" becomes
            // "C:\a\x.lin".
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(Path.GetDirectoryName(defaultFile) ?? string.Empty, path);
            }

            // The path is made absolute before the protected-folder check, so that check and every
            // later step work on the same full path.
            path = Path.GetFullPath(path);

            // A non-null result names the protected folder that holds the path, and Create ends
            // without writing.
            var protectedFolder = LineTypeTools.ProtectedFolder(path);
            if (protectedFolder is not null)
            {
                s.WriteLine(Strings.LineType_CreateFolderProtected() + protectedFolder + Strings.LineType_CreateFolderProtectedTail());
                return;
            }

            // A missing file only produces a notice here; the file is created later, when the
            // definition is written.
            if (!File.Exists(path))
            {
                s.WriteLine(Strings.LineType_CreateFileNew());
            }
            else
            {
                s.WriteLine(Strings.LineType_CreateFileExists());
                // The whole file is read and searched for a definition with this name; null means
                // the name is not defined there.
                var existing = JalteTia.Core.LineTypes.LinFileWriter.FindDefinition(
                    System.IO.File.ReadAllText(path), name);
                if (existing is not null)
                {
                    s.WriteLine(Strings.Quote() + name + Strings.LineType_CreateNameExistsTail());
                    foreach (var line in existing)
                    {
                        s.WriteLine(line);
                    }

                    // The default is No, so pressing Enter goes back to the name prompt instead of
                    // overwriting.
                    var action = await s.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = Strings.LineType_CreateOverwritePrompt(),
                        Keywords = YesNoKeywords,
                        Default = Strings.No,
                    });
                    if (action.IsCancel)
                    {
                        return;
                    }

                    if (action.IsKeyword(Strings.No))
                    {
                        // Continues the outer loop, which asks again for both the name and the
                        // file.
                        continue;
                    }
                }
            }

            // Only a cancel aborts; an empty description is accepted and is trimmed before it is
            // written.
            var descriptionResult = await s.GetStringAsync(Strings.LineType_DescriptionPrompt(), true);
            if (descriptionResult.IsCancel)
            {
                return;
            }

            s.WriteLine(Strings.LineType_PatternMessage());

            var patternResult = await s.GetStringAsync(Strings.LineType_PatternPrompt(), false);
            if (patternResult.IsCancel)
            {
                return;
            }

            // ParsePattern returns null for text it rejects, and in that case Create ends without
            // touching the file.
            var lengths = JalteTia.Core.LineTypes.LinFileWriter.ParsePattern(patternResult.Text);
            if (lengths is null)
            {
                s.WriteLine(Strings.LineType_CreatePatternInvalid());
                return;
            }

            // Only IO and access errors are caught and reported with the path; any other exception
            // propagates to the caller.
            try
            {
                JalteTia.Core.LineTypes.LinFileWriter.Write(path, name, descriptionResult.Text.Trim(), lengths);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                s.WriteLine(Strings.LineType_CreateFileWriteFailed() + path + Strings.LineType_CreateFileWriteFailedTail() + ex.Message);
                return;
            }

            // The file changed: its cached entries must be read again.
            s.LineTypes.Forget(path);
            // Both last-file fields receive the full path, whereas Load and the file listing store
            // only the file name.
            s.LastLineTypeCreateFile = path;
            s.LastLineTypeFile = path;
            s.WriteLine(Strings.LineType_CreateDone());
            return;
        }
    }
}
