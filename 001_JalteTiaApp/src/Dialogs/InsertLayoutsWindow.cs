using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Janela para escolher quais layouts do desenho de origem vao ser inseridos. Uma caixa de
/// lista com selecao multipla: por padrao o primeiro layout fica marcado.
/// </summary>
public sealed class InsertLayoutsWindow : UmbrellaWindow
{
    private readonly ListBox layoutsList;

    /// <summary>
    /// Parameterless form builds a one-item list holding an empty name, so the first-item default
    /// selection still applies.
    /// </summary>
    public InsertLayoutsWindow() : this(string.Empty, [string.Empty])
    {
    }

    /// <param name="fileName">Nome do arquivo de origem (so para exibir).</param>
    /// <param name="layouts">Layouts disponiveis no desenho de origem.</param>
    public InsertLayoutsWindow(string fileName, IReadOnlyList<string> layouts)
    {
        // Multiple selection is needed so Selected can return more than one layout; Ctrl+click is
        // how the prompt tells the user to add items.
        layoutsList = new ListBox { Name = "LayoutsList", SelectionMode = SelectionMode.Multiple, Height = 200 };

        Name = "InsertLayoutsWindow";
        Title = "Inserir layouts";
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        layoutsList.ItemsSource = layouts;
        // Guard keeps an empty source drawing from setting index 0 on an empty list; then nothing
        // is ticked and OK returns an empty list.
        if (layouts.Count > 0)
            layoutsList.SelectedIndex = 0; // por padrao marca o primeiro layout

        var okButton = new Button {
            Name = "OkButton", Content = "OK", MinWidth = 80, IsDefault = true,
        };
        var cancelButton = new Button {
            Name = "CancelButton", Content = "Cancelar", MinWidth = 80, IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        okButton.Click += Confirm;
        cancelButton.Click += Cancel;


        Content = new StackPanel {
            Margin = new Thickness(16),
            Spacing = 8,
            Children =
            {
                new TextBlock {
                    Text = $"'{fileName}' tem layout(s). Marque os que deseja inserir (Ctrl+clique):",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                layoutsList,
                new StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { okButton, cancelButton },
                },
            },
        };
    }

    /// <summary>Layouts marcados.</summary>
    public IReadOnlyList<string> Selected
    {
        get
        {
            // Copying into a new list means the caller's result does not change if the selection
            // changes after the window closes.
            List<string> result = [];
            // Non-string items are dropped, and a null selection collection yields an empty list
            // rather than null.
            result.AddRange(layoutsList.SelectedItems?.OfType<string>() ?? Array.Empty<string>());
            return result;
        }
    }

    /// <summary>Marca programaticamente os layouts informados (usado por scripts/testes).</summary>
    public void Select(params string[] names)
        => layoutsList.SelectedItems = new Avalonia.Collections.AvaloniaList<object>(names);

    /// <summary>
    /// OK closes with the list, possibly empty; Cancel closes with null, so callers can tell
    /// "nothing ticked" from "cancelled".
    /// </summary>
    private void Confirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Close(Selected);

    private void Cancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Close(null);
}
