/*
 * Creates rectangular paper-space viewports in the active layout and changes the on/off and
 * display-lock flags of existing ones. RunAsync hands the layout from LayoutSpace.InPaperAsync to
 * RunInPaperAsync, which reads one point or keyword. Two corners, Fit, or the 2/3/4 arrangements
 * all end in Commit. Commit measures the model-space extents once, fits every new viewport to them
 * through FitModel, and adds them all to the layout block in a single transaction. The On, Off and
 * Lock options instead go through LockAsync, which edits the selected viewports in their own
 * transaction.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// <c>MVIEW</c> &#8212; cria viewports no layout ativo. A cria&#231;&#227;o nunca altera o model space.
/// </summary>
public sealed partial class MviewCommand : EditorCommand
{
    public const string MainPrompt = "Especifique o canto da viewport ou [Ativar/Desativar/AJustar/APlicarcorplotagem/Bloquear/NOvo/Nome/OBjeto/Poligonal/Restaurar/CAmada/2/3/4] <Ajustar>:";
    public const string OppositePrompt = "Especificar canto oposto:";
    public const string FirstCornerPrompt = "Especificar primeiro canto ou [AJustar] <AJustar>:";
    /// <summary>
    /// ArrangeAsync shows the two arrangement texts as prompt messages, chosen by viewport count.
    /// </summary>
    public const string Arrange2Prompt = "Inserir organização da viewport [Horizontal/Vertical] <Vertical>:";
    public const string Arrange3Prompt = "Inserir organização da viewport [Horizontal/Vertical/aCima/aBaixo/Esquerda/Direita] <Direita>:";
    public const string LockPrompt = "Bloqueio de visualização de viewport [Ativar/Desativar]:";

    /// <summary>
    /// Keywords with no case in the switch of RunInPaperAsync fall to its default branch and only
    /// print the invalid-option message.
    /// </summary>
    private static readonly KeywordList MainKeywords =
        KeywordList.Parse($"{L(v => v.Activate4_Activate__Desativar__Flt6528)}/{L(v => v.On_On__Off__Flt0803)}/{L(v => v.Off_Off)}/{L(v => v.Fit)}/{L(v => v.Restore)}/{L(v => v.Hideplotflag_Applyplotsetting)}/{L(v => v.HidePlot)}/{L(v => v.ShadePlotSetting)}/{L(v => v.Lock)}/{L(v => v.NewViewports2_New__Novo_viewport__Flt9907)}/{L(v => v.New)}/{L(v => v.Name)}/{L(v => v.Objectsvar)}/{L(v => v.Object)}/{L(v => v.Polygonal)}/{L(v => v.Restore)}/{L(v => v.LayerAssociation)}/{L(v => v.LayerAssociationNone__Associa__Flt0240)}/{L(v => v.Plotstyle_ApplyPlotstyle)}/{L(v => v.OverrideVpClip_Overrideclip)}/2/3/4",
                       $"{L(v => v.Activate4_Activate__Desativar__Flt6528)}/{L(v => v.On_On__Off__Flt0803)}/{L(v => v.Off_Off)}/{L(v => v.Fit)}/{L(v => v.Hideplotflag_Applyplotsetting)}/{L(v => v.HidePlot)}/{L(v => v.ShadePlotSetting)}/{L(v => v.NewViewports2_New__Novo_viewport__Flt9907)}/{L(v => v.New)}");

    /// <summary>
    /// Fit is the only keyword offered at the first corner, and AllowNone lets an empty reply keep
    /// the printable area.
    /// </summary>
    private static readonly KeywordList FirstKeywords =
        KeywordList.Parse($"{L(v => v.Fit)}/{L(v => v.Fit)}",
                       $"{L(v => v.Fit)}");

    private static readonly KeywordList Arrange2Keywords =
        KeywordList.Parse($"{L(v => v.Horizontal)}/{L(v => v.Vertical)}",
                       $"{L(v => v.Horizontal)}/{L(v => v.Vertical)}");

    private static readonly KeywordList Arrange3Keywords =
        KeywordList.Parse($"{L(v => v.Horizontal)}/{L(v => v.Vertical)}/{L(v => v.Above)}/{L(v => v.Below)}/{L(v => v.Left)}/{L(v => v.Right)}",
                       $"{L(v => v.Right)}");

    /// <summary>
    /// Keywords for the Lock sub-prompt.
    /// </summary>
    private static readonly KeywordList OffOnKeywords =
        KeywordList.Parse($"{L(v => v.On)}/{L(v => v.Off_Off)}",
                       $"{L(v => v.On)}");
    public override string Name => "MVIEW";
    public override string LocalName => L(v => v.Viewports);
    public override IReadOnlyList<string> Aliases => [L(v => v.Vports), L(v => v.Viewports), L(v => v.Viewports_____1)];
    public override string Description => L(v => v.CreateAndManageViewports);

    /// <summary>
    /// MVIEW exige um layout ativo: toda cria&#231;&#227;o vai para <see cref="LayoutSpace.InPaperAsync"/>.
    /// </summary>
    public override Task RunAsync(EditorSession s) => LayoutSpace.InPaperAsync(s, layout => RunInPaperAsync(s, layout));

    /// <summary>
    /// Reads either a corner or a keyword, then dispatches; an empty reply counts as Fit.
    /// </summary>
    private async Task RunInPaperAsync(EditorSession s, Layout layout)
    {
        var r = await s.GetPointAsync(new PointPrompt
        {
            Message = L(v => v.Specifytheviewporttosetlw_Flt8587),
            Keywords = MainKeywords, AllowNone = true,
        });
        // Cancelling here ends the command without touching the layout.
        if (r.IsCancel) { return; }
        if (r.IsOk)
        {
            // The preview rebuilds a temporary viewport from the first corner to the cursor on
            // every move.
            var f2 = await s.GetPointAsync(new PointPrompt
            {
                Message = L(v => v.Specifyoppositecorner),
                BasePoint = r.Point,
                Preview = cur => [BuildViewport(s, r.Point, cur)],
            });
            // Corner order doesn't matter because BoxOf takes the min and max of both points; any
            // reply other than a point commits nothing.
            if (f2.IsOk) { Commit(s, layout, [BoxOf(r.Point, f2.Point)]); }
            return;
        }

        switch (r.Status == PromptStatus.None ? L(v => v.Fit) : r.Keyword)
        {
            case string k when k == L(v => v.Fit):
                // One viewport that fills the page's printable rectangle.
                Commit(s, layout, [layout.Page.Printable]); break;
            case string k when k == L(v => v.On_On) || k == L(v => v.Off_Off):
                // Sets IsOn on every selected viewport, and writes the closing message only when
                // the keyword was On.
                await LockAsync(s, vp => vp.IsOn = r.Keyword == L(v => v.On_On), r.Keyword == L(v => v.On_On)); break;
            case string k when k == L(v => v.Lock):
                {
                    var kw = await s.GetKeywordAsync(new KeywordPrompt
                    {
                        Message = L(v => v.Includeselectedrestorableviewport_Flt6241),
                        Keywords = OffOnKeywords,
                    });
                    // Cancel or an empty reply leaves every viewport unchanged.
                    if (kw.Status != PromptStatus.Keyword) { return; }
                    // The lock flag is true only for the On keyword, and no message is written.
                    await LockAsync(s, vp => vp.DisplayLocked = kw.Keyword == L(v => v.On_On), false);
                    break;
                }
            case "2":
            case "3":
            case "4":
                // The digit is turned into the count by character arithmetic, for example '3' -
                // '0' = 3.
                await ArrangeAsync(s, layout, r.Keyword[0] - '0'); break;
            default:
                s.WriteLine(L(v => v.Invalidoption_InvalidoptionArgument)); break;
        }
    }

    /// <summary>
    /// Asks for an arrangement (for 2 or 3 only), then an area, then commits the pieces that Split
    /// returns.
    /// </summary>
    private static async Task ArrangeAsync(EditorSession s, Layout layout, int count)
    {
        // The defaults are Vertical for two and Right for three; Split ignores the arrangement for
        // four, so no prompt is shown then.
        string arrangement = count == 2 ? L(v => v.Vertical) : L(v => v.Right);
        if (count < 4)
        {
            var a = await s.GetKeywordAsync(new KeywordPrompt
            {
                Message = count == 2 ? Arrange2Prompt : Arrange3Prompt,
                Keywords = count == 2 ? Arrange2Keywords : Arrange3Keywords,
                Default = arrangement,
            });
            if (a.IsCancel) { return; }
            // A reply with no keyword, such as Enter, keeps the default arrangement.
            arrangement = a.Keyword ?? arrangement;
        }
        var f1 = await s.GetPointAsync(new PointPrompt
        {
            Message = L(v => v.Specifyfirstcorner_Flt9313),
            Keywords = FirstKeywords, AllowNone = true,
        });
        if (f1.IsCancel) { return; }
        // Any reply that isn't a point or a cancel (Enter or the Fit keyword) keeps the printable
        // page area.
        Rect2d area = layout.Page.Printable;
        if (f1.IsOk)
        {
            var f2 = await s.GetPointAsync(new PointPrompt
            {
                Message = L(v => v.Specifyoppositecorner),
                BasePoint = f1.Point,
                Preview = cur => [BuildViewport(s, f1.Point, cur)],
            });
            if (!f2.IsOk) { return; }
            area = BoxOf(f1.Point, f2.Point);
        }
        Commit(s, layout, Split(area, count, arrangement));
        s.WriteLine(L(v => v.Viewportdisplaylockingisnow));
    }

    internal static Rect2d Rect(double x1, double y1, double x2, double y2) => new Rect2d(x1, y1, x2, y2);

    /// <summary>
    /// Divide a &#225;rea em <c>count</c> viewports conforme o arranjo. Sempre cobre a &#225;rea toda, sem sobreposi&#231;&#227;o.
    /// </summary>
    public static List<Rect2d> Split(Rect2d P, int count, string arrangement)
    {
        // Corners and midpoints of the area; for (0,0)-(90,60), mx is 45 and my is 30, and a
        // three-way Vertical split cuts at x = 30 and 60.
        double x1 = P.MinX, y1 = P.MinY, x2 = P.MaxX, y2 = P.MaxY;
        double mx = (x1 + x2) / 2, my = (y1 + y2) / 2;
        switch (count)
        {
            // Top half first, then bottom half.
            case 2 when arrangement == L(v => v.Horizontal):
                return [Rect(x1, my, x2, y2), Rect(x1, y1, x2, my)];
            // Every two-viewport arrangement except Horizontal splits into left and right halves
            // at mx.
            case 2:
                return [Rect(x1, y1, mx, y2), Rect(mx, y1, x2, y2)];
            case 3 when arrangement == L(v => v.Horizontal):
                // Three full-width bands, listed from top to bottom in thirds of the height.
                return [Rect(x1, y1 + 2 * (y2 - y1) / 3, x2, y2), Rect(x1, y1 + (y2 - y1) / 3, x2, y1 + 2 * (y2 - y1) / 3), Rect(x1, y1, x2, y1 + (y2 - y1) / 3)];
            case 3 when arrangement == L(v => v.Vertical):
                return [Rect(x1, y1, x1 + (x2 - x1) / 3, y2), Rect(x1 + (x2 - x1) / 3, y1, x1 + 2 * (x2 - x1) / 3, y2), Rect(x1 + 2 * (x2 - x1) / 3, y1, x2, y2)];
            case 3 when arrangement == L(v => v.Above):
                // A full-width top half, with the bottom half split into left and right.
                return [Rect(x1, my, x2, y2), Rect(x1, y1, mx, my), Rect(mx, y1, x2, my)];
            case 3 when arrangement == L(v => v.Below):
                return [Rect(x1, y1, x2, my), Rect(x1, my, mx, y2), Rect(mx, my, x2, y2)];
            case 3 when arrangement == L(v => v.Left):
                // A full-height left half, with the right half split into top and then bottom.
                return [Rect(x1, y1, mx, y2), Rect(mx, my, x2, y2), Rect(mx, y1, x2, my)];
            // Any other arrangement, including the default Right: a full-height right half, with
            // the left half split top then bottom.
            case 3:
                return [Rect(mx, y1, x2, y2), Rect(x1, my, mx, y2), Rect(x1, y1, mx, my)];
            // Four quadrants, or any count other than 2 or 3: top-left, top-right, bottom-left,
            // bottom-right.
            default:
                return [Rect(x1, my, mx, y2), Rect(mx, my, x2, y2), Rect(x1, y1, mx, my), Rect(mx, y1, x2, my)];
        }
    }

    /// <summary>
    /// Normalises two arbitrary corners into a min/max rectangle and drops Z.
    /// </summary>
    private static Rect2d BoxOf(Vector3d a, Vector3d b) => new Rect2d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    private static Entity BuildViewport(EditorSession s, Vector3d p1, Vector3d p2)
    {
        var r = BoxOf(p1, p2);
        // The 1e-9 floor keeps the preview from reaching zero size while the cursor lines up with
        // the first corner.
        return new PaperViewport(s.Document.CurrentLayer, new Vector3d((r.MinX + r.MaxX) / 2, (r.MinY + r.MaxY) / 2, 0), Math.Max(r.Width, 1e-9), Math.Max(r.Height, 1e-9));
    }

    private static void Commit(EditorSession s, Layout layout, IReadOnlyList<Rect2d> rects)
    {
        Document doc = s.Document;
        // The extents are computed once, before the transaction starts, so every viewport in this
        // call frames the same model-space box.
        BoundingBox3d ext = doc.ComputeExtents(null, doc.ModelSpace);
        using Transaction t = s.StartTransaction(L(v => v.Viewports));
        foreach (Rect2d r in rects)
        {
            // Degenerate rectangles, for example two clicks with the same X, are skipped rather
            // than created.
            if (r.Width <= 0 || r.Height <= 0) { continue; }
            // Each viewport draws its identifier from the layout's own counter.
            var vp = new PaperViewport(doc.CurrentLayer, new Vector3d((r.MinX + r.MaxX) / 2, (r.MinY + r.MaxY) / 2, 0), r.Width, r.Height) { Id = layout.NextViewportId() };
            FitModel(vp, ext);
            t.Add(vp, layout.Block);
        }
        // One commit covers all the viewports of the call together.
        t.Commit();
    }

    private static async Task LockAsync(EditorSession s, Action<PaperViewport> apply, bool report)
    {
        SelectionOutcome sel = await ObjectSelector.SelectAsync(s, new SelectionOptions { UsePickFirst = false });
        // A null entity list means the selection gave no result, so nothing is changed.
        if (sel.Entities is null) { return; }
        // Keeps only the viewports among the selected entities; with none there is nothing to do.
        List<PaperViewport> vps = LayoutSpace.Viewports(s, sel.Entities);
        if (vps.Count == 0) { return; }
        using (Transaction t = s.StartTransaction(L(v => v.Viewports)))
        {
            // Each viewport is passed to t.Modify before apply changes it.
            foreach (PaperViewport v in vps) { t.Modify(v); apply(v); }
            t.Commit();
        }
        if (report) { s.WriteLine(L(v => v.Viewportdisplaylockingisnow)); }
    }

    /// <summary>Recalcula view height/centro a partir dos bounds do model space, cobertura total sem distor&#231;&#227;o.</summary>
    public static void FitModel(PaperViewport vp, BoundingBox3d extents)
    {
        // With an empty model, the view matches the paper size: a 40x30 viewport gets a view
        // height of 30 and a centre of (20,15).
        if (extents.IsEmpty) { vp.ViewHeight = vp.Height; vp.ModelCenter = new Vector3d(vp.Width / 2, vp.Height / 2, 0); return; }
        double w = Math.Max(extents.Max.X - extents.Min.X, 1e-9), h = Math.Max(extents.Max.Y - extents.Min.Y, 1e-9);
        // Picks the height that shows both the full model height and the full width at the
        // viewport's aspect ratio, plus a 2% margin; for extents of 100x50 in a 20x20 viewport,
        // max(50, 100*20/20) = 100, giving 102.
        vp.ViewHeight = Math.Max(h, w * vp.Height / vp.Width) * 1.02;
        vp.ModelCenter = new Vector3d((extents.Min.X + extents.Max.X) / 2, (extents.Min.Y + extents.Max.Y) / 2, 0);
    }
}
