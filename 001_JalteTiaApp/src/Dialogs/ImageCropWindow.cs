// ImageCropWindow — the editor that fits a saved logo or signature picture
// into the shape its title-block slot wants.
//
// It shows the picture rendered into the slot's own frame, with three ways to
// fill it: Contain, Cover and Stretch (the nonuniform squeeze, behind a
// checkbox so nobody does it by accident), plus dragging to pan, a transparent
// or white background, zoom, 90° rotation and re-centring. A miniature of the
// slot as it sits in the title block is shown below.
//
// Apply renders from the original source file rather than an already-saved variant.

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using System.IO;
using System.Xml;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

public sealed class ImageCropWindow : UmbrellaWindow
{ /// <summary>Frame edge, in logical pixels: the width for wide slots (Longest), the height for the others (Shortest).</summary>
  private const double Longest = 440, Shortest = 200;

  private readonly BrandSlot Slot;
  private readonly string Source;     // original file; empty when the slot was empty
  private readonly SKBitmap Original;
  private readonly Image Preview = new () { Name = "CropPreview", Stretch = Avalonia.Media.Stretch.Fill };   /* the slot as it will print */
  private readonly Image Mini = new () { Name = "CropMini", Stretch = Avalonia.Media.Stretch.Fill };         /* the same slot in the title block */
  private readonly Border Frame;   /* the frame the picture is panned in */
  private readonly RadioButton Fit = new () { Name = "CropFit", Content = Strings.ImageCrop_Fit, GroupName = "CropMode", IsChecked = true };
  private readonly RadioButton Cover = new () { Name = "CropCover", Content = Strings.ImageCrop_Cover, GroupName = "CropMode" };
  private readonly RadioButton Stretch = new () { Name = "CropStretch", Content = Strings.ImageCrop_Stretch, GroupName = "CropMode", IsEnabled = false };
  private readonly CheckBox AllowSquash = new () { Name = "CropAllowStretch", Content = Strings.ImageCrop_AllowStretch };
  private readonly RadioButton Transparent = new () { Name = "CropTransparent", Content = Strings.ImageCrop_Transparent, GroupName = "CropBackground", IsChecked = true };
  private readonly RadioButton White = new () { Name = "CropWhite", Content = Strings.ImageCrop_White, GroupName = "CropBackground" };
  private readonly NumberField Zoom = new ("CropZoom", 20, 800, 10, 0, Strings.Unit_Percent, 80);
  private readonly TextBlock Note = new () { Name = "CropDpi", Classes = { "StatusBarText" }, TextWrapping = TextWrapping.Wrap };
  private readonly TextBlock Warning_ = new () { Name = "CropWarning", TextWrapping = TextWrapping.Wrap };
  private bool Rigging;                                    // events that are just us setting controls
  private Point? Grab;                                     // pointer at last move while panning

  public ImageCropWindow() : this(BrandSlots.Of ("Logo"), string.Empty) { }   // design-time only

