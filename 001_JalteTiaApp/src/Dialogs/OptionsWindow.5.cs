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
  private Control BuildBatteryPage()
  {
    var benchmarkTester = E(cpk.iqh.CfJ());
    benchmarkTester.Margin = new Thickness(0, 4, 0, 0);
    // Both sliders get the same fixed width so the two rows line up.
    GTZ.Width = Gtb.Width = 270;
    return A(
      new Control[]
      {
        a(cpk.iqh.Cfj(), new Control[] { GTw, GTX, GTx, a(Gts), GTY, benchmarkTester, A(cpk.iqh.CfK(), new Control[] { GTy }) }),
        a(cpk.iqh.Cfk(), new Control[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { GTz, GTZ } } }),
        a(cpk.iqh.CfL(), new Control[] { A(cpk.iqh.Cfl(), false), A(cpk.iqh.CfM(), true), A(cpk.iqh.Cfm(), true), A(cpk.iqh.CfN(), false) }),
        a(cpk.iqh.Cfn(), new Control[]
        {
          A(cpk.iqh.CfO(), new Control[] { Gtc }), A(cpk.iqh.Cfo(), new Control[] { Gtd }), A(cpk.iqh.CfP(), new Control[] { GtD }),
          GtT, a(cpk.iqh.Cfp())
        }),
      },
      new Control[]
      {
        a(cpk.iqh.CfQ(), new Control[] { GtA, A(cpk.iqh.Cfq(), true), Gta, A(cpk.iqh.CfR(), new Control[] { A(GtS, cpk.iqh.Bgu()) }) }),
        a(cpk.iqh.Cfr(), new Control[] { a(cpk.iqh.aAT(), true), a(cpk.iqh.CfS(), false) }),
        a(cpk.iqh.Cfs(), new Control[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { GtC, Gtb } } }),
        a(cpk.iqh.CfT(), new Control[] { A(cpk.iqh.Cft(), new Control[] { GtB }), a(cpk.iqh.CfU()) }),
        B(cpk.iqh.Cfu()),
        B(cpk.iqh.CfV()),
      });
  }
  private Control BuildAppearancePage()
  {
    GtE.Width = Gtj.Width = 270;
    GtH.MinWidth = 300;
    ToolTip.SetTip(GtN, cpk.iqh.Cfv());
    ToolTip.SetTip(Gtm, cpk.iqh.CfW());
    // Index 251 with the box disabled shows a fixed swatch that cannot be edited here.
    var layerOff = new AciColorBox(cpk.iqh.Cfw()) { Index = 251, IsEnabled = false };
    return A(
      new Control[]
      {
        a(cpk.iqh.CfX(), new Control[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { Gte, GtE } } }),
        a(cpk.iqh.Cfx(), new Control[]
        {
          GtF, Gtf, A(cpk.iqh.CfY(), true), A(cpk.iqh.Cfy(), false), GtG, a(A(cpk.iqh.CfZ(), true)), a(Gtg),
          C(cpk.iqh.Cfz()), GtH, A(b(cpk.iqh.CGA()), cpk.iqh.CGa(), false), C(cpk.iqh.CGB()), Gtr
        }),
        a(cpk.iqh.CGb(), new Control[] { B(cpk.iqh.CGC()) }),
        a(cpk.iqh.CGc(), new Control[] { A(cpk.iqh.CGD(), new Control[] { GtN }), A(cpk.iqh.CGd(), new Control[] { GtO }) }),
      },
      new Control[]
      {
        a(cpk.iqh.CGE(), new Control[] { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Children = { GtK, Gtj } } }),
        a(cpk.iqh.CGe(), new Control[]
        {
          C(cpk.iqh.CGF()),
          a(A(cpk.iqh.CGf(), new Control[] { Gtk })), a(A(cpk.iqh.CGG(), new Control[] { GtL })),
          a(A(cpk.iqh.CGg(), new Control[] { Gtl })), a(A(cpk.iqh.CGH(), new Control[] { layerOff })),
          GtJ,
          a(A(cpk.iqh.CGh(), false)), a(A(cpk.iqh.CGI(), true)), a(A(cpk.iqh.CGi(), true)),
          a(A(cpk.iqh.CGJ(), true)), a(A(cpk.iqh.CGj(), true)), a(A(cpk.iqh.CGK(), false)),
          A(GtM, cpk.iqh.CGk(), true)
        }),
        a(cpk.iqh.Bmc(), new Control[]
        {
          C(cpk.iqh.CGL()), a(Gth), a(GtI), a(Gtt), a(GtU), a(cpk.iqh.CGl()), Gti, A(cpk.iqh.CGM(), true)
        }),
        a(cpk.iqh.CGm(), new Control[]
        {
          C(cpk.iqh.CGN()), a(Gtp),
          a(A(cpk.iqh.CGn(), new Control[] { A(GtQ, cpk.iqh.BgZ()) })),
          a(A(cpk.iqh.CGO(), new Control[] { A(Gtq, cpk.iqh.Bgz()) })),
          a(A(cpk.iqh.CGo(), new Control[] { GtR })),
          C(cpk.iqh.CGP()),
          a(A(cpk.iqh.CGp(), new Control[] { Gtm }))
        }),
      });
  }
  private Control BuildRegistryPage()
  {
    var testButton = new Button { Content = cpk.iqh.bvA(), IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch };
    ToolTip.SetTip(testButton, cpk.iqh.CGQ());
    Gtv.Height = 370;
    var right = new StackPanel { Spacing = 10, Width = 150, Margin = new Thickness(18, 0, 0, 0),
      Children =
      {
        A(cpk.iqh.CGq(), cpk.iqh.CcG(), R), A(cpk.iqh.CGR(), cpk.iqh.CGr(), s), A(cpk.iqh.CGS(), cpk.iqh.Bfx(), T),
        A(cpk.iqh.CGs(), cpk.iqh.aqf(), t), A(cpk.iqh.CGT(), cpk.iqh.aQL(), U), A(cpk.iqh.CGt(), cpk.iqh.pT(), r),
        A(cpk.iqh.CGU(), cpk.iqh.pU(), S), testButton
      } };
    Grid.SetColumn(right, 1);
    var page = new Grid { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.RS()),
      Children = { Gtv, right } };
    // The management buttons are usable only when a profile list exists.
    right.IsEnabled = GSM.Profiles != null;
    return
      A(new Control[] { new TextBlock { Text = cpk.iqh.CGu() }, page,
        A(cpk.iqh.CGV(), new Control[] { GtW }), Gtw, a(cpk.iqh.CGv()) });
  }

  /// <summary>
  /// Subscribes handlers without removing earlier ones, so calling this more than once makes each
  /// event fire its handler repeatedly.
  /// </summary>
  private void Update()
  {
    GSV.PropertyChanged += a;
    GSv.PropertyChanged += B;
    // The four size sliders share one handler, so any of them redraws all previews.
    foreach (var slider in new[] { GTZ, Gtb, GtE, Gtj })
      slider.PropertyChanged += b;
    GSr.Changed += A;
    GSq.Changed += a;
    GTy.Changed += B;
    GSw.IsCheckedChanged += l;
    Gtk.SelectionChanged += a;
  }

  private void BackupReset()
  {
    // Skipped while GSn is set, so previews are not rebuilt from half-applied values.
    if (GSn) return;
    // When no paper colour is set, the theme's resource is preferred over the effective value so
    // the previews follow the active light or dark variant; if the lookup fails or is not a Color,
    // the effective value is used.
    var background = GSq.Value is null
      ? Application.Current is { } app && app.TryFindResource(cpk.iqh.BAL(), app.ActualThemeVariant, out var paper) && paper is Color fromTheme ? fromTheme : GSq.Effective
      : GSq.Effective;
    // Rec. 601 luma weights; a sum under 128 counts the background as dark, so the default
    // contrast colour flips to white. Example: mid-grey (100,100,100) gives 100, so dark.
    var dark = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B < 128;
    var contrast = GSr.Value is not null ? GSr.Effective : dark ? Colors.White : Colors.Black;
    foreach (var box in new[] { GSW, GTz, GtC, Gte, GtK })
      box.Background = new SolidColorBrush(background);
    var cur = GSW.Width; var curH = GSW.Height;
    // Rounded size values of 100 or more draw the crosshair to the preview box's larger side;
    // below that it is scaled by the value over GUa. Example: box 120×80, value 50, GUa 100 gives
    // 120 × 50 / 100 = 60 each way from the centre.
    var ext = (int)Math.Round(GSV.Value) >= 100 ? Math.Max(cur, curH) : Math.Max(cur, curH) * GSV.Value / GUa;
    // When checked, the horizontal arm is drawn red and the vertical green instead of the contrast
    // colour.
    var outlined = (GSw.IsChecked == true);
    var view = new Canvas { Width = cur, Height = curH };
    view.Children.Add(new Line { StartPoint = new Point(cur / 2 - ext, curH / 2), EndPoint = new Point(cur / 2 + ext, curH / 2), Stroke = new SolidColorBrush(outlined ? Color.FromRgb(230, 60, 60) : contrast), StrokeThickness = 1 });
    view.Children.Add(new Line { StartPoint = new Point(cur / 2, curH / 2 - ext), EndPoint = new Point(cur / 2, curH / 2 + ext), Stroke = new SolidColorBrush(outlined ? Color.FromRgb(60, 200, 90) : contrast), StrokeThickness = 1 });
    GSW.Child = view;
    // Only this preview takes its stroke from GTy, with a 2-pixel line; the others use the
    // contrast colour.
    GTz.Child = Target(GTZ.Value, new SolidColorBrush(GTy.Effective), null, 2);
    GtC.Child = Target(Gtb.Value, new SolidColorBrush(contrast), null, 1);
    Gte.Child = Target(GtE.Value, new SolidColorBrush(contrast), null, 1);
    var dim = JalteTia.Core.Colors.AciPalette.ToRgb(Gtk.Index);
    // The marker preview is filled, not stroked, with the ACI palette colour chosen in Gtk.
    GtK.Child = Target(Gtj.Value, null, new SolidColorBrush(Color.FromRgb(dim.R, dim.G, dim.B)), 0);
  }

  /// <summary>
  /// Builds a 48×48 canvas with a centred square whose side is twice size, clamped to 1..46 so a
  /// zero or negative size still shows a pixel and large sizes stay inside the canvas. Example:
  /// size 10 gives a 20-wide square at left 14.
  /// </summary>
  private static Canvas Target(double size, IBrush? stroke, IBrush? fill, double thickness)
  {
    var canvas = new Canvas { Width = 48, Height = 48 };
    var shape = new Rectangle { Width = Math.Min(Math.Max(size * 2, 1), 46), Height = Math.Min(Math.Max(size * 2, 1), 46), Stroke = stroke, Fill = fill, StrokeThickness = thickness };
    Canvas.SetLeft(shape, 24 - shape.Width / 2); Canvas.SetTop(shape, 24 - shape.Height / 2);
    canvas.Children.Add(shape);
    return canvas;
  }
}
