/*
 * Exposes drawing settings and editor defaults as typed values, and wires small UI events and
 * fixed command submissions to other MainWindow methods. Getters read either the current
 * document's Settings or `_defaults`, and fall back to a constant when no document is open.
 * Setters clamp, convert or validate before writing. Flags are exposed as 0/1 ints. String setters
 * return null on success and a message built from `cpk.iqh` members when they reject input. The
 * remaining members forward events, submit command strings to `_processor`, and drive the division
 * session view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using WindowColor = JalteTia.Rendering.WindowColor;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Negative radii are clamped to zero before reaching SetOption, so -3 is stored as 0; the
    /// chamfer distances below follow the same rule.
    /// </summary>
    private void SetFilletRadius(double value) => SetOption(s => s.FilletRadius, (s, v) => s.FilletRadius = v, Math.Max(0, value));
    /// <summary>
    /// Flags map true to 1 and false to 0, and the setter treats only exactly 1 as true, so 2 or -1
    /// turn the flag off.
    /// </summary>
    private int GetTrimMode() => _defaults.TrimMode ? 1 : 0;
    private void SetTrimMode(int value) => _defaults.TrimMode = value == 1;
    private double GetChamferA() => _document?.Settings.ChamferA ?? 0;
    private void SetChamferA(double value) => SetOption(s => s.ChamferA, (s, v) => s.ChamferA = v, Math.Max(0, value));
    private double GetChamferB() => _document?.Settings.ChamferB ?? 0;
    private void SetChamferB(double value) => SetOption(s => s.ChamferB, (s, v) => s.ChamferB = v, Math.Max(0, value));
    private double GetChamferLength() => _document?.Settings.ChamferLength ?? 0;
    private void SetChamferLength(double value) => SetOption(s => s.ChamferLength, (s, v) => s.ChamferLength = v, Math.Max(0, value));
    private double GetChamferAngle() => _document?.Settings.ChamferAngle ?? 0;
    /// <summary>
    /// Unlike the other chamfer values, the angle is passed on unclamped, so negative angles reach
    /// SetOption as given.
    /// </summary>
    private void SetChamferAngle(double value) => SetOption(s => s.ChamferAngle, (s, v) => s.ChamferAngle = v, value);

    private int GetAttributeRequest() => _defaults.AttributeRequest ? 1 : 0;
    private void SetAttributeRequest(int value) => _defaults.AttributeRequest = value == 1;
    private int GetAttributeDialog() => _defaults.AttributeDialog ? 1 : 0;
    private void SetAttributeDialog(int value) => _defaults.AttributeDialog = value == 1;
    /// <summary>
    /// Packs the mode bits into the low bits and the lock-position flag into bit value 16; modes 3
    /// with lock set reads as 19.
    /// </summary>
    private int GetAttributeModes() => (int)_defaults.AttributeModes | (_defaults.AttributeLockPosition ? 16 : 0);
    private void SetAttributeModes(int value)
    {
        // Only the low four bits become modes and bit 16 becomes the lock flag; 19 gives modes 3
        // with lock on, and a bit such as 32 is dropped.
        _defaults.AttributeModes = (AttributeModes)(value & 0xf);
        _defaults.AttributeLockPosition = (value & 16) != 0;
    }

    /// <summary>
    /// Without a document this reports the numeric value of AttributeDisplay.Normal.
    /// </summary>
    private int GetAttributeDisplay() => (int)(_document?.Settings.AttributeDisplay ?? AttributeDisplay.Normal);
    private void SetAttributeDisplay(int value)
    {
        // An unchanged value returns early, so the document is not marked modified and no
        // regeneration runs for a no-op.
        if (_document == null || (int)_document.Settings.AttributeDisplay == value) return;
        _document.Settings.AttributeDisplay = (AttributeDisplay)value;
        _document.MarkModified();
        RegenAsync();
    }

    /// <summary>
    /// Reports 2.5 when no document is open; the setter stores any value and only marks the
    /// document modified, with no regeneration.
    /// </summary>
    private double GetTextSize() => _document?.Settings.TextSize ?? 2.5;
    private void SetTextSize(double value)
    {
        if (_document == null) return;
        _document.Settings.TextSize = value;
        _document.MarkModified();
    }

    /// <summary>
    /// The style name is wrapped in `cpk.iqh.BG()` on both sides, and `cpk.iqh.Bye()` stands in
    /// when no document is open.
    /// </summary>
    private string GetTextStyle() => cpk.iqh.BG() + (_document?.Settings.CurrentTextStyleName ?? cpk.iqh.Bye()) + cpk.iqh.BG();
    private string SetTextStyle(string value)
    {
        // Surrounding double quotes are stripped first, so quoted and unquoted input resolve the
        // same.
        var name = value.Trim('"');
        var style = _document?.TextStyles[name];
        // A null lookup, from either no document or an unknown name, returns a message that embeds
        // the requested name.
        if (style == null) return cpk.iqh.ByF() + name + cpk.iqh.atY();
        // The stored name is the one taken from the style collection, not the text as typed.
        _document!.Settings.CurrentTextStyleName = style.Name;
        _document.MarkModified();
        return null!;
    }

    /// <summary>
    /// The mapping is inverted: TextEditMultiple true reads as 0, and setting 0 enables it while
    /// any other value disables it.
    /// </summary>
    private int GetTextEditMode() => _defaults.TextEditMultiple ? 0 : 1;
    private void SetTextEditMode(int value) => _defaults.TextEditMultiple = value == 0;
    /// <summary>
    /// An empty InsertName is reported as `cpk.iqh.alq()`, and the setter stores empty when the
    /// unquoted input equals `cpk.iqh.eR()`.
    /// </summary>
    private string GetInsertName() => _defaults.InsertName.Length == 0 ? cpk.iqh.alq() : _defaults.InsertName;
    private string SetInsertName(string value)
    {
        _defaults.InsertName = value.Trim('"') == cpk.iqh.eR() ? string.Empty
            : value.Trim('"');
        return null!;
    }

    private string GetHatchName() => _defaults.HatchName;

    private string SetHatchName(string value)
    {
        // Upper-casing makes the comparisons and the HatchPatterns.Find lookup indifferent to
        // input case.
        var name = value.Trim('"').ToUpperInvariant();
        // A name is accepted if it equals `cpk.iqh.awc()` (custom type), `Byf()` or `BdT()`
        // (solid), or a known pattern; any accepted name also switches off the gradient.
        bool option = name == cpk.iqh.awc();
        bool solid = name == cpk.iqh.Byf() || name == cpk.iqh.BdT();
        if (!option && !solid && HatchPatterns.Find(name) == null) return cpk.iqh.ByG();
        _defaults.HatchName = name;
        _defaults.HatchType = option ? HatchPatternType.Custom : HatchPatternType.Predefined;
        _defaults.HatchSolid = solid;
        _defaults.HatchGradientActive = false;
        return null!;
    }

    private double GetHatchScale() => _defaults.HatchScale;
    private void SetHatchScale(double value) => _defaults.HatchScale = value;
    /// <summary>
    /// The angle is stored in radians and exposed in degrees, so setting 90 stores π/2 and reads
    /// back 90.
    /// </summary>
    private double GetHatchAngle() => _defaults.HatchAngle * 180 / Math.PI;
    private void SetHatchAngle(double value) => _defaults.HatchAngle = value * Math.PI / 180;
    private double GetHatchSpacing() => _defaults.HatchSpacing;
    private void SetHatchSpacing(double value) => _defaults.HatchSpacing = value;
    private int GetHatchDouble() => _defaults.HatchDouble ? 1 : 0;
    private void SetHatchDouble(int value) => _defaults.HatchDouble = value == 1;
    private int GetHatchAssociative() => _defaults.HatchAssociative ? 1 : 0;
    private void SetHatchAssociative(int value) => _defaults.HatchAssociative = value == 1;
    /// <summary>
    /// Outer is the fallback in both directions, so reading gives 1 for Outer and setting 7 stores
    /// Outer.
    /// </summary>
    private int GetHatchStyle() => _defaults.HatchStyle switch
    {
        HatchStyle.Normal => 0,
        HatchStyle.Ignore => 2,
        _ => 1,
    };
    private void SetHatchStyle(int value) => _defaults.HatchStyle = value switch
    {
        0 => HatchStyle.Normal,
        2 => HatchStyle.Ignore,
        _ => HatchStyle.Outer,
    };
    private int GetHatchIslandDetection() => _defaults.HatchIslandDetection ? 1 : 0;
    private void SetHatchIslandDetection(int value) => _defaults.HatchIslandDetection = value == 1;
    private int GetHatchRetainBoundary() => _defaults.HatchRetainBoundary ? 1 : 0;
    private void SetHatchRetainBoundary(int value) => _defaults.HatchRetainBoundary = value == 1;
    private int GetHatchSeparate() => _defaults.HatchSeparate ? 1 : 0;
    private void SetHatchSeparate(int value) => _defaults.HatchSeparate = value == 1;
    private int GetHatchDrawOrder() => (int)_defaults.HatchDrawOrder;
    private void SetHatchDrawOrder(int value) => _defaults.HatchDrawOrder = (HatchDrawOrder)value;
    private int GetHatchInheritSourceOrigin() => _defaults.HatchInheritSourceOrigin ? 1 : 0;
    private void SetHatchInheritSourceOrigin(int value) => _defaults.HatchInheritSourceOrigin = value == 1;
    private double GetHatchGapTolerance() => _defaults.HatchGapTolerance;
    /// <summary>
    /// Values are clamped to 0..5000, so 7000 becomes 5000 and -1 becomes 0.
    /// </summary>
    private void SetHatchGapTolerance(double value) => _defaults.HatchGapTolerance = Math.Clamp(value, 0, 5000);
    private string GetHatchTransparency() => _defaults.HatchTransparency;

    private string SetHatchTransparency(string value)
    {
        // Whitespace is trimmed before quotes. Empty input, `eR()` or `Byg()` (case-insensitive)
        // resets the value to `eR()`, and anything else must pass PropertyEdits.TryTransparency,
        // whose normalized output is stored.
        var decoded = value.Trim().Trim('"');
        if (decoded is "" || decoded == cpk.iqh.eR()
            || decoded.Equals(cpk.iqh.Byg(), StringComparison.OrdinalIgnoreCase))
        {
            _defaults.HatchTransparency = cpk.iqh.eR();
            return null!;
        }

        if (!PropertyEdits.TryTransparency(decoded, out var transparency)) return cpk.iqh.ByH();
        _defaults.HatchTransparency = transparency;
        return null!;
    }

    private string GetHatchColor() => _defaults.HatchColor;

    private string SetHatchColor(string value)
    {
        CadColor colour = default;
        var number = value.Trim().Trim('"');
        if (number is "" || number == cpk.iqh.eR())
        {
            _defaults.HatchColor = cpk.iqh.eR();
            return null!;
        }
        if (!PropertyEdits.TryParseColor(number, out colour)) return cpk.iqh.Byh();

        // The colour is stored in a normalized text form: ByLayer becomes `CB()`, ByBlock becomes
        // `Cb()`, a true colour uses its Rgb text, and an index is formatted with the invariant
        // culture so the text does not depend on locale.
        _defaults.HatchColor = colour.IsByLayer ? cpk.iqh.CB()
            : colour.IsByBlock ? cpk.iqh.Cb()
            : colour.Method == ColorMethod.TrueColor ? colour.Rgb.ToString()
            : colour.Index.ToString(CultureInfo.InvariantCulture);
        return null!;
    }

    private string GetHatchBackground() => _defaults.HatchBackground;

    private string SetHatchBackground(string value)
    {
        var number = value.Trim().Trim('"');
        // Empty input or `eR()` is accepted without parsing; anything else must yield a value from
        // HatchEditing.BackgroundOf.
        if (number is not "" && number != cpk.iqh.eR() && !HatchEditing.BackgroundOf(number).HasValue)
            return cpk.iqh.ByI();
        // The store goes through HatchEditing.Remember with a change carrying only Background,
        // passing the trimmed text rather than a parsed value.
        HatchEditing.Remember(_defaults, new HatchChange { Background = number });
        return null!;
    }

    private string GetHatchLayer() => _defaults.HatchLayer;

    private string SetHatchLayer(string value)
    {
        var requested = value.Trim().Trim('"');
        if (requested is "" || requested == cpk.iqh.eR())
        {
            _defaults.HatchLayer = cpk.iqh.eR();
            return null!;
        }
        // Without a document the lookup yields null, so any name other than empty or `eR()` is
        // rejected with a message that embeds it; on success the collection's own layer name is
        // stored.
        var layer = _document?.Layers[requested];
        if (layer is null) return cpk.iqh.Byi() + requested + cpk.iqh.ByJ();
        _defaults.HatchLayer = layer.Name;
        return null!;
    }

    private int GetHatchDialogMode() => _defaults.HatchDialogMode;
    private void SetHatchDialogMode(int value) => _defaults.HatchDialogMode = value;
    private int GetHatchQuickPreview() => _defaults.HatchQuickPreview ? 1 : 0;
    private void SetHatchQuickPreview(int value)
    {
        // Both the preview flag and its timeout call RestartHatchLivePreview right after storing
        // the new value.
        _defaults.HatchQuickPreview = value == 1;
        RestartHatchLivePreview();
    }
    private int GetHatchQuickPreviewTimeout() => _defaults.HatchQuickPreviewTimeout;
    private void SetHatchQuickPreviewTimeout(int value)
    {
        _defaults.HatchQuickPreviewTimeout = value;
        RestartHatchLivePreview();
    }
    private int GetPickStyle() => _defaults.PickStyle;
    private void SetPickStyle(int value) => _defaults.PickStyle = value;
    /// <summary>
    /// When no document is open, the comparison `null != false` is true, so this reports 1.
    /// </summary>
    private int GetTransparencyDisplay() => _document?.Settings.TransparencyDisplay != false ? 1 : 0;
    private void SetTransparencyDisplayOption(int value) => SetTransparencyDisplay(value == 1);

    private void OnCommandLineToggle(object? sender, EventArgs e) => ToggleCommandLine();

    /// <summary>
    /// Only the text is compared against `fvJ`; the selection half of the tuple is ignored.
    /// </summary>
    private bool AcceptMatch((string Text, IReadOnlyList<Entity> Selection) t)
        => t.Text == fvJ;

    private Task<WindowColor?> PickWindowColorAsync(WindowColor initial)
        => new SelectColorWindow(initial).ShowDialog<WindowColor?>(this);

    private void OnRunFirstCommandClick(object? sender, RoutedEventArgs e) => RunCommand(cpk.iqh.Byj());
    private void OnRunSecondCommandClick(object? sender, RoutedEventArgs e) => RunCommand(cpk.iqh.ByK());

    private void StartNewDrawing() => NewDrawingAsync(cpk.iqh.Bpp());
    private void StartFromTemplate() => NewFromTemplateAsync(null, null);
    // OpenAccount: one copy, in MainWindow.StaticTables.cs.
    private void StartOpen() => _ = OpenFileAsync();
    private void StartBrowse() => OnBrowseClick(null, new RoutedEventArgs());
    private void ReopenStartPage() => ShowStartPage(true);
    private void RunFirstStartCommand() => RunCommand(cpk.iqh.aYq());
    private void RunSecondStartCommand() => RunCommand(cpk.iqh.aYn());
    private void SetPanelState(bool value) => ApplyPanelState(value);

    private void OnGallebexBrowserClosed(object? sender, EventArgs e) => gallebexBrowserWindow = null!;
    private void OnPointerActivity(object? sender, PointerEventArgs e) => RefreshHover();
    private void OnLayoutChanged(object? sender, EventArgs e) => RefreshLayout();
    private void ScrollHistoryToEnd() => GBJ.ScrollToEnd();
    private void OnHistoryWindowClosed(object? sender, EventArgs e) => HistoryWindow = null;

    private void OnHistoryLineUse(object? sender, RoutedEventArgs e)
    {
        // The history line's text is captured before the history collapses and the input is
        // cleared, then placed into `fzs` and focused.
        var text = GBO.Text ?? string.Empty;
        SetHistoryExpanded(false);
        SetInputText(string.Empty, false);
        fzs.Text = text;
        fzs.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }

    private void ToggleCommandLineDocking() => SetCommandLineDocked(!IsCommandLineDocked, true);

    private void ToggleCommandLineMode()
    {
        _commandLineCompact = !_commandLineCompact;
        UpdateCommandLineMode();
    }

    private void ToggleHistoryExpanded() => SetHistoryExpanded(!HistoryExpanded);

    private Task<Vector3d?> PickSurveyPointAsync(string prompt)
    {
        // `_document` is read once into a local so the null check and the filter use the same
        // instance; with no document any point may be picked.
        var doc = _document;
        return PickPointAsync(prompt, doc != null ? GeoPickFilters.SurveyVertices(doc) : PickFilters.Any, false);
    }

    private void PreviousDivision() => ShowPreviousDivision();
    private void NextDivision() => ShowNextDivision();

    private void SetDivisionLabelsHidden(bool hidden)
    {
        // All division helpers below are no-ops when no division session exists.
        if (_divisionSession is not { } session) return;
        session.HideLabels = hidden;
        RefreshDivisionView();
    }

    private void LockDivisionVertices(bool locked)
    {
        // Also requires an active Adjust state, whose FixedPoints are passed to LockAll.
        if (_divisionSession?.Adjust is not { } adjust) return;
        adjust.Adjuster.LockAll(locked, adjust.FixedPoints);
        RefreshDivisionView();
    }

    private void LeaveDivisionEdit() => SetDivisionEdit(false);

    private void UseDivisionTool(DivisionTool tool) => _ = StartDivisionAsync(tool);

    /// <summary>
    /// Names are sorted case-insensitively, and an empty list is returned without a document.
    /// </summary>
    private List<string> SurveyPointNames() => _document is { } doc
        ? PointSurvey.Points(doc).Select(p => p.Item2.Name).Order(StringComparer.OrdinalIgnoreCase).ToList()
        : [];

    private List<string> GlebaNames()
    {
        if (_document is not { } doc) return [];
        // Merges names from GeoGlebas with those of division records whose VirtualMatrix result is
        // a GeoGleba. Blank names are dropped, and case-insensitive duplicates keep their first
        // occurrence in order.
        return GeoGlebas.All(doc).SelectMany(g => new[] { g.Name })
            .Concat(GeoDivision.All(doc).Select(record => GeoDivision.VirtualMatrix(doc, record)).OfType<GeoGleba>().SelectMany(g => new[] { g.Name }))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private void SetDivisionBefore(bool before)
    {
        // An unchanged value returns early, so the before/after view is not re-shown.
        if (_divisionSession is not { } session || session.Before == before) return;
        session.Before = before;
        ShowDivisionBeforeAfter(before);
        RefreshDivisionView();
    }

    private void SelectDivisionCriterion(int index)
    {
        if (_divisionSession is not { } session) return;
        session.Selected = index;
        RefreshDivisionView();
    }

    private void OnDragTimerTick(object? sender, EventArgs e)
    {
        // Stopping the timer on every tick makes it fire once per start. The pending drag is
        // consumed only while a drag is active; otherwise `_pendingDivisionDrag` stays set.
        _divisionDragTimer.Stop();
        if (_pendingDivisionDrag is { } b && _divisionSession?.Dragging is not null)
        {
            _pendingDivisionDrag = null;
            MoveDivisionDrag(b.Item2, false);
        }
    }

    private void OnAutosaveTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped before CheckAutoSave, so each start yields one check.
        _autoSaveTimer?.Stop();
        CheckAutoSave();
    }

    private Document? CurrentDocument() => _document;

    private Task SubmitCommandOneAsync()
    {
        // Submission happens synchronously; the completed task is returned only so the method fits
        // an async signature.
        _processor.Submit(cpk.iqh.TT());
        return Task.CompletedTask;
    }

    private Task SubmitCommandTwoAsync()
    {
        _processor.Submit(cpk.iqh.aNT());
        return Task.CompletedTask;
    }

    private Task SubmitCommandThreeAsync()
    {
        _processor.Submit(cpk.iqh.BVQ());
        return Task.CompletedTask;
    }

    private Task SubmitCommandFourAsync()
    {
        _processor.Submit(cpk.iqh.Byk());
        return Task.CompletedTask;
    }

    private void SubmitCommandFive() => _processor.Submit(cpk.iqh.ByL());

    private Task ReopenAsync()
    {
        // The tab comes from the documents panel, or DocKind.Memorial if there is none, and is
        // recorded before submitting so the command sees it; the overload below takes the tab
        // explicitly.
        _documentsTab = _documentsPanel?.Tab ?? DocKind.Memorial;
        _processor.Submit(cpk.iqh.BOJ());
        return Task.CompletedTask;
    }

    private Task SubmitCommandSixAsync()
    {
        _processor.Submit(cpk.iqh.BOk());
        return Task.CompletedTask;
    }

    private Task ReopenAsync(DocKind tab)
    {
        _documentsTab = tab;
        _processor.Submit(cpk.iqh.BOJ());
        return Task.CompletedTask;
    }

    private void WriteGeoProperties(Transaction transaction, IReadOnlyList<(string, string)> values)
    {
        if (_editor is not { } editor) return;
        // The second element of each pair is trimmed before writing, two trailing arguments are
        // passed as null, and only the second item of the result is used, writing each returned
        // message to the command line.
        var messages = GeoPropertyData.Write(editor, transaction, values.Select(v => (v.Item1, v.Item2.Trim())), null, null).Item2;
        foreach (var message in messages)
            WriteLine(message);
    }
}
