using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Resultado da janela de copiar/mover layout: antes de qual layout, existente ou o fim (null) e se copia
/// (true) ou move (false).
/// </summary>
public sealed record MoveCopyChoice(string? Before, bool Copy);

/// <summary>
/// Janela para copiar ou mover um layout para antes do layout escolhido ou para o
/// final da lista de abas.
/// </summary>
public sealed class MoveCopyLayoutWindow : UmbrellaWindow
{
    /// <summary>
    /// Sentinel shown as the last list item; Choice maps it to a null Before, so a real layout with
    /// this exact name would also read as the end.
    /// </summary>
    public const string End = "(mover para o fim)";
    private readonly ListBox targetList;
    private readonly CheckBox copyCheck;

    public MoveCopyLayoutWindow() : this([string.Empty])
    {
    }

    /// <param name="layouts">Layouts existentes no desenho.</param>
    public MoveCopyLayoutWindow(IReadOnlyList<string> layouts)
    {
        targetList = new ListBox { Name = "TargetList", Height = 200 };
        Name = "MoveCopyLayoutWindow";
        Title = "Copiar / Mover layout";
        Width = 320;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Appending End after the real layouts makes its index equal layouts.Count, which the next
        // line relies on.
        targetList.ItemsSource = layouts.Append(End).ToList();
        // Example: with three layouts, index 3 is End, so the default target is the end of the
        // tabs.
        targetList.SelectedIndex = layouts.Count; // por padrao manda para o fim

        var okButton = new Button {
            Name = "OkButton", Content = "OK", MinWidth = 80, IsDefault = true,
        };
        var cancelButton = new Button {
            Name = "CancelButton", Content = "Cancelar", MinWidth = 80, IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        okButton.Click += Confirm;
        cancelButton.Click += Cancel;

        var copiar = new CheckBox { Name = "CopyCheck", Content = "Copiar (criar um novo layout com este conteudo)" };
        copyCheck = copiar;


        Content = new StackPanel {
            Margin = new Thickness(16),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Coloque este layout antes de qual layout?" },
                targetList,
                copiar,
                new StackPanel {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { okButton, cancelButton },
                },
            },
        };
    }

    /// <summary>Escolha feita na janela.</summary>
    public MoveCopyChoice Choice
    {
        get
        {
            string? sel = targetList.SelectedItem as string;
            // Both End and no selection give Before = null, meaning the end; an indeterminate
            // checkbox counts as move (false).
            return new(sel == End || sel is null ? null : sel, copyCheck.IsChecked ?? false);
        }
    }

    private void Confirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Close(Choice);

    /// <summary>
    /// Cancel returns null instead of a MoveCopyChoice, so a null result means no action.
    /// </summary>
    private void Cancel(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => Close(null);
}
