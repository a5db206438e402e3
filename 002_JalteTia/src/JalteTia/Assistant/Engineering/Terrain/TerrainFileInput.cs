using System.IO;
using JalteTia.Core.Terrain;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Gets the source file for a TIN — by the file dialog where the
/// interface has one, else by a prompt.
/// </summary>
public static class TerrainFileInput
{
    /// <summary>
    /// The path the user means, or null on Esc. The native dialog when
    /// available; otherwise a prompt that also accepts quoted paths.
    /// </summary>
    public static async Task<string?> PathAsync(
        EditorSession s, string title, string filter,
        IReadOnlyList<string> patterns)
    {
        if (s.UseDialogs && s.Ui.HasFileDialog) return await s.Ui.PickFileAsync(title, filter, patterns);
        PromptResult r = await s.GetStringAsync(
            title + Strings.ruta_del_archivo__entre_comillas_si_tiene_espacios);
        if (!r.IsOk) return null;
        // Users may paste a path wrapped in quotes; trimming whitespace first lets the quotes come
        // off, and an input that is blank or only quotes counts as no file.
        string p = r.Text.Trim().Trim('"');
        return p.Length > 0 ? p : null;
    }

    /// <summary>
    /// Prompts for a survey file (kot/dat/pts/csv), detects its format —
    /// asking to confirm it — and parses it as a background job. Returns the
    /// points, or null on cancel/error.
    /// </summary>
    public static async Task<List<SurfacePoint>?> ReadPointFileAsync(
        EditorSession s)
    {
        var path = await PathAsync(s, Strings.archivo_de_puntos,
            Strings.archivos_de_puntos,
            ["*.kot", "*.dat", "*.pts", "*.csv"]);
        if (path is null) return null;

        string format = Strings.auto;
        try
        {
            // Only the first 50 lines are read for detection, so a large file is not loaded just
            // to guess its format.
            var head = File.ReadLines(path).Take(50).ToList();
            format = TerrainPointFile.Detect(head);
            // Echoes up to three non-blank sample lines so the user can judge the detected format
            // before confirming it.
            foreach (var line in head.Where(d => d.Trim().Length > 0).Take(3))
                s.WriteLine(Strings.desde + line);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            s.WriteLine(Strings.perror__ + x.Message);
            return null;
        }

        // An unrecognised detection result falls back to auto rather than becoming the prompt
        // default.
        if (!TerrainPointFile.Formats.Contains(format)) format = Strings.auto;

        PromptResult keyword = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = Strings.Formato_detectado_0pulsa_Intro_o_elige_otro_
                + format + Strings.t_,
            Keywords = KeywordList.Parse(Strings.tin_dat_pts_csv_kot, Strings.tin_dat_pts_csv_kot),
            Default = format,
        });
        if (keyword.IsCancel) return null;
        // Enter with no keyword keeps the detected format.
        string chosen = keyword.Keyword ?? format;

        try
        {
            // The trailing true is passed to WorkAsync along with the parse job; the shown code
            // does not reveal what it sets.
            var parsed = await s.WorkAsync(Strings.Reading_0_points_work
                + Path.GetFileName(path), _ =>
                TerrainPointFile.Parse(TerrainPointFile.ReadLines(path),
                    chosen), true);
            s.WriteLine(parsed.Points.Count.ToString(Strings.point_count_format)
                + Strings.Read_0_points_from_1_format_2
                + Path.GetFileName(path) + Strings.in_ + parsed.Format + Strings._
                + (parsed.Skipped > 0
                    ? Strings.skipped_ + parsed.Skipped + Strings._1_line_s_skipped : Strings.be));
            // Fewer than three points cannot form a triangle, so such a read returns null even
            // though the count was printed.
            return parsed.Points.Count >= 3 ? parsed.Points : null;
        }
        catch (IOException x)
        {
            s.WriteLine(Strings.perror__ + x.Message);
            return null;
        }
    }
}
