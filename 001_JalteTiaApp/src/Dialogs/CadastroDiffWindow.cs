/*
 * Shows a modal preview of a cadastro plan in which each person whose plan entry reports a change
 * gets a checkbox, checked by default, above a three-column grid of field, current value and new
 * value. Each checkbox is stored together with that person's position in plan.People. When Apply
 * is clicked, the window copies the positions of the still-checked boxes into Accepted and closes.
 * When Cancel is clicked or the window is closed another way, Accepted stays an empty set.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo.Cadastro;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Modal change preview for a cadastro edit.  The technician marks
/// exactly which plan changes are meant.
/// </summary>
public sealed class CadastroDiffWindow : UmbrellaWindow
{
    /// <summary>
    /// Holds indices into plan.People, not the order of rows on screen. For example, if only people
    /// 0 and 2 changed and the technician unchecks 0, this becomes {2}.
    /// </summary>
    public IReadOnlySet<int> Accepted { get; private set; }
        = new HashSet<int>();

    public CadastroDiffWindow(CadastroPlan plan)
    {
        Name = "CadastroDiffWindow";
        Title = "Alterações do cadastro";
        Width = 620;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var rows = new List<(int Index, CheckBox Accept)>();
        StackPanel body = new() { Spacing = 10 };
        for (int i = 0; i < plan.People.Count; i++)
        {
            CadPersonPlan person = plan.People[i];
            // Unchanged people get no row, so their indices can never appear in Accepted.
            if (!person.Changed) continue;
            var accept = new CheckBox
            {
                Name = "CadastroDiff_" + i,
                IsChecked = true,
                Content = new TextBlock
                {
                    Text = $"{person.Stored.Name} ({person.Role})" +
                        $" — {person.Where}",
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold,
                },
            };
            // The loop index is captured here so the Apply handler can map a checkbox back to its
            // person after the loop ends.
            rows.Add((i, accept));

            Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("1*,1*,1*") };
            grid.Margin = new Thickness(26, 2, 0, 0);
            grid.RowDefinitions.Add(
                new RowDefinition(GridLength.Auto));
            Cell(grid, "Campo", 0, 0, header: true);
            Cell(grid, "Como está", 0, 1, header: true);
            Cell(grid, "Como ficará", 0, 2, header: true);

            // Row 0 holds the headers, so diff rows start at 1 and each one adds its own
            // auto-height row definition first.
            int r = 1;
            foreach (CadDiff d in person.Diffs)
            {
                grid.RowDefinitions.Add(
                    new RowDefinition(GridLength.Auto));
                Cell(grid, d.Label, r, 0);
                // An empty old value is shown as a placeholder so a blank cell is not mistaken for
                // a missing one.
                Cell(grid, d.Before.Length == 0 ? "(vazio)"
                    : d.Before, r, 1);
                Cell(grid, d.After, r, 2);
                r++;
            }

            body.Children.Add(new StackPanel
            {
                Spacing = 2,
                Children = { accept, grid },
            });
        }

        DialogFooter footer = new("Aplicar ao cadastro",
            "Cancelar", 88, true);
        footer.Ok.Content = "Aplicar ao cadastro";
        footer.Ok.Name = "CadastroDiffApply";
        footer.Cancel.Content = "Cancelar";
        footer.Cancel.Name = "CadastroDiffCancel";
        footer.Ok.Click += (_, _) =>
        {
            // A box counts only when IsChecked is exactly true, so an indeterminate or null state
            // is treated as rejected.
            Accepted = new HashSet<int>(
                rows.Where(r => r.Accept.IsChecked == true)
                    .Select(r => r.Index));
            Close();
        };
        footer.Cancel.Click += (_, _) => Close();

        StackPanel root = new()
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text =
                        "Só as alterações marcadas são aplicadas" +
                        " — o restante do cadastro fica como está." +
                        " O arquivo mantém as informações de" +
                        " acesso.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new ScrollViewer
                {
                    MaxHeight = 420,
                    Content = body,
                },
            },
        };
        // DockPanel fills the remaining space with its last child, so the footer must be added
        // before root to stay docked at the bottom.
        DockPanel.SetDock(footer, Dock.Bottom);
        Content = new DockPanel
        {
            Children =
            {
                footer,
                root,
            },
        };
    }

    private static void Cell(Grid grid, string text, int row, int col,
        bool header = false)
    {
        var tb = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 8, 1),
        };
        if (header) tb.Classes.Add("CadDiffHeader");
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, col);
        grid.Children.Add(tb);
    }
}
