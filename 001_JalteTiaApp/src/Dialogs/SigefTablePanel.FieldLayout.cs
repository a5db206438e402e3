/*
 * Builds the SIGEF pane's property, boundary and report forms and refreshes the whole pane from
 * the active document. Reload reads a fresh snapshot, refills the fields and table while `filling`
 * is set, and then colours each tab marker and the summary by the severity of their issues.
 * RebuildFields places labelled inputs into two-lane grids through AddField and AddSpan, which
 * share one pair of row counters per grid in pairRows. InputFor picks each field's control and
 * registers it in fieldEditors. Municipalities are held as one semicolon-separated string:
 * RenderTags draws chips from it, and AddMunicipio and RemoveMunicipio edit its split list and
 * commit it joined with "; ".
 */
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Geo.Sigef;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The SIGEF sheet as a dock pane.
/// </summary>
public sealed partial class SigefTablePanel : DockPanel
{
    /// <summary>
    /// Rebuilds the sheet from the active document.
    /// </summary>
    public void Reload()
    {
        editingCell = null;
        var document = documentProvider();
        if (document is null) return;
        // The previous polyline is kept so that a geodesic draw is cancelled only when the reread
        // state holds a different polyline object; the same reference keeps the draw going.
        var polygon = Snapshot?.State?.Polyline;
        Snapshot = SigefSheet.Read(document, null);
        if (polygon is not null && !ReferenceEquals(polygon, Snapshot.State?.Polyline))
            CancelGeodesicDraw();
        // The finally block resets `filling` even if FillFields or Rebuild throws.
        filling = true;
        try
        {
            FillFields(Snapshot);
            Rebuild(Snapshot);
        }
        finally { filling = false; }
        foreach (var (key, label) in SigefSheet.Tabs)
        {
            var issues = Snapshot.IssuesOf(key).ToList();
            // Worked case: a tab with three issues, one of them an error, gets a Danger dot, the
            // count "3" and the tip "1 error(s), 2 warning(s)". With warnings only it turns Warn,
            // and with no issues it turns Dim, shows an empty count and its plain label as the
            // tip.
            var errors = issues.Count(i => i.Severity == SigefSeverity.Error);
            var (dot, count) = tabLabels[key];
            dot.Text = Snapshot.Mark(key);
            dot.Bind(TextBlock.ForegroundProperty, dot.GetResourceObservable(
                errors > 0 ? Tokens.Danger : issues.Count > 0 ? Tokens.Warn : Tokens.Dim));
            count.Text = issues.Count > 0 ? issues.Count.ToString(SheetCulture) : string.Empty;
            ToolTip.SetTip(tabButtons[key], issues.Count == 0
                ? label
                : $"{errors} error(s), {issues.Count - errors} warning(s)");
        }
        var report = Snapshot.Report;
        _summary.Content = report.Summary;
        _summary.Bind(TemplatedControl.ForegroundProperty, _summary.GetResourceObservable(
            report.ErrorCount > 0 ? Tokens.Danger : report.WarningCount > 0 ? Tokens.Warn : Tokens.Dim));
        _issueList.IsEnabled = report.Issues.Count > 0;
        statusBar.Text = report.Issues.Count == 0 ? "Sem problemas em nenhuma das quatro seções." : string.Empty;
        // Clamps the issue cursor to the new report: lastIssue 5 with three issues becomes 2. With
        // no issues it becomes at most -1, and a value already lower is left as it is.
        lastIssue = Math.Min(lastIssue, report.Issues.Count - 1);
    }


    /// <summary>The grid of one tab's mark cell, named after the tab.</summary>
    private static Grid MarkCell(string key)
    {
        // The key becomes the grid's name. Two fixed 14-wide columns come before a column that
        // takes the remaining width.
        var grid = new Grid { Name = key };
        grid.ColumnDefinitions = new ColumnDefinitions("14,14,*");
        grid.Margin = new Thickness(10, 6);
        grid.HorizontalAlignment = HorizontalAlignment.Left;
        grid.VerticalAlignment = VerticalAlignment.Top;
        return grid;
    }

