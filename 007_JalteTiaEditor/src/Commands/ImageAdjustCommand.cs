/*
 * Lets the user select raster images and then sets their brightness, contrast or fade. In the GUI,
 * when a dialog is available, the dialog starts from the first image's values and all three
 * results are written to every selected image. Otherwise the command asks for one keyword, then a
 * whole number from 0 to 100, and sets only that property. The flag given to the constructor picks
 * the command name, alias, description and which of these two paths runs.
 */
using JalteTia.Core.Entities;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// IMAGEADJUST — brightness/contrast/fade for one or more raster images. Graphical
/// dialog in the GUI, text prompts in -COMMANDLINE.
/// </summary>
public sealed class ImageAdjustCommand : EditorCommand
{
    /// <summary>
    /// Set once in the constructor and never changed, so one instance always keeps the same name,
    /// aliases and code path.
    /// </summary>
    private readonly bool _commandLine;
    public ImageAdjustCommand(bool commandLine = false) { _commandLine = commandLine; }
    public override string Name => _commandLine ? "-IMAGEADJUST" : "IMAGEADJUST";
    public override string LocalName => _commandLine ? "-IMAGEADJUST" : "IMAGEADJUST";
    /// <summary>
    /// Only the dialog variant gets the short alias; the "-IMAGEADJUST" variant has none.
    /// </summary>
    public override IReadOnlyList<string> Aliases => _commandLine ? Array.Empty<string>() : new[] { "IA" };
    public override string Description => _commandLine ? "Commandline image adjust" : "Adjust raster-image brightness, contrast and fade";
    private static readonly KeywordList Keywords = KeywordList.Parse("Brightness/Contrast/Fade", "Brightness/Contrast/Fade");

    public override async Task RunAsync(EditorSession s)
    {
        var imgs = await ImageEdits.SelectAsync(s);
        if (imgs is null || imgs.Count == 0) return;
        // Without the command-line flag the text prompts still run when the UI has no image-adjust
        // dialog.
        if (!_commandLine && s.Ui.HasImageAdjustDialog)
        {
            ImageAdjustment? result = null;
            // The dialog is seeded from the first selected image only, so values that differ on
            // the other images are not shown.
            result = await s.Ui.ShowImageAdjustDialogAsync(ImageAdjustment.Of(imgs[0]), imgs[0].FilePath);
            if (result is not null)
                ImageEdits.Apply(s, LocalName, imgs, img => { img.Brightness = result.Brightness; img.Contrast = result.Contrast; img.Fade = result.Fade; });
            return;
        }
        // -COMMANDLINE fallback
        var picked = await s.GetKeywordAsync(new KeywordPrompt { Message = "Brightness/Contrast/Fade of images <B>:", Keywords = Keywords, Default = "Brightness" });
        if (picked.IsCancel) return;
        // Maps the chosen keyword to a label and to the first image's current value; any keyword
        // that is not Contrast or Fade is treated as Brightness.
        var (label, current) = picked.Keyword switch
        {
            var k when k == "Contrast" => ("Contrast", imgs[0].Contrast),
            var k when k == "Fade" => ("Fade", imgs[0].Fade),
            _ => ("Brightness", imgs[0].Brightness),
        };
        while (true)
        {
            var n = await s.GetIntegerAsync(new IntegerPrompt
            {
                Message = $"New {label} value <{current.ToString(System.Globalization.CultureInfo.InvariantCulture)}>:",
                Default = current,
                Min = 0,
                Max = 100,
            });
            if (n.IsCancel) return;
            // Any result that is neither cancel nor OK, such as plain Enter, keeps the current
            // value.
            var value = n.IsOk ? (int)n.Value : current;
            // Checks the range again here; for example 150 prints the message and the loop asks
            // again instead of applying it.
            if (value < 0 || value > 100) { s.WriteLine("Value must be between 0 and 100."); continue; }
            ImageEdits.Apply(s, LocalName, imgs, img =>
            {
                switch (picked.Keyword)
                {
                    // Dispatches on the same keyword as the label switch, so the property that is
                    // written matches the one that was prompted for.
                    case { } k when k == "Contrast": img.Contrast = value; break;
                    case { } k when k == "Fade": img.Fade = value; break;
                    default: img.Brightness = value; break;
                }
            });
            return;
        }
    }
}
