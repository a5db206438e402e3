/*
 * Edits a point-file import profile. The constructor copies each profile value into a control. OK
 * runs Build, which parses and checks the controls and returns a copy of the source profile; the
 * dialog closes only when that copy is valid. Cancel closes with null. Build stops at the first
 * problem it finds and shows its message in the error label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Point-file format dialog: encoding, field order, delimiter, decimal separator, ignored
/// prefixes, header lines and the default coordinate system. Returns null on cancel.
/// </summary>
public sealed class PointProfileWindow : UmbrellaWindow
{
    /// <summary>The delimiter choices, in the order of <see cref="PointSeparator"/>.</summary>
    public static readonly string[] Separators =
        ["Whitespace", "Comma", "Semicolon", "Tab", "Pipe", "Hyphen", "Other"];

    /// <summary>The offered encodings; the first means automatic.</summary>
    public static readonly string[] Encodings = ["Automatic", "UTF-8", "ISO-8859-1 (Latin-1)"];

    /// <summary>
    /// The selected index is cast to and from PointSystemKind (in the constructor and in Build), so
    /// this order must follow that enum.
    /// </summary>
    public static readonly string[] Systems = ["Projected", "Geographic degrees", "Geographic DMS"];

    /// <summary>
    /// The record Build copies with `with`. Fields the dialog does not show keep their values, and
    /// its OtherSeparator is the fallback when the Other box is empty.
    /// </summary>
    private readonly PointProfile fSource;
    private readonly TextBox fName = new() { Name = "pointprofile-name", Width = 300 };
    private readonly ComboBox fEncoding = new() { Name = "pointprofile-encoding", Width = 200, ItemsSource = Encodings };
    private readonly ComboBox fSeparator = new() { Name = "pointprofile-separator", Width = 200, ItemsSource = Separators };
    /// <summary>
    /// Build reads only the first character of this box, so the limit matches what is stored.
    /// </summary>
    private readonly TextBox fOther = new() { Name = "pointprofile-other", Width = 40, MaxLength = 1 };
    /// <summary>
    /// Index 1 means ',' and index 0 means '.'. A profile whose decimal is anything other than ','
    /// therefore opens on '.'.
    /// </summary>
    private readonly ComboBox fDecimal = new() { Name = "pointprofile-decimal", Width = 200, ItemsSource = new[] { ".  (sapao)", "," } };
    private readonly NumericUpDown fHeader = new() { Name = "pointprofile-header", Minimum = 0, Maximum = 20, Increment = 1, FormatString = "0", Width = 120 };
    private readonly TextBox fIgnore = new() { Name = "pointprofile-ignore", Width = 300, Watermark = "BRR, EST" };
    private readonly TextBox fColumns = new() { Name = "pointprofile-columns", Width = 520 };
    private readonly ComboBox fSystem = new() { Name = "pointprofile-system", Width = 300, ItemsSource = Systems };
    private readonly TextBox fEpsg = new() { Name = "pointprofile-epsg", Width = 120, Watermark = "32719" };
    private readonly CheckBox fLink = new() { Name = "pointprofile-link", Content = "Link the archive path in the drawing" };
    private readonly CheckBox fTable = new() { Name = "pointprofile-table", Content = "List the points in the Point table" };
    private readonly TextBlock fError = new() { Name = "pointprofile-error", TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Starts from a copy of the first template, renamed and marked as not built-in, so saving the
    /// result cannot overwrite the template.
    /// </summary>
    public PointProfileWindow() : this(PointProfile.Templates[0] with { Name = "Custom format", BuiltIn = false })
    {
    }

    public PointProfileWindow(PointProfile profile)
    {
        fSource = profile;
        Name = "pointprofile-dialog";
        Title = "Point file format";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        fName.Text = profile.Name;
        // A null encoding is looked up as Texts.Automatic. A name not found in Encodings gives -1,
        // which Math.Max turns into 0, the automatic entry.
        fEncoding.SelectedIndex = Math.Max(0, Array.IndexOf(Encodings, profile.Encoding ?? Texts.Automatic));
        // The enum value is used directly as the index, so it depends on Separators having the
        // same order as PointSeparator.
        fSeparator.SelectedIndex = (int)profile.Separator;
        fOther.Text = profile.OtherSeparator.ToString();
        fDecimal.SelectedIndex = profile.Decimal == ',' ? 1 : 0;
        fHeader.Value = profile.HeaderLines;
        fIgnore.Text = string.Join(", ", profile.DiscardPrefixes);
        // The columns are shown as comma-separated keys. Build reads them back token by token
        // through PointFields.Parse.
        fColumns.Text = string.Join(", ", profile.Columns.Select(PointFields.Key));
        fSystem.SelectedIndex = (int)profile.System;
        fEpsg.Text = profile.Epsg?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        fLink.IsChecked = profile.Link;
        fTable.IsChecked = profile.Table;

        Button ok = new()
        {
            Name = "pointprofile-ok",
            Content = Texts.OK,
            MinWidth = 80,
            IsDefault = true
        };
        Button cancel = new()
        {
            Name = "pointprofile-cancel",
            Content = Texts.Cancel,
            MinWidth = 80,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // When Build returns null the window stays open, and the message Build wrote to fError is
        // visible for correction.
        ok.Click += (_, _) =>
        {
            PointProfile? result = Build();
            if (result is not null)
            {
                Close(result);
            }
        };
        cancel.Click += (_, _) => Close(null);

        StackPanel panel = new()
        {
            Margin = new Thickness(16),
            Spacing = 6,
            Children =
            {
                PageSetupWindow.Row(Texts.PointProfileName + ':', fName),
                PageSetupWindow.Section(Texts.PointFields),
                PageSetupWindow.Row(Texts.Encoding + ':', fEncoding),
                PageSetupWindow.Row(Texts.Delimiter + ':', fSeparator, fOther),
                PageSetupWindow.Row(Texts.DecimalSeparator + ':', fDecimal),
                PageSetupWindow.Row(Texts.HeaderLines + ':', fHeader),
                PageSetupWindow.Row(Texts.DiscardPrefixes + ':', fIgnore),
                PageSetupWindow.Row(Texts.Fields + ':', fColumns),
                new TextBlock
                {
                    Classes = { "Hint" },
                    Text = Texts.PointProfileHint + string.Join(", ", PointFields.All.Select(f => f.Key)) + Texts.Period,
                    TextWrapping = TextWrapping.Wrap
                },
                PageSetupWindow.Section(Texts.PointSystemDefault),
                PageSetupWindow.Row(Texts.System + ':', fSystem),
                PageSetupWindow.Row(Texts.Epsg + ':', fEpsg),
                PageSetupWindow.Section(Texts.Options),
                PageSetupWindow.Row(string.Empty, fLink),
                PageSetupWindow.Row(string.Empty, fTable),
                fError,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { ok, cancel }
                }
            }
        };
        Content = panel;
    }

    public TextBox NameBox => fName;

    public TextBox ColumnsBox => fColumns;

    public TextBox DiscardBox => fIgnore;

    /// <summary>Assemble the profile from the dialog. Null and a message in the error
    /// label when the input cannot become a valid profile.</summary>
    public PointProfile? Build()
    {
        // The name is trimmed before the check, so a name made only of spaces counts as empty.
        string name = fName.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            fError.Text = Texts.PointProfileNameEmpty;
            return null;
        }
        List<PointField> fields = [];
        // Tokens are trimmed and empty ones are dropped, so "x, y,,z" yields three tokens. The
        // first token Parse does not recognise stops the build and is named in the error.
        foreach (string token in (fColumns.Text ?? string.Empty)
                     .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (PointFields.Parse(token) is not { } field)
            {
                fError.Text = Texts.PointProfileUnknownField(token);
                return null;
            }
            fields.Add(field);
        }
        int? epsg = null;
        string epsgText = fEpsg.Text?.Trim() ?? string.Empty;
        // An empty EPSG box leaves the code null rather than failing.
        if (epsgText.Length > 0)
        {
            // NumberStyles.None accepts only plain digits, so "32719" parses but "+5", "-1" and "3
            // 2" fail. A number that parses must also be known to CoordinateSystems.Find.
            if (!int.TryParse(epsgText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int code)
                || CoordinateSystems.Find(code) is null)
            {
                fError.Text = Texts.PointProfileUnknownEpsg(epsgText);
                return null;
            }
            epsg = code;
        }
        // Encoding index 0, or -1 when nothing is selected, stores null, meaning automatic.
        // Math.Max keeps an unselected separator or system combo at the first enum value instead
        // of -1. BuiltIn is always cleared, so a built-in profile comes back as a user copy.
        PointProfile built = fSource with
        {
            Name = name,
            BuiltIn = false,
            Encoding = fEncoding.SelectedIndex <= 0 ? null : Encodings[fEncoding.SelectedIndex],
            Separator = (PointSeparator)Math.Max(0, fSeparator.SelectedIndex),
            OtherSeparator = fOther.Text is { Length: > 0 } other ? other[0] : fSource.OtherSeparator,
            Decimal = fDecimal.SelectedIndex == 1 ? ',' : '.',
            HeaderLines = (int)(fHeader.Value ?? 0),
            DiscardPrefixes = new EquatableList<string>((fIgnore.Text ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)),
            Columns = fields,
            System = (PointSystemKind)Math.Max(0, fSystem.SelectedIndex),
            Epsg = epsg,
            Link = fLink.IsChecked == true,
            Table = fTable.IsChecked == true
        };
        // The last check, done by PointParser over the whole assembled profile. Its text is shown
        // unchanged and the profile is not returned.
        if (PointParser.ProfileProblem(built) is { } problem)
        {
            fError.Text = problem;
            return null;
        }
        return built;
    }
}
