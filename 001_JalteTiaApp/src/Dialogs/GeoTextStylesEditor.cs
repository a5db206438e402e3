/*
 * Shows one editable row per text kind: font, height, width factor, bold, italic, colour and a
 * scaled preview, under a header row. Each row's controls feed change events back to the editor,
 * which redraws that row's preview and raises Changed. Load fills every row from a completed spec
 * list with the loading flag set, so those assignments raise nothing, then redraws all rows once.
 * Specs reads the current values back out of the controls, so the controls are the only state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Assistant.Engineering;
using JalteTia.App.Controls;
using JalteTia.Core.Colors;
using JalteTia.Rendering;
using JalteTia.Rendering.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WinColor = JalteTia.Rendering.WindowColor;
#nullable enable
namespace JalteTia.App.Dialogs;

public sealed class GeoTextStylesEditor : Grid
{
    public const string FromModel = "(do modelo)";
    /// <summary>
    /// Uses the system font families when there is at least one, otherwise a fixed list of eight
    /// names.
    /// </summary>
    private static readonly IReadOnlyList<string> fontList = SystemFonts.Families is { Count: > 0 } f
        ? f
        : global::System.Array.AsReadOnly(new[] { cpk.iqh.vk(), cpk.iqh.vL(), cpk.iqh.vl(), cpk.iqh.vM(), cpk.iqh.HS(), cpk.iqh.vm(), cpk.iqh.vN(), cpk.iqh.vn() });
    public static IReadOnlyList<string> Fonts => fontList;
    /// <summary>
    /// One Line per kind, in the order of GeoTextStyles.Kinds; every lookup by kind goes through
    /// this list.
    /// </summary>
    private readonly List<global::JalteTia.App.Dialogs.GeoTextStylesEditor.Line> lines = new();
    /// <summary>
    /// True only inside Load, so the change events raised while fields are filled neither redraw
    /// nor raise Changed.
    /// </summary>
    private bool loading;
    /// <summary>Tamanho base da pré-visualização, em pontos.</summary>
    private const double PreviewPoints = 12d;

    public GeoTextStylesEditor()
        : this(GeoTextStyles.Factory)
    {
    }

    /// <summary>
    /// Row 0 holds the eight headers; column i of each row lines up with the i-th header.
    /// </summary>
    public GeoTextStylesEditor(IReadOnlyList<GeoTextSpec> specs)
    {
        Name = cpk.iqh.vD();
        ColumnDefinitions = new ColumnDefinitions(cpk.iqh.vd());
        ColumnSpacing = 6;
        RowSpacing = 4;
        RowDefinitions!.Add(new RowDefinition(GridLength.Auto));
        string[] headers = new[] { cpk.iqh.vE(), cpk.iqh.ve(), cpk.iqh.vF(), cpk.iqh.CX(), cpk.iqh.vf(), cpk.iqh.vG(), cpk.iqh.CK(), cpk.iqh.vg() };
        for (int i = 0; i < headers.Length; i++)
        {
            TextBlock h = new TextBlock { Text = headers[i] };
            h.Classes.Add(cpk.iqh.Qq());
            h.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(h, i);
            Children.Add(h);
        }

        foreach (GeoTextKind kind in GeoTextStyles.Kinds)
        {
            RowDefinitions!.Add(new RowDefinition(GridLength.Auto));
            // The row just added is Count - 1, so the first kind lands in row 1, below the
            // headers.
            lines.Add(new Line(this, kind, RowDefinitions!.Count - 1));
        }

        Load(specs);
    }

    /// <summary>Alterou-se um campo de um estilo.</summary>
    public event EventHandler? Changed;

    /// <summary>Os estilos como estão nos campos, um por linha.</summary>
    public IReadOnlyList<GeoTextSpec> Specs
    {
        get
        {
            // Built fresh from the controls on each read, so later edits never show up in a list
            // already returned.
            List<GeoTextSpec> specs = new();
            specs.AddRange(lines.Select(line => line.Spec));
            return specs.AsReadOnly();
        }
    }

    /// <summary>Mostra <paramref name="specs"/>; o que faltar fica do modelo.</summary>
    public void Load(IReadOnlyList<GeoTextSpec> specs)
    {
        // First throws if Complete yields no spec for a row's kind, so the completed list must
        // cover every kind in GeoTextStyles.Kinds.
        IReadOnlyList<GeoTextSpec> complete = GeoTextStyles.Complete(specs);
        loading = true;
        foreach (Line line in lines)
        {
            line.Show(complete.First(spec => spec.Kind == line.Kind));
        }

        // Previews are redrawn here because OnLineChanged skipped them while loading was set.
        loading = false;
        foreach (Line l in lines)
        {
            l.Redraw();
        }
    }

    /// <summary>Muda um só campo de um estilo.</summary>
    public void SetHeight(GeoTextKind kind, double mm) => LineOf(kind).Height.Value = (decimal)mm;
    /// <summary>
    /// Setting Value raises ValueChanged, so these setters redraw the row and raise Changed like a
    /// user edit; the double-to-decimal cast throws on values decimal cannot hold.
    /// </summary>
    public void SetWidth(GeoTextKind kind, double factor) => LineOf(kind).Width.Value = (decimal)factor;
    public void SetFont(GeoTextKind kind, string font)
    {
        ComboBox combo = LineOf(kind).Font;
        // A font not yet in the list is added first so the selection can land on it.
        if (!combo.Items.Contains(font))
        {
            combo.Items.Add(font);
        }

        combo.SelectedItem = font;
    }

    public void SetColor(GeoTextKind kind, WinColor color) => LineOf(kind).Color.Choose(color);
    public TextBlock PreviewOf(GeoTextKind kind) => LineOf(kind).Sample;

    /// <summary>
    /// Quanto a pré-visualização de <paramref name="kind"/> ocupa na tela, em pontos, com a
    /// escala que ela tem agora.
    /// </summary>
    public double PreviewHeight(GeoTextKind kind) => Scale(LineOf(kind).Spec) * PreviewPoints;

    /// <summary>
    /// A escala da pré-visualização: a altura vezes cinco, entre 6 e 30 pontos, sobre o
    /// tamanho base.
    /// </summary>
    private static double Scale(GeoTextSpec spec) => Math.Clamp(spec.HeightMm * 5d, 6d, 30d) / PreviewPoints;

    /// <summary>A cor em texto: vazio é do modelo, um número é um índice, e os três canais um RGB.</summary>
    public static string ColorText(WindowColorBox box) => box.IsDefault
        ? string.Empty
        : box.Color.IsAci
            ? box.Color.Aci.ToString(CultureInfo.InvariantCulture)
            : box.Color.Rgb.R + cpk.iqh.vH() + box.Color.Rgb.G + cpk.iqh.vH() + box.Color.Rgb.B;

    /// <summary>Null quando o estilo não tem cor própria, nem de índice nem RGB.</summary>
    public static WinColor? ToWindowColor(GeoTextSpec spec)
    {
        // Returns null when ColorOf gives nothing or when the method is neither Index nor
        // TrueColor.
        CadColor? cadColor = GeoTextStyles.ColorOf(spec);
        if (cadColor is { } color)
        {
            switch (color.Method)
            {
                case ColorMethod.Index:
                    return WinColor.FromAci((int)color.Index);
                case ColorMethod.TrueColor:
                    CadColor rgb = color;
                    return WinColor.FromRgb(rgb.Rgb.R, rgb.Rgb.G, rgb.Rgb.B);
            }
        }
        return null;
    }

    private Line LineOf(GeoTextKind kind)
    {
        GeoTextKind Kind = kind;
        // First throws for a kind with no row; only kinds in GeoTextStyles.Kinds have one.
        return lines.First(li => li.Kind == Kind);
    }

    /// <summary>
    /// Every row handler ends here; while loading it does nothing, otherwise it redraws only that
    /// row before notifying listeners.
    /// </summary>
    private void OnLineChanged(Line line)
    {
        if (loading)
            return;
        line.Redraw();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Kinds not listed share the fallback sample text.
    /// </summary>
    private static string SampleText(GeoTextKind kind) => kind switch
    {
        GeoTextKind.Vertice => cpk.iqh.vh(),
        GeoTextKind.ConfrontanteTitulo => cpk.iqh.vI(),
        GeoTextKind.Confrontante => cpk.iqh.vi(),
        GeoTextKind.Imovel => cpk.iqh.vJ(),
        GeoTextKind.Quadro => cpk.iqh.vj(),
        GeoTextKind.Carimbo => cpk.iqh.Fo(),
        _ => cpk.iqh.vK(),
    };

    /// <summary>Uma linha: estilo, fonte, altura, proporção, negrito, itálico, cor e prévia.</summary>
    private sealed class Line
    {
        private readonly global::JalteTia.App.Dialogs.GeoTextStylesEditor owner;
        private readonly GeoTextKind kind;
        private readonly ComboBox font;
        private readonly NumericUpDown height;
        private readonly NumericUpDown width;
        private readonly CheckBox bold;
        private readonly CheckBox italic;
        private readonly global::JalteTia.App.Dialogs.WindowColorBox color;
        private readonly TextBlock sample;

        /// <summary>
        /// Creates the row's eight controls, places them in the owner's grid at the given row, and
        /// wires their change events last, so nothing fires during construction.
        /// </summary>
        public Line(global::JalteTia.App.Dialogs.GeoTextStylesEditor owner, GeoTextKind kind, int row)
        {
            this.owner = owner;
            this.kind = kind;
            // The kind's key is appended to each control name, so names differ from row to row.
            string key = GeoTextStyles.KeyOf(kind);

            TextBlock label = new TextBlock { Text = GeoTextStyles.Label(kind) };
            label.VerticalAlignment = VerticalAlignment.Center;

            ComboBox fontBox = new ComboBox();
            fontBox.Name = cpk.iqh.bTU() + key;
            fontBox.HorizontalAlignment = HorizontalAlignment.Stretch;
            fontBox.ItemTemplate = FontItems.Template;
            fontBox.MaxDropDownHeight = 420;
            font = fontBox;
            // Only Carimbo gets this extra first entry; Spec turns it into an empty font and Show
            // turns an empty font back into it.
            if (kind == GeoTextKind.Carimbo)
            {
                Font.Items.Add(cpk.iqh.bTu());
            }
            foreach (string family in GeoTextStylesEditor.Fonts)
            {
                Font.Items.Add(family);
            }

            NumericUpDown heightBox = new NumericUpDown();
            heightBox.Name = cpk.iqh.bTV() + key;
            // Height ranges from 0.5 to 20 in steps of 0.1, width factor from 0.3 to 3 in steps of
            // 0.05, both without spinner buttons.
            heightBox.Minimum = (decimal)0.5;
            heightBox.Maximum = 20;
            heightBox.Increment = (decimal)0.1;
            heightBox.FormatString = cpk.iqh.aBY();
            heightBox.ShowButtonSpinner = false;
            height = heightBox;

            NumericUpDown widthBox = new NumericUpDown();
            widthBox.Name = cpk.iqh.bTv() + key;
            widthBox.Minimum = (decimal)0.3;
            widthBox.Maximum = 3;
            widthBox.Increment = (decimal)0.05;
            widthBox.FormatString = cpk.iqh.aBY();
            widthBox.ShowButtonSpinner = false;
            width = widthBox;

            CheckBox boldBox = new CheckBox();
            boldBox.Name = cpk.iqh.bTW() + key;
            boldBox.HorizontalAlignment = HorizontalAlignment.Center;
            bold = boldBox;

            CheckBox italicBox = new CheckBox();
            italicBox.Name = cpk.iqh.bTw() + key;
            italicBox.HorizontalAlignment = HorizontalAlignment.Center;
            italic = italicBox;

            color = new WindowColorBox(cpk.iqh.bTX() + key);
            // With no colour of its own the box offers index 7 as its default.
            color.Default = WinColor.FromAci(7);
            color.DefaultLabel = cpk.iqh.Cm();

            TextBlock preview = new TextBlock();
            preview.Name = cpk.iqh.bTx() + key;
            preview.Text = GeoTextStylesEditor.SampleText(kind);
            preview.VerticalAlignment = VerticalAlignment.Center;
            // Escala a partir da borda esquerda, no meio da altura.
            preview.RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative);
            sample = preview;

            // Same order as the constructor's headers, so each control sits under its header.
            Control[] values = new Control[] { label, Font, Height, Width, Bold, Italic, Color, Sample };
            for (int i = 0; i < values.Length; i++)
            {
                Grid.SetColumn(values[i], i);
                Grid.SetRow(values[i], row);
                owner.Children.Add(values[i]);
            }

            Font.SelectionChanged += OnFontChanged;
            Height.ValueChanged += OnHeightChanged;
            Width.ValueChanged += OnWidthChanged;
            Bold.IsCheckedChanged += OnBoldChanged;
            Italic.IsCheckedChanged += OnItalicChanged;
            Color.ColorChanged += OnColorChanged;
        }

        public GeoTextKind Kind => kind;
        public ComboBox Font => font;
        public NumericUpDown Height => height;
        public NumericUpDown Width => width;
        public CheckBox Bold => bold;
        public CheckBox Italic => italic;
        public WindowColorBox Color => color;
        public TextBlock Sample => sample;

        public GeoTextSpec Spec
        {
            get
            {
                GeoTextSpec factory = GeoTextStyles.FactoryOf(Kind);
                // With nothing selected the factory font is used; a null height falls back to the
                // factory height and a null width to 1.
                string selected = Font.SelectedItem as string ?? factory.Font;
                // Colour is stored as ColorText output, so a default box yields an empty colour.
                return new GeoTextSpec(Kind, selected == cpk.iqh.bTu() ? string.Empty : selected, (double)(Height.Value ?? (decimal)factory.HeightMm), (double)(Width.Value ?? (decimal)1), Bold.IsChecked == true, Italic.IsChecked == true, GeoTextStylesEditor.ColorText(Color));
            }
        }

        public void Show(GeoTextSpec spec)
        {
            // An empty font shows as the Carimbo entry on that row and as the first fallback
            // family elsewhere, so on other rows Spec later returns that family name rather than
            // an empty font.
            string family = spec.Font.Length == 0 && Kind == GeoTextKind.Carimbo ? cpk.iqh.bTu() : (spec.Font.Length == 0 ? cpk.iqh.vk() : spec.Font);
            if (!Font.Items.Contains(family))
            {
                Font.Items.Add(family);
            }

            Font.SelectedItem = family;
            Height.Value = (decimal)spec.HeightMm;
            Width.Value = (decimal)spec.WidthFactor;
            Bold.IsChecked = spec.Bold;
            Italic.IsChecked = spec.Italic;
            // A spec without its own colour puts the box back on its default instead of keeping
            // the previous row's colour.
            WinColor? windowColor = GeoTextStylesEditor.ToWindowColor(spec);
            if (windowColor is { } chosen)
            {
                Color.Color = chosen;
            }
            else
            {
                Color.ShowDefault();
            }
        }

        public void Redraw()
        {
            GeoTextSpec spec = Spec;
            // An empty font previews in the first fallback family.
            Sample.FontFamily = new FontFamily(spec.Font.Length > 0 ? spec.Font : cpk.iqh.vk());
            double scale = GeoTextStylesEditor.Scale(spec);
            Sample.FontWeight = spec.Bold ? FontWeight.Bold : FontWeight.Normal;
            Sample.FontStyle = spec.Italic ? FontStyle.Italic : FontStyle.Normal;
            // The width factor only stretches horizontally, e.g. factor 0.8 at 2.5 mm gives ScaleX
            // about 0.83 and ScaleY about 1.04.
            Sample.RenderTransform = new ScaleTransform { ScaleX = spec.WidthFactor * scale, ScaleY = scale };
            // The colour is read back from the spec's colour text, so the preview shows what Specs
            // would save.
            WinColor? windowColor = GeoTextStylesEditor.ToWindowColor(spec);
            if (windowColor is { } chosen)
            {
                Sample.Foreground = new SolidColorBrush(WindowColorBox.ToAvalonia(chosen));
            }
            else
            {
                // With no own colour the foreground is cleared, so the style or inherited brush
                // applies again.
                Sample.ClearValue(TextBlock.ForegroundProperty);
            }
        }

        /// <summary>
        /// All six handlers forward to OnLineChanged, which ignores them while Load runs.
        /// </summary>
        private void OnFontChanged(object? sender, SelectionChangedEventArgs e)
        {
            owner.OnLineChanged(this);
        }

        private void OnHeightChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            owner.OnLineChanged(this);
        }

        private void OnWidthChanged(object? sender, NumericUpDownValueChangedEventArgs e)
        {
            owner.OnLineChanged(this);
        }

        private void OnBoldChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            owner.OnLineChanged(this);
        }

        private void OnItalicChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            owner.OnLineChanged(this);
        }

        private void OnColorChanged(object? sender, EventArgs e)
        {
            owner.OnLineChanged(this);
        }
    }
}
