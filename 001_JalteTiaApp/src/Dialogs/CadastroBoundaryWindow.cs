using System;
using System.Linq;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs
{
    /// <summary>
    /// Modal com tabela checavel de candidatos a limite. O usuario desmarca
    /// os candidatos que nao devem ser aceitos.
    /// </summary>
    public sealed partial class CadastroBoundaryWindow : UmbrellaWindow
    {
        /// <summary>
        /// Candidatos selecionados (marcados) ao confirmar o OK. Preenchido antes
        /// de fechar o dialogo com OK; fica vazio se o usuario apenas cancelar ou
        /// nao tiver marcado nada.
        /// </summary>
        public IReadOnlyList<BoundaryMatch> Accepted { get; private set; } = Array.Empty<BoundaryMatch>();

        /// <summary>Each row's candidate with its checkbox, in row order.</summary>
        private readonly List<(BoundaryMatch, CheckBox)> _candidateChecks = new();

        /// <summary>
        /// With no candidates and no warning, the table shows only its header row.
        /// </summary>
        public CadastroBoundaryWindow() : this(Array.Empty<BoundaryMatch>(), null) { }

        public CadastroBoundaryWindow(IReadOnlyList<BoundaryMatch> matches, string? warning)
        {
            Name = cpk.iqh.bFD();
            Title = cpk.iqh.BOP();
            Width = 680;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(cpk.iqh.bFd())
            };
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); // header
            AddCell(Cell(string.Empty, true), 0, 0, grid);
            AddCell(Cell(cpk.iqh.bFE(), true), 0, 1, grid);
            AddCell(Cell(cpk.iqh.bFe(), true), 0, 2, grid);
            AddCell(Cell(cpk.iqh.bFF(), true), 0, 3, grid);

            for (var i = 0; i < matches.Count; i++)
            {
                var match = matches[i];
                // Every row starts ticked, so confirming without touching anything accepts all
                // candidates; the index suffix gives each checkbox its own name.
                var check = new CheckBox { Name = cpk.iqh.bFf() + i, IsChecked = true };
                // _candidateChecks is the only link between a row's checkbox and its candidate, so it must stay
                // in the same order as the rows; OnOkClicked reads it back to build Accepted.
                _candidateChecks.Add((match, check));        // candidatos alinhados aos checks (mesma ordem)
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // Row 0 holds the header, so candidate i goes in grid row i + 1.
                AddCell(check, i + 1, 0, grid);
                AddCell(Cell(match.Before), i + 1, 1, grid);
                AddCell(Cell(match.After), i + 1, 2, grid);
                AddCell(Cell(match.Hit.PropertyName), i + 1, 3, grid);
            }

            var footer = new DialogFooter(cpk.iqh.nz(), cpk.iqh.qM(), 88, true);
            footer.Ok.Content = cpk.iqh.bFG();
            footer.Ok.Name = cpk.iqh.bFg();
            footer.Cancel.Name = cpk.iqh.bFH();
            footer.Ok.Click += OnOkClicked;
            footer.Cancel.Click += OnCancelClicked;

            var stack = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
            stack.Children.Add(new TextBlock
            {
                Text = cpk.iqh.bFh(),
                TextWrapping = TextWrapping.Wrap
            });
            // A null warning leaves the line out entirely, while an empty string still shows the
            // prefix on its own.
            if (warning is not null)
            {
                var warn = new TextBlock
                {
                    Name = cpk.iqh.bFI(),
                    Text = cpk.iqh.zO() + warning,
                    TextWrapping = TextWrapping.Wrap
                };
                // Binding to a resource observable lets the colour follow resource or theme
                // changes instead of being fixed when the window is built.
                warn.Bind(TextBlock.ForegroundProperty, warn.GetResourceObservable(cpk.iqh.RG()));
                stack.Children.Add(warn);
            }

            // Up to 420 pixels of table are shown before it scrolls, so a long list cannot push
            // the footer off screen while SizeToContent sizes the height.
            stack.Children.Add(new ScrollViewer { MaxHeight = 420, Content = grid });

            var host = new DockPanel();
            // The footer has to be docked and added before the stack, because a DockPanel gives
            // its last child the remaining space.
            DockPanel.SetDock(footer, Dock.Bottom);
            host.Children.Add(footer);
            host.Children.Add(stack);
            Content = host;
        }

        /// <summary>
        /// Posiciona cada célula na grade do diálogo com o mesmo espaçamento
        /// horizontal de cabeçalho e linhas da tabela de candidatos.
        /// </summary>
        private static void AddCell(Control cell, int row, int column, Grid grid)
        {
            // The right margin of 10 separates the columns, and the 2 above and below spaces out
            // the rows.
            cell.Margin = new Thickness(0, 2, 10, 2);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, column);
            grid.Children.Add(cell);
        }

        /// <summary>Cria uma célula de texto da tabela, opcionalmente com o estilo de cabeçalho.</summary>
        internal static TextBlock Cell(string text, bool header = false)
        {
            var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            if (header) block.Classes.Add(cpk.iqh.pO());
            return block;
        }

        /// <summary>Confirma a seleção marcada (candidatos sem check são omitidos) e fecha o diálogo com OK.</summary>
        private void OnOkClicked(object? sender, RoutedEventArgs e)
        {
            var picked = new List<BoundaryMatch>();
            // Apenas os candidatos marcados; fica vazio se o usuario nao marcar nenhum.
            picked.AddRange((from p in _candidateChecks
                             where p.Item2.IsChecked == true
                             select p.Item1).ToArray());
            // Accepted is only replaced here; after a cancel it keeps its previous value, which is
            // empty for a new window.
            Accepted = picked;
            Close(true);
        }

        /// <summary>Fecha o diálogo sem confirmar.</summary>
        private void OnCancelClicked(object? sender, RoutedEventArgs e)
        {
            Close(false);
        }
    }
}