    /// <summary>
    /// Builds the property, boundary and plot forms and adds them to the content.
    /// </summary>
    private void RebuildFields()
    {
        // Municípios comes through here too; InputFor gives that key (the sheet's "municipios")
        // its tag control instead of a text box or list.
        foreach (var field in SigefSheet.PropertyFields)
            AddField(idMemGrid, RightLaneFields.Contains(field.Key) ? 1 : 0, Label(field.Key, field.Label), InputFor(field.Key, field.Options?.Invoke(SigefModel.Default)));
        AddField(paGrid, 0, Label("ConfrontanteNome", "Nome do confrontante"), InputFor("ConfrontanteNome", null));
        foreach (var field in SigefSheet.PropertyFields.Where(f => f.Key.StartsWith("Confrontante", StringComparison.OrdinalIgnoreCase)))
            AddField(paGrid, 0, Label(field.Key, field.Label), InputFor(field.Key, field.Options?.Invoke(SigefModel.Default)));
        var pull = new Button { Name = "BoundaryPullButton", Content = "Puxar confrontantes do mapa…" };
        pull.Classes.Add("flat");
        pull.Margin = new Thickness(0, 2);
        pull.Click += OnPullNeighbours;
        // paGrid's lane 1 has not been used yet, so the button lands at row 0, column 4, beside
        // the first boundary field in lane 0. Passing a null label leaves column 3 empty.
        AddField(paGrid, 1, null, pull);
        // AddSpan puts the hint below whichever lane reaches lower, across all five columns.
        AddSpan(paGrid, new TextBlock { Name = "BoundaryHint", Classes = { "Caption" }, TextWrapping = TextWrapping.Wrap, MaxWidth = 720,
            HorizontalAlignment = HorizontalAlignment.Left, Text = ConfrontantePullBuilder.HintLine });
        foreach (var field in SigefSheet.PropertyFields.Where(f => f.Key.StartsWith("Desenho", StringComparison.OrdinalIgnoreCase)))
            AddField(reportGrid, RightLaneFields.Contains(field.Key) ? 1 : 0, Label(field.Key, field.Label), InputFor(field.Key, field.Options?.Invoke(SigefModel.Default)));
        // The summary panel stacks the plot table, the Desenho form and the perimeter line in this
        // order.
        summaryPanel.Children.Add(glebaTable);
        summaryPanel.Children.Add(reportGrid);
        summaryPanel.Children.Add(perimeterLine);
    }

    /// <summary>
    /// Each grid has two lanes with their own next-row counters. Lane 0 uses columns 0 and 1, and
    /// lane 1 uses columns 3 and 4, leaving column 2 between them. For example, the third field in
    /// lane 1 goes to row 2, with its label in column 3 and its input in column 4.
    /// </summary>
    private void AddField(Grid target, int lane, Control? label, Control input)
    {
        // The first use of a grid starts both of its lane counters at 0.
        if (!pairRows.TryGetValue(target, out var rows)) rows = pairRows[target] = new int[2];
        var row = rows[lane]++;
        while (target.RowDefinitions.Count <= row) target.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        if (label is not null)
        {
            Grid.SetRow(label, row);
            Grid.SetColumn(label, lane * 3);
            target.Children.Add(label);
        }
        input.HorizontalAlignment = HorizontalAlignment.Left;
        input.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(input, row);
        Grid.SetColumn(input, lane * 3 + 1);
        target.Children.Add(input);
    }

    private void AddSpan(Grid target, Control input)
    {
        // A span takes the first row below both lanes and moves both counters past it. With
        // counters at 3 and 1, the span goes to row 3 and both counters become 4.
        var shares = pairRows.TryGetValue(target, out var arr) ? arr : pairRows[target] = [0, 0];
        var row = Math.Max(shares[0], shares[1]);
        shares[0] = shares[1] = row + 1;
        // Only one row is added, which assumes the rows above the span already exist from earlier
        // AddField calls.
        target.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        input.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(input, row);
        Grid.SetColumnSpan(input, 5);
        target.Children.Add(input);
    }

