/*
 * Builds three option pages for the window and draws small live previews for them. The two paired
 * pages put preview2 to preview5 beside four size sliders in horizontal rows. BackupReset repaints
 * those boxes and preview1 from the current slider, colour and checkbox values, and uses Target
 * for the square markers. Update attaches handlers to the change events of these same controls.
 * The profile page sets a list beside a column of profile buttons, which is enabled only when the
 * host has a profile collection.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
  /// <summary>
  /// Lays the controls out in two columns through Paired. Each Group gets its children as an array,
  /// in display order.
  /// </summary>
  private Control BuildBatteryPage()
  {
    // The utility control is built first so it can get a 4-pixel top margin before it goes into
    // the first group.
    var benchmarkTester = Utility(cpk.iqh.CfJ());
    benchmarkTester.Margin = new Thickness(0, 4, 0, 0);
    // Both sliders are fixed at 270 wide to sit in a row beside their boxes: preview2 goes with
    // _autoSnapSizeSlider and preview3 with _apertureSlider. BackupReset redraws both boxes.
    _autoSnapSizeSlider.Width = _apertureSlider.Width = 270;
    return Paired(
      new Control[]
      {
        Group(cpk.iqh.Cfj(), new Control[] { _descriptiveFeatureLines, _descriptiveFeatureLineSlopeTicks, _descriptiveFeatureLineShots, Nested(_showFileTabs), _descriptiveBracketPointNumber, benchmarkTester, Detail(cpk.iqh.CfK(), new Control[] { _autoSnapColor }) }),
        Group(cpk.iqh.Cfk(), new Control[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { preview2, _autoSnapSizeSlider } } }),
        Group(cpk.iqh.CfL(), new Control[] { Option(cpk.iqh.Cfl(), false), Option(cpk.iqh.CfM(), true), Option(cpk.iqh.Cfm(), true), Option(cpk.iqh.CfN(), false) }),
        Group(cpk.iqh.Cfn(), new Control[]
        {
          Detail(cpk.iqh.CfO(), new Control[] { _gridSpacingX }), Detail(cpk.iqh.Cfo(), new Control[] { _gridMajorLines }), Detail(cpk.iqh.CfP(), new Control[] { _gridSpacingY }),
          _showLayoutTabs, Note(cpk.iqh.Cfp())
        }),
      },
      new Control[]
      {
        Group(cpk.iqh.CfQ(), new Control[] { _autoSnapMarker, Option(cpk.iqh.Cfq(), true), _autoSnapTooltip, Detail(cpk.iqh.CfR(), new Control[] { Aligned(_previewColor, cpk.iqh.Bgu()) }) }),
        Group(cpk.iqh.Cfr(), new Control[] { Option(cpk.iqh.aAT(), true), Option(cpk.iqh.CfS(), false) }),
        Group(cpk.iqh.Cfs(), new Control[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { preview3, _apertureSlider } } }),
        Group(cpk.iqh.CfT(), new Control[] { Detail(cpk.iqh.Cft(), new Control[] { _autoSnapMode }), Note(cpk.iqh.CfU()) }),
        Utility(cpk.iqh.Cfu()),
        Utility(cpk.iqh.CfV()),
      });
  }
  /// <summary>
  /// Builds the second paired page. It pairs preview4 with _gripSizeSlider and preview5 with
  /// _pickboxSlider, and both sliders are fixed at 270 wide.
  /// </summary>
  private Control BuildAppearancePage()
  {
    _gripSizeSlider.Width = _pickboxSlider.Width = 270;
    _selectionMode.MinWidth = 300;
    // The tooltips are set on the fields before they are placed inside the Detail rows further
    // down.
    ToolTip.SetTip(_cursorStyle, cpk.iqh.Cfv());
    ToolTip.SetTip(_cursorSize, cpk.iqh.CfW());
    // A local colour box fixed at palette index 251 and disabled, so it shows a colour that cannot
    // be changed here.
    var layerOff = new AciColorBox(cpk.iqh.Cfw()) { Index = 251, IsEnabled = false };
    return Paired(
      new Control[]
      {
        Group(cpk.iqh.CfX(), new Control[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { preview4, _gripSizeSlider } } }),
        Group(cpk.iqh.Cfx(), new Control[]
        {
          _showGrips, _gripsInBlocks, Option(cpk.iqh.CfY(), true), Option(cpk.iqh.Cfy(), false), _gripTips, Nested(Option(cpk.iqh.CfZ(), true)), Nested(_hoverHighlight),
          Caption(cpk.iqh.Cfz()), _selectionMode, Aligned(DisabledValue(cpk.iqh.CGA()), cpk.iqh.CGa(), false), Caption(cpk.iqh.CGB()), _highlightColor
        }),
        Group(cpk.iqh.CGb(), new Control[] { Utility(cpk.iqh.CGC()) }),
        Group(cpk.iqh.CGc(), new Control[] { Detail(cpk.iqh.CGD(), new Control[] { _cursorStyle }), Detail(cpk.iqh.CGd(), new Control[] { _autosaveMinutes }) }),
      },
      new Control[]
      {
        Group(cpk.iqh.CGE(), new Control[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { preview5, _pickboxSlider } } }),
        Group(cpk.iqh.CGe(), new Control[]
        {
          Caption(cpk.iqh.CGF()),
          Nested(Detail(cpk.iqh.CGf(), new Control[] { _gripColor })), Nested(Detail(cpk.iqh.CGG(), new Control[] { _hoverGripColor })),
          Nested(Detail(cpk.iqh.CGg(), new Control[] { _selectedGripColor })), Nested(Detail(cpk.iqh.CGH(), new Control[] { layerOff })),
          _implicitWindowing,
          Nested(Option(cpk.iqh.CGh(), false)), Nested(Option(cpk.iqh.CGI(), true)), Nested(Option(cpk.iqh.CGi(), true)),
          Nested(Option(cpk.iqh.CGJ(), true)), Nested(Option(cpk.iqh.CGj(), true)), Nested(Option(cpk.iqh.CGK(), false)),
          Aligned(_crosshairSize, cpk.iqh.CGk(), true)
        }),
        Group(cpk.iqh.Bmc(), new Control[]
        {
          Caption(cpk.iqh.CGL()), Nested(_pickFirst), Nested(_pickAdd), Nested(_showScrollBars), Nested(_showStatusBar), Note(cpk.iqh.CGl()), _pickDrag, Option(cpk.iqh.CGM(), true)
        }),
        Group(cpk.iqh.CGm(), new Control[]
        {
          Caption(cpk.iqh.CGN()), Nested(_autosaveEnabled),
          Nested(Detail(cpk.iqh.CGn(), new Control[] { Aligned(_selectionWindowColor, cpk.iqh.BgZ()) })),
          Nested(Detail(cpk.iqh.CGO(), new Control[] { Aligned(_selectionCrossingColor, cpk.iqh.Bgz()) })),
          Nested(Detail(cpk.iqh.CGo(), new Control[] { _selectionOpacity })),
          Caption(cpk.iqh.CGP()),
          Nested(Detail(cpk.iqh.CGp(), new Control[] { _cursorSize }))
        }),
      });
  }
  /// <summary>
  /// Builds the profile page. A two-column grid holds _bblList and a 150-wide button column, and
  /// SectionPages wraps it with a heading, the filter row, the status and a note.
  /// </summary>
  private Control BuildRegistryPage()
  {
    var testButton = new Button { Content = cpk.iqh.bvA(), IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch };
    ToolTip.SetTip(testButton, cpk.iqh.CGQ());
    _bblList.Height = 370;
    var right = new StackPanel { Spacing = 10, Width = 150, Margin = new Thickness(18, 0, 0, 0),
      Children =
      {
        ProfileButton(cpk.iqh.CGq(), cpk.iqh.CcG(), ProfileSetCurrent_Click), ProfileButton(cpk.iqh.CGR(), cpk.iqh.CGr(), ProfileCreate_Click), ProfileButton(cpk.iqh.CGS(), cpk.iqh.Bfx(), ProfileRename_Click),
        ProfileButton(cpk.iqh.CGs(), cpk.iqh.aqf(), ProfileDelete_Click), ProfileButton(cpk.iqh.CGT(), cpk.iqh.aQL(), ProfileCopy_Click), ProfileButton(cpk.iqh.CGt(), cpk.iqh.pT(), ProfileExport_Click),
        ProfileButton(cpk.iqh.CGU(), cpk.iqh.pU(), ProfileImport_Click), testButton
      } };
    // Without column 1 the button column would share the grid's first column with the list and
    // overlap it.
    Grid.SetColumn(right, 1);
    var page = new Grid { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.RS()),
      Children = { _bblList, right } };
    // The whole button column, every profile action included, is disabled when the host has no
    // profile collection, so none of those click handlers can be reached from here.
    right.IsEnabled = _host.Profiles != null;
    return
      SectionPages(new Control[] { new TextBlock { Text = cpk.iqh.CGu() }, page,
        Detail(cpk.iqh.CGV(), new Control[] { _bblFilter }), _bblStatus, Note(cpk.iqh.CGv()) });
  }

  /// <summary>
  /// Subscribes handlers to the value, colour and checkbox changes of the preview inputs. Each call
  /// adds another subscription, so it must run only once per window or each change fires the
  /// handlers repeatedly.
  /// </summary>
  private void Update()
  {
    _qualitySlider.PropertyChanged += PreviewSlider_PropertyChanged;
    _qualityValue.PropertyChanged += PreviewValue_PropertyChanged;
    foreach (var slider in new[] { _autoSnapSizeSlider, _apertureSlider, _gripSizeSlider, _pickboxSlider })
      slider.PropertyChanged += PreviewSize_PropertyChanged;
    _plotWhite.Changed += Preview_Changed;
    _paperColors.Changed += Preview_Changed;
    _autoSnapColor.Changed += Preview_Changed;
    _tintXyz.IsCheckedChanged += Preview_Changed;
    _gripColor.SelectionChanged += Preview_Changed;
  }

  /// <summary>
  /// Repaints all five preview boxes. The background comes from _paperColors when it holds a value.
  /// Otherwise it comes from the theme resource for the current theme variant if that resolves to a
  /// Color, or else from _paperColors.Effective.
  /// </summary>
  private void BackupReset()
  {
    // Skipped while suppressSelection is set, so previews are not rebuilt from half-applied values.
    if (suppressSelection) return;
    var background = _paperColors.Value is null
      ? Application.Current is { } app && app.TryFindResource(cpk.iqh.BAL(), app.ActualThemeVariant, out var paper) && paper is Color fromTheme ? fromTheme : _paperColors.Effective
      : _paperColors.Effective;
    // Uses weighted luma with the 0.299, 0.587 and 0.114 weights, and any result below 128 counts
    // as dark. Example: a background of (40, 40, 200) gives 11.96 + 23.48 + 22.8 = 58.24. That is
    // dark, so contrast becomes white unless _plotWhite holds its own value.
    var dark = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B < 128;
    var contrast = _plotWhite.Value is not null ? _plotWhite.Effective : dark ? Colors.White : Colors.Black;
    foreach (var box in new[] { preview1, preview2, preview3, preview4, preview5 })
      box.Background = new SolidColorBrush(background);
    var cur = preview1.Width; var curH = preview1.Height;
    // Rounded size values of 100 or more draw the crosshair to the preview box's larger side;
    // below that it is scaled by the value over RowFieldWidth. Example: box 120×80, value 50, RowFieldWidth 100 gives
    // 120 × 50 / 100 = 60 each way from the centre.
    var ext = (int)Math.Round(_qualitySlider.Value) >= 100 ? Math.Max(cur, curH) : Math.Max(cur, curH) * _qualitySlider.Value / RowFieldWidth;
    // When _tintXyz is checked, the horizontal arm is drawn red and the vertical arm green instead
    // of in the contrast colour.
    var outlined = (_tintXyz.IsChecked == true);
    // Both arms cross at the centre of a canvas the size of preview1, and each reaches ext on
    // either side of it.
    var view = new Canvas { Width = cur, Height = curH };
    view.Children.Add(new Line { StartPoint = new Point(cur / 2 - ext, curH / 2), EndPoint = new Point(cur / 2 + ext, curH / 2), Stroke = new SolidColorBrush(outlined ? Color.FromRgb(230, 60, 60) : contrast), StrokeThickness = 1 });
    view.Children.Add(new Line { StartPoint = new Point(cur / 2, curH / 2 - ext), EndPoint = new Point(cur / 2, curH / 2 + ext), Stroke = new SolidColorBrush(outlined ? Color.FromRgb(60, 200, 90) : contrast), StrokeThickness = 1 });
    preview1.Child = view;
    // Only this preview takes its stroke from _autoSnapColor, with a 2-pixel line; the others use the
    // contrast colour.
    preview2.Child = Target(_autoSnapSizeSlider.Value, new SolidColorBrush(_autoSnapColor.Effective), null, 2);
    preview3.Child = Target(_apertureSlider.Value, new SolidColorBrush(contrast), null, 1);
    preview4.Child = Target(_gripSizeSlider.Value, new SolidColorBrush(contrast), null, 1);
    // The ACI index chosen in _gripColor is turned into RGB components here, because Color.FromRgb
    // needs them.
    var dim = JalteTia.Core.Colors.AciPalette.ToRgb(_gripColor.Index);
    // The marker preview is filled, not stroked, with the ACI palette colour chosen in _gripColor.
    preview5.Child = Target(_pickboxSlider.Value, null, new SolidColorBrush(Color.FromRgb(dim.R, dim.G, dim.B)), 0);
  }

  /// <summary>
  /// Draws a square marker centred in a 48×48 canvas. Its side is twice size, clamped between 1 and
  /// 46, so it never disappears and keeps at least a 1-pixel margin. Example: size 5 gives a 10×10
  /// square at left and top 19. Size 30 would give 60, cut to 46 at position 1. Size 0 or below
  /// gives 1.
  /// </summary>
  private static Canvas Target(double size, IBrush? stroke, IBrush? fill, double thickness)
  {
    var canvas = new Canvas { Width = 48, Height = 48 };
    // Either stroke or fill may be null, and callers that fill pass a thickness of 0 so no outline
    // is drawn.
    var shape = new Rectangle { Width = Math.Min(Math.Max(size * 2, 1), 46), Height = Math.Min(Math.Max(size * 2, 1), 46), Stroke = stroke, Fill = fill, StrokeThickness = thickness };
    // Positions are computed from the already clamped width, so a clamped square stays centred on
    // the point (24, 24).
    Canvas.SetLeft(shape, 24 - shape.Width / 2); Canvas.SetTop(shape, 24 - shape.Height / 2);
    canvas.Children.Add(shape);
    return canvas;
  }
}
