using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using JalteTia.App.Controls;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;
using JalteTia.App.Services;
using JalteTia.Core.Utils;
using JalteTia.Editor.Paletes;

namespace JalteTia.App.Dialogs;

public sealed partial class OptionsWindow : UmbrellaWindow
{
    /// <summary>Seção padrão do .config dedicada ao Editor Options.</summary>
    public const string SectionDialog = "Opcoes";

    /// <summary>Razão padrão de texto: altura do texto = resmediaTextoMax × 0,9167.</summary>
    public const double TextRatio = 11.0 / 12.0;

    /// <summary>
    /// Everything the window reads and applies goes through this host; it is fixed at construction
    /// and never replaced.
    /// </summary>
    private readonly OptionsHost host;
    private OptionsState state;
    /// <summary>
    /// Copy of the settings as they were when the dialog opened, kept apart from the state being
    /// edited so the two can be compared or the edits dropped.
    /// </summary>
    private OptionsState initialState;
    
    /// <summary>
    /// Category names compare without regard to case, so keys that differ only in case count as the
    /// same entry.
    /// </summary>
    private readonly Dictionary<string, List<string>> categoryEntries
        = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// While set, selection changes raised by rebuilding the category tree must be ignored,
    /// otherwise a rebuild would be handled as a user choice.
    /// </summary>
    private bool suppressSelection; // guard for selection change during rebuild
    private readonly TreeView categoryTree;
    private readonly TextBox searchBox;
    private readonly ComboBox combo1;
    private readonly ComboBox combo2;
    private readonly ComboBox combo3;
    private readonly ColorField colorField1;
    private readonly ColorField colorField2;
    private readonly ColorField colorField3;
    private readonly ComboBox combo4;
    private readonly ComboBox combo5;
    private readonly TextBox textBox1;
    private readonly TextBox textBox2;
    private readonly TextBox textBox3;
    private readonly Slider slider1;
    private readonly TextBox textBox4;
    private readonly Border preview1;
    private readonly TextBox textBox5;
    private readonly TextBox textBox6;
    private readonly ComboBox combo6;
    private readonly TextBox textBox7;
    private readonly TextBox textBox8;
    private readonly TextBlock textBlock1;
    private readonly TextBlock textBlock2;
    /// <summary>
    /// Keys compare without regard to case; the field starts as an empty map, never null, so it can
    /// be read before any messages are loaded.
    /// </summary>
    private IReadOnlyDictionary<string, JalteTiaSettings.HiddenMessage> hiddenMessages = new Dictionary<string, JalteTiaSettings.HiddenMessage>(StringComparer.OrdinalIgnoreCase);
    private readonly TextBox textBox9;
    private readonly TextBlock textBlock3;
    private readonly TextBlock textBlock4;
    private readonly TextBox textBox10;
    private readonly TextBox textBox11;
    private readonly TextBox textBox12;
    private readonly TextBox textBox13;

    // Typed text styles model
    private readonly Dictionary<string, ComboBox> textStyleFontCombos; // key -> font combo
    private readonly DescritivoTemplatesEditor descritivoTemplatesEditor;
    private readonly TextBox textBox14;
    private readonly TextBlock textBlock5;
    private readonly TextBox textBox15;
    private readonly TextBox textBox16;
    private readonly TextBox textBox17;
    private readonly GeoTextStylesEditor geoTextStylesEditor;
    private readonly TextBox textBox18;
    private readonly TextBox textBox19;
    private readonly ComboBox combo7;
    private readonly TextBox textBox20;
    private readonly TextBlock textBlock6;
    private readonly TextBox textBox21;
    private readonly ComboBox combo8;
    private readonly ComboBox combo9;
    private readonly NumericUpDown numeric1;
    private readonly WindowColorBox windowColor1;
    private readonly NumericUpDown numeric2;
    private readonly WindowColorBox windowColor2;
    private readonly NumericUpDown numeric3;
    private readonly WindowColorBox windowColor3;
    private readonly NumericUpDown numeric4;
    private readonly TextBlock cardStylesStatus;
    /// <summary>
    /// The card-style, table and title-block sources each keep a file path, a loaded list and a
    /// status text; the path starts as an empty string and the list as empty, so neither is null
    /// before loading.
    /// </summary>
    private string cardStylesFile = string.Empty;
    private IReadOnlyList<GeoCardStyle> cardStyles = new List<GeoCardStyle>();
    private readonly TextBlock tablesStatus;
    private string tablesFile = string.Empty;
    private IReadOnlyList<GeoTableModel> tables = new List<GeoTableModel>();
    private readonly TextBlock stampsStatus;
    private string stampsFile = string.Empty;
    private IReadOnlyList<GeoStampModel> stamps = new List<GeoStampModel>();
    private readonly ComboBox combo10;
    private readonly ComboBox combo11;
    private readonly TextBox textBox22;
    private readonly ComboBox combo12;
    private readonly ComboBox combo13;
    private readonly ComboBox combo14;

