/*
 * Runs the TIN surface creation command: it picks a unique surface name, collects a point source,
 * and hands a TerrainDefinition to Run. When the terrain form is available, the form supplies the
 * whole definition. Otherwise the command line asks for a name and one source choice: point
 * groups, description codes, layers, selected points, a point file, or End. Run creates the
 * surface inside a transaction, prints any warnings, commits only when a model was built, and then
 * reports the surface.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>TIN 創建曲面。</summary>
public sealed class CreateSurfaceCommand : EditorCommand
{
    public override string Name => "CREATESURFACE";
    public override string LocalName => "CREATESURFACE";
    public override IReadOnlyList<string> Aliases => ["SURFACE"];
    public override string Description => "創建 TIN 曲面";

    public override async Task RunAsync(EditorSession s)
    {
        TerrainSurfaces.EnsureReactor();
        var doc = s.Document;
        // Passing null yields the default suggested name, which is shown in the form and as the
        // prompt default.
        var name = TerrainSurfaces.UniqueName(doc, null);

        if (TerrainForms.Available(s))
        {
            // A null form result means the user cancelled, so Run is skipped. In both cases the
            // command returns without reaching the command-line prompts.
            if (await s.Ui.ShowFormAsync(TerrainForms.Create(doc, name)) is { } form)
                await Run(s, TerrainForms.ReadCreate(form), null);
            return;
        }

        var r = await s.GetStringAsync($"曲面名稱 <{name}>: ", true);
        if (r.IsCancel) return;
        // A blank reply falls back to the suggested name. Typed text is passed through UniqueName
        // again, so it may be adjusted.
        var n = TerrainSurfaces.UniqueName(doc, string.IsNullOrWhiteSpace(r.Text) ? name : r.Text);

        var src = new TerrainPointSource();
        var k = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = "加入點來源 [點群(G)/編碼(C)/圖層(L)/選擇(S)/檔案(F)/完成(E)] <完成>: ",
            Keywords = KeywordList.Parse("End/Code/Layer/Group/Select/File", "完成/編碼/圖層/點群/選擇/檔案"),
            Default = "完成",
        });
        if (k.IsCancel) return;
        List<SurfacePoint>? embedded = null;
        if (k.IsKeyword("完成"))
        {
            // Choosing End without picking a source sets the group list to the single entry "*".
            src = src with { Groups = ["*"] };
        }
        else if (k.IsKeyword("點群"))
        {
            s.WriteLine("可用點群：" + string.Join('、', PointGroups.All(doc).Select(PointGroups.Label)));
            var gv = await s.GetStringAsync("點群 (例 NG,NNG): ", true);
            if (!gv.IsOk) return;
            // Each entry is resolved through PointGroups.Find, and entries with no match drop out.
            // For example, "NG, X" with no group X keeps only NG's name.
            var names = gv.Text.Split(new[] { ',', ';' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(g => PointGroups.Find(doc, g)?.Name)
                .OfType<string>().ToList();
            if (names.Count == 0) { s.WriteLine("無符合的點群。"); return; }
            src = src with { Groups = names };
        }
        else if (k.IsKeyword("編碼"))
        {
            // 自動列出圖面上已有的編碼
            var found = PointSurvey.Points(doc).Select(p => TerrainSurfaces.CodeOf(p.Point.Description))
                .Where(c => c.Length > 0).Distinct().Order().ToList();
            if (found.Count > 0) s.WriteLine("圖面編碼：" + string.Join('、', found));
            var v = await s.GetStringAsync("編碼 (保留,逗號分隔；- 開頭為排除) <全部>: ", true);
            if (!v.IsOk) return;
            // Tokens starting with '-' go to ExcludeCodes with the dash removed. For example,
            // "EP,-TREE" keeps EP and excludes TREE.
            var toks = v.Text.Split([',', ';', ' '],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            src = src with
            {
                Codes = toks.Where(t => !t.StartsWith('-')).ToList(),
                ExcludeCodes = toks.Where(t => t.StartsWith('-')).Select(t => t[1..]).ToList(),
            };
        }
        else if (k.IsKeyword("圖層"))
        {
            var v = await s.GetStringAsync("圖層 (名稱或萬用字元，逗號分隔): ", true);
            if (!v.IsOk) return;
            src = src with
            {
                Layers = v.Text.Split(',', ';')
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList(),
            };
        }
        else if (k.IsKeyword("選擇"))
        {
            s.WriteLine("請選擇高程點（Point 或 地形點）：");
            if (await ObjectSelector.SelectAsync(s) is not { } sel) return;
            // Only inserts carrying the PointSurvey record or plain Point entities are kept. Their
            // handles are written as hex using the invariant culture.
            var hs = sel.Where(e => e is Insert { } i && i.GetAppData(PointSurvey.RecordName) is not null || e is Point)
                .Select(e => e.Handle.ToString("X", System.Globalization.CultureInfo.InvariantCulture)).ToList();
            if (hs.Count == 0) { s.WriteLine("未選取到高程點。"); return; }
            // Records whether the selection held any plain Point entities, alongside survey-point
            // inserts.
            var cadPts = sel.OfType<Point>().Any();
            src = src with
            {
                Handles = hs,
                CadPoints = cadPts,
            };
        }
        else if (k.IsKeyword("檔案"))
        {
            // Points read from the file are passed straight to Run. A null result means the file
            // was cancelled or invalid.
            embedded = await TerrainFileInput.ReadPointFileAsync(s);
            if (embedded is null) return;   // 取消／無效 → 放棄本次
        }
        // With embedded points, Points is left null so the definition does not also name a source.
        await Run(s, new TerrainDefinition { Name = n, Kind = TerrainKind.Tin, Points = embedded is not null ? null : src }, embedded);
    }

    /// <summary>曲面指令對話本體。</summary>
    private static async Task Run(EditorSession d, TerrainDefinition e, List<SurfacePoint>? embedded)
    {
        var doc = d.Document;
        var tr = d.StartTransaction("曲面");
        try
        {
            var rec = await TerrainSurfaces.CreateAsync(d, tr, e, embedded, null, "TIN");
            var res = TerrainSurfaces.Model(doc, rec);
            foreach (var w in res.Warnings) d.WriteLine(w);
            // Warnings are printed first. With no model, the transaction is aborted rather than
            // committed.
            if (res.Model is null)
            {
                tr.Abort();
                return;
            }
            tr.Commit();
            // The report uses the definition read back from the record, falling back to e when
            // none is read.
            TerrainPick.Report(d, new TerrainSurface(rec, TerrainSurfaces.Read(rec) ?? e), res.Model);
        }
        finally
        {
            // Dispose runs on every path, including when CreateAsync throws.
            tr.Dispose();
        }
    }
}
