/*
 * A modal Avalonia dialog that collects vertex-renumbering options, passes them to a planner
 * function supplied by the caller and shows the resulting rename plan. Every edit to a field or
 * checkbox calls Refresh. Refresh rebuilds the options from the controls through the Options
 * property and runs the planner. It then updates the preview, the notes line, the Plan property
 * and whether Apply is enabled. Apply closes the window with true and Cancel closes it with false,
 * after which the caller reads Plan or Options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Diálogo cliente de "Renumerar vértices" (MGB Bulk): o plano de renomeação é calculado pelo
/// <see cref="VertexRenumber"/> do núcleo e apenas exibido aqui — nenhuma regra de SIGEF vive
/// nesta janela.
/// </summary>
public sealed class RenumberVerticesWindow : UmbrellaWindow
{
    /// <summary>
    /// Only this many renames are listed, and any further ones collapse into a single "… mais N"
    /// line.
    /// </summary>
    private const int PreviewRows = 12;

    /// <summary>
    /// Called with freshly built options on each Refresh. Its result, or the
    /// InvalidOperationException it throws, drives the preview, the notes, Plan and the Apply
    /// button.
    /// </summary>
    private readonly Func<VertexRenumberOptions, VertexRenumberPlan> plan;
    private readonly TextBox credentialBox = new()
    {
        Name = "CredentialBox",
        Width = 90,
        MaxLength = 4,
        HorizontalAlignment = HorizontalAlignment.Left,
    };
    /// <summary>
    /// The upper bound is the sequence length from the default SIGEF vertex model.
    /// </summary>
    private readonly NumericUpDown digitsBox = NumberBox("DigitsBox", 1, SigefModel.Default.Vertex.NumCharSeq);
    /// <summary>
    /// The three start boxes feed the Monument, Point and Virtual entries of Options.Start, in the
    /// order of the "limite, interno, ilha" label.
    /// </summary>
    private readonly NumericUpDown boundaryStart = NumberBox("BoundaryStartBox", 1, 9999999);
    private readonly NumericUpDown inholeStart = NumberBox("InholeStartBox", 1, 9999999);
    private readonly NumericUpDown islandStart = NumberBox("IslandStartBox", 1, 9999999);
    private readonly CheckBox separatorCheck = new() { Name = "SeparatorCheck", Content = "Usar separador" };
    private readonly CheckBox continueCheck = new() { Name = "ContinueCheck", Content = "Continuar a partir do maior número existente" };
    private readonly CheckBox activeGlebaCheck = new() { Name = "ActiveGlebaCheck", Content = "Somente a gleba ativa", IsVisible = false };
    private readonly TextBlock previewText = new() { Name = "PreviewText", TextWrapping = TextWrapping.NoWrap };
    private readonly TextBlock notesText = new() { Name = "NotesText", TextWrapping = TextWrapping.Wrap, Classes = { "caption" } };
    private readonly Button applyButton = new() { Name = "ApplyButton", Content = "Aplicar", MinWidth = 80, IsDefault = true, Classes = { "accent" } };

    /// <summary>
    /// Uses default options and a planner that always returns an empty plan, so the window opens
    /// with "Nada a renomear." and Apply disabled.
    /// </summary>
    public RenumberVerticesWindow()
        : this(new VertexRenumberOptions(), _ => new VertexRenumberPlan(Array.Empty<VertexRename>(), Array.Empty<string>(), 0, new VertexRenumberOptions(), Array.Empty<string>()))
    {
    }

    /// <param name="glebas">Glebas no MGB: o checkbox de escopo só aparece com mais de uma.</param>
    public RenumberVerticesWindow(VertexRenumberOptions initial, Func<VertexRenumberOptions, VertexRenumberPlan> planner, int glebas = 1)
    {
        plan = planner;
        // Hiding the scope checkbox does not reset it: it is still seeded from
        // initial.ActiveGlebaOnly and still read by Options.
        activeGlebaCheck.IsVisible = glebas > 1;
        activeGlebaCheck.IsChecked = initial.ActiveGlebaOnly;
        Title = "Renumerar vértices";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        credentialBox.Text = initial.Credential;
        // The separator is stored as a string, but the dialog only offers on or off. When ticked,
        // Options turns it back into the model's SepField, so any other non-empty initial
        // separator is replaced.
        separatorCheck.IsChecked = initial.Separator.Length > 0;
        digitsBox.Value = initial.Digits;
        // A vertex type missing from initial.Start falls back to the catalog preset through Start.
        boundaryStart.Value = Start(initial, SigefVertexType.Monument);
        inholeStart.Value = Start(initial, SigefVertexType.Point);
        islandStart.Value = Start(initial, SigefVertexType.Virtual);
        continueCheck.IsChecked = initial.ContinueFromMax;

        // Handlers are attached only after the controls are seeded, so seeding does not run the
        // planner. The explicit Refresh at the end of the constructor computes the first plan.
        credentialBox.TextChanged += (_, _) => Refresh();
        separatorCheck.IsCheckedChanged += (_, _) => Refresh();
        continueCheck.IsCheckedChanged += (_, _) => Refresh();
        activeGlebaCheck.IsCheckedChanged += (_, _) => Refresh();
        foreach (var startBox in new[] { digitsBox, boundaryStart, inholeStart, islandStart })
        {
            startBox.ValueChanged += (_, _) => Refresh();
        }

        var cancel = new Button { Name = "CancelButton", Content = "Cancelar", MinWidth = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        // The bool passed to Close is the dialog result seen by whoever awaited the window.
        applyButton.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);

        // Bound to the resource, so the monospace font follows theme or resource changes.
        previewText.Bind(TextBlock.FontFamilyProperty, previewText.GetResourceObservable("MonoFontFamily"));
        var previewBorder = new Border
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            MinHeight = 60,
            Child = previewText,
        };
        previewBorder.Bind(Border.BorderBrushProperty, previewBorder.GetResourceObservable(TkTokens.StrokeDefault));
        previewBorder.Bind(Border.BackgroundProperty, previewBorder.GetResourceObservable(TkTokens.SurfaceHigh));

        var fields = new Grid { ColumnDefinitions = DialogRows.LabelAndField(170, "*"), RowSpacing = 4 };
        Row(fields, "Credencial:", credentialBox);
        Row(fields, "Dígitos:", digitsBox);
        Row(fields, "Início (limite, interno, ilha):", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { boundaryStart, inholeStart, islandStart },
        });

        Content = new StackPanel
        {
            Margin = new Thickness(12),
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = "Renomeia os vértices dos polígonos selecionados (ou de toda a glebas) na ordem "
                        + "dos polígonos e do anel, com a credencial, o contador global e a direção informados. "
                        + "Os UIDs nascem limpos, com no máximo 5 dígitos no sufixo (MGB Bulk).",
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "muted" },
                },
                fields,
                separatorCheck,
                continueCheck,
                activeGlebaCheck,
                previewBorder,
                notesText,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 6, 0, 0),
                    Children = { applyButton, cancel },
                },
            },
        };

        Refresh();
    }

    /// <summary>Plano do último planner; <c>null</c> se a entrada for inválida.</summary>
    public VertexRenumberPlan? Plan { get; private set; }

    public string Credential
    {
        get => credentialBox.Text ?? string.Empty;
        // This setter calls Refresh directly. The other setters rely on the change handlers wired
        // in the constructor.
        set { credentialBox.Text = value; Refresh(); }
    }

    public bool Separator
    {
        get => separatorCheck.IsChecked ?? false;
        set => separatorCheck.IsChecked = value;
    }

    public bool ContinueFromMax
    {
        get => continueCheck.IsChecked ?? false;
        set => continueCheck.IsChecked = value;
    }

    public bool ActiveGlebaOnly
    {
        get => activeGlebaCheck.IsChecked ?? false;
        set => activeGlebaCheck.IsChecked = value;
    }

    public int Digits
    {
        // A cleared box has a null value and reads as 4 digits.
        get => (int)(digitsBox.Value ?? 4);
        set => digitsBox.Value = value;
    }

    public string PreviewText => previewText.Text ?? string.Empty;

    public string NotesText => notesText.Text ?? string.Empty;

    public bool CanApply => applyButton.IsEnabled;

    /// <summary>
    /// A new options object is built from the current control state on every read, with the
    /// credential trimmed. Example: if the boundary start box is cleared, Monument gets
    /// SigefCatalog.PresetStarts[Monument].
    /// </summary>
    public VertexRenumberOptions Options => new()
    {
        Credential = Credential.Trim(),
        Separator = Separator ? SigefModel.Default.Vertex.SepField : string.Empty,
        Digits = Digits,
        Start = new Dictionary<SigefVertexType, int>
        {
            [SigefVertexType.Monument] = (int)(boundaryStart.Value ?? SigefCatalog.PresetStarts[SigefVertexType.Monument]),
            [SigefVertexType.Point] = (int)(inholeStart.Value ?? SigefCatalog.PresetStarts[SigefVertexType.Point]),
            [SigefVertexType.Virtual] = (int)(islandStart.Value ?? SigefCatalog.PresetStarts[SigefVertexType.Virtual]),
        },
        ContinueFromMax = ContinueFromMax,
        ActiveGlebaOnly = ActiveGlebaOnly,
    };

    private void Refresh()
    {
        VertexRenumberPlan result;
        try
        {
            // Only InvalidOperationException is handled here; any other exception from the planner
            // leaves Refresh.
            result = plan(Options);
        }
        catch (InvalidOperationException ex)
        {
            // For rejected input, Plan becomes null, the preview is emptied, the planner's message
            // becomes the note and Apply is disabled.
            Plan = null;
            previewText.Text = string.Empty;
            notesText.Text = ex.Message;
            applyButton.IsEnabled = false;
            return;
        }

        Plan = result;
        var preview = result.Renames.Take(PreviewRows).Select(VertexRenumber.Preview).ToList();
        // Example: 30 renames give 12 preview lines plus "… mais 18".
        if (result.Renames.Count > PreviewRows)
        {
            preview.Add($"… mais {result.Renames.Count - PreviewRows}");
        }

        previewText.Text = preview.Count > 0 ? string.Join(Environment.NewLine, preview) : "Nada a renomear.";
        // The unchanged clause appears only when Unchanged is above zero. Example: 5 renames and 2
        // unchanged give "5 vértices sairão no padrão; 2 já seguem o padrão e ficam como estão."
        var summary = $"{result.Renames.Count} vértices sairão no padrão"
            + (result.Unchanged > 0 ? $"; {result.Unchanged} já seguem o padrão e ficam como estão" : string.Empty) + ".";
        // The summary always comes first, followed by the planner's notes, separated by bullets.
        notesText.Text = string.Join(" • ", result.Notes.Prepend(summary));
        // Apply needs at least one rename, so a plan in which every vertex is already unchanged
        // cannot be applied.
        applyButton.IsEnabled = result.Renames.Count > 0;
    }

    /// <summary>
    /// Reads the start for one vertex type, using the catalog preset when the options have no entry
    /// for it.
    /// </summary>
    private static int Start(VertexRenumberOptions options, SigefVertexType type)
        => options.Start.TryGetValue(type, out var start) ? start : SigefCatalog.PresetStarts[type];

    /// <summary>
    /// Integer-only entry: whole-number steps and a "0" format, bounded by the given minimum and
    /// maximum.
    /// </summary>
    private static NumericUpDown NumberBox(string name, int minimum, int maximum)
        => new()
        {
            Name = name,
            Minimum = minimum,
            Maximum = maximum,
            Increment = 1,
            FormatString = "0",
            Width = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

    private static void Row(Grid grid, string label, Control control)
    {
        // The new row index equals the current row count, so rows appear in the order Row is
        // called. The label goes in column 0 and the control in column 1.
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var labelBlock = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(labelBlock, row);
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(control);
    }
}
