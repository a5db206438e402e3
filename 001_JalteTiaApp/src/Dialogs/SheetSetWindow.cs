/*
 * Builds a fixed-size modal dialog that gathers paper size, general and detail scales and a
 * companion-output flag for a multi-sheet run, and hands them back as a SheetSetChoice. The
 * constructor fills each control from an initial choice, turning scale numbers into "1:N" strings,
 * with the automatic entry standing for null. Build parses the selections the other way. A
 * project-data summary is shown, and the Edit button can refresh it through a callback the caller
 * supplies. OK closes with the built choice and Cancel closes with null.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

/// <summary>Page geometry everyone already knows (ISO paper ladder).</summary>
public sealed record SheetSetChoice(string Paper = "A1", int? GeneralScale = null,
    int? DetailScale = null, bool Publish = true);

/// <summary>
/// The multi-sheet ceremony: paper, scales, companions and the project
/// data shown on the way into the run.
/// </summary>
public sealed class SheetSetWindow : UmbrellaWindow
{
    /// <summary>
    /// This is the first entry in both scale lists and means "no fixed scale". Build maps it back
    /// to null because it does not start with "1:".
    /// </summary>
    public const string Automatic = "Automática";

    /// <summary>
    /// An initial paper outside this list is replaced by A1 in the constructor.
    /// </summary>
    public static readonly string[] Papers = ["A4", "A3", "A2", "A1"];
    public static readonly int[] GeneralScales = [500, 750, 1000, 1500, 2000, 2500, 3000, 4000, 5000, 7500, 10000, 15000, 20000, 25000];
    public static readonly int[] DetailScales = [250, 500, 1000];

    private readonly ComboBox _paper;
    private readonly ComboBox _general;
    private readonly ComboBox _detail;
    private readonly CheckBox _publish;
    private readonly TextBlock _project;

    public SheetSetWindow()
        : this(new SheetSetChoice(), new ProjectData(), 0)
    {
    }

    /// <summary>
    /// <param name="project">The headnote's data (R60) — empty asks one question.</param>
    /// <param name="lots">How many lots the project detected.</param>
    /// <param name="editProject">Writes the preview edits back (R61); null = nowhere to write.</param>
    /// </summary>
    public SheetSetWindow(
        SheetSetChoice initial,
        ProjectData project,
        int lots,
        Func<Task<ProjectData?>>? editProject = null)
    {
        _paper = new ComboBox { Name = "Paper", MinWidth = 160, ItemsSource = Papers };
        _general = new ComboBox { Name = "GeneralScale", MinWidth = 160, ItemsSource = Scales(GeneralScales) };
        _detail = new ComboBox { Name = "DetailScale", MinWidth = 160, ItemsSource = Scales(DetailScales) };
        _publish = new CheckBox { Name = "Publish", Content = "Generate the companion PDF and DXF" };
        _project = new TextBlock { Name = "SheetSetProject", TextWrapping = TextWrapping.Wrap };
        _project.Classes.Add("muted");

        Name = "SheetSetDialog";
        Title = "Set of sheets";
        Width = 500;
        // The width stays fixed while the height follows the content, so wrapped text makes the
        // window taller instead of wider.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Only a listed paper is selected as given. Anything else, including null, selects A1, so
        // the paper box always starts with a valid item.
        _paper.SelectedItem = Papers.Contains(initial.Paper) ? initial.Paper : "A1";
        _general.SelectedItem = Scale(initial.GeneralScale);
        _detail.SelectedItem = Scale(initial.DetailScale);
        _publish.IsChecked = initial.Publish;
        ShowProject(project);

        var edit = new Button { Name = "SheetSetEdit", Content = "Edit…" };
        edit.Click += async (_, _) =>
        {
            // The summary is repainted only when the callback returns data. If there is no
            // callback or it returns null, the current text stays.
            if (editProject is not null) { var edited = await editProject(); if (edited is not null) ShowProject(edited); }
        };
        var ok = new Button
        {
            Name = "SheetSetOk",
            Content = "Set sheets",
            MinWidth = 80,
            IsDefault = true,
        };
        var cancel = new Button
        {
            Name = "SheetSetCancel",
            Content = "Cancel",
            MinWidth = 80,
            IsCancel = true,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
        };
        // The closing value is the dialog result, so a caller receives a SheetSetChoice on OK and
        // null on Cancel and can tell the two apart.
        ok.Click += (_, _) => Close(Build());
        cancel.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 6,
            Children =
            {
                new TextBlock { Name = "SheetSetSummary", Text = $"{lots} sheet(s) will be generated, each with its lot bubbles.", TextWrapping = TextWrapping.Wrap },
                PageSetupWindow.Heading("Sheet"),
                PageSetupWindow.Row("Paper:", _paper),
                PageSetupWindow.Heading("Scales"),
                PageSetupWindow.Row("Plano general:", _general),
                PageSetupWindow.Row("Plano de detalle:", _detail),
                new TextBlock { Text = "A (100×50 mm) bubbles on general sheets, A6 on detail sheets. Drawing number: the lot code. Two sheets per lot: \"Plano general\" (planimetry over a cadastral plane) and \"Plano de detalle\" (the lot alone).", TextWrapping = TextWrapping.Wrap, Classes = { "muted" } },
                PageSetupWindow.Heading("Project data:"),
                _project,
                edit,
                PageSetupWindow.Heading("Companions:"),
                _publish,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children = { ok, cancel },
                },
            },
        };
    }

    /// <summary>
    /// The automatic entry is put ahead of the formatted values, so [250, 500] becomes [Automatic,
    /// "1:250", "1:500"].
    /// </summary>
    private static string[] Scales(int[] values) => [Automatic, .. values.Select(v => $"1:{v}")];

    /// <summary>
    /// A null, zero or negative value selects the automatic entry. A value of 1500 gives "1:1500",
    /// formatted with the invariant culture so it matches the list items built by Scales.
    /// </summary>
    private static string Scale(int? value) => value is > 0 ? $"1:{value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : Automatic;

    /// <summary>
    /// This reverses the other overload, so "1:750" gives 750. The automatic entry, a null
    /// selection or a non-string item all give null because the "1:" prefix or the integer parse
    /// fails.
    /// </summary>
    private static int? Scale(object? value) => value is string s && s.StartsWith("1:", StringComparison.Ordinal)
        && int.TryParse(s[2..], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

    private void ShowProject(ProjectData project)
    {
        // An empty project shows a notice. Otherwise up to four filled values are joined by " · ",
        // and " …" is added when more exist, so six filled fields show the first four and the
        // ellipsis.
        _project.Text = project.IsEmpty
            ? "Unknown — one question will be asked before the sheets are generated."
            : string.Join(" · ", project.Filled.Take(4).Select(f => f.Value)) + (project.Filled.Count() > 4 ? " …" : string.Empty);
    }

    /// <summary>The chosen scales and paper (a null scale keeps the automatic choice).</summary>
    public SheetSetChoice Build() => new(
        _paper.SelectedItem as string ?? "A1",
        Scale(_general.SelectedItem),
        Scale(_detail.SelectedItem),
        _publish.IsChecked == true);
}

/// <summary>One generated sheet's card for the preview (R62).</summary>
public sealed record SheetThumbnail(string Layout, string Caption, byte[] Png);