    /// <summary>
    /// Maps a text style key to the box that holds its text height in pixels, alongside the font
    /// combo map above.
    /// </summary>
    private readonly Dictionary<string, TextBox> textPixelHeightBoxes; // key -> text pixel height textbox

    private readonly ColorField colorField4;
    private readonly Slider slider2;
    private readonly Border preview2;
    private readonly ComboBox combo15;
    private readonly Slider slider3;
    private readonly Border preview3;
    private readonly TextBox textBox23;
    private readonly TextBox textBox24;
    private readonly TextBox textBox25;
    private readonly Slider slider4;
    private readonly Border preview4;
    private readonly ComboBox combo16;
    private readonly Slider slider5;
    private readonly Border preview5;
    private readonly AciColorBox aciColor1;
    private readonly AciColorBox aciColor2;
    private readonly AciColorBox aciColor3;
    private readonly TextBox textBox26;
    private readonly TextBox textBox27;
    private readonly ComboBox combo17;
    private readonly TextBox textBox28;

    /// <summary>
    /// These two integers are the only non-control fields besides the colour scheme that change
    /// after construction.
    /// </summary>
    private int intValue1;
    private int intValue2;
    private readonly WindowColorBox windowColor4;
    private readonly WindowColorBox windowColor5;
    private readonly TextBox textBox29;
    private readonly WindowColorBox windowColor6;
    private readonly WindowColorBox windowColor7;
    /// <summary>
    /// The window colour scheme starts as WhiteWindow until settings are loaded.
    /// </summary>
    private WindowColorScheme windowColorScheme = WindowColorScheme.WhiteWindow;
    private readonly ListBox itemList;
    private readonly TextBox textBox30;
    private readonly TextBlock textBlock7;
    private readonly TextBlock textBlock8;
    private readonly TextBlock textBlock9;

    // ---- Row constants ------------------------------------------------------
    private const string RowClassName = "optionsRow";
    /// <summary>
    /// Label and field widths in device-independent units; the wide pair is for rows whose labels
    /// or fields need the extra room (260 and 200 against 250 and 170).
    /// </summary>
    private const double RowLabelWidth = 250;
    private const double RowWideLabelWidth = 260;
    private const double RowFieldWidth = 170;
    private const double RowWideFieldWidth = 200;

    // ---- Ambiente state -----------------------------------------------------
    private readonly ComboBox environmentCombo1;
    private readonly ComboBox environmentCombo2;
    private readonly ComboBox environmentCombo3;
    private readonly ComboBox environmentCombo4;
    private readonly ComboBox environmentCombo5;
    private readonly TextBox environmentText1;
    private readonly TextBox environmentText2;
    private readonly TextBox environmentText3;
    private readonly ComboBox environmentCombo6;
    private readonly TextBox environmentText4;
    private readonly TextBlock environmentStatus;
    /// <summary>
    /// The parameterless constructor starts from default settings and passes null for the host.
    /// </summary>
    public OptionsWindow()
        : this(new OptionsState(), null)
    {
    }
}