    /// <summary>
    /// Returns the visible caption beside a hidden second TextBlock that carries the same text. The
    /// hidden block is stored in requiredMarks and the whole pair in fieldLabels, both under the
    /// key, so both can be reached later by key.
    /// </summary>
    private Control Label(string key, string text)
    {
        var label = new TextBlock
        {
            Name = "SigefLabel_" + key,
            Text = text,
            Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        };
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable(Tokens.TextSub));
        ToolTip.SetTip(label, "✕ remove");
        requiredMarks[key] = label;
        fieldLabels[key] = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            Children = { new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center }, label },
        };
        return fieldLabels[key];
    }

    /// <summary>
    /// Trims whitespace, then trailing colons, then the whitespace they exposed: "Área :  " becomes
    /// "Área".
    /// </summary>
    private static string Normalise(string value) => value.Trim().TrimEnd(':').TrimEnd();

    /// <summary>
    /// The combo width follows the longest item at 7.5 per character plus 40, clamped to between 90
    /// and 340. A 20-character item gives 190, and an empty list counts as 8 characters and gives
    /// 100.
    /// </summary>
    private static double Width(IEnumerable<string> items) =>
        Math.Clamp(items.Select(i => i.Length).DefaultIfEmpty(8).Max() * 7.5 + 40, 90, 340);

    /// <summary>
    /// Fixed widths are used for text boxes and the municipality box. Combo boxes are sized by
    /// Width from their items instead.
    /// </summary>
    private static double ComboWidth(string? key) => key switch
    {
        "ConfrontanteNome" or "CREA" => 300,
        "municipios" => 320,
        "Estado" => 240,
        "Matricula" or "NumeroEndereco" => 150,
        "NumeroDesenho" => 120,
        "NumeroPrancha" => 90,
        "AreaHA" => 60,
        _ => 200,
    };

    /// <summary>
    /// A single-line field: the municipality tags for Municípios, a <see cref="ComboBox"/> for a closed list, or a
    /// <see cref="TextBox"/>.
    /// </summary>
    private Control InputFor(string key, IReadOnlyList<string>? options)
    {
        Control control;
        if (key == "municipios")
        {
            control = BuildMunicipios();
        }
        else if (options is null)
        {
            var box = new TextBox { Name = "SigefInput_" + key, Width = ComboWidth(key), Margin = new Thickness(0, 2) };
            box.KeyDown += OnInputKeyDown;
            // The field is committed with its current text whenever the box loses focus.
            box.LostFocus += (_, _) => CommitField(key, box.Text);
            control = box;
        }
        else
        {
            // An empty option is shown as a clear entry, since an empty item cannot be seen in the
            // list; fieldOptions keeps the list before normalising.
            var items = options.Select(i => i.Length > 0 ? i : "— limpar —").ToList();
            // fieldOptions keeps the items after empty entries are replaced but before trimming,
            // so the displayed list and the stored list can differ in whitespace and colons.
            fieldOptions[key] = items;
            var shown = items.Select(Normalise).ToList();
            var combo = new ComboBox { Name = "SigefInput_" + key, ItemsSource = shown, Width = Width(shown), Margin = new Thickness(0, 2) };
            combo.SelectionChanged += OnValueChanged;
            control = combo;
        }
        // Each editor is registered under its key, and a later call with the same key replaces the
        // earlier entry.
        fieldEditors[key] = control;
        return control;
    }

    /// <summary>
    /// Municipality control: a chip per municipality and a box to add another.
    /// </summary>
    private Border BuildMunicipios()
    {
        // This works on the shared municipioBox and chipPanel fields rather than new controls, and
        // attaches its handlers on each call.
        municipioBox.Background = Brushes.Transparent;
        municipioBox.SelectionChanged += OnMunicipioPicked;
        municipioBox.KeyDown += OnMunicipioAdd;
        // The entry box goes into the panel first. RenderTags then inserts chips ahead of it.
        chipPanel.Children.Add(municipioBox);
        var border = new Border
        {
            Name = "MunicipiosBox",
            Child = chipPanel,
            Width = ComboWidth("municipios"),
            MinHeight = 30,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(3, 1),
            Margin = new Thickness(0, 2),
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable(Tokens.InputBackground));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(Tokens.InputBorder));
        return border;
    }

    /// <summary>
    /// Empty and blank parts are dropped: "A; ;B;" yields ["A", "B"].
    /// </summary>
    private static List<string> Split(string value) =>
        value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// (Re)draws one chip per municipality, each with a flat remove button.
    /// </summary>
    private void RenderTags(string value)
    {
        // Only Border children, which are the chips, are removed, so the entry box stays in the
        // panel.
        foreach (var b in chipPanel.Children.OfType<Border>().ToList()) chipPanel.Children.Remove(b);

        var names = Split(value);
        for (var i = 0; i < names.Count; i++)
        {
            // A per-iteration copy is needed because a for-loop variable is shared by every
            // lambda, so each remove click would otherwise see the final value of i.
            var index = i;
            var remove = new Button
            {
                Name = "MunicipioRemove" + i,
                Content = "×",
                Classes = { "flat" },
                Padding = new Thickness(4, 0),
                MinHeight = 0,
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(remove, "Remover " + names[i]);
            remove.Click += (_, _) => RemoveMunicipio(index);
            var tag = new Border
            {
                Name = "MunicipioTag" + i,
                Tag = names[i],
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 1, 2, 1),
                Margin = new Thickness(0, 2, 4, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new TextBlock { Text = names[i], VerticalAlignment = VerticalAlignment.Center },
                        remove,
                    },
                },
            };
            tag.Bind(Border.BackgroundProperty, tag.GetResourceObservable(Tokens.TransparentWhite));
            // Inserting at i keeps the chips in list order and ahead of the entry box.
            chipPanel.Children.Insert(i, tag);
        }
    }

    /// <summary>
    /// Adds a municipality (a tag). Returns whether it added one — a blank or a duplicate (ignoring case) does not.
    /// </summary>
    public bool AddMunicipio(string name)
    {
        // The list comes from the committed snapshot value, not from the chips that are currently
        // drawn.
        var current = Split(Snapshot?.Property.Municipios ?? string.Empty);
        // Clear the typed text and close the dropdown so the text never lingers; defer any further box change so it
        // never reenters a commit in flight.
        municipioBox.Text = string.Empty;
        municipioBox.IsDropDownOpen = false;
        Dispatcher.UIThread.Post(ClearMunicipioText);
        // Only a zero-length name is rejected as empty. Duplicates are matched ignoring case, so
        // "goiânia" is refused when "Goiânia" is already present.
        if (name.Length == 0 || current.Contains(name, StringComparer.OrdinalIgnoreCase))
            return false;
        current.Add(name);
        // For example, "A; B" plus "C" commits "A; B; C". The result is whatever CommitField
        // reports.
        return CommitField("Municipios", string.Join("; ", current));
    }

    /// <summary>Removes the tag at <paramref name="index"/> (a remove click passes its own index). Returns whether it did.</summary>
    public bool RemoveMunicipio(int index)
    {
        var current = Split(Snapshot?.Property.Municipios ?? string.Empty);
        // Indexes follow the Split order, which is the same order RenderTags uses to number the
        // chips. An out-of-range index returns false without committing anything.
        if (index < 0 || index >= current.Count) return false;
        current.RemoveAt(index);
        return CommitField("Municipios", string.Join("; ", current));
    }

    /// <summary>The municipality tags currently drawn, in order — read-only, for display and tests.</summary>
    public IReadOnlyList<string> MunicipioTags
    {
        get
        {
            var names = new List<string>();
            // Each chip's Tag holds the name that RenderTags set, and the names are read in panel
            // order.
            foreach (var tag in chipPanel.Children.OfType<Border>()) names.Add((string)tag.Tag!);
            return new SigefList<string>(names);
        }
    }
}
