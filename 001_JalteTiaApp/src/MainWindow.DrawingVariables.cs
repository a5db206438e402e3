/*
 * Maps named drawing variables to getter and setter pairs and also handles autosave ticks,
 * assistant restore points, mention lists and the assistant panel's width. Each variable is stored
 * in one of four places: the current document's Settings, the drafting state in _drafting, the
 * command defaults in _defaults, or window display fields. Setters that use the document do
 * nothing when no document is open, and the getters return a fixed fallback in that case. Most of
 * these setters call MarkModified only after writing a value. Boolean settings are shown as 0 or
 * 1, and a setter treats only 1 as true.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using JalteTia.App.Services;
using JalteTia.App.Controls;
using JalteTia.App.Commands;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.LineTypes;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Rendering.Settings;
using JalteTia.Editor.Drafting;
using JalteTia.Rendering.Text;

namespace JalteTia.App;

/// <summary>Main application window: tabs, Command window, and status bar.</summary>
public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Looks up the resource key under the current theme variant. If the key is missing or the
    /// resource is not a Color, gray is returned.
    /// </summary>
    private SKColor ResolveThemeColor(string resourceKey)
    {
        if (this.TryFindResource(resourceKey, ActualThemeVariant, out var resource) && resource is Color color)
        {
            // Copies the Avalonia color into a Skia color channel by channel, keeping its alpha.
            return new SKColor(color.R, color.G, color.B, color.A);
        }

        return SKColors.Gray;
    }

    private void OnAutoSaveTick(object? sender, EventArgs e)
    {
        // If a save is running or a command is active, the tick is dropped rather than deferred,
        // so an autosave never overlaps either one.
        if (!_saveInProgress && !_processor.IsCommandActive)
        {
            BackgroundWork.Run(Strings.Auto, AutoSaveAsync);
        }
    }

    // AutoSaveAsync: one copy, in MainWindow.AutoSaveAndRelink.cs (writes the copy and records it on the tab).

    private void StopAutoSaveTimer(object? sender, EventArgs e)
    {
        _autoSaveTimer?.Stop();
    }

    private IReadOnlyList<string> GetMentionCandidates(MentionKind kind)
    {
        // Reads _document once into a local, so the null check and the query below use the same
        // document.
        var document = _document;
        if (document == null)
        {
            return [];
        }

        // Names are sorted case-insensitively, so "beta" and "Alpha" are returned as "Alpha",
        // "beta". Block candidates leave out anonymous blocks and layout blocks.
        return kind switch
        {
            MentionKind.Layer => [.. document.Layers.Select(layer => layer.Name).Order(StringComparer.OrdinalIgnoreCase)],
            MentionKind.Block => [.. document.Blocks.Where(block => !block.IsAnonymous && !block.IsLayout).Select(block => block.Name).Order(StringComparer.OrdinalIgnoreCase)],
            _ => [],
        };
    }

    private object? CaptureRestorePoint()
    {
        var document = _document;

        // The snapshot is returned as a plain object. CheckRestorePoint and RestoreToPoint cast it
        // back to AssistantRestorePoint, so passing any other object throws InvalidCastException.
        return document == null ? null : AssistantEngine.RestorePoint(document);
    }

    private RestoreCheck CheckRestorePoint(object restorePoint)
    {
        return AssistantEngine.CheckRestore((AssistantRestorePoint)restorePoint);
    }

    /// <summary>Restores the current document from the captured engine snapshot.</summary>
    private string RestoreToPoint(object restorePoint, bool force)
    {
        // Refuses to restore while a command is running. The busy text is returned without being
        // written to the command history.
        if (_processor.IsCommandActive)
        {
            return Strings.CommandBusy;
        }

        // The engine's result is written to the command history behind the assistant label and is
        // also returned to the caller.
        var result = AssistantEngine.RestoreTo((AssistantRestorePoint)restorePoint, force);
        WriteLine(Strings.AssistantLabel + result);
        return result;
    }

    /// <summary>
    /// Depth-first search for the first JSON object that has a property with the given name,
    /// matched case-insensitively. An object is tested before its children. For example,
    /// {"a":{"Layer":1}} searched for "layer" skips the outer object and returns {"Layer":1}.
    /// </summary>
    internal static JsonObject? FindNamedObject(JsonNode? node, string name)
    {
        if (node is JsonObject obj)
        {
            if (obj.Any(property => string.Equals(property.Key, name, StringComparison.OrdinalIgnoreCase)))
            {
                return obj;
            }

            // Select is lazy and FirstOrDefault stops at the first non-null result, so siblings
            // after the first match are never searched.
            return obj.Select(property => FindNamedObject(property.Value, name)).FirstOrDefault(found => found != null);
        }

        if (node is JsonArray array)
        {
            return array.Select(item => FindNamedObject(item, name)).FirstOrDefault(found => found != null);
        }

        // Strings, numbers, booleans and null nodes cannot hold properties, so they end that
        // branch of the search.
        return null;
    }

    private void OnAssistantSplitterPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        EndAssistantSplitterDrag(e.Pointer);
    }

    private void OnAssistantSplitterCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Only clears the drag flag and does not call EndAssistantSplitterDrag, because the
        // capture has already been released.
        _assistantSplitterDragging = false;
    }

    private void OnWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // If the window narrows, the panel shrinks to the clamped width, but it never grows here.
        // A maximized panel is left as it is.
        if (!IsAssistantMaximized && Gan.Width > ClampAssistantWidth(Gan.Width, WindowWidthForLayout))
        {
            Gan.Width = ClampAssistantWidth(Gan.Width, WindowWidthForLayout);
        }
    }

    private void OnRefreshPending(object? sender, EventArgs e)
    {
        CloseAssistantWindow();
    }

    private void StoreAssistantPanelWidth(JalteTiaSettings.OptionsSection options)
    {
        // Writes the width rounded to a whole number into the options section it is given.
        // SaveAssistantPanelWidth below stores its value unrounded through UpdateOptions.
        options.AssistantPanelWidth = Math.Round(Gan.Width);
    }

    private void SaveAssistantPanelWidth(double width)
    {
        this.UpdateOptions(options => options.AssistantPanelWidth = width);
    }

    private void OpenAssistantBrowser()
    {
        GallebexBrowserAsync();
    }

    private void OnCommandInterrupt(object? sender, EventArgs e)
    {
        ClearAssistantHighlight();
    }

    private void OnActiveCommandInterrupt(object? sender, EventArgs e)
    {
        var activeCommand = _processor.ActiveCommand;
        // The highlight is kept when no command is active or when the active command is "Dwg".
        if (activeCommand != null && activeCommand != "Dwg")
        {
            ClearAssistantHighlight();
        }
    }

    private int? FindShapeNumber(string fontName, string shapeName)
    {
        // Returns null when the font is not in the shape library, because the null-conditional
        // skips the lookup. It also returns null when ShapeNumberByName gives null.
        return _textEngine.ShapeLibrary.Find(fontName)?.ShapeNumberByName(shapeName);
    }

    private void ScrollCommandHistoryToEnd()
    {
        GBJ.ScrollToEnd();
    }

    private void OnStatusRefresh(object? sender, EventArgs e)
    {
        this.UpdateStatusToggles();
    }

    private int GetGridSize()
    {
        // Reads the _linearUnitPrecision field rather than the document's GridSize. SetGridSize
        // writes both.
        return _linearUnitPrecision;
    }

    private void SetGridSize(int value)
    {
        _linearUnitPrecision = value;
        SetDrawingSetting(settings => settings.GridSize, (settings, setting) => settings.GridSize = setting, value);
    }

    /// <summary>
    /// Writes the value and marks the document modified only when the value actually changes. For
    /// example, with LinearUnits at 2, setting 2 does nothing and setting 4 writes 4 and marks the
    /// document modified.
    /// </summary>
    private void SetDrawingSetting(Func<DrawingSettings, int> getter, Action<DrawingSettings, int> setter, int value)
    {
        if (_document != null && getter(_document.Settings) != value)
        {
            setter(_document.Settings, value);
            _document.MarkModified();
        }
    }

    private int GetLinearUnits()
    {
        // With no document, linear units read as 2 and the angular getters below read as 0.
        return _document?.Settings.LinearUnits ?? 2;
    }

    private void SetLinearUnits(int value)
    {
        SetDrawingSetting(settings => settings.LinearUnits, (settings, setting) => settings.LinearUnits = setting, value);
    }

    private int GetAngularUnits()
    {
        return _document?.Settings.AngularUnits ?? 0;
    }

    private void SetAngularUnits(int value)
    {
        SetDrawingSetting(settings => settings.AngularUnits, (settings, setting) => settings.AngularUnits = setting, value);
    }

    private int GetAngularUnitPrecision()
    {
        return _document?.Settings.AngularUnitPrecision ?? 0;
    }

    private void SetAngularUnitPrecision(int value)
    {
        SetDrawingSetting(settings => settings.AngularUnitPrecision, (settings, setting) => settings.AngularUnitPrecision = setting, value);
    }

    private int GetUnitMode()
    {
        // The null-coalescing to false makes a missing document read as 0.
        return (_document?.Settings.UnitMode ?? false) != false
            ? 1
            : 0;
    }

    private void SetUnitMode(int value)
    {
        // The getter turns the bool into 0 or 1 so SetDrawingSetting can compare ints. Any value
        // other than 1 stores false, so with UnitMode true, passing 2 differs from 1 and sets it
        // to false.
        SetDrawingSetting(settings => settings.UnitMode ? 1 : 0, (settings, setting) => settings.UnitMode = setting == 1, value);
    }

    private int GetAngleClockwise()
    {
        return (_document?.Settings.AngleClockwise ?? false) != false
            ? 1
            : 0;
    }

    private void SetAngleClockwise(int value)
    {
        SetDrawingSetting(settings => settings.AngleClockwise ? 1 : 0, (settings, setting) => settings.AngleClockwise = setting == 1, value);
    }

    private double GetAngleBaseDegrees()
    {
        // The angle is stored in radians and shown in degrees, so π/2 reads as 90.
        return (_document?.Settings.AngleBase ?? 0) * 180 / Math.PI;
    }

    private void SetAngleBaseDegrees(double value)
    {
        // Copies the current unit settings and changes only AngleBase, so 90 becomes π/2. The
        // change goes through the document's SetUnits under the Settings label rather than through
        // SetDrawingSetting.
        _document?.SetUnits(DrawingUnitSettings.From(_document.Settings) with
        {
            AngleBase = value * Math.PI / 180
        }, Strings.Settings);
    }

    private int GetInsertionUnits()
    {
        return _document?.Settings.InsertionUnits ?? 0;
    }

    private void SetInsertionUnits(int value)
    {
        // Uses the same copy-and-replace pattern, changing only InsertionUnits.
        _document?.SetUnits(DrawingUnitSettings.From(_document.Settings) with { InsertionUnits = value }, Strings.Settings);
    }

    private int GetAutoSaveMinutes()
    {
        return AutoSaveMinutes;
    }

    private void SetAutoSaveMinutes(int value)
    {
        AutoSaveMinutes = value;
    }

    private double GetLineTypeScale()
    {
        return _document?.Settings.LineTypeScale ?? 1;
    }

    private void SetLineTypeScale(double value)
    {
        if (_document == null)
        {
            return;
        }

        // The write is unconditional, so setting the current value still marks the document
        // modified and starts a regeneration. RegenAsync is called without being awaited.
        _document.Settings.LineTypeScale = value;
        _document.MarkModified();
        RegenAsync();
    }

    private string GetCurrentLineType()
    {
        // The name is wrapped in double quotes, so Dashed reads as "Dashed". With no document, the
        // bare ByLayer is returned unquoted.
        return _document != null
            ? "\"" + _document.Settings.CurrentLineTypeName + "\""
            : "ByLayer";
    }

    /// <summary>
    /// Returns an error message on failure and null on success, including when no document is open.
    /// </summary>
    private string? SetCurrentLineType(string value)
    {
        if (_document == null)
        {
            return null;
        }

        // The name is normalized before the lookup. A null from the line type table means the line
        // type has not been loaded.
        var name = LineTypeTools.NormalizeName(value);
        var lineType = _document.LineTypes[name];
        if (lineType == null)
        {
            return "Unknown linetype " + name + "; load it from the .lin selector first.";
        }

        // Stores the table entry's own Name rather than the text the user typed.
        _document.Settings.CurrentLineTypeName = lineType.Name;
        _document.MarkModified();
        return null;
    }

    private double GetCurrentLineTypeScale()
    {
        return _document?.Settings.CurrentLineTypeScale ?? 1;
    }

    private void SetCurrentLineTypeScale(double value)
    {
        if (_document != null)
        {
            _document.Settings.CurrentLineTypeScale = value;
            _document.MarkModified();
        }
    }

    private string GetCurrentColor()
    {
        // Falls back to ByLayer when no document is open.
        return _document?.Settings.CurrentColor.ToString() ?? "ByLayer";
    }

    private string? SetCurrentColor(string value)
    {
        // Surrounding double quotes are trimmed first, so quoted and unquoted input parse the same
        // way. Invalid input is reported even when no document is open.
        if (!PropertyEdits.TryParseColor(value.Trim('"'), out var color))
        {
            return "Invalid color.";
        }

        if (_document != null)
        {
            _document.Settings.CurrentColor = color;
            _document.MarkModified();
        }

        return null;
    }

    private string GetCurrentLineWeight()
    {
        return _document?.Settings.CurrentLineWeight.ToString() ?? "ByLayer";
    }

    private string? SetCurrentLineWeight(string value)
    {
        // The same validate-then-apply order as the color setter: valid input with no document
        // returns null and changes nothing.
        if (!LineWeight.TryParse(value.Trim('"'), out var lineWeight))
        {
            return "Invalid lineweight.";
        }

        if (_document != null)
        {
            _document.Settings.CurrentLineWeight = lineWeight;
            _document.MarkModified();
        }

        return null;
    }

    private string GetCurrentTransparency()
    {
        return _document?.Settings.CurrentTransparency ?? "ByLayer";
    }

    private string? SetCurrentTransparency(string value)
    {
        // Validation comes first, and only a successful parse is applied to the document.
        if (!PropertyEdits.TryTransparency(value.Trim('"'), out var transparency))
        {
            return "Invalid transparency.";
        }

        if (_document != null)
        {
            _document.Settings.CurrentTransparency = transparency;
        }

        return null;
    }

    private double GetThickness()
    {
        return _document?.Settings.Thickness ?? 0;
    }

    private void SetThickness(double value)
    {
        // Writes the value without comparing it first, so the document is marked modified even
        // when the value is unchanged.
        if (_document != null)
        {
            _document.Settings.Thickness = value;
            _document.MarkModified();
        }
    }

    private int GetPaperSpaceLineTypeScale()
    {
        // The active layout's value wins, then the document setting is used, then true. With no
        // document, the result is 1.
        return (_document?.ActiveLayout?.PaperSpaceLineTypeScale ?? _document?.Settings.PaperSpaceLineTypeScale ?? true) != false
            ? 1
            : 0;
    }

    private void SetPaperSpaceLineTypeScale(int value)
    {
        if (_document != null)
        {
            // Writes both the document setting and the active layout, so the getter, which reads
            // the layout first, sees the new value. The scene is then invalidated so it redraws.
            _document.Settings.PaperSpaceLineTypeScale = value == 1;
            if (_document.ActiveLayout != null)
            {
                _document.ActiveLayout.PaperSpaceLineTypeScale = value == 1;
            }

            _document.MarkModified();
            GaW.InvalidateScene();
        }
    }

    private int GetPolylineLineTypeGeneration()
    {
        return (_document?.Settings.PolylineLineTypeGeneration ?? false) != false
            ? 1
            : 0;
    }

    private void SetPolylineLineTypeGeneration(int value)
    {
        if (_document != null)
        {
            _document.Settings.PolylineLineTypeGeneration = value == 1;
            _document.MarkModified();
        }
    }

    private int GetShowLineWeights()
    {
        // Comes from GaW.Options rather than the document, so this value does not follow the open
        // document.
        return GaW.Options.ShowLineWeights
            ? 1
            : 0;
    }

    private void SetShowLineWeights(int value)
    {
        SetLineWeightDisplay(value == 1);
    }

    private int GetDebugOverlay()
    {
        return GaW.ShowDebugOverlay
            ? 1
            : 0;
    }

    private void SetDebugOverlay(int value)
    {
        SetDebugOverlayShown(value == 1);
    }

    private int GetCliPromptLines()
    {
        return CliPromptLines;
    }

    private void SetCliPromptLines(int value)
    {
        // Display values such as this one and the zoom factor are saved through PersistDisplay
        // right after they are set.
        CliPromptLines = value;
        PersistDisplay();
    }

    private int GetZoomFactor()
    {
        return GaW.ZoomFactor;
    }

    private void SetZoomFactor(int value)
    {
        GaW.ZoomFactor = value;
        PersistDisplay();
    }

    private int GetPointDisplayMode()
    {
        return _document?.Settings.PointDisplayMode ?? 0;
    }

    private void SetPointDisplayMode(int value)
    {
        // Point style changes mark the document modified and invalidate the scene, so points are
        // redrawn with the new mode or size.
        if (_document != null)
        {
            _document.Settings.PointDisplayMode = value;
            _document.MarkModified();
            GaW.InvalidateScene();
        }
    }

    private double GetPointDisplaySize()
    {
        return _document?.Settings.PointDisplaySize ?? 0;
    }

    private void SetPointDisplaySize(double value)
    {
        if (_document != null)
        {
            _document.Settings.PointDisplaySize = value;
            _document.MarkModified();
            GaW.InvalidateScene();
        }
    }

    private int GetImageFrame()
    {
        // Defaults to true, so with no document the getter reads 1.
        return (_document?.Settings.ImageFrame ?? true) != false
            ? 1
            : 0;
    }

    private void SetImageFrame(int value)
    {
        var document = _document;

        // Nothing happens unless the value changes. Because of this, the undo action can safely
        // restore !imageFrame as the previous value.
        if (document != null && document.Settings.ImageFrame != (value == 1))
        {
            using var transaction = document.StartTransaction(Strings.ImageFrame);
            var imageFrame = value == 1;
            // Registers the undo and redo actions before the value is applied, then commits. The
            // using statement disposes the transaction when the block ends.
            transaction.Record(() => document.Settings.ImageFrame = !imageFrame, () => document.Settings.ImageFrame = imageFrame, true);
            document.Settings.ImageFrame = imageFrame;
            transaction.Commit();
            GaW.InvalidateScene();
        }
    }

    private int GetMirrorText()
    {
        return (_document?.Settings.MirrorText ?? false) != false
            ? 1
            : 0;
    }

    private void SetMirrorText(int value)
    {
        // The value is only written, and the document only marked modified, when it differs from
        // the current one.
        if (_document != null && _document.Settings.MirrorText != (value == 1))
        {
            _document.Settings.MirrorText = value == 1;
            _document.MarkModified();
        }
    }

    private int GetOsMode()
    {
        return _drafting.OsMode;
    }

    private void SetOsMode(int value)
    {
        _drafting.OsMode = value;
        // OsMode, OrthoMode, AutoSnap and DynMode are saved through SaveDraftingSettings after
        // each change.
        SaveDraftingSettings();
    }

    private int GetOrthoMode()
    {
        return _drafting.OrthoMode
            ? 1
            : 0;
    }

    private void SetOrthoMode(int value)
    {
        _drafting.OrthoMode = value == 1;
        // Turning ortho on forces polar tracking off. Turning ortho off leaves polar as it was:
        // for example, 1 sets OrthoMode true and PolarOn false, while 0 clears only OrthoMode.
        if (value == 1)
        {
            _drafting.PolarOn = false;
        }

        SaveDraftingSettings();
    }

    private int GetAutoSnap()
    {
        return _drafting.AutoSnap;
    }

    private void SetAutoSnap(int value)
    {
        _drafting.AutoSnap = value;
        SaveDraftingSettings();
    }

    private double GetPolarAngle()
    {
        return _drafting.PolarAngle;
    }

    private void SetPolarAngle(double value)
    {
        // Changes only the in-memory _drafting value; SaveDraftingSettings is not called here.
        _drafting.PolarAngle = value;
    }

    private int GetPolarMode()
    {
        return _drafting.PolarMode;
    }

    private void SetPolarMode(int value)
    {
        _drafting.PolarMode = value;
    }

    private string GetPolarAdditionalAngles()
    {
        // Angles are joined with commas using the invariant culture, so 15.5 and 30 become
        // "15.5,30" inside double quotes, whatever the user's locale.
        return "\"" + string.Join(",", _drafting.PolarAdditionalAngles.Select(angle => angle.ToString(CultureInfo.InvariantCulture))) + "\"";
    }

    private int GetAperture()
    {
        return _drafting.Aperture;
    }

    private void SetAperture(int value)
    {
        _drafting.Aperture = value;
    }

    private int GetCopyMode()
    {
        return _drafting.CopyMode;
    }

    private void SetCopyMode(int value)
    {
        // Like the other polar, aperture and dynamic-input setters that do not call
        // SaveDraftingSettings, this one changes only the _drafting field.
        _drafting.CopyMode = value;
    }

    private int GetDynMode()
    {
        return _drafting.DynMode;
    }

    private void SetDynMode(int value)
    {
        _drafting.DynMode = value;
        SaveDraftingSettings();
    }

    private int GetDynPiCoords()
    {
        return _drafting.DynPiCoords;
    }

    private void SetDynPiCoords(int value)
    {
        _drafting.DynPiCoords = value;
    }

    private int GetDynPiFormat()
    {
        return _drafting.DynPiFormat;
    }

    private void SetDynPiFormat(int value)
    {
        _drafting.DynPiFormat = value;
    }

    private int GetDynPrompt()
    {
        return _drafting.DynPrompt;
    }

    private void SetDynPrompt(int value)
    {
        _drafting.DynPrompt = value;
    }

    private int GetDynPiVis()
    {
        return _drafting.DynPiVis;
    }

    private void SetDynPiVis(int value)
    {
        _drafting.DynPiVis = value;
    }

    private int GetDynDiVis()
    {
        return _drafting.DynDiVis;
    }

    private void SetDynDiVis(int value)
    {
        _drafting.DynDiVis = value;
    }

    private int GetDynDiGrip()
    {
        return _drafting.DynDiGrip;
    }

    private void SetDynDiGrip(int value)
    {
        _drafting.DynDiGrip = value;
    }

    private int GetDynInfoTips()
    {
        return _drafting.DynInfoTips;
    }

    private void SetDynInfoTips(int value)
    {
        _drafting.DynInfoTips = value;
    }

    private int GetDynToolTips()
    {
        return _drafting.DynToolTips;
    }

    private void SetDynToolTips(int value)
    {
        _drafting.DynToolTips = value;
    }

    private int GetTrimQuickMode()
    {
        // Trim, extend, projection and offset defaults are stored in _defaults, not the document,
        // so changing them never marks a drawing modified.
        return _defaults.TrimQuickMode != false
            ? 1
            : 0;
    }

    private void SetTrimQuickMode(int value)
    {
        _defaults.TrimQuickMode = value == 1;
    }

    private int GetExtendEdges()
    {
        return _defaults.ExtendEdges
            ? 1
            : 0;
    }

    private void SetExtendEdges(int value)
    {
        _defaults.ExtendEdges = value == 1;
    }

    private int GetProjectionMode()
    {
        return _defaults.ProjectionMode;
    }

    private void SetProjectionMode(int value)
    {
        _defaults.ProjectionMode = value;
    }

    private int GetOffsetGapType()
    {
        return _defaults.OffsetGapType;
    }

    private void SetOffsetGapType(int value)
    {
        _defaults.OffsetGapType = value;
    }

    private int GetOffsetErase()
    {
        return _defaults.OffsetErase
            ? 1
            : 0;
    }

    private void SetOffsetErase(int value)
    {
        // Only a value of 1 turns offset erasing on.
        _defaults.OffsetErase = value == 1;
    }

    private double GetOffsetDistance()
    {
        return _defaults.OffsetDistance;
    }

    private void SetOffsetDistance(double value)
    {
        _defaults.OffsetDistance = value;
    }

    private double GetFilletRadius()
    {
        // Falls back to 0 when no document is open.
        return _document?.Settings.FilletRadius ?? 0;
    }
}
