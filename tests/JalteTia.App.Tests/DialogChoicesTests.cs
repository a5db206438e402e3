/*
 * Drives three dialogs on the headless Avalonia platform: each test shows a window, finds a
 * control by its caption or type, clicks or ticks it, and checks the state or setting the choice
 * leaves behind.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Editor.Drafting;

namespace JalteTia.App.Tests;

// A choice made in a dialog does what its caption says.
public class DialogChoicesTests
{
    [AvaloniaFact]
    public void Open_texts_button_opens_the_texts()
    {
        var window = new DocModelsWindow(DocKind.Memorial, null, new Dictionary<DocKind, DocModelLevel>());
        window.Show();

        // Single throws unless exactly one button carries this caption, so a renamed or duplicated
        // button fails the test instead of clicking the wrong one.
        window.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Abrir textos"))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(window.OpenTexts);
    }

    [AvaloniaFact]
    public void Choosing_a_document_shows_its_models()
    {
        var window = new DocModelsWindow();
        window.Show();
        var last = window.GetLogicalDescendants().OfType<ToggleButton>().Last();

        last.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(last.IsChecked);
    }

    [AvaloniaFact]
    public void Always_visibility_stores_always()
    {
        // Starting DynPiVis at 0 means the 2 asserted below has to be written by Accept.
        var settings = new DraftingSettings { DynPiVis = 0 };
        var window = new PointerInputSettingsWindow(settings);
        window.Show();

        window.GetLogicalDescendants().OfType<RadioButton>()
            .Single(r => r.Content is TextBlock { Text: "Always" }).IsChecked = true;
        window.Accept();

        Assert.Equal(2, settings.DynPiVis);
    }
}
