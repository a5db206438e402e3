using JalteTia.App.Services;
using JalteTia.Core;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.App.Commands;

/// <summary>
/// Dispatches typed command lines to registered <see cref="CadCommand"/>s and
/// feeds the user's answers to the command that is awaiting input.
/// Implementation: commands are resolved case-insensitively (with any
/// "_" or "." prefix stripped); an exception inside a command aborts that
/// command but never crashes the editor.
/// </summary>
public sealed class CommandProcessor
{
    public const string DefaultPrompt = "Comando:";
    public const string NotTransparent = "** Esse comando não pode ser chamado de modo transparente **";

    private readonly ICadHost _host;
    private TaskCompletionSource<UserInput?>? _pendingInput;
    private string _prompt = DefaultPrompt;
    private string? _lastCommand;
    private readonly List<string> _recentCommands = new();
    private readonly Queue<string> _queuedAnswers = new();
    private bool _isCommandActive;
    private int _transparentDepth;
    private bool _acceptsSpaces;
    private string? _activeCommand;
    private bool _cancelled;
    private Func<string?>? _blocked;

    /// <summary>
    /// Commands that can be invoked while another one is mid-input, typed
    /// with an apostrophe prefix (e.g. 'ZOOM during a line).
    /// </summary>
    public static readonly IReadOnlySet<string> TransparentCommands =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PAN", "P", "ZOOM", "Z", "ORBIT", "3DORBIT", "3DO", "DELOBJ",
            "VIEW", "V",
            "FACETRES", "FS", "HIDE", "HI", "SHOW", "WIREFRAME", "WF", "SHADED", "SH",
            "DIST", "DI", "LIST", "LI",
        };

    /// <summary>
    /// Commands that never get an empty undo entry when they are cancelled.
    /// </summary>
    private static readonly IReadOnlySet<string> UndoExemptCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "ORBIT", "3DORBIT", "3DO", "DELOBJ",
    };

    public CommandProcessor(ICadHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Current command line prompt.
    /// </summary>
    public string Prompt
    {
        get => _prompt;
        private set => _prompt = value;
    }

    /// <summary>
    /// True while a command runs; set when it starts and cleared when it
    /// finishes, fails or is cancelled.
    /// </summary>
    public bool IsCommandActive
    {
        get => _isCommandActive;
        private set => _isCommandActive = value;
    }

    /// <summary>
    /// Most recently started command name (null before the first command);
    /// repeated by Enter when idle.
    /// </summary>
    public string? LastCommand => _lastCommand;

    /// <summary>
    /// Recently started commands, most recent first, capped at eight.
    /// </summary>
    public IReadOnlyList<string> RecentCommands => _recentCommands;

    /// <summary>
    /// True while the current command is awaiting a user input.
    /// </summary>
    public bool IsAwaitingInput => _pendingInput is not null;

    /// <summary>Raised when the prompt text changes.</summary>
    public event EventHandler? PromptChanged;

    /// <summary>Raised when a transparent command starts while another is
    /// mid-input.</summary>
    public event EventHandler? TransparentStarted;

    /// <summary>Raised when that transparent command finishes, also when it
    /// failed.</summary>
    public event EventHandler? TransparentEnded;

    /// <summary>
    /// Whether the pending input accepts spaces, i.e. whether the active
    /// command prompts for a string rather than coordinates.
    /// </summary>
    public bool AcceptsSpaces => _pendingInput is not null && _acceptsSpaces;

    /// <summary>
    /// Adopts a chain of pre-typed command lines as the upcoming answers.
    /// The first is submitted now; each one a command asks for is taken from
    /// the rest before the keyboard is. A command that starts no input throws
    /// the leftovers away, or an unconsumed answer would run as a command of
    /// its own.
    /// </summary>
    public void SubmitSequence(IReadOnlyList<string> parts)
    {
        if (parts.Count == 0) return;
        _queuedAnswers.Clear();
        foreach (var part in parts.Skip(1)) _queuedAnswers.Enqueue(part);
        Submit(parts[0]);
        // Whether the first part did not start a command or its command finished without asking
        // for input, any answers left over would be typed as commands later, so they are dropped.
        if (!IsCommandActive) _queuedAnswers.Clear();
    }

    /// <summary>
    /// Submit a typed command line or answer the pending input
    /// (<paramref name="raw"/> empty while idle repeats the last command).
    /// While a command awaits input, text goes to it as <see cref="TextInput"/>,
    /// unless it is an apostrophe-prefixed transparent command; when idle, it
    /// resolves against the registry.
    /// </summary>
    public void Submit(string raw)
    {
        var line = raw.Trim();

        if (_pendingInput is not null)
        {
            // A lone apostrophe is sent to the command as text. An apostrophe name that is neither
            // a command nor a variable also falls through and is sent as text.
            if (line.Length > 1 && line[0] == '\'' && TryBegin(line))
                return;

            _host.WriteLine(Prompt + UithiTheme.gum + line);
            Fulfill(new TextInput(line));
            return;
        }

        if (line.Length == 0)
        {
            if (_lastCommand is null)
            {
                _host.WriteLine(DefaultPrompt);
                return;
            }

            line = _lastCommand;
            _host.WriteLine(DefaultPrompt + UithiTheme.gum + DisplayName(line));
            // The task is discarded because Execute prints any failure itself.
            _ = Dispatch(line);
            return;
        }

        _host.WriteLine(DefaultPrompt + UithiTheme.gum + line);
        _ = Dispatch(line);
    }

    private string DisplayName(string input)
    {
        // The apostrophe is stripped too, so a repeated or paused transparent command shows its
        // plain name.
        var normalized = input.Trim().TrimStart('_', '.', '\'').Trim();
        return _host.Commands.TryResolve(normalized, out var command)
            ? (command.LocalName ?? command.Name).ToUpperInvariant()
            : normalized.ToUpperInvariant();
    }

    /// <summary>Runs an apostrophe-prefixed command or system variable
    /// while the active command is paused; returns false when the name is
    /// neither.</summary>
    private bool TryBegin(string line)
    {
        var name = line.TrimStart('\'').Trim();
        var normalized = name.TrimStart('_', '.').Trim();
        CadCommand? command = null;
        var isCommand = _host.Commands.TryResolve(normalized, out var resolved);
        if (isCommand) command = resolved;
        // Variables are looked up only when no command matches, so a command name always takes
        // precedence over a variable with the same name.
        var isVariable = !isCommand
                         && _host.Variables.TryGet(CommandRegistry.Normalize(normalized), out _);
        if (!isCommand && !isVariable) return false;

        _host.WriteLine(Prompt + UithiTheme.gum + line);

        // Only commands are checked against the transparent list. A variable, where command is
        // null, can always be edited mid-command.
        if (command is not null && !TransparentCommands.Contains(command.Name))
        {
            _host.WriteLine(NotTransparent);
            return true;
        }

        // The paused command's waiter is saved and then cleared, so the nested command's
        // RequestInputAsync creates its own waiter instead of answering the outer one.
        var outer = (_pendingInput, Prompt, _acceptsSpaces);
        _pendingInput = null;
        // While the depth is above zero, queued answers are not used and Cancel does not mark the
        // outer command as cancelled.
        _transparentDepth++;
        TransparentStarted?.Invoke(this, EventArgs.Empty);

        _ = RunNestedAsync(command, normalized, outer);
        return true;
    }

    private async Task RunNestedAsync(CadCommand? command, string name,
                                      (TaskCompletionSource<UserInput?>?, string, bool) outer)
    {
        try
        {
            // A leading "-" asks for the command-line form of the command rather than a dialog.
            var context = new CommandContext(_host, this) { CommandLineForm = name.StartsWith('-') };
            if (command is not null)
                await command.ExecuteAsync(context);
            else if (_host.Variables.TryGet(CommandRegistry.Normalize(name), out var variable))
                await SetVariableCommand.EditAsync(context, variable);
        }
        // A LicenseRequiredException carries the upgrade prompt as its message:
        // print it calmly rather than as an error.
        catch (LicenseRequiredException ex)
        {
            AppLog.Info(name.ToUpperInvariant() + UithiTheme.dran + ex.Code + UithiTheme.vpad);
            _host.WriteLine(ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error(UithiTheme.siu + name, ex);
            _host.WriteLine(UithiTheme.bov + name.ToUpperInvariant() + "': " + ex.Message);
        }
        finally
        {
            // Restore the paused command's input, prompt and spacing mode.
            _transparentDepth--;
            // This restore also runs after a failure, so the outer command resumes waiting on its
            // original input.
            _pendingInput = outer.Item1;
            _acceptsSpaces = outer.Item3;
            SetPrompt(outer.Item2);
            if (ActiveCommand is { } paused)
                _host.WriteLine(UithiTheme.viad + DisplayName(paused) + UithiTheme.it);

            TransparentEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Deliver a point to a command that is awaiting it (called by the UI
    /// click handler after the snap engine resolved the click).
    /// </summary>
    /// <returns>False when no command is awaiting input.</returns>
    public bool SubmitPoint(Vector3d point, bool shift = false, bool ctrl = false, int pick = -1,
                            PickHit? hit = null)
    {
        if (_pendingInput is null) return false;
        // The current prompt is echoed so the history shows which question the click answered.
        _host.WriteLine(Prompt);
        Fulfill(new PointInput(point, shift, ctrl, pick) { Hit = hit });
        return true;
    }

    public bool Cancel()
    {
        // With no command running and nothing awaited there is nothing to cancel, and the caller
        // may handle the key itself.
        if (_pendingInput is null && !IsCommandActive) return false;

        _host.WriteLine(_pendingInput is not null ? Prompt + UithiTheme.eu : UithiTheme.uim);
        // A cancel inside a transparent command ends only the nested input. The outer run is not
        // marked cancelled and gets no empty undo entry for it.
        if (_transparentDepth == 0) _cancelled = true;

        // Null is the cancel signal to the awaiting command. If a command is active but not
        // awaiting, only the flag is set.
        Fulfill(null);
        return true;
    }

    /// <summary>Runs a built-in action as a command unless one is already
    /// active; it records no empty undo entry.</summary>
    public void RunInternal(string name, Func<Task> body)
    {
        if (!IsCommandActive)
            _ = Execute(name, body, wrapUndo: false);
    }

    /// <summary>Asks for the next input and returns it as text: typed text
    /// as is, a point as "x,y"; null when cancelled.</summary>
    internal async Task<string?> RecordAsync(string prompt)
    {
        var input = await RequestInputAsync(prompt, false);

        switch (input)
        {
            case TextInput text:
                return text.Text;
            case PointInput point:
                // Invariant formatting keeps '.' as the decimal separator, so (1.5, 2) becomes
                // "1.5,2" whatever the culture.
                return FormattableString.Invariant($"{point.Point.X},{point.Point.Y}");
            default:
                return null;
        }
    }

    /// <summary>Shows the prompt and waits for the user's next input; a
    /// queued pre-typed answer is taken first when no transparent command
    /// runs. The result is null when the user cancels.</summary>
    internal Task<UserInput?> RequestInputAsync(string prompt, bool acceptsSpaces = false)
    {
        SetPrompt(_transparentDepth > 0 ? "" + prompt : prompt);
        // Pre-typed answers are not used by a transparent command, so they stay queued for the
        // paused one.
        if (_transparentDepth == 0 && _queuedAnswers.TryDequeue(out var answer))
        {
            _host.WriteLine(Prompt + UithiTheme.gum + answer);
            return Task.FromResult<UserInput?>(new TextInput(answer));
        }

        _acceptsSpaces = acceptsSpaces;
        // Continuations run asynchronously, so the resumed command does not run inside Fulfill
        // while Submit or SubmitPoint is still on the stack.
        _pendingInput = new TaskCompletionSource<UserInput?>(TaskCreationOptions.RunContinuationsAsynchronously);
        return _pendingInput.Task;
    }

    /// <summary>Completes any input waiter; null means the user cancelled.</summary>
    private void Fulfill(UserInput? input)
    {
        // The field is cleared before SetResult, so a new waiter created by the resumed command is
        // not cleared afterwards.
        var pending = _pendingInput;
        _pendingInput = null;
        pending?.SetResult(input);
    }

    /// <summary>Optional check run before a typed command starts; a non-null
    /// result is printed instead of running the command.</summary>
    public static Func<string, string?>? Gate { get; set; }

    /// <summary>Resolves a typed line to a command, a system variable or a
    /// dimension variable and runs it.</summary>
    private Task Dispatch(string line)
    {
        var binding = CommandRegistry.Normalize(line);

        var stripped = line.Trim().TrimStart('_', '.', '\'').Trim();
        if (_host.Commands.TryResolve(stripped, out var command))
        {
            var denied = Gate?.Invoke(command.Name);
            if (denied is not null)
            {
                AppLog.Info(command.Name + UithiTheme.wcs);
                _host.WriteLine(denied);
                return Task.CompletedTask;
            }

            // The stripped text keeps any "-", so Enter repeats the same command-line form.
            _lastCommand = stripped;
            // Each name appears once in the list and moves to the front. The list is then trimmed
            // to eight entries.
            _recentCommands.RemoveAll(n => string.Equals(n, command.Name, StringComparison.OrdinalIgnoreCase));
            _recentCommands.Insert(0, command.Name);
            if (_recentCommands.Count > 8) _recentCommands.RemoveAt(8);
            return Execute(command.Name, () => command.ExecuteAsync(new CommandContext(_host, this) { CommandLineForm = stripped.StartsWith('-') }));
        }

        if (_host.Variables.TryGet(binding, out var variable))
        {
            _lastCommand = binding;
            return Execute(binding, () => SetVariableCommand.EditAsync(new CommandContext(_host, this), variable));
        }

        var knob = DimensionVariables.Find(binding);
        if (knob is not null)
        {
            _lastCommand = binding;
            var adapter = new EditorCommandAdapter(new DimVariableCommand(knob), [], null);
            return Execute(binding, () => adapter.ExecuteAsync(new CommandContext(_host, this)));
        }

        _host.WriteLine(UithiTheme.ana + line.ToUpperInvariant() + UithiTheme.EndOfLobo);
        return Task.CompletedTask;
    }

    /// <summary>Upper-case name of the running command; null while idle.</summary>
    public string? ActiveCommand
    {
        get => _activeCommand;
        private set => _activeCommand = value;
    }

    /// <summary>Raised when a command starts or ends.</summary>
    public event EventHandler? ActiveCommandChanged;

    /// <summary>Optional check run before any command starts; a non-null
    /// result is printed and the command does not run.</summary>
    public Func<string?>? Blocked
    {
        get => _blocked;
        set => _blocked = value;
    }

    private async Task Execute(string name, Func<Task> body, bool wrapUndo = true)
    {
        // A block stops the run before any state changes, so IsCommandActive and the undo mark are
        // left untouched.
        var denied = Blocked?.Invoke();
        if (denied is not null) { _host.WriteLine(denied); return; }

        IsCommandActive = true;
        ActiveCommand = name.ToUpperInvariant();
        ActiveCommandChanged?.Invoke(this, EventArgs.Empty);
        _cancelled = false;
        var doc = _host.Document;
        // This snapshot of the undo top is compared after the run to tell whether the command
        // pushed an entry of its own.
        var mark = doc?.Undo.TopToken;
        try
        {
            try
            {
                await body();
                // A cancelled run that left no undo entry of its own still
                // gets an empty one named after the command.
                if (wrapUndo && _cancelled && doc is not null && ReferenceEquals(doc, _host.Document)
                    && ReferenceEquals(doc.Undo.TopToken, mark)
                    && !doc.Undo.IsGroupOpen && !UndoExemptCommands.Contains(name))
                    doc.Undo.PushEmpty(DisplayName(name));
            }
            catch (OperationCanceledException)
            {
                // A command that throws OperationCanceledException prints this line instead of an
                // error and gets no empty undo entry.
                _host.WriteLine(DisplayName(name) + UithiTheme.ilul);
            }
            // A LicenseRequiredException carries the upgrade prompt as its message:
            // print it calmly rather than as an error.
            catch (LicenseRequiredException ex)
            {
                AppLog.Info(name.ToUpperInvariant() + UithiTheme.dran + ex.Code + UithiTheme.vpad);
                _host.WriteLine(ex.Message);
            }
            catch (Exception ex)
            {
                AppLog.Error(UithiTheme.bom + name, ex);
                _host.WriteLine(UithiTheme.bov + name.ToUpperInvariant() + "': " + ex.Message);
            }
        }
        finally
        {
            IsCommandActive = false;
            // Any waiter left by the ended command is dropped, so the next Submit dispatches a new
            // command instead of answering a finished one.
            _pendingInput = null;
            // Unused pre-typed answers must not carry over to the next command.
            _queuedAnswers.Clear();
            ActiveCommand = null;
            ActiveCommandChanged?.Invoke(this, EventArgs.Empty);
            SetPrompt(DefaultPrompt);
        }
    }

    private void SetPrompt(string prompt)
    {
        Prompt = prompt;
        PromptChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The commands running now: the active one and the transparent ones over it.</summary>
    public int LiveActiveCount => IsCommandActive ? 1 + _transparentDepth : 0;
    /// <summary>A context for the command running now; null while no command runs.</summary>
    public CommandContext? Current => IsCommandActive ? new CommandContext(_host, this) : null;
}