  /// <summary>
  /// Opens the editor for one slot and its stored picture. <paramref name="start"/>, when given,
  /// wins over the crop stored with the picture; without either the editor starts from a
  /// centred Contain on a transparent background.
  /// </summary>
  public ImageCropWindow(BrandSlot slot, string path, BrandCrop start = null)   // "" when the slot is empty
   { Slot = slot;
     (string Path, BrandCrop Saved)? stored = path.Length > 0 ? BrandCrop.Stored (path) : null;
     // The stored record can name a different file from the one passed in, and Apply renders from
     // that file, so Source takes its path when there is one.
     Source = stored?.Path ?? path;
     // The explicit start crop wins over the one stored with the picture, and the centred Contain
     // is used only when neither exists. Every crop, including this first one, passes through
     // Normalized before the dialog holds it.
     Crop = (start ?? stored?.Saved ?? new BrandCrop (CropMode.Fit, .5, .5, 1, 0, CropBackground.Transparent)).Normalized();
     Original = Load (Source);
     Name = "ImageCropWindow";
     Title = Strings.ImageCrop_Title + slot.Label;
     HelpCommand = Strings.HelpDialogs;
     SizeToContent = SizeToContent.WidthAndHeight;
     CanResize = false;
     ShowInTaskbar = false;
     WindowStartupLocation = WindowStartupLocation.CenterOwner;

     (double W, double H) = Frame0 (slot.Aspect);
     Frame = new Border
      { Name = "CropFrame", Width = W, Height = H,
        BorderThickness = new Thickness (1), ClipToBounds = true,
        Cursor = new Cursor (StandardCursorType.SizeAll), Child = Preview };
     Frame.Bind (Border.BorderBrushProperty, Frame.GetResourceObservable ("PanelOutline"));
     Frame.Bind (Border.BackgroundProperty, Frame.GetResourceObservable ("CanvasBrush"));
     Frame.PointerPressed += PointerGrab;
     Frame.PointerMoved += PointerSlide;
     Frame.PointerReleased += PointerRelease;
     Frame.PointerWheelChanged += Wheel;

     Warning_.Bind (TextBlock.ForegroundProperty, Warning_.GetResourceObservable ("ZeroWarnPanel"));

     (RadioButton, CropMode)[] modes =
      [ (Fit, CropMode.Fit), (Cover, CropMode.Fill), (Stretch, CropMode.Stretch)];
     foreach ((RadioButton b, CropMode m) in modes)
      b.IsCheckedChanged += (_, _) => { if (!Rigging && b.IsChecked == true) SetMode (m); };
     ToolTip.SetTip (Fit, Strings.ImageCrop_Fit_Tip); ToolTip.SetTip (Cover, Strings.ImageCrop_Cover_Tip); ToolTip.SetTip (Stretch, Strings.ImageCrop_Stretch_Tip);
     AllowSquash.IsCheckedChanged += (_, _) => AllowStretch = AllowSquash.IsChecked == true;
     // Only Transparent is listened to. White shares its group, so checking White unchecks
     // Transparent, and this one handler covers both choices.
     Transparent.IsCheckedChanged += (_, _) => { if (!Rigging) SetBackground (Transparent.IsChecked == true ? CropBackground.Transparent : CropBackground.White); };
     // The field works in percent and the crop holds a factor, so 150 becomes 1.5.
     Zoom.ValueChanged += (_, v) => { if (!Rigging) SetZoom (v / 100); };

     Button turn = new() { Name = "CropRotate", Content = Strings.ImageCrop_Rotate }, center = new() { Name = "CropCentre", Content = Strings.ImageCrop_Center };
     ToolTip.SetTip (center, Strings.ImageCrop_Center_Tip);
     turn.Click += (_, _) => Rotate();
     // Re-centring also resets zoom to 1, while mode, rotation and background stay as they are.
     center.Click += (_, _) => Change (Crop with { CenterX = .5, CenterY = .5, Zoom = 1 });

     FieldGrid form = new (2);
     form.Add (Strings.ImageCrop_Mode_Label, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
          Children = { Fit, Cover, Stretch, AllowSquash } });
     form.Add (Strings.ImageCrop_Zoom, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Zoom, center } });
     form.Add (Strings.ImageCrop_Background, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
          Children = { Transparent, White, turn } });
     Control preview = Thumbnail();
     DialogFooter ok = new (Strings.Common_Ok, Strings.Common_Cancel);
     ok.Ok.Name = "CropOk"; ok.Ok.Classes.Add ("AccentButton"); ok.Cancel.Name = "CropCancel";
     // The dialog result is the saved path, or null when there is no source or the save failed.
     ok.Ok.Click += (_, _) => Close (Apply());
     ok.Cancel.Click += (_, _) => Close();
     Content = new StackPanel
      { Children =
         { new StackPanel
            { Margin = new Thickness (12, 10, 12, 8), Spacing = 8, Children =
               { new TextBlock { Name = "CropIdeal", Text = Strings.ImageCrop_Ideal + slot.IdealText, FontWeight = FontWeight.SemiBold },
                 new Border { HorizontalAlignment = HorizontalAlignment.Center, Child = Frame },
                 new TextBlock { Text = Strings.ImageCrop_Drag, Classes = { "StatusBarText", "HeaderText" }, HorizontalAlignment = HorizontalAlignment.Center },
                 form, Note, Warning_,
                 new TextBlock { Text = Strings.ImageCrop_Places + slot.Place + Strings.ImageCrop_Places_End, Classes = { "StatusBarText", "HeaderText" } }, preview } },
           ok } };
     Refresh();
     Preview_(); }

  /// <summary>The crop the dialog currently holds — the geometry itself, not just the file it is saved to.</summary>
  public BrandCrop Crop { get; private set; }

  /// <summary>The last failure or resolution warning shown under the preview; empty when there is none.</summary>
  public string Warning => Warning_.Text ?? string.Empty;

  /// <summary>Whether the nonuniform Stretch mode may be chosen.</summary>
  public bool AllowStretch
   { get => Stretch.IsEnabled;
     // Withdrawing permission while Stretch is the current mode falls back to Contain, so the crop
     // never keeps a mode its button can no longer select.
     set { AllowSquash.IsChecked = value; Stretch.IsEnabled = value; if (Crop.Mode == CropMode.Stretch && !value) SetMode (CropMode.Fit); } }

  // The settings, each through the same path a control would take: normalize,
  // refresh the readouts, re-render the preview.
  public void SetMode (CropMode mode)
   { if (mode == CropMode.Stretch && !AllowStretch) return;
     Change (Crop with { Mode = mode }); }

  public void SetZoom (double zoom) => Change (Crop with { Zoom = zoom });

  public void SetBackground (CropBackground background) => Change (Crop with { Background = background });

  public void Rotate () => Change (Crop with { Rotation = Crop.Rotation + 90 });

  /// <summary>
  /// Pans by a pixel delta measured in the preview, converted through the scale the render uses,
  /// so the same gesture covers the same fraction of the picture.
  /// </summary>
  public void Pan (double dx, double dy)
   { // Through the same transform that will place the pixels, from the turned source's own rectangle.
     (int sw, int sh) = Crop.Turned (Original.Width, Original.Height);
     (double sx, double sy) = Crop.Scales (Original.Width, Original.Height, (int) Math.Round (Frame.Width), (int) Math.Round (Frame.Height));
     // The pixel delta becomes a fraction of the rendered picture's size, so sx*sw is the
     // picture's width on screen. For example, if it renders 880 px wide, a 44 px drag moves the
     // centre by 0.05. The minus sign makes the picture follow the pointer. Math.Max keeps a zero
     // scale from dividing by zero.
     BrandCrop moved = Crop with { CenterX = Crop.CenterX - dx / Math.Max (1e-9, sx * sw),
       CenterY = Crop.CenterY - dy / Math.Max (1e-9, sy * sh) };
     // The frame size is rounded to whole pixels in the same way as for Scales above, so both
     // calls see the same frame.
     Change (moved.Covering (Original.Width, Original.Height, (int) Math.Round (Frame.Width), (int) Math.Round (Frame.Height))); }

  /// <summary>
  /// Saves the image (<see cref="BrandCrop.Apply"/>) and returns where it went — or null
  /// with the failure in <see cref="Warning"/>. The source is the original file, never the
  /// variant an earlier crop left behind.
  /// </summary>
  public string Apply ()
   { try { return Source.Length == 0 ? null : Crop.Apply (Source, Slot); }
     catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentException)
      { Warning_.Text = Strings.ImageCrop_NotApplied + e.Message; return null; } }

  /// <summary>
  /// The order matters: normalize first, so the controls and the preview both show the corrected
  /// crop and never the raw request.
  /// </summary>
  private void Change (BrandCrop c) { Crop = c.Normalized(); Refresh(); Preview_(); }

  private void Refresh ()
   { Rigging = true;
     Fit.IsChecked = Crop.Mode == CropMode.Fit;
     Cover.IsChecked = Crop.Mode == CropMode.Fill;
     // A crop that arrives already in Stretch mode, from the constructor or SetMode, turns the
     // permission on, because otherwise its radio button would be checked but disabled.
     if (Crop.Mode == CropMode.Stretch) { AllowSquash.IsChecked = true; Stretch.IsEnabled = true; }
     Stretch.IsChecked = Crop.Mode == CropMode.Stretch;
     Transparent.IsChecked = Crop.Background == CropBackground.Transparent;
     White.IsChecked = Crop.Background == CropBackground.White;
     // The zoom is rounded to whole percent for the field. Rigging stops this assignment from
     // coming back through SetZoom.
     Zoom.Value = Math.Round (Crop.Zoom * 100);
     Rigging = false; }

  /// <summary>One render, two surfaces: the big frame and the slot in the title block; the resolution readout is refreshed with it.</summary>
  private void Preview_ ()
   { int width = Original.Width, height = Original.Height;
     int deviceW = width, deviceH = height;
     // The readout uses the source's full pixel size and passes 300 as the reference resolution.
     Note.Text = string.Format (Strings.ImageCrop_Dpi, deviceW, deviceH, Crop.Dpi (deviceW, deviceH, Slot), Slot.WidthPx, Slot.HeightPx, 300);
     Warning_.Text = Crop.DpiWarning (deviceW, deviceH, Slot) ?? string.Empty;
     Warning_.IsVisible = Warning_.Text.Length > 0;
     // The raster is rendered at device pixels rather than logical ones. A 440-wide frame at 1.5
     // scaling renders 660 px, so the preview stays sharp.
     double scale = VisualRoot?.RenderScaling ?? 1;   // the raster rides at the surface's resolution
     Bitmap bitmap = Raster (Crop.Render (Original, (int) Math.Round (Frame.Width * scale), (int) Math.Round (Frame.Height * scale)));
     // One bitmap feeds both images. Each stretches it to its own box, and the miniature shares
     // the frame's aspect, so it shows the same crop.
     Preview.Source = bitmap; Mini.Source = bitmap; }

  /// <summary>
  /// The slot in miniature as it sits in the title block, at its own aspect (capped to a small
  /// row), with reference labels beside it.
  /// </summary>
  private Control Thumbnail ()
   { (double slotW, double slotH) = Frame0 (Slot.Aspect);
     // The miniature fits inside a 160×40 box at the slot's aspect. A 440×110 frame scales by
     // 160/440 to 160×40, and a 200×200 frame scales by 0.2 to 40×40.
     double scale = Math.Min (160 / slotW, 40 / slotH);
     Border slot = new () { Width = slotW * scale, Height = slotH * scale, Child = Mini, VerticalAlignment = VerticalAlignment.Center };
     StackPanel ghosts = new () { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness (8, 0, 0, 0) };
     // Band slots get their own label in capitals and an outline. Any other slot is labelled with
     // the brand, signer and approver reference tags.
     bool bandSlot = Slot.Tag is "Logo" or "Signature" or "FooterChip";
     string[] reference = bandSlot ? [Slot.Label.ToUpperInvariant()] : [Strings.Brand_Tag, Strings.Signer_Tag, Strings.Approver_Tag];
     foreach (string n in reference)
      { TextBlock ghost = new () { Text = n, FontSize = 9 };
        ghost.Bind (TextBlock.ForegroundProperty, ghost.GetResourceObservable ("TbText"));
        ghosts.Children.Add (ghost); }
     if (bandSlot)
      { slot.BorderThickness = new Thickness (1);
        slot.Bind (Border.BorderBrushProperty, slot.GetResourceObservable ("TbText")); }
     Border block = new () { Name = "CropBlock", Padding = new Thickness (10, 6), HorizontalAlignment = HorizontalAlignment.Left,
      Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { slot, ghosts } } };
     block.Bind (Border.BackgroundProperty, block.GetResourceObservable ("TbFill"));
     return block; }

  /// <summary>Slot aspect → frame size: wide slots get the longest edge, narrow ones the shortest.</summary>
  private static (double W, double H) Frame0 (double aspect)
   => aspect >= 2.2 ? (Longest, Math.Round (Longest / aspect)) : (Math.Round (Shortest * aspect), Shortest);

  private static SKBitmap Load (string path)
   { try { if (path.Length > 0 && File.Exists (path))
            { SKBitmap decoded = SKBitmap.Decode (CompanyProfile.Rasterized (path));
              if (decoded != null) return decoded; } }
     catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidDataException || e is ArgumentException || e is XmlException) { }
     // Any decode failure in the listed kinds, or a missing file, lands here. The rest of the
     // dialog can then work on a real bitmap without null checks.
     return new SKBitmap (1, 1, false); }   // unreadable file: an inert 1×1, so the dialog still opens and Apply reports the failure

  private static Bitmap Raster (SKBitmap b)
   { using (b) using (SKImage i = SKImage.FromBitmap (b)) using (SKData png = i.Encode (SKEncodedImageFormat.Png, 100))
      return new Bitmap (new MemoryStream (png.ToArray())); }

  /// <summary>Closing releases the source decoded at construction.</summary>
  protected override void OnClosed (EventArgs e) { base.OnClosed (e); Original.Dispose(); }

  // ——— pointer pan ————————————————————————————————————————————————————————

  private void PointerGrab (object sender, PointerPressedEventArgs e)
   { Grab = e.GetPosition (Frame); e.Pointer.Capture (Frame); }

  private void PointerSlide (object sender, PointerEventArgs e)
   { if (Grab is not { } from) return;
     Point to = e.GetPosition (Frame);
     Pan (to.X - from.X, to.Y - from.Y);
     // Grab moves to the current point, so each Pan receives only the step since the last event,
     // not the total drag.
     Grab = to; }

  private void PointerRelease (object sender, PointerReleasedEventArgs e)
   { Grab = null; e.Pointer.Capture (null); }

  private void Wheel (object sender, PointerWheelEventArgs e)
   { SetZoom (Crop.Zoom * Math.Pow (1.1, e.Delta.Y)); e.Handled = true; }
}
