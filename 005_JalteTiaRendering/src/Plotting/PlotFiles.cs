/*
 * Plots sheets to disk, either as one PDF holding every sheet or as one PNG per sheet. Each output
 * is first written to a ".tmp" file beside its target. The temp files are moved over their targets
 * only after all output has been written. On any exception, including cancellation, the temp files
 * are deleted and the exception is rethrown. On success the method returns the target paths in
 * sheet order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;
using JalteTia.Core.Model;

namespace JalteTia.Rendering.Plotting;

/// <summary>
/// Writes plot sheets to PDF or PNG files through temporary files.
/// </summary>
public static class PlotFiles
{
  public const double DefaultPngDpi = 200;

  public static IReadOnlyList<string> Write(string path, IReadOnlyList<PlotSheet> sheets, bool png, double dpi,
                                            string title, Action<int> progress = null,
                                            System.Threading.CancellationToken cancel = default)
  {
    // Checks for cancellation before reporting, so the PDF writer can be stopped each time it
    // reports a page.
    void Report(int page)
    {
      cancel.ThrowIfCancellationRequested();
      progress?.Invoke(page);
    }

    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    var work = new List<(string Temp, string Target)>();
    try
    {
      cancel.ThrowIfCancellationRequested();
      if (!png)
      {
        var temp = TempName(path);
        work.Add((temp, path));
        using var output = File.Create(temp);
        PlotRenderer.WritePdf(output, sheets, title, null, Report);
      }
      else
      {
        for (var i = 0; i < sheets.Count; i++)
        {
          cancel.ThrowIfCancellationRequested();
          // The first sheet keeps the given path, and later sheets get a numbered name; for
          // example, "out/plan.png" gives "out/plan_2.png" for the second sheet.
          var target = i == 0 ? path : PngName(path, i + 1);
          var temp = TempName(target);
          work.Add((temp, target));
          using (var image = PlotRenderer.Raster(sheets[i], dpi, null))
          using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
          using (var output = File.Create(temp))
          {
            data.SaveTo(output);
          }

          progress?.Invoke(i + 1);
        }
      }

      // This is the last cancellation point, because once the moves begin the targets are already
      // being replaced.
      cancel.ThrowIfCancellationRequested();
      foreach (var (temp, target) in work)
      {
        File.Move(temp, target, overwrite: true);
      }

      var written = new List<string>();
      written.AddRange(work.Select(t => t.Target));
      return written.AsReadOnly();
    }
    catch
    {
      // Deleting a temp file that was never created, or that was already moved, fails quietly
      // inside Delete.
      foreach (var (temp, _) in work)
      {
        Delete(temp);
      }

      throw;
    }
  }

  public static string TempName(string file) => file + ".tmp";

  static void Delete(string path)
  {
    try { File.Delete(path); }
    catch (IOException) { }
    catch (UnauthorizedAccessException) { }
  }

  public static string PngName(string path, int number) =>
    Path.Combine(Path.GetDirectoryName(path) ?? string.Empty,
                 $"{Path.GetFileNameWithoutExtension(path)}_{number}{Path.GetExtension(path)}");

  public static string SafeName(string name)
  {
    var invalid = Path.GetInvalidFileNameChars();
    // Every character that is invalid in a file name becomes '_', then spaces and trailing dots
    // are trimmed; for example, "a/b." becomes "a_b". A name left empty falls back to the default
    // stem.
    var cleaned = new string(name.Select(b => Array.IndexOf(invalid, b) < 0 ? b : '_').ToArray()).Trim().TrimEnd('.');
    return cleaned.Length > 0 ? cleaned : RasterCore.Panel.Raster.DefaultStem;
  }
}
