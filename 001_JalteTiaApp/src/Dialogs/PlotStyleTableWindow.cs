/*
 * Edits a plot style table in a dialog and hands the result to a save callback. The constructor
 * works on a separate table built from the given table's serialized bytes, fills the style list,
 * wires the control events, and then selects the first style. Changing the selection runs
 * ShowStyle, which copies the first selected style into the controls while the fill flag is set.
 * Editing a control runs Apply, which writes every control's value to all selected styles. Save
 * checks the file name, adds the right extension and calls the callback, and the Save button
 * closes the window with that name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using JalteTia.App.Controls;
using JalteTia.Core.Colors;
using JalteTia.Core.Plotting;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>Editor de tabelas de estilos de plotagem (.ctb/.stb).</summary>
public sealed class PlotStyleTableWindow : UmbrellaWindow
{
    private const string Byvalue = "Usar cor do objeto";
    private const string ByObject = "Usar tipo de linha do objeto";
    private const string ByweightObject = "Usar espessura do objeto";
    /// <summary>
    /// The window's working table; every edit lands here, and the Table property exposes this same
    /// instance.
    /// </summary>
    private readonly PlotStyleTable styleTable;
    /// <summary>
    /// Gets the edited table and the final file name with its extension; IOException and
    /// UnauthorizedAccessException from it are shown as an error, and any other exception
    /// propagates.
    /// </summary>
    private readonly Action<PlotStyleTable, string> saveTable;
    /// <summary>
    /// Multiple selection lets one edit in Apply change several styles at once.
    /// </summary>
    private readonly ListBox styleBox = new()
    {
        Name = Texts.Instance.StyleListName(),
        SelectionMode = SelectionMode.Multiple,
        Height = 360,
        Width = 200
    };
    /// <summary>
    /// The default entry stands for "no explicit RGB"; while it is chosen, Apply stores a null
    /// colour.
    /// </summary>
    private readonly WindowColorBox color = new(Texts.Instance.ColorBoxName())
    {
        Width = 190,
        Default = WindowColor.FromAci(7),
        DefaultLabel = Texts.Instance.ObjectColorLabel()
    };
    private readonly CheckBox dither = new()
    {
        Name = Texts.Instance.DitherName(),
        Content = Texts.Instance.DitherLabel()
    };
    private readonly CheckBox grayscale = new()
    {
        Name = Texts.Instance.GrayscaleName(),
        Content = Texts.Instance.GrayscaleLabel()
    };
    /// <summary>
    /// The range 0–100 limits screening; Apply falls back to 100 when the box is empty.
    /// </summary>
    private readonly NumericUpDown screen = new()
    {
        Name = Texts.Instance.ScreenName(),
        Minimum = 0,
        Maximum = 100,
        Increment = 1,
        FormatString = Texts.Instance.WholeNumberFormat(),
        Width = 110
    };
    private readonly ComboBox lineType = new()
    {
        Name = Texts.Instance.LineTypeName(),
        MinWidth = 200
    };
    private readonly ComboBox lineweight = new()
    {
        Name = Texts.Instance.LineWeightName(),
        MinWidth = 200
    };
    private readonly TextBox description = new()
    {
        Name = Texts.Instance.DescriptionName(),
        Width = 220
    };
    private readonly TextBox name = new()
    {
        Name = Texts.Instance.TableNameBoxName(),
        Width = 220
    };
    private readonly TextBlock error = PageSetupWindow.CreateErrorText();
    private readonly Button addStyle = new()
    {
        Name = Texts.Instance.AddStyleButtonName(),
        Content = Texts.Instance.AddStyleLabel()
    };
    /// <summary>
    /// True only while ShowStyle pushes a style into the controls, so the change events those
    /// assignments raise do not make Apply write half-updated values back to the selected styles.
    /// </summary>
    private bool fill;

    /// <summary>
    /// Opens the monochrome table under the default name with a callback that does nothing, so Save
    /// only validates and returns the name.
    /// </summary>
    public PlotStyleTableWindow()
        : this(PlotStyleTable.UmbrellaMonochrome(), Texts.Instance.DefaultTableName(), static (_, _) => { })
    {
    }

    public PlotStyleTableWindow(PlotStyleTable table, string name, Action<PlotStyleTable, string> save)
    {
        Name = Texts.Instance.PlotStyleTableWindowName();
        Title = Texts.Instance.PlotStyleTableTitlePrefix() + name;
        Width = 600;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Writing and reading back the bytes gives this window its own table object instead of
        // editing the one passed in.
        styleTable = PlotStyleTable.Read(table.ToBytes());
        saveTable = save;
        this.name.Text = name;
        lineType.ItemsSource = new List<string>
        {
            Texts.Instance.UseObjectLineTypeLabel(),
            Texts.Instance.SolidLabel()
        };
        // Index 0 means "use the object's weight", and index i+1 shows LineWeights[i]; ShowStyle,
        // Apply and SetLineWeight all rely on this offset of one.
        lineweight.ItemsSource = new List<string>(new[] { Texts.Instance.UseObjectLineWeightLabel() }
            .Concat(styleTable.LineWeights.Select(weight =>
                weight.ToString(Texts.Instance.LineWeightFormat(), CultureInfo.InvariantCulture) + Texts.Instance.MillimeterSuffix())));
        // Colour-dependent tables name styles by position, so adding styles is offered only for
        // named tables.
        addStyle.IsVisible = !styleTable.IsColorDependent;
        addStyle.Click += OnAddStyleClick;
        // The list is filled before SelectionChanged is subscribed, so loading the items does not
        // run ShowStyle early.
        Fill();
        styleBox.SelectionChanged += OnStyleSelectionChanged;
        color.ColorChanged += OnColorChanged;
        dither.IsCheckedChanged += OnDitherChanged;
        grayscale.IsCheckedChanged += OnGrayscaleChanged;
        screen.ValueChanged += OnScreenChanged;
        lineType.SelectionChanged += OnLineTypeChanged;
        lineweight.SelectionChanged += OnLineWeightChanged;
        description.LostFocus += OnDescriptionLostFocus;
        Avalonia.Controls.Button okButton = new()
        {
            Name = Texts.Instance.OkButtonName(),
            Content = Texts.Instance.SaveLabel(),
            IsDefault = true
        };
        Avalonia.Controls.Button cancelButton = new()
        {
            Name = Texts.Instance.CancelButtonName(),
            Content = Texts.Instance.CancelLabel(),
            IsCancel = true
        };
        okButton.Click += OnSaveClick;
        cancelButton.Click += OnCancelClick;
        Avalonia.Controls.StackPanel properties = new()
        {
            Spacing = 6.0,
            Children =
            {
                PageSetupWindow.SectionHeader(Texts.Instance.PropertiesHeader()),
                PageSetupWindow.LabeledRow(Texts.Instance.ColorLabel(), color),
                PageSetupWindow.LabeledRow(string.Empty, dither),
                PageSetupWindow.LabeledRow(string.Empty, grayscale),
                PageSetupWindow.LabeledRow(Texts.Instance.ScreenLabel(), screen),
                PageSetupWindow.LabeledRow(Texts.Instance.LineTypeLabel(), lineType),
                PageSetupWindow.LabeledRow(Texts.Instance.LineWeightLabel(), lineweight),
                PageSetupWindow.LabeledRow(Texts.Instance.DescriptionLabel(), description),
                PageSetupWindow.SectionHeader(Texts.Instance.SaveHeader()),
                PageSetupWindow.LabeledRow(Texts.Instance.FileNameLabel(), this.name)
            }
        };
        Avalonia.Controls.Grid content = new()
        {
            ColumnDefinitions = new ColumnDefinitions(Texts.Instance.TwoColumnDefinitions()),
            ColumnSpacing = 16.0
        };
        content.Children.Add(new Avalonia.Controls.StackPanel
        {
            Spacing = 6.0,
            Children =
            {
                new Avalonia.Controls.TextBlock { Text = Texts.Instance.StylesHeader() },
                styleBox,
                addStyle
            }
        });
        Avalonia.Controls.Grid.SetColumn(properties, 1);
        content.Children.Add(properties);
        Avalonia.Controls.StackPanel root = new()
        {
            Margin = new Avalonia.Thickness(16.0),
            Spacing = 8.0,
            Children =
            {
                content,
                error,
                new Avalonia.Controls.StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8.0,
                    Children =
                    {
                        okButton,
                        cancelButton
                    }
                }
            }
        };
        Content = root;
        // Set after all handlers are attached, so the resulting SelectionChanged shows the first
        // style in the controls.
        styleBox.SelectedIndex = 0;
    }

    public PlotStyleTable Table => styleTable;

    /// <summary>Selecciona índices da tabela activa.</summary>
    public void Select(params int[] indices)
    {
        // Replaces the selection with the given indices, which must lie inside the list; ShowStyle
        // is then called directly to refresh the controls.
        styleBox.SelectedItems?.Clear();
        foreach (int num in indices)
        {
            styleBox.SelectedItems?.Add(styleBox.Items[num]);
        }
        ShowStyle();
    }

    /// <summary>Aplica uma cor «vermelho;verde;azul»; texto vazio repõe a cor predefinida.</summary>
    public void SetColor(string text)
    {
        // Whitespace-only text goes back to the object colour instead of being parsed.
        if (text.Trim().Length == 0)
        {
            color.ChooseDefault();
            return;
        }
        // Commas, semicolons and spaces all count as separators and are joined with commas, e.g.
        // "255; 0 0" becomes "255,0,0"; ByLayer and ByBlock are refused because a style needs a
        // concrete RGB.
        if (WindowColor.TryParse(string.Join(',', text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)), out WindowColor result) && !result.IsByLayer && !result.IsByBlock)
        {
            color.Choose(WindowColor.FromRgb(result.Rgb.R, result.Rgb.G, result.Rgb.B));
        }
        else
        {
            Fail(Texts.Instance.InvalidColorMessage());
        }
    }

    /// <summary>
    /// Follows the list's offset: 0 keeps the object weight, and n selects LineWeights[n-1].
    /// </summary>
    public void SetLineWeight(int index)
    {
        lineweight.SelectedIndex = index;
    }

    /// <summary>Grava como <c>.ctb</c>/<c>.stb</c>; devolve o nome ou null em caso de erro.</summary>
    public string? Save()
    {
        string text = (name.Text ?? string.Empty).Trim();
        string extension = styleTable.IsColorDependent ? Texts.Instance.CtbExtension() : Texts.Instance.StbExtension();
        // An empty name or one with characters the file system forbids is refused before the
        // extension is handled.
        if (text.Length == 0 || text.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            return Fail(Texts.Instance.InvalidFileNameMessage());
        }
        // A name without the table's extension has any other extension replaced, so "plan.txt"
        // becomes "plan.ctb" for a colour-dependent table and "plan" becomes "plan.ctb".
        if (!text.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            text = Path.GetFileNameWithoutExtension(text) + extension;
        }
        try
        {
            saveTable(styleTable, text);
            return text;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return Fail(Texts.Instance.SaveErrorPrefix() + ex.Message);
        }
    }

    /// <summary>
    /// Returns null so callers can report and return in one statement; the message stays visible
    /// until the next Apply hides it.
    /// </summary>
    private string? Fail(string message)
    {
        error.Text = message;
        error.IsVisible = true;
        return null;
    }

    private string NormalizedName(PlotStyle style, int index)
    {
        // In colour-dependent tables the label is the 1-based position, so index 0 shows the
        // prefix followed by "1".
        return styleTable.IsColorDependent ? (Texts.Instance.ColorStylePrefix() + (index + 1)) : style.Name;
    }

    private void Fill()
    {
        styleBox.ItemsSource = styleTable.Styles.Select(NormalizedName).ToList();
    }

    private List<PlotStyle> Selected()
    {
        IList? selectedItems = styleBox.SelectedItems;
        // Labels are mapped back to styles through IndexOf, so when two named styles share a name,
        // both labels resolve to the first one; indices outside the table are dropped.
        return (from name in (selectedItems?.OfType<string>() ?? Array.Empty<string>())
                select styleBox.Items.IndexOf(name) into index
                where index >= 0 && index < styleTable.Styles.Count
                select styleTable.Styles[index]).ToList();
    }

    /// <summary>Mostra os valores do primeiro estilo seleccionado.</summary>
    private void ShowStyle()
    {
        List<PlotStyle> list = Selected();
        // With nothing selected, the controls keep their last values.
        if (list.Count < 1)
        {
            return;
        }
        PlotStyle style = list[0];
        fill = true;
        if (style.Color is RgbColor rgb)
        {
            color.Color = WindowColor.FromRgb(rgb.R, rgb.G, rgb.B);
        }
        else
        {
            color.ShowDefault();
        }
        dither.IsChecked = style.Dither;
        grayscale.IsChecked = style.Grayscale;
        screen.Value = style.Screen;
        // Line type 31 shows as "use object" (index 0), and every other value shows as solid;
        // Apply then writes 0 for solid, so other line type values become 0 once any control is
        // edited.
        lineType.SelectedIndex = style.LineType == 31 ? 0 : 1;
        // A weight matches a list entry within 1e-6; with no match FindIndex returns -1, which
        // gives index 0, so the box shows "use object" even though the style has a weight.
        lineweight.SelectedIndex = style.LineWeightMm is double weight
            ? 1 + styleTable.LineWeights.FindIndex(value => Math.Abs(value - weight) < 1e-06)
            : 0;
        description.Text = style.Description;
        fill = false;
    }

    /// <summary>Aplica os valores de interface a todos os estilos seleccionados e limpa a mensagem de erro.</summary>
    private void Apply()
    {
        if (fill)
        {
            return;
        }
        // Read once so every selected style gets the same colour, or null when the default is
        // chosen.
        RgbColor? rgb = color.IsDefault ? null : color.Color.Rgb;
        error.IsVisible = false;
        foreach (PlotStyle style in Selected())
        {
            style.Color = rgb;
            style.Dither = dither.IsChecked.GetValueOrDefault();
            style.Grayscale = grayscale.IsChecked.GetValueOrDefault();
            // The decimal value is truncated when cast to an integer.
            style.Screen = (int)screen.Value.GetValueOrDefault(100m);
            // An index of 0 or -1 (no selection) writes 31, matching how ShowStyle reads it.
            style.LineType = lineType.SelectedIndex <= 0 ? 31 : 0;
            style.LineWeightMm = lineweight.SelectedIndex > 0
                ? styleTable.LineWeights[lineweight.SelectedIndex - 1]
                : null;
            style.Description = description.Text ?? string.Empty;
        }
    }

    /// <summary>Acrescenta um estilo novo e selecciona-o na lista.</summary>
    private void Add()
    {
        // The count is taken before adding, so with five styles the new one gets the suffix 5 and
        // lands at index 5.
        int count = styleTable.Styles.Count;
        string text = $"{Texts.Instance.NewStylePrefix()}{count}";
        styleTable.Styles.Add(new PlotStyle
        {
            Name = text,
            LocalizedName = text
        });
        // The list is rebuilt so the new label appears; selecting the last item then raises
        // SelectionChanged, and ShowStyle loads the new style.
        Fill();
        styleBox.SelectedIndex = styleTable.Styles.Count - 1;
    }

    private void OnAddStyleClick(object? sender, RoutedEventArgs args)
    {
        Add();
    }

    private void OnStyleSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        ShowStyle();
    }

    private void OnColorChanged(object? sender, EventArgs args)
    {
        Apply();
    }

    private void OnDitherChanged(object? sender, RoutedEventArgs args)
    {
        Apply();
    }

    private void OnGrayscaleChanged(object? sender, RoutedEventArgs args)
    {
        Apply();
    }

    private void OnScreenChanged(object? sender, NumericUpDownValueChangedEventArgs args)
    {
        Apply();
    }

    private void OnLineTypeChanged(object? sender, SelectionChangedEventArgs args)
    {
        Apply();
    }

    private void OnLineWeightChanged(object? sender, SelectionChangedEventArgs args)
    {
        Apply();
    }

    /// <summary>
    /// The description is applied when the box loses focus, not on every keystroke.
    /// </summary>
    private void OnDescriptionLostFocus(object? sender, RoutedEventArgs args)
    {
        Apply();
    }

    private void OnSaveClick(object? sender, RoutedEventArgs args)
    {
        // The window closes, returning the file name, only when Save succeeds; on failure it stays
        // open with the error shown.
        string? text = Save();
        if (text != null)
        {
            Close(text);
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs args)
    {
        // Returns null as the dialog result; the window's working table is not handed to the save
        // callback.
        Close(null);
    }
}
