/*
 * A modal dialog for editing per-element drawing colours on a private copy of a WindowColorScheme,
 * with a live preview. Picking a context in the first list rebuilds the element list. Picking an
 * element loads its stored colour into the colour box. Editing that box writes the colour back
 * into the copy, and every change redraws the preview. OK closes the dialog with another clone as
 * its result, and Cancel closes it with null.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Core.Colors;
using JalteTia.App.Controls;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs {
/// <summary>
/// 図面要素別の色設定。実行時の変更は呼び出し側が明示的に反映するまで
/// 作業用 <see cref="WindowColorScheme"/> にだけ存在する。
/// </summary>
public sealed class DrawingColorsWindow : UmbrellaWindow {
    /// <summary>
    /// The preview Border and each Canvas built for it share this size, which also bounds the grid
    /// loops.
    /// </summary>
    private const double PreviewWidth = 696;
    private const double PreviewHeight = 150;
    /// <summary>モデル空間の既定色。クラシックAutoCAD型の暗い背景にする。</summary>
    public static readonly Color DefaultModel = Color.FromRgb(33, 40, 48);
    public static readonly Color DefaultPaper = Colors.White;
    public static readonly Color DefaultAutoSnap = Color.FromRgb(0, 165, 0);

    /// <summary>
    /// Working copy cloned in the constructor, so the caller's scheme is untouched while the dialog
    /// runs.
    /// </summary>
    private readonly WindowColorScheme _scheme;
    private readonly ListBox _contextList;
    private readonly ListBox _elementList;
    private readonly WindowColorBox _colorBox;
    private readonly Border _preview;
    private readonly CheckBox _tintXyz;
    /// <summary>
    /// True only while LoadElement pushes a stored colour into the colour box, so ApplyColor
    /// ignores that echoed ColorChanged.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set only by OK, as a second clone separate from the working copy; it stays null after
    /// Cancel.
    /// </summary>
    public WindowColorScheme Result { get; private set; }
    public WindowColorScheme Scheme => _scheme;
    /// <summary>
    /// Falls back to Model2D when nothing is selected or the selected item's Tag is not a string.
    /// </summary>
    public string CurrentContext =>
        (_contextList.SelectedItem as ListBoxItem)?.Tag as string
        ?? WindowColorScheme.Model2D;
    /// <summary>
    /// The element list holds only names, so the selected index is mapped back into the context's
    /// Elements; an index out of range or a missing context gives null.
    /// </summary>
    public WindowColorElement CurrentElement {
        get {
            var context = WindowColorScheme.FindContext(CurrentContext);
            return context is not null && _elementList.SelectedIndex >= 0 &&
                   _elementList.SelectedIndex < context.Elements.Count
                ? context.Elements[_elementList.SelectedIndex]
                : null;
        }
    }
    public DrawingColorsWindow() : this(new WindowColorScheme(), WindowColorScheme.Model2D) { }
    public DrawingColorsWindow(WindowColorScheme scheme,
                               string context = "model2d") {
        _scheme = scheme.Clone();
        Title = "図面要素別の色設定";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _contextList = new ListBox { Name = "DrawingColorContextList", Height = 168 };
        _elementList = new ListBox { Name = "DrawingColorElementList", Height = 168 };
        _colorBox = new WindowColorBox("図面要素の色") {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _tintXyz = new CheckBox { Name = "DrawingTintXyz", Content = "Xを赤系、Yを緑系に自動調整" };
        _preview = new Border {
            Name = "DrawingColorPreview", Width = PreviewWidth, Height = PreviewHeight,
            ClipToBounds = true, CornerRadius = new CornerRadius(3)
        };
        // Each item carries its context key in Tag; disabled contexts are listed but cannot be
        // chosen.
        var items = new AvaloniaList<ListBoxItem>(WindowColorScheme.Contexts.Select(ctx =>
            new ListBoxItem { Content = ctx.Name, Tag = ctx.Key,
                IsEnabled = ctx.Enabled, Name = "DrawingColorContext_" + ctx.Key }));
        _contextList.ItemsSource = items;
        // Changing the context repopulates the elements, and that selection change then loads the
        // element, so one click runs the whole chain.
        _contextList.SelectionChanged += (_, _) => UpdateElements();
        _elementList.SelectionChanged += (_, _) => LoadElement();
        _colorBox.ColorChanged += (_, _) => ApplyColor();
        _tintXyz.IsChecked = _scheme.TintXyz;
        // The tint flag goes into the working scheme at once and only the preview is redrawn.
        _tintXyz.IsCheckedChanged += (_, _) => {
            _scheme.TintXyz = _tintXyz.IsChecked == true;
            UpdatePreview();
        };
        var left = new StackPanel { Spacing = 5 };
        left.Children.Add(new TextBlock { Text = "図面対象" });
        left.Children.Add(_colorBox);
        left.Children.Add(_tintXyz);
        // Every reset button runs through the Button helper, which reloads the current element
        // afterwards so the colour box shows the restored colour.
        left.Children.Add(Button("DrawingColorElementReset", "この要素の既定色に戻す",
            () => { if (CurrentElement is { } e) _scheme.RestoreElement(CurrentContext, e.Key); }));
        left.Children.Add(Button("DrawingColorContextReset", "この図面対象を既定色に戻す",
            () => _scheme.RestoreContext(CurrentContext)));
        left.Children.Add(Button("DrawingColorAllReset", "すべて既定色に戻す", _scheme.RestoreAll));
        left.Children.Add(Button("DrawingColorClassicReset", "AutoCAD風クラシック配色", _scheme.RestoreClassic));

        var body = new Grid {
            ColumnDefinitions = new ColumnDefinitions("230,*,260"), ColumnSpacing = 10
        };
        // Keeps the right-hand column usable when the fixed-width columns take most of the width.
        body.ColumnDefinitions[2].MinWidth = 210;
        body.Children.Add(Labeled("図面対象", _contextList));
        var middle = Labeled("図面要素", _elementList);
        Grid.SetColumn(middle, 1);
        body.Children.Add(middle);
        Grid.SetColumn(left, 2);
        body.Children.Add(left);

        var ok = new Button { Name = "DrawingColorOk", Content = "OK", MinWidth = 96,
            IsDefault = true };
        var cancel = new Button { Name = "DrawingColorCancel", Content = "キャンセル",
            MinWidth = 76, IsCancel = true };
        ok.Click += (_, _) => { Result = _scheme.Clone(); Close(Result); };
        cancel.Click += (_, _) => Close(null);

        Content = new StackPanel {
            Margin = new Thickness(12), Spacing = 8,
            Children = {
                new TextBlock { Text = "変更した内容はOKまで実行中の図面には反映しません。" },
                _preview,
                body,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ok, cancel } }
            }
        };
        // FindIndex returns -1 when the requested context is missing or disabled, and Math.Max
        // falls back to the first entry. The handlers are already attached, so this assignment
        // fills the element list and draws the first preview.
        int index = WindowColorScheme.Contexts.ToList().FindIndex(ctx => ctx.Key == context && ctx.Enabled);
        _contextList.SelectedIndex = Math.Max(0, index);
    }
    /// <summary>
    /// The context index is set first because its SelectionChanged replaces the element list. The
    /// element index set afterwards then refers to the new list. An unknown element key gives -1,
    /// and CurrentElement becomes null.
    /// </summary>
    public void Select(string context, string element) {
        _contextList.SelectedIndex = WindowColorScheme.Contexts.ToList()
            .FindIndex(c => c.Key == context);
        var elements = WindowColorScheme.FindContext(context).Elements.ToList();
        _elementList.SelectedIndex = elements.FindIndex(e => e.Key == element);
    }
    /// <summary>
    /// Runs the action on the working scheme, then LoadElement syncs the colour box and preview
    /// with the changed values.
    /// </summary>
    private Button Button(string name, string text, Action action) {
        var button = new Button { Name = name, Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        button.Click += (_, _) => {
            action();
            LoadElement();
        };
        return button;
    }
    private static StackPanel Labeled(string label, Control child) {
        var panel = new StackPanel { Spacing = 5 };
        panel.Children.Add(new TextBlock { Text = label });
        panel.Children.Add(child);
        return panel;
    }
    /// <summary>
    /// The tint checkbox is enabled only for the Model2D and Layout contexts. The preview is
    /// redrawn here as well as through the element selection.
    /// </summary>
    private void UpdateElements() {
        var context = WindowColorScheme.FindContext(CurrentContext);
        _elementList.ItemsSource = context?.Elements.Select(e => e.Name).ToList();
        _elementList.SelectedIndex = 0;
        var key = context?.Key;
        _tintXyz.IsEnabled = key == WindowColorScheme.Model2D
            || key == WindowColorScheme.Layout;
        UpdatePreview();
    }
    /// <summary>
    /// With no element selected the colour box keeps its value, but the preview is still refreshed.
    /// </summary>
    private void LoadElement() {
        if (CurrentElement is { } element) {
            _loading = true;
            _colorBox.Color = _scheme.Get(CurrentContext, element.Key);
            _loading = false;
        }
        UpdatePreview();
    }
    /// <summary>
    /// Skips programmatic loads and the no-selection case, so only a user's edit reaches the
    /// scheme.
    /// </summary>
    private void ApplyColor() {
        if (_loading || CurrentElement is not { } element) return;
        _scheme.Set(CurrentContext, element.Key, _colorBox.Color);
        UpdatePreview();
    }
    private Color Avalonia(string key) => WindowColorBox.ToAvalonia(_scheme.Get(CurrentContext, key));
    /// <summary>
    /// Axis 0 is used for the horizontal X-axis grid line and axis 1 for the vertical Y-axis line.
    /// The tint is applied only while TintXyz is on.
    /// </summary>
    private Color Axis(string key, int component) {
        var color = _scheme.Get(CurrentContext, key).Rgb;
        var adjusted = _scheme.TintXyz ? WindowColorScheme.Tint(color, component) : color;
        return Color.FromRgb(adjusted.R, adjusted.G, adjusted.B);
    }

    /// <summary>
    /// The preview draws a feature only when the current context defines its element.
    /// </summary>
    private bool Has(string element) =>
        WindowColorScheme.FindElement(CurrentContext, element) is not null;

    /// <summary>
    /// Builds a new Canvas on every call and swaps it into the Border, so no shapes from an earlier
    /// context remain.
    /// </summary>
    private void UpdatePreview() {
        var canvas = new Canvas { Width = PreviewWidth, Height = PreviewHeight };
        var background = Avalonia(WindowColorScheme.Background);
        Rect(canvas, 0, 0, PreviewWidth, PreviewHeight, background);
        // The command-line context shows only the background and three text lines in its Paper
        // colour, then returns early.
        if (CurrentContext == WindowColorScheme.CommandLine) {
            var paper = Avalonia(WindowColorScheme.Paper);
            Text(canvas, "サンプル文字 1", 12, 14, paper, 12);
            Text(canvas, "サンプル文字 2", 12, 34, paper, 12);
            Text(canvas, "サンプル文字 3", 12, 54, paper, 12);
            _preview.Child = canvas;
            return;
        }
        // Perceived brightness with 0.299/0.587/0.114 weights. For (33, 40, 48) it is 9.867 +
        // 23.48 + 5.472 = 38.8, below 128, so strokes are drawn white.
        bool dark = 0.299 * background.R +
                    0.587 * background.G +
                    0.114 * background.B < 128;
        var primaryStroke = dark ? Colors.White : Colors.Black;
        // A shadow offset 6 px behind a 300×116 sheet, with a dashed printable area inset by 10
        // px. Strokes become black because the shapes now sit on the paper.
        if (Has(WindowColorScheme.Paper)) {
            Rect(canvas, 46, 18, 300, 116, Has(WindowColorScheme.PaperShadow) ? Avalonia(WindowColorScheme.PaperShadow) : Colors.Black);
            Rect(canvas, 40, 12, 300, 116, Avalonia(WindowColorScheme.Paper));
            if (Has(WindowColorScheme.PrintableArea))
                Rect(canvas, 50, 22, 280, 96, null, Avalonia(WindowColorScheme.PrintableArea), true);
            primaryStroke = Colors.Black;
        }
        // Vertical lines fall at x = 10, 22, … 694. Index 5 (x = 70) takes the Y-axis colour, and
        // every other fifth index is major. Horizontal lines run from y = 6 to 138, with the X
        // axis at y = 114 (index 9).
        if (Has(WindowColorScheme.GridMinor)) {
            for (double x = 10; x < PreviewWidth; x += 12)
                Line(canvas, x, 0, x, PreviewHeight,
                    Math.Abs(x - 70) < 1 ? Axis(WindowColorScheme.GridAxis, 1) :
                    (int)((x - 10) / 12) % 5 == 0 ? Avalonia(WindowColorScheme.GridMajor) :
                    Avalonia(WindowColorScheme.GridMinor));
            for (double y = 6; y < PreviewHeight; y += 12)
                Line(canvas, 0, y, PreviewWidth, y,
                    Math.Abs(y - 114) < 1 ? Axis(WindowColorScheme.GridAxis, 0) :
                    (int)((y - 6) / 12) % 5 == 0 ? Avalonia(WindowColorScheme.GridMajor) :
                    Avalonia(WindowColorScheme.GridMinor));
        }
        // A sample entity rectangle and a 50 px circle standing in for the cursor, both in the
        // contrast stroke colour.
        Rect(canvas, 110, 40, 120, 64, null, primaryStroke);
        var cursor = new Ellipse { Width = 50, Height = 50, Stroke = new SolidColorBrush(primaryStroke),
            StrokeThickness = 1 };
        Canvas.SetLeft(cursor, 250);
        Canvas.SetTop(cursor, 47);
        canvas.Children.Add(cursor);
        // 8 px squares centred on the sample rectangle's four corners: two cold, one hot and one
        // hover.
        if (Has(WindowColorScheme.GripCold)) {
            Rect(canvas, 106, 36, 8, 8, Avalonia(WindowColorScheme.GripCold));
            Rect(canvas, 226, 36, 8, 8, Avalonia(WindowColorScheme.GripHot));
            Rect(canvas, 106, 100, 8, 8, Avalonia(WindowColorScheme.GripHover));
            Rect(canvas, 226, 100, 8, 8, Avalonia(WindowColorScheme.GripCold));
        }
        // Fills use alpha 64 of 255 so the grid shows through. The outline is a lightened colour,
        // solid for a window selection and dashed for a crossing selection.
        if (Has(WindowColorScheme.WindowSelection)) {
            var layer = Avalonia(WindowColorScheme.WindowSelection);
            Rect(canvas, 380, 20, 90, 50, Color.FromArgb(64, layer.R, layer.G, layer.B), Adjust(layer));
            var other = Avalonia(WindowColorScheme.CrossingSelection);
            Rect(canvas, 480, 20, 90, 50, Color.FromArgb(64, other.R, other.G, other.B), Adjust(other), true);
        }
        // The snap marker is centred on the rectangle's lower-right corner (230, 104). A dashed
        // track line leads to the crosshair and uses the snap colour when no AutoTrack element
        // exists.
        if (Has(WindowColorScheme.AutoSnap)) {
            var inlineColor = Avalonia(WindowColorScheme.AutoSnap);
            Rect(canvas, 224, 98, 12, 12, null, inlineColor, false, 2);
            Line(canvas, 236, 104, 420, 104, Has(WindowColorScheme.AutoTrack) ?
                Avalonia(WindowColorScheme.AutoTrack) : inlineColor, true);
        }
        if (Has(WindowColorScheme.TipBackground)) {
            Rect(canvas, 430, 96, 120, 18, Avalonia(WindowColorScheme.TipBackground), Avalonia(WindowColorScheme.TipBorder));
            Text(canvas, "123,456", 436, 97, Avalonia(WindowColorScheme.TipText), 11);
        }
        // An ACI 7 crosshair follows the background contrast colour. The arms leave a 4 px gap
        // around an 8 px box centred at (420, 104). With tinting on, horizontal arms use axis 0
        // and vertical arms axis 1.
        if (Has(WindowColorScheme.Crosshair)) {
            var crosshair = _scheme.Get(CurrentContext, WindowColorScheme.Crosshair);
            var cross = crosshair.IsAci && crosshair.Aci == 7 ? primaryStroke :
                Avalonia(WindowColorScheme.Crosshair);
            double x = 420, y = 104;
            var a = _scheme.TintXyz ? Tint(cross, 0) : cross;
            var b = _scheme.TintXyz ? Tint(cross, 1) : cross;
            Line(canvas, x - 30, y, x - 4, y, a);
            Line(canvas, x + 4, y, x + 30, y, a);
            Line(canvas, x, y - 30, x, y - 4, b);
            Line(canvas, x, y + 4, x, y + 30, b);
            Rect(canvas, x - 4, y - 4, 8, 8, null, cross);
        }
        _preview.Child = canvas;
    }
    /// <summary>
    /// Converts to RgbColor and back so the scheme's tint can be applied to an Avalonia colour.
    /// </summary>
    private static Color Tint(Color c, int axis) {
        var t = WindowColorScheme.Tint(new RgbColor(c.R, c.G, c.B), axis);
        return Color.FromRgb(t.R, t.G, t.B);
    }
    /// <summary>
    /// Moves each channel 35% of the way toward 255: 0 becomes 89 and 200 becomes 219, because the
    /// cast truncates.
    /// </summary>
    private static Color Adjust(Color c) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * 0.35),
        (byte)(c.G + (255 - c.G) * 0.35),
        (byte)(c.B + (255 - c.B) * 0.35));
    /// <summary>
    /// A null fill or stroke leaves that brush unset. Dashed outlines use 4 on, 3 off.
    /// </summary>
    private static void Rect(Canvas canvas, double left, double top, double width, double height,
                             Color? fill, Color? stroke = null, bool dashed = false,
                             double thickness = 1) {
        var r = new Rectangle { Width = width, Height = height,
            Fill = fill is null ? null : new SolidColorBrush(fill.Value),
            Stroke = stroke is null ? null : new SolidColorBrush(stroke.Value),
            StrokeThickness = thickness };
        if (dashed) r.StrokeDashArray = new AvaloniaList<double> { 4, 3 };
        Canvas.SetLeft(r, left); Canvas.SetTop(r, top);
        canvas.Children.Add(r);
    }
    /// <summary>
    /// Always 1 px thick. Dashed lines use 3 on, 3 off.
    /// </summary>
    private static void Line(Canvas canvas, double x1, double y1, double x2, double y2,
                             Color color, bool dashed = false) {
        var l = new Line { StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2),
            Stroke = new SolidColorBrush(color), StrokeThickness = 1 };
        if (dashed) l.StrokeDashArray = new AvaloniaList<double> { 3, 3 };
        canvas.Children.Add(l);
    }
    /// <summary>
    /// Positioned by its top-left corner, like the other shapes on the canvas.
    /// </summary>
    private static void Text(Canvas canvas, string s, double left, double top, Color color,
                             double size = 12) {
        var t = new TextBlock { Text = s, Foreground = new SolidColorBrush(color), FontSize = size };
        Canvas.SetLeft(t, left); Canvas.SetTop(t, top);
        canvas.Children.Add(t);
    }
}
}
