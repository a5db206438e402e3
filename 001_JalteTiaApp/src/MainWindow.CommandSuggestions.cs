/*
 * Builds the command-line autocompletion for the main window. UpdateDynamicCommandHints reads the
 * input box and, while no command is running or waiting for input, calls SuggestCommands. That
 * method ranks commands and system variables by exact, prefix or mid-string match, and when
 * nothing matches it falls back to AutoCorrectSuggestions, which uses the DamerauLevenshtein edit
 * distance. The results go into shared fields (the suggestion lists and _selectedSuggestion),
 * which RefreshDynamicUi and RefreshDynamicTooltip then render, and TryAutoAppend completes the
 * typed text only when the text grew. RecordCommandUsage only marks usage counts as changed, and
 * they reach disk when FlushCommandUsage is called. SplitPrompt stands apart and turns a prompt's
 * bracketed option list into highlighted segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.VisualTree;
using JalteTia.App.Commands;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>Splits a prompt into segments: the text up to and including
    /// the '[' of its option list, each '/'-separated option (highlighted),
    /// the '/' separators, and the rest from the closing ']' on. Prompts
    /// without a bracketed list come back as a single plain segment.</summary>
    public static IReadOnlyList<(string Text, bool Highlighted)>
        SplitPrompt(string prompt)
    {
        var segments = new List<(string Text, bool Highlighted)>();
        var open = prompt.IndexOf('[', StringComparison.Ordinal);
        // The ']' is searched only after the '[', so a ']' that comes before the '[' is ignored
        // and the prompt stays plain.
        var close = open < 0 ? -1 : prompt.IndexOf(']', open + 1);
        if (open < 0 || close < 0)
        {
            segments.Add((prompt, false));
            return segments;
        }
        // Example: "Pick [Yes/No] <Yes>" gives "Pick [", "Yes" (highlighted), "/", "No"
        // (highlighted), "] <Yes>".
        segments.Add((prompt.Substring(0, open + 1), false));
        var options = prompt.Substring(open + 1, close - open - 1).Split('/');
        for (var i = 0; i < options.Length; i++)
        {
            // A separator is added even when a neighbouring option is empty, so "[/A]" yields "[",
            // "/", "A", "]"; only empty option text itself is dropped.
            if (i > 0) { segments.Add(("/", false)); }
            if (options[i].Length > 0)
            {
                segments.Add((options[i], true));
            }
        }
        segments.Add((prompt.Substring(close), false));
        return segments;
    }

    /// <summary>Commands and system variables matching the typed text, best
    /// matches first; falls back to AutoCorrect when nothing matches.</summary>
    public IReadOnlyList<CommandSuggestion> SuggestCommands(string typed)
    {
        var query = JalteTia.App.Commands.CommandRegistry.Normalize(typed);
        // Text with a space is a command with arguments, so no command name is suggested for it.
        if (query.Length == 0 || query.Contains(' ', StringComparison.Ordinal))
        {
            return Array.Empty<CommandSuggestion>();
        }
        // Mid-string matching needs at least two characters, so a single letter matches only exact
        // names and prefixes.
        var midString = _options.InputSearchMidString && query.Length >= 2;

        // 0 = exact, 1 = prefix, 2 = mid-string, -1 = no match.
        int MatchRank(string name)
        {
            if (name.Equals(query, StringComparison.OrdinalIgnoreCase))
            {
                return 0;
            }
            if (name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }
            if (midString && name.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }
            return -1;
        }

        var candidates = new List<(CommandSuggestion Suggestion, int Rank, int Usage)>();
        foreach (var command in Commands.All)
        {
            var display = command.LocalName ?? command.Name;
            string? best = null;
            var bestRank = int.MaxValue;
            // Candidate names are tried in the order local name, canonical name, then aliases;
            // because the comparison below is strict, a tie keeps the earlier name.
            foreach (var name in command.Aliases.Prepend(command.Name)
                         .Prepend(command.LocalName ?? ""))
            {
                // Skips the empty placeholder used when there is no local name, and skips names
                // starting with '-'.
                if (name.Length == 0 || name.StartsWith('-'))
                {
                    continue;
                }
                var rank = MatchRank(name);
                if (rank >= 0 && rank < bestRank)
                {
                    bestRank = rank;
                    best = name;
                }
            }
            if (best is null)
            {
                continue;
            }
            // When the winning name is an alias, the label shows the alias and the display name
            // together, so the user sees which command it stands for.
            var bestIsAlias = !string.Equals(best, display,
                StringComparison.OrdinalIgnoreCase);
            var label = bestIsAlias
                ? best.ToUpperInvariant() + "→" + display.ToUpperInvariant() + ""
                : display.ToUpperInvariant();
            // Input is the matched name in upper case (the text to type), while Command keeps the
            // canonical name used for usage counts and icons.
            candidates.Add((new CommandSuggestion(label,
                best.ToUpperInvariant(), command.Description)
            {
                Command = command.Name,
            }, bestRank, UsageCount(command.Name)));
        }
        foreach (var variable in Variables.All)
        {
            // Variables carry a null Command, which is how UpdateDynamicCommandHints tells them
            // apart from commands.
            var rank = MatchRank(variable.Name);
            if (rank >= 0)
            {
                // Exact variable names rank with commands; partial matches trail them.
                candidates.Add((new CommandSuggestion(variable.Name, variable.Name,
                    variable.Description), rank == 0 ? 0 : rank + 10, 0));
            }
        }
        // Order: rank first, then usage when enabled, then shorter labels, then ordinal label.
        // DistinctBy keeps the first, best-ranked entry for each label, and the result is capped
        // at fWh entries.
        var sortByUsage = _options.InputSearchSortByUsage;
        var suggestions = candidates
            .OrderBy(candidate => candidate.Rank)
            .ThenByDescending(candidate => sortByUsage ? candidate.Usage : 0)
            .ThenBy(candidate => candidate.Suggestion.Label.Length)
            .ThenBy(candidate => candidate.Suggestion.Label, StringComparer.Ordinal)
            .Select(candidate => candidate.Suggestion)
            .DistinctBy(suggestion => suggestion.Label)
            .Take(fWh)
            .ToList();
        // Since partial variable matches also count, AutoCorrect runs only when neither commands
        // nor variables matched.
        if (suggestions.Count <= 0 && _options.InputSearchAutoCorrect)
        {
            return AutoCorrectSuggestions(query);
        }
        return suggestions;
    }

    /// <summary>How often a command was run, from the persisted usage counts.</summary>
    internal int UsageCount(string command)
    {
        // A missing dictionary or an unknown command both count as zero uses.
        var usage = _options.CommandUsage;
        if (usage is null || !usage.TryGetValue(command, out var count))
        {
            return 0;
        }
        return count;
    }

    private void RecordCommandUsage(string command)
    {
        if (string.IsNullOrEmpty(command))
        {
            return;
        }
        var options = _options;
        // The dictionary is created on first use with a case-insensitive comparer, so "line" and
        // "LINE" share one count.
        var usage = options.CommandUsage ??= new Dictionary<string, int>(
            StringComparer.OrdinalIgnoreCase);
        // Counts are capped at one million, which keeps the increment from overflowing.
        usage[command] = Math.Min(usage.GetValueOrDefault(command) + 1, 1000000);
        // Saving is deferred: this only sets the flag, and FlushCommandUsage writes the options
        // later.
        _commandUsageChanged = true;
    }

    private void FlushCommandUsage()
    {
        if (_commandUsageChanged)
        {
            // The flag is cleared before saving, so one flush writes at most once however many
            // commands were recorded.
            _commandUsageChanged = false;
            SaveOptions();
        }
    }

    /// <summary>AutoCorrect fallback for short failed queries.</summary>
    private List<CommandSuggestion> AutoCorrectSuggestions(
        string query)
    {
        // Queries shorter than three characters are too ambiguous for typo matching and get no
        // corrections.
        if (query.Length < 3)
        {
            return new List<CommandSuggestion>();
        }
        // Damerau-Levenshtein distance ≤ 1 normally; a 5+ char query allows
        // distance 2 (bounded per candidate).
        var maxDistance = query.Length <= 4 ? 1 : 2;
        var candidates = new List<(CommandSuggestion Suggestion, int Distance, int Usage)>();
        foreach (var command in Commands.All)
        {
            var display = command.LocalName ?? command.Name;
            string? best = null;
            var bestDistance = int.MaxValue;
            foreach (var name in command.Aliases.Prepend(command.Name)
                         .Prepend(command.LocalName ?? ""))
            {
                // If two lengths differ by more than maxDistance, the distance must exceed it, so
                // those names are skipped before the costly comparison.
                if (name.Length < 3 || name.StartsWith('-')
                    || Math.Abs(name.Length - query.Length) > maxDistance)
                {
                    continue;
                }
                // Passing maxDistance as the cutoff lets the distance calculation stop early; a
                // result of cutoff + 1 is rejected further down.
                var distance = DamerauLevenshtein(query, name, maxDistance);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = name;
                }
            }
            if (best is null || bestDistance > maxDistance)
            {
                continue;
            }
            var bestIsAlias = !string.Equals(best, display,
                StringComparison.OrdinalIgnoreCase);
            var label = bestIsAlias
                ? best.ToUpperInvariant() + "→" + display.ToUpperInvariant() + ""
                : display.ToUpperInvariant();
            // IsCorrection makes UpdateDynamicCommandHints leave these unselected, so a guessed
            // command is never auto-appended or preselected.
            candidates.Add((new CommandSuggestion(label,
                best.ToUpperInvariant(), command.Description)
            {
                Command = command.Name,
                IsCorrection = true,
            }, bestDistance, UsageCount(command.Name)));
        }
        // Unlike SuggestCommands, usage always breaks ties here, and at most four corrections are
        // returned.
        return candidates
            .OrderBy(candidate => candidate.Distance)
            .ThenByDescending(candidate => candidate.Usage)
            .ThenBy(candidate => candidate.Suggestion.Label,
                StringComparer.Ordinal)
            .Select(candidate => candidate.Suggestion)
            .DistinctBy(suggestion => suggestion.Label)
            .Take(4)
            .ToList();
    }

    /// <summary>Case-insensitive Damerau-Levenshtein distance with early exit
    /// once every cell of a row exceeds <paramref name="cutoff"/> (then
    /// <paramref name="cutoff"/> + 1 is returned).</summary>
    internal static int DamerauLevenshtein(string a, string b, int cutoff)
    {
        var m = a.Length;
        var n = b.Length;
        // Three rolling rows are kept: two holds row i-2 for the transposition case, previous
        // holds row i-1, and current holds row i.
        var two = new int[n + 1];
        var previous = new int[n + 1];
        var current = new int[n + 1];
        for (var j = 0; j <= n; j++)
        {
            // Row 0 is the cost of building b's prefix from an empty string: j insertions.
            previous[j] = j;
        }
        for (var i = 1; i <= m; i++)
        {
            current[0] = i;
            var rowMin = current[0];
            var ca = char.ToUpperInvariant(a[i - 1]);
            for (var j = 1; j <= n; j++)
            {
                var cb = char.ToUpperInvariant(b[j - 1]);
                var cost = ca == cb ? 0 : 1;
                var value = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1),
                    previous[j - 1] + cost);
                // Adjacent transposition: if the last two characters are swapped between a and b,
                // one edit from two rows back covers both. Example: "LIEN" against "LINE" gives 1.
                if (i > 1 && j > 1 && ca == char.ToUpperInvariant(b[j - 2])
                    && char.ToUpperInvariant(a[i - 2]) == cb)
                {
                    value = Math.Min(value, two[j - 2] + 1);
                }
                current[j] = value;
                rowMin = Math.Min(rowMin, value);
            }
            if (rowMin > cutoff)
            {
                return cutoff + 1;
            }
            (two, previous, current) = (previous, current, two);
        }
        // After the final rotation, previous holds the last row, so previous[n] is the full
        // distance.
        return previous[n];
    }

    public IReadOnlyList<string> VariableSuggestions => _variableSuggestions;

    public IReadOnlyList<string> BlockSuggestions => _blockSuggestions;

    internal ContextMenu? AutoCompleteSubmenu
    {
        get => _autoCompleteSubmenu;
        private set => _autoCompleteSubmenu = value;
    }

    /// <summary>The raw text currently typed.</summary>
    public string TypedCommandText => _typedCommandText;

    /// <summary>Re-builds the dynamic suggestion lists for the current typed
    /// text: commands, system variables, blocks, layers and text styles.</summary>
    private void UpdateDynamicCommandHints()
    {
        var text = GBO.Text ?? string.Empty;
        // Growth of the text is recorded so that auto-append runs only while typing forward; after
        // a deletion it does not add the completion back.
        var appended = text.Length > _typedCommandText.Length;
        _typedCommandText = text;
        // Command suggestions are offered only at the idle command line, not while a command is
        // running or waiting for input.
        var active = !_processor.IsAwaitingInput && !_processor.IsCommandActive;
        var commandQuery = JalteTia.App.Commands.CommandRegistry.Normalize(text);
        var suggestCommands = active && commandQuery.Length > 0
            && !commandQuery.Contains(' ', StringComparison.Ordinal);
        var allSuggestions = suggestCommands
            ? this.SuggestCommands(commandQuery)
            : Array.Empty<CommandSuggestion>();
        // Commands are the entries with a non-null Command; variables are the rest.
        var commandSuggestions = allSuggestions.Where(s => s.Command != null).ToList();
        if (!_options.InputSearchSeparateSysVars
            && _options.InputSearchSysVars)
        {
            // SysVars are included but not separated: listed after the commands.
            var merged = new List<CommandSuggestion>();
            merged.AddRange(commandSuggestions);
            merged.AddRange(allSuggestions.Where(s => s.Command == null));
            commandSuggestions = merged;
        }
        // When no command matched and variables are enabled, up to seven variables take the main
        // list instead.
        _commandSuggestions = commandSuggestions.Count > 0 || !_options.InputSearchSysVars
            ? commandSuggestions
            : allSuggestions.Where(s => s.Command == null).Take(7).ToList();

        bool MatchesQuery(string name) =>
            name.StartsWith(commandQuery, StringComparison.OrdinalIgnoreCase)
            || (_options.InputSearchMidString
                && name.Contains(commandQuery, StringComparison.OrdinalIgnoreCase));
        bool QueryIs(string command) =>
            commandQuery.Equals(command, StringComparison.OrdinalIgnoreCase);
        List<string> NameChoices(IEnumerable<string> names) =>
            names.Where(name => !string.IsNullOrEmpty(name))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();

        // The separate variable list is built only while commands are also listed. Otherwise the
        // variables were already added to _commandSuggestions above.
        _variableSuggestions = suggestCommands && _options.InputSearchSysVars
            && _options.InputSearchSeparateSysVars && commandSuggestions.Count > 0
                ? Variables.All.Select(variable => variable.Name)
                    .Where(MatchesQuery)
                    .Order(StringComparer.Ordinal)
                    .ToList()
                : new List<string>();
        // The block, layer and style name lists appear only when the query is exactly INSERT,
        // LAYER or STYLE and a document is open.
        _blockSuggestions = QueryIs("INSERT")
            && this._document is { } sessionBlocks
                ? NameChoices(sessionBlocks.Blocks.Select(block => block.Name))
                : new List<string>();
        _layerSuggestions = QueryIs("LAYER")
            && this._document is { } sessionLayers
                ? NameChoices(sessionLayers.Layers.Select(layer => layer.Name))
                : new List<string>();
        _styleSuggestions = QueryIs("STYLE")
            && this._document is { } sessionStyles
                ? NameChoices(sessionStyles.TextStyles.Select(style => style.Name))
                : new List<string>();
        // After leading whitespace and any '_', '.' or '\'' prefix characters are trimmed, a
        // leading '-' marks this kind of query; "_-LAYER" counts, for example.
        var isSysVarQuery = text.TrimStart().TrimStart('_', '.', '\'').StartsWith('-');
        // Index -1 means nothing is selected, which also makes TryAutoAppend do nothing.
        _selectedSuggestion = _commandSuggestions.Count > 0
            && !_commandSuggestions[0].IsCorrection
            && !isSysVarQuery
                ? 0
                : -1;
        RefreshDynamicUi();
        if (appended)
        {
            TryAutoAppend();
        }
    }

    /// <summary>Completes the typed text with the selected suggestion,
    /// selecting the appended part.</summary>
    private void TryAutoAppend()
    {
        if (!_options.InputSearchAutoAppend || _selectedSuggestion < 0 || _selectedSuggestion >= _commandSuggestions.Count)
        {
            return;
        }
        var typed = _typedCommandText;
        var input = _commandSuggestions[_selectedSuggestion].Input;
        // If the selection cannot extend the typed text, any completion appended earlier is
        // removed by restoring the typed text.
        if (input.Length <= typed.Length
            || !input.StartsWith(typed, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(GBO.Text, typed, StringComparison.Ordinal))
            {
                SetInputText(typed, true);
                GBO.CaretIndex = typed.Length;
            }
            return;
        }
        // Example: typed "li" with input "LINE" gives "liNE", with "NE" selected so the next
        // keystroke replaces it.
        SetInputText(typed + input.Substring(typed.Length), true);
        GBO.CaretIndex = input.Length;
        GBO.SelectionStart = typed.Length;
        GBO.SelectionEnd = input.Length;
    }

    private void RefreshDynamicUi()
    {
        // Closes the open submenu and clears both panels before rebuilding, so old rows never stay
        // next to new ones.
        AutoCompleteSubmenu?.Close();
        GBI.Children.Clear();
        GBH.Children.Clear();
        // The cursor tooltip and the suggestion panel are mutually exclusive: when the tooltip
        // shows, the panel is hidden.
        if (RefreshDynamicTooltip())
        {
            GBg.IsVisible = false;
            return;
        }
        GBg.IsVisible = _commandSuggestions.Count + _variableSuggestions.Count + _blockSuggestions.Count + _layerSuggestions.Count + _styleSuggestions.Count > 0;
        for (var i = 0; i < _commandSuggestions.Count; i++)
        {
            GBI.Children.Add(CreateSuggestionRow(_commandSuggestions[i], i));
        }
        if (_variableSuggestions.Count > 0)
        {
            GBH.Children.Add(CreateChoiceGroup("", "", "", _variableSuggestions, name => name));
        }
        if (_blockSuggestions.Count > 0)
        {
            GBH.Children.Add(CreateChoiceGroup("", "", "", _blockSuggestions, name => name));
        }
        if (_layerSuggestions.Count > 0)
        {
            GBH.Children.Add(CreateChoiceGroup("", "", "", _layerSuggestions, name => name));
        }
        if (_styleSuggestions.Count > 0)
        {
            GBH.Children.Add(CreateChoiceGroup("", "", "", _styleSuggestions, name => name));
        }
        // The index is checked against the rows that were built, not against _commandSuggestions.
        if (_selectedSuggestion >= 0 && _selectedSuggestion < GBI.Children.Count)
        {
            GBI.Children[_selectedSuggestion].BringIntoView();
        }
    }

    internal bool DynamicCommandVisible => GBB.IsVisible;

    /// <summary>Shows the typed text and its suggestions in a tooltip next
    /// to the cursor over the canvas; returns whether it is shown.</summary>
    private bool RefreshDynamicTooltip()
    {
        var text = GBO.Text ?? string.Empty;
        // The tooltip needs DynMode and DynPrompt enabled, some typed text, the idle command line
        // and the pointer over GaW.
        var show = _drafting.DynMode > 0 && _drafting.DynPrompt != 0
            && text.Length > 0 && !_processor.IsAwaitingInput
            && !_processor.IsCommandActive
            && GaW.IsPointerOver;
        GBD.Children.Clear();
        if (!show)
        {
            GBB.IsVisible = false;
            return false;
        }
        GBC.Text = text;
        // The tooltip lists at most fWs suggestions, and the row matching _selectedSuggestion gets
        // the selected class.
        for (var i = 0; i < Math.Min(_commandSuggestions.Count, fWs); i++)
        {
            var suggestion = _commandSuggestions[i];
            var icon = new JalteTia.App.Controls.Icon
            {
                Kind = suggestion.Command is null
                    ? ""
                    : IconFor(suggestion.Command) ?? "",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            var label = new TextBlock
            {
                Name = "DynamicSuggestionLabel",
                Text = suggestion.Label,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.Classes.Add("dynamic-suggestion-label");
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(icon);
            content.Children.Add(label);
            var row = new Border();
            row.Classes.Add("dynamic-suggestion");
            row.Child = content;
            row.Classes.Set("selected", i == _selectedSuggestion);
            var input = suggestion.Input;
            // The input is copied into a local so each row's click handler keeps its own
            // suggestion text.
            row.PointerPressed += (_, _) => SetInputText(input, false);
            GBD.Children.Add(row);
        }
        GBc.IsVisible = GBD.Children.Count > 0;
        // The cursor is mapped into the popup's parent, so the margin below is in that parent's
        // coordinates. _lastPointerPosition is used when there is no pointer position.
        Visual dynamicParent = GBB.GetVisualParent() ?? Gav;
        // The live cursor position is used when available; otherwise the last recorded pointer
        // position is used.
        var cursor = GaW.CursorPosition is { } position
            && GaW.TranslatePoint(position, dynamicParent) is { } translated
                ? translated
                : _lastPointerPosition;
        var bounds = dynamicParent.Bounds;
        // Math.Max(0, …) keeps the clamp's upper bound from going below zero, because Math.Clamp
        // throws when its minimum exceeds its maximum.
        double dynamicLeft = Math.Clamp(cursor.X + fWT, 0,
            Math.Max(0, bounds.Width - 80));
        // Room is kept for a 60-unit base plus 22 per row, counting at most seven rows; with a
        // parent height of 400 and 3 rows, the top is at most 274.
        double dynamicTop = Math.Clamp(cursor.Y + fWT, 0,
            Math.Max(0, bounds.Height - 60 - 22 * Math.Min(7, GBD.Children.Count)));
        GBB.Margin = new Thickness(dynamicLeft, dynamicTop, 0, 0);
        GBB.IsVisible = true;
        return true;
    }
}
