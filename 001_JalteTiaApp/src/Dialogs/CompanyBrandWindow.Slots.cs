/*
 * Builds one row per brand image location, with a thumbnail, a read-only path box, action buttons,
 * a notice line, and fit buttons that appear only when a placement warning exists. Each row keeps
 * the file the user chose in Source, while the path box holds what is shown and saved; after
 * ApplyFit that becomes the prepared file. Set and ApplyFit both run Check. Check asks the owning
 * window how an empty slot is filled, reloads the thumbnail, recomputes warnings and the default
 * badge, and then the owner rechecks the rows that depend on this slot. Picking and cropping go
 * through the owner's PickAsync, CropImage and SetImage, so the owner also tracks the last slot
 * that was set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>Os locais da marca — uma linha por imagem, com a miniatura, o caminho e os avisos.</summary>
public sealed partial class CompanyBrandWindow
{
    /// <summary>
    /// One image location in the dialog. It owns its controls and reads from and writes back to the
    /// owning window for inheritance, cropping and dependent refreshes.
    /// </summary>
    private sealed class SlotRow
    {
        private readonly CompanyBrandWindow Owner;
        private readonly BrandSlot SlotValue;
        private readonly Image ImageView;
        private readonly TextBlock MissingText;
        private readonly TextBox PathBox;
        private readonly TextBlock Notice;
        private readonly StackPanel Recommendations;
        private readonly Border Badge;
        private readonly Button Crop;
        /// <summary>
        /// The file as chosen, kept apart from PathBox.Text so that each fit option is prepared
        /// from the original and not from an earlier prepared output.
        /// </summary>
        private string Source = string.Empty;
        private readonly bool Used;
        private IReadOnlyList<string> WarningsValue = Array.Empty<string>();
        private bool DefaultValue;

        /// <summary>
        /// Every control is named with the slot tag as a suffix, so each row's controls are
        /// distinct. When the slot is not used by the current document, the italic "Marca do
        /// Umbrella" label is shown.
        /// </summary>
        public SlotRow(CompanyBrandWindow owner, BrandSlot slot, bool used)
        {
            ImageView = new Image { Stretch = Stretch.Uniform };
            MissingText = new TextBlock
            {
                Text = "Sem imagem",
                Classes = { ThemeKeys.ClassMuted },
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Source = string.Empty;
            WarningsValue = Array.Empty<string>();
            Owner = owner;
            SlotValue = slot;
            Used = used;
            var tag = slot.Tag;
            ImageView.Name = "BrandImage_" + tag;
            Crop = new Button { Name = "BrandCrop_" + tag, Content = "Recortar…", IsVisible = false };
            ToolTip.SetTip(Crop, "Ajusta a imagem para ficar como queira no último tamanho que ela vai ter na prancha");
            Crop.Click += CropClicked;
            PathBox = new TextBox { Name = "BrandPath_" + tag, IsReadOnly = true, HorizontalAlignment = HorizontalAlignment.Stretch };
            Notice = new TextBlock { Name = "BrandNotice_" + tag, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            // Bound to a resource observable rather than set once, so the colour follows theme
            // changes.
            Notice.Bind(TextBlock.ForegroundProperty, Notice.GetResourceObservable(ThemeKeys.TextMuted));
            var mark = new Border
            {
                Name = "BrandMark_" + tag,
                Width = 132,
                Height = 44,
                Padding = new Thickness(3),
                BorderThickness = new Thickness(1),
                Child = new Panel { Children = { ImageView, MissingText } }
            };
            mark.Bind(Border.BorderBrushProperty, mark.GetResourceObservable(ThemeKeys.Border));
            mark.Bind(Border.BackgroundProperty, mark.GetResourceObservable(ThemeKeys.SurfaceContent));

            var choose = new Button { Name = "BrandPick_" + tag, Content = "Escolher imagem…" };
            var change = new Button { Name = "BrandSearch_" + tag, Content = "Procurar…" };
            // The tooltip text depends on whether a factory default exists for this tag.
            ToolTip.SetTip(change, BrandDefaults.Has(tag) ? $"Abrir {BrandDefaults.FileName(tag)}" : "Não há histórico para esta cópia do JalteTia");
            Badge = new Border
            {
                Name = "BrandBadge_" + tag,
                Padding = new Thickness(5, 0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "Padrão", Classes = { ThemeKeys.ClassCaption } }
            };
            Badge.Bind(Border.BorderBrushProperty, Badge.GetResourceObservable(ThemeKeys.Accent));
            choose.Click += PickClicked;
            change.Click += ReadMeClicked;
            var fit = Action("BrandFit_" + tag, "Enquadrar inteira", BrandFit.Fit, "Mostra a imagem inteira, mesmo que sobre espaço desta caixa");
            var fill = Action("BrandFill_" + tag, "Preencher", BrandFit.Crop, "Preenche esta caixa mesmo cortando parte da imagem");
            var crest = Action("BrandCrest_" + tag, "Brasão completo", BrandFit.Center, "Mostra o brasão inteiro dentro desta caixa");
            // Hidden until Check finds a message that starts with "Este local", the only kind of
            // message these buttons address.
            Recommendations = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, IsVisible = false, Children = { fit, fill, crest } };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(6, 0, 0, 0), Children = { choose, Crop, change } };
            DockPanel.SetDock(buttons, Dock.Right);

            var text = new StackPanel
            {
                Spacing = 3,
                Margin = new Thickness(10, 0, 0, 0),
                Children =
                {
                    new StackPanel
                    {
                        Name = "BrandHeader_" + tag,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new TextBlock { Text = slot.Label, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                            Badge,
                            new TextBlock { Name = "BrandIdeal_" + tag, Text = slot.IdealPixelsText, Classes = { ThemeKeys.ClassMuted }, VerticalAlignment = VerticalAlignment.Center },
                            new TextBlock { Name = "BrandDefault_" + tag, Text = "Marca do Umbrella", Classes = { ThemeKeys.ClassMuted }, FontStyle = FontStyle.Italic, IsVisible = !used, VerticalAlignment = VerticalAlignment.Center }
                        }
                    },
                    new DockPanel { Children = { buttons, PathBox } },
                    Notice,
                    Recommendations
                }
            };
            // The restore and same-for-all buttons are added only for slots that have a factory
            // default.
            if (BrandDefaults.Has(tag))
            {
                var restore = new Button { Name = "BrandRestore_" + tag, Content = "Restaurar padrão", Classes = { ThemeKeys.ClassCompact } };
                var same = new Button { Name = "BrandSameAll_" + tag, Content = "Usar em todos", Classes = { ThemeKeys.ClassCompact } };
                ToolTip.SetTip(restore, "Voltar a usar a imagem do Umbrella neste local");
                ToolTip.SetTip(same, "Usar esta imagem em todos os locais");
                restore.Click += ClearClicked;
                same.Click += FolderClicked;
                text.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { restore, same } });
            }
            // The header tooltip holds the ideal size followed by one line per measure. For
            // example, a measure of 40.0 by 12.5 mm is shown as "40 × 12.5 mm" because of the 0.#
            // format.
            ToolTip.SetTip(text.Children[0], $"Tamanho ideal: {slot.IdealText}{Environment.NewLine}{string.Join(Environment.NewLine, slot.Measures.Select(m => $"{m.Source}: {m.WidthMm:0.#} × {m.HeightMm:0.#} mm"))}");

            Grid.SetColumn(text, 1);
            var row = new Grid { ColumnDefinitions = new("Auto,*") };
            row.Children.Add(mark);
            row.Children.Add(text);
            // Root is the grid the window places either in the main list or in the collapsed
            // expander.
            Root = row;
        }

        public Control Root { get; }
        public BrandSlot Slot => SlotValue;
        public bool InUse => Used;
        /// <summary>
        /// This reflects the path box, which after a fit holds the prepared file, so it can differ
        /// from Source.
        /// </summary>
        public string Path => PathBox.Text ?? string.Empty;

        /// <summary>O rótulo atual do botão de recorte, ou <see langword="null"/> com ele escondido.</summary>
        public string? CropButton => Crop.IsVisible ? Crop.Content as string : null;

        public void Refresh()
        {
            // The crop button is shown only when the owner has a crop callback and the row has a
            // path. Its label switches to "Ajustar recorte…" when BrandCrop.Stored finds a stored
            // crop for that path.
            Crop.IsVisible = Owner.CropImage != null && Path.Length > 0;
            Crop.Content = BrandCrop.Stored(Path) == null ? "Recortar…" : "Ajustar recorte…";
        }

        public IReadOnlyList<string> Warnings { get => WarningsValue; private set => WarningsValue = value; }
        public bool IsDefault { get => DefaultValue; private set => DefaultValue = value; }

        /// <summary>
        /// Null is treated as empty, which makes the slot fall back to inherited or default images.
        /// Dependents are refreshed after the check so that they resolve against the new path.
        /// </summary>
        public void Set(string? path)
        {
            Source = path ?? string.Empty;
            PathBox.Text = Source;
            Check(Source, CheckKind.All);
            Owner.RefreshDependents(SlotValue.Tag);
        }

        /// <summary>
        /// The owner calls this when a parent slot changes. It checks the current Path rather than
        /// Source, so a prepared file stays in place.
        /// </summary>
        public void Recheck() => Check(Path, CheckKind.All);

        /// <summary>
        /// Does nothing until a file has been chosen. It always prepares from Source, so pressing
        /// several fit buttons in turn does not compound.
        /// </summary>
        public void ApplyFit(BrandFit fit)
        {
            if (Source.Length == 0)
                return;

            var target = BrandSlots.Prepare(Source, SlotValue, fit);
            PathBox.Text = target;
            // With Fit, Check keeps only the messages that start with "Este local". Every other
            // fit runs the full set of checks.
            Check(target, fit == BrandFit.Fit ? CheckKind.Size : CheckKind.All);
            Owner.RefreshDependents(SlotValue.Tag);
        }

        private Button Action(string name, string text, BrandFit fit, string tip)
        {
            var button = new Button { Name = name, Content = text };
            ToolTip.SetTip(button, tip);
            button.Click += (_, _) => ApplyFit(fit);
            return button;
        }

        private enum CheckKind
        {
            All,
            Size
        }

        /// <summary>
        /// Resolves what the slot displays, loads it, sets the badge, and rebuilds the notices in
        /// this order, so Warnings and the notice text always describe the same path.
        /// </summary>
        private void Check(string path, CheckKind kind = CheckKind.All)
        {
            var (image, missing) = Owner.Resolve(SlotValue.Tag, path);
            // The watermark explains where an empty slot's image comes from. It is cleared once
            // the slot has its own path.
            PathBox.Watermark = path.Length > 0 ? null : missing;
            ImageView.Source = LoadBitmap(image);
            MissingText.IsVisible = ImageView.Source == null;
            // The slot counts as default only when nothing resolved to a file and a bitmap still
            // loaded, which happens only through the factory image in LoadBitmap.
            IsDefault = image.Length == 0 && ImageView.Source != null;
            Badge.IsVisible = IsDefault;

            var notices = new List<string>();
            if (path.Length > 0)
            {
                var pixels = CompanyProfile.Pixels(path);
                // When the image cannot be measured, a single fixed message is added. That message
                // is not subject to the Size filter, and because it does not start with "Este
                // local" it does not reveal the fit buttons.
                notices.AddRange(pixels is { } p ? SlotValue.Check(p.Item1, p.Item2).Where(m => kind == CheckKind.All || m.StartsWith("Este local", StringComparison.Ordinal)) : ["Não consegui medir esta imagem. Ela ficará visível, mas a ferramenta não conseguiu confirmar o formato."]);
            }

            // The path may have changed, so the crop button's visibility and label are recomputed
            // here.
            Refresh();
            Warnings = notices;
            Notice.Text = string.Join(" ", notices);
            Notice.IsVisible = notices.Count > 0;
            Recommendations.IsVisible = notices.Any(n => n.StartsWith("Este local", StringComparison.Ordinal));
        }

        /// <summary>
        /// An empty path loads the slot's factory image from memory, and a file path is rasterized
        /// first. A missing file or any of the listed exceptions yields null, so a bad file shows
        /// "Sem imagem" instead of raising an error.
        /// </summary>
        private Bitmap? LoadBitmap(string path)
        {
            try
            {
                if (path.Length == 0)
                {
                    var factory = BrandSlots.FactoryImage(SlotValue.Tag);
                    return factory == null ? null : new Bitmap(new MemoryStream(factory));
                }

                return File.Exists(path) ? new Bitmap(CompanyProfile.Rasterized(path)) : null;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException or System.Xml.XmlException or NotSupportedException)
            {
                return null;
            }
        }

        private async void CropClicked(object? _, RoutedEventArgs __) => await Owner.CropAsync(SlotValue.Tag);

        /// <summary>
        /// Pick, then optionally crop, then store through the owner so that lastSlot is updated.
        /// Cancelling at either step leaves the slot as it was.
        /// </summary>
        private async void PickClicked(object? _, RoutedEventArgs __)
        {
            var path = await Owner.PickAsync(SlotValue);
            if (path != null)
            {
                var crop = Owner.CropImage;
                path = crop == null ? path : await crop(SlotValue, path);
                if (path != null)
                    Owner.SetImage(SlotValue.Tag, path);
            }
        }

        /// <summary>
        /// Storing an empty path makes the slot go back to inherited or factory images.
        /// </summary>
        private void ClearClicked(object? _, RoutedEventArgs __) => Set(string.Empty);

        private void ReadMeClicked(object? _, RoutedEventArgs __) => Owner.OpenReadMe();

        private void FolderClicked(object? _, RoutedEventArgs __) => Owner.OpenBrandFolder();
    }
}
