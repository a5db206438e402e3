/*
 * Lets the user choose the image of a document insert by typing a path, browsing for a picture
 * file, or ticking the project certificate. The certificate box turns the path row on and off. OK
 * closes with a copy of the insert carrying the chosen path, or with null when nothing usable was
 * chosen. Cancel always closes with null.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Chooses the image of a document insert: a picture file, or the project's certificate when the
/// project has one. Closes with the insert carrying the chosen path, or null when cancelled.
/// </summary>
public sealed class DocImageWindow : UmbrellaWindow
{
    /// <summary>The path that stands for the project's own certificate image.</summary>
    public const string CertificatePath = "STAMP_PATH_CERT";

    private readonly TextBox _path;

    public DocImageWindow(DocInsert insert, bool hasCertificate)
    {
        Insert = insert;
        Title = "Imagem do documento";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        _path = new TextBox { Text = insert.Path, Watermark = "Arquivo de imagem" };
        var browse = new Button { Content = "..." };
        browse.Click += async (_, _) =>
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                FileTypeFilter = [FilePickerFileTypes.ImageAll],
            });
            // A cancelled picker gives an empty list, and a file with no local path gives null, so
            // in both cases the typed path stays as it was.
            if (files.FirstOrDefault()?.TryGetLocalPath() is { } local) _path.Text = local;
        };
        // The box can only be ticked when the project has a certificate, and it starts ticked only
        // if the insert already holds CertificatePath.
        var certificate = new CheckBox
        {
            Content = "Usar o certificado do projeto",
            IsEnabled = hasCertificate,
            IsChecked = hasCertificate && insert.Path == CertificatePath,
        };
        certificate.IsCheckedChanged += (_, _) => _path.IsEnabled = browse.IsEnabled = certificate.IsChecked != true;
        // Sets the starting state directly because the change handler does not run for the initial
        // value.
        _path.IsEnabled = browse.IsEnabled = certificate.IsChecked != true;

        var row = new DockPanel();
        DockPanel.SetDock(browse, Dock.Right);
        row.Children.Add(browse);
        row.Children.Add(_path);
        var body = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(12) };
        body.Children.Add(row);
        body.Children.Add(certificate);

        var footer = new DialogFooter();
        footer.Ok.Click += (_, _) =>
        {
            // A ticked certificate wins over any typed text. Otherwise the text is trimmed, so "
            // " becomes "" and OK closes with null, just as Cancel does.
            string? path = certificate.IsChecked == true ? CertificatePath : _path.Text?.Trim();
            // The with expression copies Insert with the new Path and leaves the original insert
            // unchanged.
            Close(string.IsNullOrEmpty(path) ? null : Insert with { Path = path });
        };
        footer.Cancel.Click += (_, _) => Close(null);

        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;
    }

    /// <summary>The insert whose image is chosen.</summary>
    public DocInsert Insert { get; }
}
