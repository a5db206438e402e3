using Avalonia.Controls;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.IO;

namespace JalteTia.App;

/// <summary>Members the partial files call that no part declared (group mw4).</summary>
public partial class MainWindow
{
    /// <summary>The division-adjustment listener hooked when the panel is made.</summary>
    Action<Document>? fwA;
    /// <summary>The adjustment of the division chosen in the tree (its handles are on screen).</summary>
    DivisionAdjustment? fwc;
    /// <summary>The node chosen in the division tree.</summary>
    DivisionNode? fwC;
    /// <summary>The handles of the tree preview.</summary>
    readonly List<DivisionPreviewHandle> fwD = [];

    /// <summary>The access entity of a division: the picked object's handle.</summary>
    private async Task<string?> PickDivisionEntityAsync(string prompt)
    {
        if (fvB is not { } session) return null;
        PromptResult? result = await PickObjectAsync(session, prompt, PickFilters.Any, false);
        return result?.Hit?.Entity?.HandleHex;
    }

    /// <summary>Adds a break on the adjustment line nearest the picked point.</summary>
    private async Task AddDivisionBreakAsync()
    {
        if (fWX?.Adjust is not { } adjust || fvB is not { } session) return;
        if (await PickPointAsync(session, DivisionText.AddBreakHelp) is not { } point) return;
        if (!adjust.Adjuster.AddBreak(point))
        {
            _divisionPanel?.SetHint(adjust.Adjuster.Fail);
        }
        RefreshDivisionView();
    }

    /// <summary>Picks the base sides with a window: the matrix edges inside it.</summary>
    private async Task PickDivisionEdgesAsync()
    {
        if (fWX is not { } division || fvB is not { } session) return;
        if (await PickPointAsync(session, DivisionText.BaseSideLabel) is not { } first) return;
        if (await session.GetCornerAsync(DivisionText.BaseSideLabel, first) is not { } second || fWX != division) return;
        var state = division.Matrix.State;
        // A window dragged right to left takes crossing edges too.
        var edges = EdgesInBox(state, first, second, second.X < first.X);
        if (edges.Count == 0) return;
        SetBaseSide(GeoDivision.Picked(state, edges));
        await ResolveDivisionAsync();
    }

    private void OnDivisionRefitTick(object? sender, EventArgs e)
    {
        fWY!.Stop();
        _ = ResolveDivisionAsync();
    }

    /// <summary>The long side, in pixels, of a plot preview page.</summary>
    const int PlotPreviewLongSide = 1800;

    /// <summary>Applies the preferences that act on the window itself (tooltips, UI scale).</summary>
    private void ApplyPreferences()
    {
        ApplyToolTips(fYI.ExtendedTooltips, (int)(fYI.ExtendedTooltipDelay * 1000));
        ApplyUiScale();
    }

    /// <summary>Drafting settings changed (from a key, a menu or a command): menus and toggles follow;
    /// a batch in <see cref="ChangeDraftingSettings"/> saves once at its end.</summary>
    private void OnDraftingSettingsChanged(object? sender, EventArgs e)
    {
        RefreshOsnapMenu();
        UpdateStatusToggles();
        if (!fwN)
        {
            SaveDraftingSettings();
        }
    }

    /// <summary>The default save dialog: a native drawing, or DXF when the format asks for it.</summary>
    private async Task<(string Path, CadSaveFormat Format)?> PickSaveFormatAsync(string suggestedName, CadSaveFormat format)
    {
        string? path = await SaveDrawingFileAsync(suggestedName, format.Kind == CadFileKind.Dxf);
        return path is null ? null : (path, format);
    }

    /// <summary>The history list's height, in percent of the window (the "More" menu's choice).</summary>
    private int PreferredMaxRows { get; set; } = 100;

    private void SetCommandHistoryHeight(int rows)
    {
        PreferredMaxRows = rows;
        ApplyCommandLineAppearance();
    }

    /// <summary>Shows or hides the suggestion panel of the command line.</summary>
    private void ToggleAutoCompleteMode()
    {
        _autoCompleteMode = !_autoCompleteMode;
        UpdateDynamicCommandHints();
    }

    /// <summary>Marks the row picked with the arrow keys.</summary>
    private void RefreshAutoCompleteSelection()
    {
        for (int i = 0; i < AutoCompleteList.Children.Count; i++)
        {
            AutoCompleteList.Children[i].Classes.Set("selected", i == _autoSelected);
        }
    }

    /// <summary>Puts the picked suggestion into the input line as a preview.</summary>
    private void PreviewSelectedSuggestion()
    {
        if (GetSelectedSuggestionInput() is { } input)
        {
            SetInputText(input, true);
            GBO.CaretIndex = input.Length;
        }
    }

    /// <summary>Opens a suggestion group's submenu beside its row; an item submits its input.</summary>
    private void OpenSuggestionGroup(Control anchor, string name, IReadOnlyList<string> items, Func<string, string> labelFor)
    {
        AutoCompleteSubmenu?.Close();
        var menu = new ContextMenu { Name = name, Placement = Avalonia.Controls.PlacementMode.RightEdgeAlignedTop };
        foreach (string item in items)
        {
            var entry = new MenuItem { Header = labelFor(item) };
            entry.Click += (_, _) => SubmitAutoCompleteCommand(item);
            menu.Items.Add(entry);
        }
        AutoCompleteSubmenu = menu;
        menu.Open(anchor);
    }
}
