/*
 * Renders display lists through OpenGL. Render draws one viewport over map imagery, a grid and an
 * underlay, and RenderLayout draws a paper sheet whose panes each scissor a model view, with the
 * paper list on top. Both go through DrawView, which keeps the mesh of the GpuList held in _target
 * current and refreshes the style and offset textures. It then walks the batches in order, merging
 * contiguous stroke ranges into instanced draws, stenciling and covering fills, interleaving
 * images by band and drawing point symbols last. Meshes, image textures and per-list state persist
 * across frames and age by the _frame counter.
 */
using SkiaSharp;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Rendering.Gpu.Gl;

namespace JalteTia.Rendering.Gpu
{
    public sealed partial class GpuSceneRenderer : IDisposable
    {
        /// <summary>
        /// Each style item takes 8 floats, which is two RGBA texels, so a 1024-texel row holds
        /// StylesPerRow = 512 items.
        /// </summary>
        private const int StyleTextureWidth = 1024;
        private const int StylesPerRow = 512;
        /// <summary>
        /// EnsureOffsets packs two floats per item, so one 1024-texel RGBA row holds 2048 item
        /// offsets.
        /// </summary>
        private const int OffsetTextureWidth = 1024;
        private readonly GlApi _gl;
        private readonly uint _lineProgram;
        private readonly uint _maskProgram;
        private readonly uint _fillProgram;
        private readonly uint _imageProgram;
        private readonly uint _blitProgram;
        private readonly int _blitView;
        private readonly int _blitTexture;
        private readonly int _blitFade;
        private readonly int _blitMultiply;
        private readonly uint _blitVao;
        private readonly uint _blitBuffer;
        /// <summary>
        /// Uniform locations are resolved once in the constructor. Each field is bound to the name
        /// string it is paired with there, and that pairing decides what a location feeds.
        /// </summary>
        private readonly int _lineView;
        private readonly int _linePan;
        private readonly int _lineQuads;
        private readonly int _lineStyles;
        private readonly int _lineOffsets;
        private readonly int _lineDashes;
        private readonly int _lineMasks;
        private readonly int _lineColor;
        private readonly int _maskView;
        private readonly int _fillView;
        private readonly int _fillBounds;
        private readonly int _fillBrush;
        private readonly int _fillColor;
        private readonly int _fillGradient;
        private readonly int _fillStop0;
        private readonly int _fillStop1;
        private readonly int _fillStop2;
        private readonly int _fillStops;
        private readonly int _imageView;
        private readonly int _imageTop;
        private readonly int _imageBottom;
        private readonly int _imageSampler;
        private readonly int _imageAdjust;
        private readonly int _imageSource;
        private readonly int _lineTwist;
        private readonly int _maskTwist;
        private readonly int _fillTwist;
        private readonly int _imageTwist;
        private readonly uint _quadVao;
        private readonly uint _segVao;
        private readonly uint _segBuffer;
        private readonly uint _fillVao;
        private readonly uint _fillBuffer;
        private readonly uint _styleTexture;
        private readonly uint _offsetTexture;
        /// <summary>
        /// These hold the row count each texture was last specified with. UploadData re-specifies
        /// the texture when the count changes and otherwise updates its texels in place.
        /// </summary>
        private int _offsetRows;
        private int _styleRows;
        private readonly GpuList _model;
        private GpuList? _paper;
        /// <summary>
        /// The GpuList that EnsureMesh, the upload methods, EnsureOverlay and UseLineProgram's dash
        /// texture act on. It starts as _model and is switched per pane or for the paper list.
        /// </summary>
        private GpuList _target;
        /// <summary>
        /// BeginFrame advances this once per frame. Cached lists and image textures store the frame
        /// of their last use and are aged against it.
        /// </summary>
        private long _frame;
        /// <summary>
        /// Counts the draw calls issued in the current frame; LastFrame reports it.
        /// </summary>
        private int _passes;
        private int _lineMinPixels;
        /// <summary>
        /// A cold-start build started by Prepare, tagged with the list, version and band it was
        /// started for. TakePrepared consumes it.
        /// </summary>
        private (DisplayList List, int Version, int Band, Task<GpuMesh?> Build)? _prepared;
        /// <summary>
        /// Grid upload state: the grid object last uploaded, its two lazily created colour
        /// textures, and the size they were specified at. The size is reset to (-1, -1) after a
        /// palette upload.
        /// </summary>
        private GridRaster? _gridUploaded;
        private uint _gridColumnTexture;
        private uint _gridRowTexture;
        private (int, int) _gridSize;
        /// <summary>
        /// The underlay image last uploaded and its texture, which is zero until first use.
        /// </summary>
        private SKImage? _underlayUploaded;
        private uint _underlayTexture;
        /// <summary>
        /// Scratch list that CollectTiles refills for each raster image drawn.
        /// </summary>
        private readonly List<RasterTileDraw> _tiles = new();
        /// <summary>
        /// The view rotation as (cos, sin), where (1, 0) means no rotation. DrawView sets it from
        /// the viewport and DrawPoints resets it for screen-space symbols.
        /// </summary>
        private (float, float) _twist = (1f, 0f);
        /// <summary>
        /// These staging arrays are reused and reallocated only when their length changes.
        /// _uploadedStyles is a copy of the last style data sent, used to skip identical uploads.
        /// </summary>
        private float[] _offsetData = [];
        private float[] _uploadedStyles = [];
        private float[] _styleData = [];
        /// <summary>
        /// Triangle fans of image clip outlines, flattened once per ImageItem. The weak table lets
        /// an entry go when its item is collected.
        /// </summary>
        private readonly ConditionalWeakTable<ImageItem, GpuFillVertex[]> _imageClipFans = new();
        /// <summary>
        /// Keyed by object identity rather than SKImage equality, with the frame of the last draw
        /// that EvictImages ages.
        /// </summary>
        private readonly Dictionary<SKImage, (uint Texture, long Frame)> _imageTextures = new(ReferenceEqualityComparer.Instance);
        private readonly List<GpuSegment> _pointSegments = new();
        /// <summary>
        /// GPU state for pane display lists other than the model list, keyed by identity with the
        /// frame of last use.
        /// </summary>
        private readonly Dictionary<DisplayList, (GpuList List, long Used)> _lists = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Pixels per view unit from the latest DrawView; UseLineProgram reads it for the smoothing
        /// width.
        /// </summary>
        private float _pixelsPerUnit = 1f;
        private byte[] _colorBytes = [];
        private float[] _gridVertices = [];

        public GpuSceneRenderer(GlApi gl)
        {
            _gl = gl;
            _lineProgram = gl.LinkProgram(LinesVertexSource, LinesFragmentSource,
                "u_view", "u_pan", "u_unpan");
            _maskProgram = gl.LinkProgram(MaskVertexSource, MaskFragmentSource,
                "u_view");
            _fillProgram = gl.LinkProgram(QuadVertexSource, SolidFragmentSource);
            _imageProgram = gl.LinkProgram(TextureVertexSource, TextureFragmentSource);
            _lineView = gl.GetUniformLocation(_lineProgram, "u_view");
            _linePan = gl.GetUniformLocation(_lineProgram, "u_pan");
            _lineQuads = gl.GetUniformLocation(_lineProgram, "u_unpan");
            _lineStyles = gl.GetUniformLocation(_lineProgram, "u_dashTex");
            _lineOffsets = gl.GetUniformLocation(_lineProgram, "u_dashInfo");
            _lineDashes = gl.GetUniformLocation(_lineProgram, "u_screenToWorld");
            _lineMasks = gl.GetUniformLocation(_lineProgram, "u_masks");
            _lineColor = gl.GetUniformLocation(_lineProgram, "u_color");
            _lineMinPixels = gl.GetUniformLocation(_lineProgram, "u_minPixels");
            _maskView = gl.GetUniformLocation(_maskProgram, "u_view");
            _fillView = gl.GetUniformLocation(_fillProgram, "u_view");
            _fillBounds = gl.GetUniformLocation(_fillProgram, "u_brushSource");
            _fillBrush = gl.GetUniformLocation(_fillProgram, "u_brush");
            _fillColor = gl.GetUniformLocation(_fillProgram, "u_stops01");
            _fillGradient = gl.GetUniformLocation(_fillProgram, "u_stops23");
            _fillStop0 = gl.GetUniformLocation(_fillProgram, "u_scaleOrigin");
            _fillStop1 = gl.GetUniformLocation(_fillProgram, "u_rotation");
            _fillStop2 = gl.GetUniformLocation(_fillProgram, "u_gradient");
            _fillStops = gl.GetUniformLocation(_fillProgram, "u_flip");
            _imageView = gl.GetUniformLocation(_imageProgram, "u_view");
            _imageTop = gl.GetUniformLocation(_imageProgram, "u_down");
            _imageBottom = gl.GetUniformLocation(_imageProgram, "u_right");
            _imageSampler = gl.GetUniformLocation(_imageProgram, "u_stamp");
            _imageAdjust = gl.GetUniformLocation(_imageProgram, "u_background");
            _imageSource = gl.GetUniformLocation(_imageProgram, "u_adjust");
            _lineTwist = gl.GetUniformLocation(_lineProgram, "u_twist");
            _maskTwist = gl.GetUniformLocation(_maskProgram, "u_twist");
            _fillTwist = gl.GetUniformLocation(_fillProgram, "u_twist");
            _imageTwist = gl.GetUniformLocation(_imageProgram, "u_twist");
            _blitProgram = gl.LinkProgram(BlitVertexSource, BlitFragmentSource,
                "u_view");
            _blitView = gl.GetUniformLocation(_blitProgram, "u_view");
            _blitTexture = gl.GetUniformLocation(_blitProgram, "u_tex");
            _blitFade = gl.GetUniformLocation(_blitProgram, "u_fade");
            _blitMultiply = gl.GetUniformLocation(_blitProgram, "u_multiply");
            // The blit VAO reads one four-float attribute at a 16-byte stride. DrawMap, DrawGrid
            // and DrawUnderlay write x, y, s, t per vertex in that layout.
            _blitVao = gl.GenVertexArray();
            _blitBuffer = gl.GenBuffer();
            gl.BindVertexArray(_blitVao);
            gl.BindBuffer(GlConst.ArrayBuffer, _blitBuffer);
            gl.EnableVertexAttribArray(0);
            gl.VertexAttribPointer(0, 4, GlConst.Float, false, 16, 0);
            gl.BindVertexArray(0);

            (_segVao, _segBuffer) = CreateInstancedSegVao();
            (_fillVao, _fillBuffer) = CreateInstancedFillVao();
            // No attributes are enabled on the cover quad VAO; draws on it take six vertices with
            // no vertex buffer feeding an attribute.
            _quadVao = gl.GenVertexArray();
            // The style and offset textures reuse the dash texture setup: nearest filtering and
            // edge clamping, so each texel is read exactly.
            _styleTexture = CreateDashTexture();
            _offsetTexture = CreateDashTexture();
            // The model list and the current target begin as the same GpuList.
            _model = CreateList();
            _target = _model;
        }

        /// <summary>
        /// Each GpuList gets its own segment and fill buffers and its own dash texture. The spare
        /// buffers for staged uploads are created later by BeginStagedUpload, on first need.
        /// </summary>
        private GpuList CreateList()
        {
            var list = new GpuList();
            (list.Va, list.SegBuf) = CreateInstancedSegVao();
            (list.FillVa, list.FillBuf) = CreateInstancedFillVao();
            list.DashTex = CreateDashTexture();
            return list;
        }

        /// <summary>
        /// Returns the GpuList for a display list, creating it on first use. Every call stamps the
        /// current frame, which keeps the list alive in EvictLists.
        /// </summary>
        private GpuList ListOf(DisplayList display)
        {
            if (!_lists.TryGetValue(display, out var entry))
            {
                entry = (CreateList(), _frame);
            }
            _lists[display] = (entry.List, _frame);
            return entry.List;
        }

        /// <summary>
        /// Frees a list whose display list is disposed or that went unused for more than 120
        /// frames. For example, a list last used in frame 1000 goes in frame 1121. Iterating over a
        /// ToList copy allows removal inside the loop.
        /// </summary>
        private void EvictLists()
        {
            foreach (var (display, (list, used)) in _lists.ToList())
            {
                if (display.IsDisposed || _frame - used > 120)
                {
                    DestroyList(list);
                    _lists.Remove(display);
                }
            }
        }

        private void DestroyList(GpuList list)
        {
            // CancelRebuild acts on _target, so the doomed list is swapped in for the call and the
            // previous target restored. This cancels its background build and drops its staged
            // mesh before the buffers go.
            var saved = _target;
            _target = list;
            CancelRebuild();
            _target = saved;
            _gl.DeleteVertexArray(list.Va);
            _gl.DeleteVertexArray(list.FillVa);
            _gl.DeleteBuffer(list.SegBuf);
            _gl.DeleteBuffer(list.FillBuf);
            // Spare buffers exist only after a staged upload created them, so a zero Va2 means
            // there is nothing more to free.
            if (list.Va2 != 0)
            {
                _gl.DeleteVertexArray(list.Va2);
                _gl.DeleteVertexArray(list.FillVa2);
                _gl.DeleteBuffer(list.SegBuf2);
                _gl.DeleteBuffer(list.FillBuf2);
            }
            _gl.DeleteTexture(list.DashTex);
        }

        /// <summary>Layers hidden in the current viewport; <c>null</c> when none.</summary>
        public IReadOnlySet<Layer>? ViewportFrozen { get; set; }

        /// <summary>Gates a visibility tag on the frozen set.</summary>
        private bool Shown(VisibilityKey v) => v.IsVisibleIn(ViewportFrozen);

        public RenderOptions Options { get; set; } = new();

        /// <summary>Smooths lines in the shader with coverage antialiasing.</summary>
        public bool SmoothLines { get; set; }

        /// <summary>Supplies embedded images' cached pixels.</summary>
        public RasterImageCache? Images { get; set; }

        /// <summary>Lock handed to background mesh builds.</summary>
        public object? SyncRoot { get; set; }

        /// <summary>
        /// Rebuilds the mesh on a background thread when the zoom leaves its band,
        /// keeping the old mesh on screen until the new one swaps in.
        /// Default on. Off rebuilds synchronously: <see cref="Render"/> returns with the final mesh.
        /// </summary>
        public bool BackgroundRebuild { get; set; } = true;

        /// <summary>A background rebuild finished or a staged upload still has work --
        /// the frame loop should repaint.</summary>
        public event Action? MeshReady;

        /// <summary>What the last frame rendered -- for stats overlays.</summary>
        public GpuFrameInfo LastFrame { get; private set; }

        public FrameStats Render(
            Viewport vp,
            DisplayList? list,
            IReadOnlyCollection<Entity>? selection,
            int widthPx,
            int heightPx)
        {
            long t0 = Stopwatch.GetTimestamp();
            // The frame is opened and cleared before the early return, so a missing list or a
            // degenerate viewport still shows the background.
            BeginFrame(widthPx, heightPx, Options.BackgroundSk);
            if (list is null || vp.Width <= 0 || vp.Height <= 0)
            {
                LastFrame = default;
                return default;
            }
            _target = _model;
            // Layers go back to front: map imagery, grid, underlay, then the drawing.
            DrawMap(vp, Options.BackgroundSk);
            DrawGrid(vp);
            DrawUnderlay(vp);
            var stats = DrawView(vp, list, selection, widthPx, heightPx, null);
            _gl.BindVertexArray(0);
            // The mesh cannot be null here, because EnsureMesh inside DrawView builds one when it
            // is missing.
            LastFrame = new GpuFrameInfo(_passes, _target.Mesh!.SegmentCount, _target.Mesh.FillCount,
                _target.Mesh.Band, _target.Rebuild is not null, _target.BuildTime);
            // Only image textures are aged here; pane lists are evicted by RenderLayout alone.
            EvictImages();
            stats = stats with { DrawTime = Stopwatch.GetElapsedTime(t0) };
            return stats;
        }

        /// <summary>Opens a frame: statistics, the viewport, blend state and the clear.</summary>
        private void BeginFrame(int widthPx, int heightPx, SKColor clear)
        {
            // _frame feeds the cache ages used by ListOf, EnsureImageTexture and EvictImages, so
            // it must advance exactly once per frame.
            _frame++;
            _passes = 0;
            var gl = _gl;
            gl.Viewport(0, 0, widthPx, heightPx);
            gl.Disable(GlConst.DepthTest);
            gl.Disable(GlConst.CullFace);
            gl.Disable(GlConst.ScissorTest);
            gl.Disable(GlConst.Dither);
            gl.Enable(GlConst.Blend);
            // Colour blends source-over with straight alpha, while destination alpha accumulates
            // as One, OneMinusSrcAlpha.
            gl.BlendFuncSeparate(GlConst.SrcAlpha, GlConst.OneMinusSrcAlpha, GlConst.One, GlConst.OneMinusSrcAlpha);
            gl.ColorMask(true, true, true, true);
            // Clear obeys the stencil write mask, so the mask is opened fully for the clear to
            // reset every stencil bit.
            gl.StencilMask(0xFF);
            // Alpha is always cleared to 1, whatever the background colour's alpha.
            gl.ClearColor(clear.Red / 255.0f, clear.Green / 255.0f, clear.Blue / 255.0f, 1);
            gl.ClearStencil(0);
            gl.Clear(GlConst.ColorBufferBit | GlConst.StencilBufferBit);
        }

        /// <summary>The pixel scissor rect, as its four glScissor values: floored at the
        /// low edge, ceiled at the high one, in bottom-left GL rows; negative sizes clamp to 0.</summary>
        private static (int x, int y, int width, int height) PaneScissor(SKRect clip, double scale, int heightPx)
        {
            // Edges round outward so partly covered pixels stay inside. At scale 2, clip left 10.2
            // and right 20.7 give x 20 and width 22. Rows flip because GL counts from the bottom:
            // with heightPx 600 and scale 1, top 100 and bottom 200 give y 400 and height 100.
            int x = (int)Math.Floor(clip.Left * scale);
            int right = (int)Math.Ceiling(clip.Right * scale);
            int y = (int)Math.Floor(heightPx - clip.Bottom * scale);
            int top = (int)Math.Ceiling(heightPx - clip.Top * scale);
            return (x, y, Math.Max(0, right - x), Math.Max(0, top - y));
        }

        /// <summary>Clears a pixel rect to one colour, ignoring blending.</summary>
        private void ClearRect(SKRect clip, SKColor color, double scale, int heightPx)
        {
            var (x, y, width, height) = PaneScissor(clip, scale, heightPx);
            var gl = _gl;
            // Clear respects the scissor box, which limits it to the rect. The test is disabled
            // again so later draws are not clipped.
            gl.Enable(GlConst.ScissorTest);
            gl.Scissor(x, y, width, height);
            gl.ClearColor(color.Red / 255.0f, color.Green / 255.0f, color.Blue / 255.0f, 1);
            gl.Clear(GlConst.ColorBufferBit);
            gl.Disable(GlConst.ScissorTest);
        }

        /// <summary>A paper layout: the paper as a sheet, then every pane's model
        /// list clipped to its rectangle, then the paper list on top.</summary>
        public FrameStats RenderLayout(LayoutFrame frame, Viewport paper, Viewport activeView,
            IReadOnlyCollection<Entity>? selection, int widthPx, int heightPx)
        {
            long t0 = Stopwatch.GetTimestamp();
            var save = Options;
            var backing = save.LayoutBackground;
            // desk is the paper colour made opaque. It fills the whole window when no paper
            // background is shown, and only the sheet when it is.
            var desk = new SKColor(save.PaperColor.R, save.PaperColor.G, save.PaperColor.B);
            BeginFrame(widthPx, heightPx,
                frame.ShowPaperBackground ? new SKColor(backing.R, backing.G, backing.B) : desk);
            if (paper.Width <= 0 || paper.Height <= 0)
            {
                LastFrame = default;
                return default;
            }
            // Pixels per paper unit. Pane clips are in paper units and PaneScissor scales them by
            // this.
            double scale = widthPx / paper.Width;
            // An empty page setup falls back to the default page.
            var page = frame.Layout.Page.IsEmpty ? PageSetup.Default() : frame.Layout.Page;
            var sheet = LayoutFrame.ScreenRect(paper, page.Sheet);
            if (frame.ShowPaperBackground)
            {
                // The shadow rect is cleared first so the sheet clear lands on top of it.
                if (frame.ShowPaperShadow)
                {
                    var shadow = save.PaperShadowColor;
                    ClearRect(LayoutFrame.ShadowRect(sheet), new SKColor(shadow.R, shadow.G, shadow.B),
                        scale, heightPx);
                }
                ClearRect(sheet, desk, scale, heightPx);
            }
            int batches = 0, culled = 0, points = 0;
            // Options are swapped for their on-paper variant while panes and paper draw. The
            // finally block restores them even if a draw throws.
            Options = LayoutFrame.OnPaper(save);
            try
            {
                var model = frame.Model;
                if (model is not null)
                {
                    _target = _model;
                    var panes = frame.Panes(paper, activeView);
                    // Highest view scale drawn this frame.
                    double capWs = panes.Count == 0 ? 0 : panes.Max(p => p.View.Scale) * scale;
                    // Model selection appears only while a pane is active; otherwise the selection
                    // is passed to the paper list below.
                    var selected = frame.Active is not null ? selection : null;
                    foreach (var pane in panes)
                    {
                        var (x, y, width, height) = PaneScissor(pane.Clip, scale, heightPx);
                        // A pane whose clip rounds to an empty pixel rect is skipped.
                        if (width == 0 || height == 0)
                            continue;
                        _gl.Enable(GlConst.ScissorTest);
                        _gl.Scissor(x, y, width, height);
                        // The pane's frozen layers gate Shown for its draws. They are cleared
                        // after the loop and again in finally.
                        ViewportFrozen = pane.Frozen;
                        DrawMap(pane.View, desk);
                        var paneList = frame.ModelFor(pane, model);
                        // A pane showing the model list itself uses _model; any other list gets
                        // its own cached GpuList, which marks it used this frame.
                        _target = ReferenceEquals(paneList, model) ? _model : ListOf(paneList);
                        var stats = DrawView(pane.View, paneList, selected, widthPx, heightPx, capWs);
                        // _target goes back to the model after each pane so the next pane and the
                        // paper step start from a known list.
                        _target = _model;
                        batches += stats.BatchesDrawn;
                        culled += stats.BatchesCulled;
                        points += stats.PointsDrawn;
                    }
                    ViewportFrozen = null;
                    _gl.Disable(GlConst.ScissorTest);
                }
                var paper2 = frame.Paper;
                if (paper2 is not null)
                {
                    // The paper GpuList is created on the first layout that has a paper list, then
                    // kept.
                    _target = _paper ??= CreateList();
                    // The paper list draws at the paper viewport's own scale, with no capWs, and
                    // without scissoring.
                    var stats = DrawView(paper, paper2, frame.Active is null ? selection : null, widthPx, heightPx, null);
                    batches += stats.BatchesDrawn;
                    culled += stats.BatchesCulled;
                    points += stats.PointsDrawn;
                }
            }
            finally
            {
                Options = save;
                ViewportFrozen = null;
                _gl.Disable(GlConst.ScissorTest);
                _gl.BindVertexArray(0);
            }
            var mp = _model.Mesh;
            // LastFrame reports the model mesh, which may be null if the layout drew no model.
            LastFrame = new GpuFrameInfo(_passes, mp?.SegmentCount ?? 0, mp?.FillCount ?? 0, mp?.Band ?? 0,
                _model.Rebuild is not null, _model.BuildTime);
            _target = _model;
            EvictImages();
            // Pane lists are aged here only, not in Render.
            if (_lists.Count > 0)
                EvictLists();
            return new FrameStats(batches, culled, points, Stopwatch.GetElapsedTime(t0));
        }

        /// <summary>Draws the display list for a viewport over the current GL target --
        /// a <see cref="LayoutFrame"/> pane clip is already scissored by its caller.
        /// <paramref name="capWs"/> is the layout's highest view scale (<c>null</c> on the
        /// model tab) and picks the mesh band.</summary>
        private FrameStats DrawView(Viewport vp, DisplayList list, IReadOnlyCollection<Entity>? selection,
            int widthPx, int heightPx, double? capWs)
        {
            var gl = _gl;
            // pixelsPerUnit converts view units to pixels, and ws converts world units to pixels.
            // A 1000-pixel target over a 500-unit viewport at scale 0.5 gives 2 and 1.
            double pixelsPerUnit = widthPx / vp.Width;
            _pixelsPerUnit = (float)pixelsPerUnit;
            double ws = vp.Scale * pixelsPerUnit;
            // On the model tab the band follows this view's scale; in a layout, capWs overrides
            // it.
            EnsureMesh(list, capWs ?? ws);
            var mesh = _target.Mesh!;
            bool dark = Options.IsDarkBackground;
            var batches = list.Batches;
            // Style and offset slots after the batches hold two selection styles, then one per
            // point batch.
            int staticItems = 2 + list.PointBatches.Count;
            EnsureStyles(list, mesh, (float)vp.Scale, (float)pixelsPerUnit, dark, staticItems);
            if (selection is not null && selection.Count > 0)
                EnsureOverlay(list, selection, mesh.Band, batches.Count);
            EnsureOffsets(list, vp, batches.Count + staticItems);

            _twist = ((float)Math.Cos(vp.Twist), (float)Math.Sin(vp.Twist));
            var world = vp.VisibleWorldBounds;
            var worldRect = new Rect2d(world.Min.X, world.Min.Y, world.Max.X, world.Max.Y);
            // These scale world offsets into clip space. With ws 1 and widthPx 1000, uw is 0.002,
            // so a point 500 world units right of centre lands on the right edge.
            float uw = (float)(2 * ws / widthPx);
            float uh = (float)(2 * ws / heightPx);
            // The view carries no translation; each batch's origin offset reaches the line shader
            // through the offset texture.
            var view = (0f, 0f, uw, uh);
            // Stencil testing stays on for the whole view but always passes and keeps values.
            // Stroke draws therefore neither depend on nor change it; only StencilFill and cover
            // passes do.
            gl.Enable(GlConst.StencilTest);
            gl.StencilFunc(GlConst.Always, 0, 0xFF);
            gl.StencilOpSeparate(GlConst.FrontAndBack, GlConst.Keep, GlConst.Keep, GlConst.Keep);
            UseLineProgram(view, widthPx, heightPx);

            // Selection is drawn first, under every batch.
            if (selection is not null && selection.Count > 0 && _target.Overlay.Length > 0)
            {
                // The overlay streams through the shared segment buffer on every frame. It is
                // drawn as quads so the wide glow style shows.
                gl.BindBuffer(GlConst.ArrayBuffer, _segBuffer);
                gl.BufferData<GpuSegment>(GlConst.ArrayBuffer, _target.Overlay, _target.Overlay.Length, GlConst.StreamDraw);
                DrawSegments(_segVao, _segBuffer, 0, _target.Overlay.Length, true);
            }
            int drawn = 0, culled = 0;
            // Contiguous instanced runs share one draw.
            int runFirst = -1, runCount = 0;
            bool runSmooth = false;
            // Index of the next image not yet drawn; DrawImages returns the new value.
            int images = 0;
            (float, float, float, float) ViewAt(Vector3d o)
                => ((float)(o.X - vp.CenterX), (float)(o.Y - vp.CenterY), uw, uh);
            // Draws the pending run, if any, and resets it. It is called before anything that must
            // not be reordered with the run: a fill, an image, a hidden batch or a gap.
            void FlushRun()
            {
                if (runCount > 0)
                    DrawSegments(_target.Va, _target.SegBuf, runFirst, runCount, runSmooth);
                runFirst = -1;
                runCount = 0;
                runSmooth = false;
            }
            for (int i = 0; i < batches.Count; i++)
            {
                var batch = batches[i];
                // Images interleaved with the batches by draw band.
                if (images < list.Images.Count && list.Images[images].Band <= batch.Band)
                {
                    // Flushing first keeps earlier strokes beneath the images. The line program is
                    // rebound afterwards because DrawImages switches programs.
                    FlushRun();
                    images = DrawImages(list, images, batch.Band, worldRect, ViewAt, (float)ws, dark);
                    UseLineProgram(view, widthPx, heightPx);
                }
                var range = mesh.Ranges[i];
                // A hidden batch also ends the run, so its instances are never drawn as part of a
                // neighbour's range.
                if (!Shown(batch.Visibility) || !batch.Visibility.ShownAt(vp.Scale))
                {
                    FlushRun();
                    continue;
                }
                // Bounds grow by the batch's world width, so wide strokes just outside the view
                // are not culled.
                if (!Overlaps(range.Bounds, batch.Origin, worldRect, batch.WorldWidth))
                {
                    FlushRun();
                    culled++;
                    continue;
                }
                drawn++;
                // For example, a wide stroke 0.5 units wide at view scale 1.5 measures 0.75, below
                // 1, and joins the line runs.
                bool asLine = batch.Kind == BatchKind.WideStroke
                    && batch.WorldWidth * vp.Scale < 1; // sub-pixel stroke -> line segments
                if (batch.Kind == BatchKind.Stroke || asLine)
                {
                    if (range.SegmentCount > 0)
                    {
                        // Ranges merge only when they touch. Segments 0–99 and 100–249 form one
                        // 250-instance draw, while a range starting at 300 flushes first.
                        if (runCount > 0 && runFirst + runCount != range.SegmentFirst)
                            FlushRun();
                        if (runCount == 0)
                            runFirst = range.SegmentFirst;
                        runCount += range.SegmentCount;
                        // Width is float 4 of the batch's 8-float style. Anything wider than about
                        // one unit makes the whole run draw as quads.
                        runSmooth |= SmoothLines || _styleData[i * 8 + 4] > 1.001f;
                    }
                    continue;
                }
                FlushRun();
                // A fill batch with no triangles draws nothing.
                if (range.FillCount == 0)
                    continue;
                // Mask fills paint the background colour, and pattern fills draw at alpha 64 of
                // 255, about a quarter opacity.
                SKColor fillColor = batch.Kind switch
                {
                    BatchKind.MaskFill => Options.BackgroundSk,
                    BatchKind.PatternFill => ColorResolver.ToSkColor(Options.Shown(batch.Color), dark, 64),
                    _ => ColorResolver.ToSkColor(Options.Shown(batch.Color), dark, 255)
                };
                var batchView = ViewAt(batch.Origin);
                // Fills take two passes: the triangles set stencil coverage, then a cover over the
                // range bounds paints where it is non-zero and zeroes it for the next fill.
                StencilFill(_target.FillVa, range.FillFirst, range.FillCount, range.EvenOdd, batchView);
                FillRect(range.Bounds, fillColor, batchView);
                // The fill passes switch programs, so the line program is restored before the next
                // batch.
                UseLineProgram(view, widthPx, heightPx);
            }
            // Draws the last run before the trailing images and the points.
            FlushRun();
            // Rasters above the last batch -- under the point symbols.
            if (images < list.Images.Count)
            {
                // long.MaxValue as the band limit takes every remaining image.
                DrawImages(list, images, long.MaxValue, worldRect, ViewAt, (float)ws, dark);
                UseLineProgram(view, widthPx, heightPx);
            }
            // Point styles start after the batch styles and the two selection slots.
            int points = DrawPoints(vp, list, batches.Count + 2, widthPx, heightPx, (float)pixelsPerUnit);
            gl.Disable(GlConst.StencilTest);
            return new FrameStats(drawn, culled, points, TimeSpan.Zero);
        }

        /// <summary>Keeps the target's mesh current for the list and the zoom band:
        /// finishes background rebuilds, continues staged uploads, rebuilds on a list
        /// or version change, and starts a rebuild when the band drifts.</summary>
        private void EnsureMesh(DisplayList list, double scalePx)
        {
            // The band this scale calls for. The existing mesh may still be kept at a nearby band;
            // see outOfBand below.
            int band = GpuMesh.BandOf(scalePx);
            var rebuild = _target.Rebuild;
            // A finished background build is adopted only if it succeeded and still matches this
            // list and version. A faulted, cancelled or outdated result is dropped.
            if (rebuild is not null && rebuild.IsCompleted)
            {
                var finished = rebuild.IsCompletedSuccessfully ? rebuild.Result : null;
                _target.Rebuild = null;
                if (finished is not null && ReferenceEquals(finished.List, list) && finished.ListVersion == list.Version)
                    BeginStagedUpload(finished);
            }
            // A staged mesh keeps uploading until its list or version moves on, and is then
            // dropped. A build adopted just above sends its first chunk in this same call.
            var staged = _target.Staged;
            if (staged is not null)
            {
                if (!ReferenceEquals(staged.List, list) || staged.ListVersion != list.Version)
                    _target.Staged = null;
                else
                    ContinueStagedUpload(staged);
            }
            // With no mesh, or a mesh of another list, any rebuild is cancelled and a full mesh is
            // built on this thread. A matching Prepare result is taken first if there is one.
            if (_target.Mesh is null || !ReferenceEquals(_target.Mesh.List, list))
            {
                CancelRebuild();
                var sw = Stopwatch.StartNew();
                var built = TakePrepared(list, band) ?? GpuMesh.Build(list, band, null, true);
                _target.BuildTime = sw.Elapsed;
                Upload(built);
                return;
            }
            // Same list, new version: the mesh is rebuilt at its current band from the old one, or
            // a matching PendingUpdate is used. The band check below still runs afterwards.
            if (_target.Mesh.ListVersion != list.Version)
            {
                var sw = Stopwatch.StartNew();
                var pending = _target.PendingUpdate;
                // PendingUpdate is cleared whether or not it is used, so a stale one is never
                // picked up later.
                _target.PendingUpdate = null;
                var updated = pending is not null && ReferenceEquals(pending.List, list)
                    && pending.ListVersion == list.Version && pending.Band == _target.Mesh.Band
                    ? pending
                    : GpuMesh.Build(list, _target.Mesh.Band, _target.Mesh, false);
                _target.BuildTime = sw.Elapsed;
                Upload(updated);
            }
            // A mesh serves its own band and the one below. With mesh band 5, bands 4 and 5 keep
            // it, while 6 or 3 start a rebuild.
            bool outOfBand = band > _target.Mesh.Band || band < _target.Mesh.Band - 1;
            // Nothing new starts while a rebuild or staged upload for this exact band is already
            // under way.
            if (!outOfBand
                || (_target.Rebuild is not null && _target.RebuildBand == band)
                || _target.Staged?.Band == band)
                return;
            CancelRebuild();
            // Without background rebuilds, the new band is built and uploaded in place, so Render
            // returns with it.
            if (!BackgroundRebuild)
            {
                Upload(GpuMesh.Build(list, band, _target.Mesh, true));
                return;
            }
            var previous = _target.Mesh;
            // The batch array and version are captured now, so the worker builds from a fixed
            // snapshot. It is handed SyncRoot's lock, or a fresh object that no other code holds.
            var snapshot = list.Batches.ToArray();
            int version = list.Version;
            var syncRoot = SyncRoot;
            var cts = new CancellationTokenSource();
            _target.RebuildCts = cts;
            _target.RebuildBand = band;
            _target.Rebuild = Task.Run(() =>
            {
                var watch = Stopwatch.StartNew();
                var result = GpuMesh.Build(list, snapshot, version, band, previous, true, syncRoot ?? new object(), cts.Token);
                _target.BuildTime = watch.Elapsed;
                return result;
            }, cts.Token);
            // MeshReady fires on a thread-pool thread once the build succeeds with a mesh. The
            // swap itself waits for the next EnsureMesh on the render thread.
            _target.Rebuild.ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully && t.Result is not null)
                    MeshReady?.Invoke();
            }, TaskScheduler.Default);
        }

        /// <summary>Builds the model mesh's next version ahead of the frame that needs it.</summary>
        public void PrepareUpdate(DisplayList list)
        {
            // Only the model's GpuList is prepared, and only when its mesh already shows this list
            // at an older version.
            var target = _model;
            var mesh = target.Mesh;
            if (mesh is null || !ReferenceEquals(mesh.List, list) || mesh.ListVersion == list.Version)
                return;
            try
            {
                // This builds on the calling thread at the mesh's current band. PendingUpdate is
                // volatile so the render thread sees the result. The three caught exception types
                // leave no pending update, and EnsureMesh then builds its own.
                target.PendingUpdate = GpuMesh.Build(list, mesh.Band, mesh, false);
            }
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
            {
                target.PendingUpdate = null;
            }
        }

        /// <summary>Starts building the cold-start mesh for a list off-thread; the next
        /// render of that list at that band takes it instead of building its own.</summary>
        public void Prepare(DisplayList list, double scalePx)
        {
            // The result is kept only if the list is still at the version captured here. An edit
            // during the build, or one of the caught exception types, yields null.
            int band = GpuMesh.BandOf(scalePx);
            int version = list.Version;
            var build = Task.Run<GpuMesh?>(() =>
            {
                try
                {
                    var mesh = GpuMesh.Build(list, band, null, true);
                    return mesh.ListVersion == version ? mesh : null;
                }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
                {
                    return null;
                }
            });
            // A later Prepare replaces this slot; the earlier task keeps running, but its result
            // is never taken.
            _prepared = (list, version, band, build);
        }

        /// <summary>The mesh build started by <see cref="Prepare"/>; <c>null</c> when none.</summary>
        public Task? Preparing => _prepared?.Build;

        private GpuMesh? TakePrepared(DisplayList list, int band)
        {
            var prep = _prepared;
            if (prep is null)
                return null;
            // The slot is emptied on every call, even on a mismatch, so a prepared build is
            // offered at most once.
            _prepared = null;
            var (preparedList, version, preparedBand, build) = prep.Value;
            if (!ReferenceEquals(preparedList, list) || version != list.Version || preparedBand != band)
                return null;
            // This blocks until the prepared build finishes. Exceptions not caught inside the task
            // rethrow here.
            var mesh = build.GetAwaiter().GetResult();
            return mesh is not null && ReferenceEquals(mesh.List, list) && mesh.ListVersion == list.Version
                ? mesh : null;
        }

        private void CancelRebuild()
        {
            // Cancels the worker's token and forgets the task, so EnsureMesh never adopts its
            // result. Any staged mesh is dropped as well.
            _target.RebuildCts?.Cancel();
            _target.RebuildCts = null;
            _target.Rebuild = null;
            _target.Staged = null;
        }

        /// <summary>Per-frame byte budget for staged mesh uploads.</summary>
        private static int _stagedUploadBytes = 4 * 1024 * 1024;

        /// <summary>
        /// The backing field is static, so one budget applies to every renderer instance.
        /// </summary>
        internal static int StagedUploadBytes
        {
            get => _stagedUploadBytes;
            set => _stagedUploadBytes = value;
        }

        /// <summary>Uploads a small mesh at once; a large one goes to the spare buffers
        /// in chunks over several frames while the current mesh stays on screen.</summary>
        private unsafe void BeginStagedUpload(GpuMesh mesh)
        {
            // If GpuSegment is 24 bytes, the stride its vertex layout uses, then 200,000 segments
            // alone are 4.8 MB. That exceeds the default 4 MiB budget, so such a mesh is staged.
            long bytes = (long)mesh.SegmentCount * sizeof(GpuSegment) + (long)mesh.FillCount * sizeof(GpuFillVertex);
            // With no current mesh there is nothing to keep on screen, so even a large mesh
            // uploads at once.
            if (bytes <= StagedUploadBytes || _target.Mesh is null)
            {
                _target.Staged = null;
                Upload(mesh);
                return;
            }
            var gl = _gl;
            // Spare buffers are created on the first staging, then reused, trading roles with the
            // live set at each swap.
            if (_target.Va2 == 0)
            {
                (_target.Va2, _target.SegBuf2) = CreateInstancedSegVao();
                (_target.FillVa2, _target.FillBuf2) = CreateInstancedFillVao();
            }
            gl.BindBuffer(GlConst.ArrayBuffer, _target.SegBuf2);
            // Storage is allocated without data, at least one element in size, and filled chunk by
            // chunk by ContinueStagedUpload.
            gl.BufferData(GlConst.ArrayBuffer, (nint)Math.Max(mesh.SegmentCount, 1) * sizeof(GpuSegment), null, GlConst.StaticDraw);
            gl.BindBuffer(GlConst.ArrayBuffer, _target.FillBuf2);
            gl.BufferData(GlConst.ArrayBuffer, (nint)Math.Max(mesh.FillCount, 1) * sizeof(GpuFillVertex), null, GlConst.StaticDraw);
            gl.BindBuffer(GlConst.ArrayBuffer, 0);
            _target.Staged = mesh;
            _target.Uploaded = 0;
            _target.FillUploaded = 0;
            // Requests another frame so the upload keeps moving without user input.
            MeshReady?.Invoke();
        }

        /// <summary>Uploads the next chunk of a staged mesh; swaps it in when complete.</summary>
        private unsafe void ContinueStagedUpload(GpuMesh mesh)
        {
            var gl = _gl;
            int budget = StagedUploadBytes;
            if (_target.Uploaded < mesh.SegmentCount)
            {
                // Segments go first, in chunks that fit the budget. Math.Max(1, …) guarantees
                // progress even when the budget is smaller than one element. At 4 MiB and 24
                // bytes, a chunk is 174,762 segments.
                int count = Math.Min(mesh.SegmentCount - _target.Uploaded, Math.Max(1, budget / sizeof(GpuSegment)));
                gl.BindBuffer(GlConst.ArrayBuffer, _target.SegBuf2);
                gl.BufferSubData<GpuSegment>(GlConst.ArrayBuffer, (nint)_target.Uploaded * sizeof(GpuSegment),
                    new ReadOnlySpan<GpuSegment>(mesh.Segments, _target.Uploaded, count));
                _target.Uploaded += count;
                budget -= count * sizeof(GpuSegment);
            }
            // Fill vertices start only after every segment is uploaded, and only if this call
            // still has budget left.
            if (budget > 0 && _target.Uploaded >= mesh.SegmentCount && _target.FillUploaded < mesh.FillCount)
            {
                int count = Math.Min(mesh.FillCount - _target.FillUploaded, Math.Max(1, budget / sizeof(GpuFillVertex)));
                gl.BindBuffer(GlConst.ArrayBuffer, _target.FillBuf2);
                gl.BufferSubData<GpuFillVertex>(GlConst.ArrayBuffer, (nint)_target.FillUploaded * sizeof(GpuFillVertex),
                    new ReadOnlySpan<GpuFillVertex>(mesh.Fill, _target.FillUploaded, count));
                _target.FillUploaded += count;
            }
            gl.BindBuffer(GlConst.ArrayBuffer, 0);
            // While incomplete, another frame is requested and the old mesh keeps drawing.
            if (_target.Uploaded < mesh.SegmentCount || _target.FillUploaded < mesh.FillCount)
            {
                MeshReady?.Invoke();
                return;
            }
            (_target.Va, _target.Va2) = (_target.Va2, _target.Va);
            (_target.SegBuf, _target.SegBuf2) = (_target.SegBuf2, _target.SegBuf);
            (_target.FillVa, _target.FillVa2) = (_target.FillVa2, _target.FillVa);
            (_target.FillBuf, _target.FillBuf2) = (_target.FillBuf2, _target.FillBuf);
            // After the handle swap, the old buffers become the spare set for the next staging.
            // The dash texture is updated only now, so it matches the mesh it draws.
            _target.Staged = null;
            UploadDashes(mesh);
            _target.Mesh = mesh;
        }

        private void Upload(GpuMesh mesh)
        {
            var gl = _gl;
            gl.BindBuffer(GlConst.ArrayBuffer, _target.SegBuf);
            // Replaces the live buffers at once; the element count is at least one, so no buffer
            // is sized zero.
            gl.BufferData<GpuSegment>(GlConst.ArrayBuffer, mesh.Segments, Math.Max(mesh.SegmentCount, 1), GlConst.StaticDraw);
            gl.BindBuffer(GlConst.ArrayBuffer, _target.FillBuf);
            gl.BufferData<GpuFillVertex>(GlConst.ArrayBuffer, mesh.Fill, Math.Max(mesh.FillCount, 1), GlConst.StaticDraw);
            gl.BindBuffer(GlConst.ArrayBuffer, 0);
            UploadDashes(mesh);
            _target.Mesh = mesh;
        }

        private void UploadDashes(GpuMesh mesh)
        {
            // Each dash slot is one row of five RGBA texels, 20 floats, and a mesh with no slots
            // still gets one row. mesh.Dashes must fit in rows × 20 floats, or CopyTo throws.
            int rows = Math.Max(mesh.DashSlots, 1);
            var data = new float[rows * 20];
            mesh.Dashes.AsSpan().CopyTo(data);
            // reuse is false, so the dash texture is re-specified on every upload.
            UploadData(_target.DashTex, 5, rows, data, ref _target.DashH, false);
        }

        /// <summary>Per-batch style texels: colour, width, dash slot and visibility,
        /// then the two selection styles and the point batches.</summary>
        private void EnsureStyles(DisplayList list, GpuMesh mesh, float viewScale, float pixelsPerUnit, bool dark, int staticItems)
        {
            int items = list.Batches.Count + staticItems;
            // Rows round up: 600 items at 512 per row need 2 rows, which is 8192 floats.
            int rows = Math.Max(1, (items + StylesPerRow - 1) / StylesPerRow);
            int length = rows * StyleTextureWidth * 4;
            if (_styleData.Length != length)
                _styleData = new float[length];
            var data = _styleData;
            for (int i = 0; i < list.Batches.Count; i++)
            {
                var batch = list.Batches[i];
                // Colour is resolved against the background and faded by the batch's effective
                // layer.
                var color = Options.FadeLocked(ColorResolver.ToSkColor(Options.Shown(batch.Color), dark, 255),
                    batch.Visibility.EffectiveLayer);
                float width = 1f;
                // Width stays 1 unless line weights are shown for strokes; the weight in pixels is
                // then scaled by pixelsPerUnit.
                if (batch.Kind == BatchKind.Stroke && Options.ShowLineWeights)
                    width = Options.LineWeightPixels(batch.LineWeight.Millimeters) * pixelsPerUnit;
                int dashSlot = mesh.Ranges[i].DashSlot;
                // A dash pattern whose period would be shorter than MinDashPeriodPixels on screen
                // drops its slot to -1 and draws solid.
                if (dashSlot >= 0 && batch.DashPeriod * viewScale < Options.MinDashPeriodPixels)
                    dashSlot = -1;
                WriteStyle(data, i, color, width, dashSlot, Shown(batch.Visibility) && batch.Visibility.ShownAt(viewScale));
            }
            int first = list.Batches.Count;
            var glow = Options.SelectionGlowColor;
            // Glow keeps 75% of its alpha, so 200 becomes 150, and is 6 view units wide; the white
            // style is 1.5 wide.
            WriteStyle(data, first, glow.WithAlpha((byte)(glow.Alpha * 0.75f)), 6f * pixelsPerUnit, -1, true);
            WriteStyle(data, first + 1, SKColors.White, 1.5f * pixelsPerUnit, -1, true);
            for (int i = 0; i < list.PointBatches.Count; i++)
            {
                var points = list.PointBatches[i];
                WriteStyle(data, first + 2 + i,
                    Options.FadeLocked(ColorResolver.ToSkColor(Options.Shown(points.Color), dark, 255), points.Visibility.EffectiveLayer),
                    pixelsPerUnit, -1, Shown(points.Visibility));
            }
            // The texture is touched only when the rows change or the data differs from the last
            // upload. The clone is needed because _styleData is rewritten in place each frame.
            if (_styleRows != rows || !data.AsSpan().SequenceEqual(_uploadedStyles))
            {
                UploadData(_styleTexture, StyleTextureWidth, rows, data, ref _styleRows, true);
                _uploadedStyles = (float[])data.Clone();
            }
        }

        /// <summary>Per-batch origins relative to the view centre, then the selection overlay's.</summary>
        private void EnsureOffsets(DisplayList list, Viewport vp, int items)
        {
            // Two floats per item and 2048 items per row, so 3000 items need 2 rows.
            int rows = Math.Max(1, (items + 2 * OffsetTextureWidth - 1) / (2 * OffsetTextureWidth));
            int length = rows * OffsetTextureWidth * 4;
            if (_offsetData.Length != length)
                _offsetData = new float[length];
            var data = _offsetData;
            // Cleared every frame, so any slot left unwritten, such as a point style's, reads as a
            // zero offset.
            Array.Clear(data);
            var batches = list.Batches;
            for (int i = 0; i < batches.Count; i++)
            {
                var origin = batches[i].Origin;
                // The subtraction happens in double before the float cast, so large world
                // coordinates keep their precision near the view centre.
                data[i * 2] = (float)(origin.X - vp.CenterX);
                data[i * 2 + 1] = (float)(origin.Y - vp.CenterY);
            }
            int overlay = batches.Count;
            // The overlay slot sits right after the batches, matching the style index
            // EnsureOverlay gives its segments.
            data[overlay * 2] = (float)(_target.OverlayOrigin.X - vp.CenterX);
            data[overlay * 2 + 1] = (float)(_target.OverlayOrigin.Y - vp.CenterY);
            UploadData(_offsetTexture, OffsetTextureWidth, rows, data, ref _offsetRows, true);
        }

        private static void WriteStyle(float[] data, int index, SKColor color, float width, int dashSlot, bool visible)
        {
            // Layout of the two texels: colour in 0–1, then width, dash slot (-1 for none), a 1 or
            // 0 visibility flag and a zero.
            int k = index * 8;
            data[k] = color.Red / 255f;
            data[k + 1] = color.Green / 255f;
            data[k + 2] = color.Blue / 255f;
            data[k + 3] = color.Alpha / 255f;
            data[k + 4] = width;
            data[k + 5] = dashSlot;
            data[k + 6] = visible ? 1 : 0;
            data[k + 7] = 0f;
        }

        private void UseLineProgram((float, float, float, float) view, int widthPx, int heightPx)
        {
            var gl = _gl;
            gl.UseProgram(_lineProgram);
            // Twist, centre and textures are set on every call because fills, covers and images
            // switch programs between runs.
            gl.Uniform4(_lineView, view.Item1, view.Item2, view.Item3, view.Item4);
            gl.Uniform4(_lineTwist, _twist.Item1, _twist.Item2, 0f, 0f);
            gl.Uniform4(_linePan, widthPx / 2f, heightPx / 2f, 0f, 0f);
            gl.Uniform4(_lineMasks, 0f, 0f, 0f, 0f);
            gl.Uniform1(_lineColor, 0f);
            // With SmoothLines the uniform gets 0.5 and the pixel scale, at least 1; without it, 0
            // and 1.
            gl.Uniform4(_lineMinPixels, SmoothLines ? 0.5f : 0f, SmoothLines ? Math.Max(1f, _pixelsPerUnit) : 1f, 0f, 0f);
            // Texture units: 0 holds styles, 1 the target list's dash texture, 2 the offsets. Unit
            // 0 is left active for later binds.
            gl.ActiveTexture(GlConst.Texture0);
            gl.BindTexture(GlConst.Texture2D, _styleTexture);
            gl.Uniform1(_lineStyles, 0);
            gl.ActiveTexture(GlConst.Texture1);
            gl.BindTexture(GlConst.Texture2D, _target.DashTex);
            gl.Uniform1(_lineDashes, 1);
            gl.ActiveTexture(GlConst.Texture2);
            gl.BindTexture(GlConst.Texture2D, _offsetTexture);
            gl.Uniform1(_lineOffsets, 2);
            gl.ActiveTexture(GlConst.Texture0);
        }

        /// <summary>One instanced draw of a segment run: wide quads or hairlines.</summary>
        private void DrawSegments(uint va, uint buffer, int first, int count, bool quads)
        {
            var gl = _gl;
            gl.BindVertexArray(va);
            gl.BindBuffer(GlConst.ArrayBuffer, buffer);
            // Attributes are re-pointed at the run's first 24-byte record, so the instanced draw
            // starts there; segment 100 begins at byte 2400.
            nint offset = (nint)first * 24;
            gl.VertexAttribPointer(0, 4, GlConst.Float, false, 24, offset);
            gl.VertexAttribPointer(1, 1, GlConst.Float, false, 24, offset + 16);
            gl.VertexAttribIPointer(2, 1, GlConst.UnsignedInt, 24, offset + 20);
            // Quads draw six vertices per instance, two triangles; hairlines draw two, one line.
            gl.Uniform1(_lineQuads, quads ? 1 : 0);
            if (quads)
                gl.DrawArraysInstanced(GlConst.Triangles, 0, 6, count);
            else
                gl.DrawArraysInstanced(GlConst.Lines, 0, 2, count);
            _passes++;
        }

        /// <summary>Writes a fill's coverage into the stencil: even-odd inverts,
        /// non-zero counts windings.</summary>
        private void StencilFill(uint va, int first, int count, bool evenOdd, (float, float, float, float) view)
        {
            var gl = _gl;
            gl.UseProgram(_maskProgram);
            gl.Uniform4(_maskView, view.Item1, view.Item2, view.Item3, view.Item4);
            gl.Uniform4(_maskTwist, _twist.Item1, _twist.Item2, 0f, 0f);
            // Colour writes are off, so only the stencil changes.
            gl.ColorMask(false, false, false, false);
            gl.StencilFunc(GlConst.Always, 0, 0xFF);
            // Even-odd flips the bits under each triangle, so overlaps cancel in pairs. Non-zero
            // adds for front faces and subtracts for back faces with wrap, so opposite windings
            // cancel.
            if (evenOdd)
            {
                gl.StencilOpSeparate(GlConst.FrontAndBack, GlConst.Keep, GlConst.Keep, GlConst.Invert);
            }
            else
            {
                gl.StencilOpSeparate(GlConst.Front, GlConst.Keep, GlConst.Keep, GlConst.IncrWrap);
                gl.StencilOpSeparate(GlConst.Back, GlConst.Keep, GlConst.Keep, GlConst.DecrWrap);
            }
            gl.BindVertexArray(va);
            gl.DrawArrays(GlConst.Triangles, first, count);
            gl.ColorMask(true, true, true, true);
            _passes++;
        }

        /// <summary>Sets up a cover quad over <paramref name="bounds"/> that paints where
        /// the stencil is set, clearing it unless <paramref name="keepStencil"/>.</summary>
        private void BeginCover(SKRect bounds, (float, float, float, float) view, bool keepStencil = false)
        {
            var gl = _gl;
            gl.UseProgram(_fillProgram);
            gl.Uniform4(_fillView, view.Item1, view.Item2, view.Item3, view.Item4);
            gl.Uniform4(_fillTwist, _twist.Item1, _twist.Item2, 0f, 0f);
            gl.Uniform4(_fillBounds, bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
            // Paints only where the stencil is non-zero. The default Zero op clears each covered
            // pixel as it paints, ready for the next fill. keepStencil leaves the coverage for a
            // later image draw.
            gl.StencilFunc(GlConst.NotEqual, 0, 0xFF);
            int op = keepStencil ? GlConst.Keep : GlConst.Zero;
            gl.StencilOpSeparate(GlConst.FrontAndBack, op, op, op);
            gl.BindVertexArray(_quadVao);
        }

        private void DrawCover()
        {
            // Draws six vertices on the cover VAO, then puts the stencil back to always-pass and
            // keep.
            _gl.DrawArrays(GlConst.Triangles, 0, 6);
            _gl.StencilFunc(GlConst.Always, 0, 0xFF);
            _gl.StencilOpSeparate(GlConst.FrontAndBack, GlConst.Keep, GlConst.Keep, GlConst.Keep);
            _passes++;
        }

        /// <summary>Fills the stenciled area with one flat colour.</summary>
        private void FillRect(SKRect bounds, SKColor color, (float, float, float, float) view, bool keepStencil = false)
        {
            BeginCover(bounds, view, keepStencil);
            _gl.Uniform1(_fillBrush, 0);
            _gl.Uniform4(_fillColor, color.Red / 255f, color.Green / 255f, color.Blue / 255f, color.Alpha / 255f);
            DrawCover();
        }

        /// <summary>Clears the stencil under <paramref name="bounds"/> without painting.</summary>
        private void ResetStencil(SKRect bounds, (float, float, float, float) view)
        {
            // With colour writes off, the cover pass only zeroes the stencil under the bounds.
            _gl.ColorMask(false, false, false, false);
            FillRect(bounds, SKColors.Transparent, view, false);
            _gl.ColorMask(true, true, true, true);
        }

        /// <summary>Draws the images from <paramref name="first"/> up to draw band
        /// <paramref name="maxBand"/>, each clipped by its stenciled outline, as a
        /// gradient or its raster tiles. Returns the index of the first image not drawn.</summary>
        private int DrawImages(DisplayList list, int first, long maxBand, Rect2d worldRect,
            Func<Vector3d, (float, float, float, float)> viewAt, float pixelsPerWorld, bool dark)
        {
            var images = list.Images;
            int end = first;
            // Images are consumed in list order until one's band exceeds maxBand. The returned
            // index is where the next call resumes.
            while (end < images.Count && images[end].Band <= maxBand)
                end++;
            // A quarter pixel in world units: at 4 pixels per unit the tolerance is 0.0625. The
            // tiny floor avoids dividing by zero.
            float tolerance = 0.25f / Math.Max(pixelsPerWorld, 1e-30f);
            for (int i = first; i < end; i++)
            {
                var image = images[i];
                var bounds = image.Clip.Bounds;
                // A hidden or off-screen image is skipped, but it still counts as consumed in the
                // returned index.
                if (!Shown(image.Visibility) || !Overlaps(bounds, image.Origin, worldRect, 0))
                    continue;
                var view = viewAt(image.Origin);
                // The fan is flattened on its first draw at that frame's tolerance, then reused on
                // later frames.
                if (!_imageClipFans.TryGetValue(image, out var fan))
                {
                    fan = GpuMesh.FlattenFan(image.Clip, tolerance);
                    _imageClipFans.AddOrUpdate(image, fan);
                }
                // An empty outline leaves no stencil to draw into.
                if (fan.Length == 0)
                    continue;
                // The fan streams through the shared fill buffer and VAO, not the mesh buffers.
                _gl.BindBuffer(GlConst.ArrayBuffer, _fillBuffer);
                _gl.BufferData<GpuFillVertex>(GlConst.ArrayBuffer, fan, fan.Length, GlConst.StreamDraw);
                var fillType = image.Clip.FillType;
                // Inverse even-odd outlines are also stenciled with inversion.
                bool evenOdd = fillType == SKPathFillType.EvenOdd || fillType == SKPathFillType.InverseEvenOdd;
                StencilFill(_fillVao, 0, fan.Length, evenOdd, view);
                var gradient = image.Gradient;
                if (gradient is not null)
                {
                    var paint = SceneRenderer.ResolveGradient(image, gradient, dark);
                    BeginCover(bounds, view, false);
                    // Brush 1 is linear from P0 to P1; brush 2 is radial around P0 with Radius.
                    _gl.Uniform1(_fillBrush, paint.Radial ? 2 : 1);
                    if (paint.Radial)
                        _gl.Uniform4(_fillGradient, paint.P0.X, paint.P0.Y, paint.Radius, 0f);
                    else
                        _gl.Uniform4(_fillGradient, paint.P0.X, paint.P0.Y, paint.P1.X, paint.P1.Y);
                    SetColor(_fillStop0, paint.Colors[0]);
                    SetColor(_fillStop1, paint.Colors[1]);
                    // Up to three stops. With two colours, the third slot repeats the last and its
                    // position defaults to 1; the fourth component carries the real count.
                    SetColor(_fillStop2, paint.Colors[Math.Min(2, paint.Colors.Length - 1)]);
                    _gl.Uniform4(_fillStops, paint.Positions[0], paint.Positions[1],
                        paint.Positions.Length > 2 ? paint.Positions[2] : 1f, (float)paint.Colors.Length);
                    DrawCover();
                }
                else if (!DrawRasterTiles(list, image, bounds, view, pixelsPerWorld, worldRect))
                {
                    // A raster that drew nothing would leave the clip's stencil set, so it is
                    // cleared here.
                    ResetStencil(bounds, view);
                }
            }
            return end;
        }

        /// <summary>Draws the visible tiles of an image's raster inside its stenciled clip.
        /// Returns false when there is nothing to draw.</summary>
        private bool DrawRasterTiles(DisplayList list, ImageItem image, SKRect bounds,
            (float, float, float, float) view, float pixelsPerWorld, Rect2d worldRect)
        {
            var cache = Images;
            var run = image.Run;
            if (cache is null || run is null)
                return false;
            // The run's file path is resolved against the document path. An unresolved path, a
            // non-invertible pixel-to-local transform or an unknown size draws nothing.
            string? path = cache.Resolve(run.FilePath, list.Document.FilePath);
            var pixelToLocal = image.PixelToLocal;
            if (path is null || !pixelToLocal.TryInvert(out var localToPixel) || cache.SizeOf(path) is not { } size)
                return false;
            // The ratio of the run's pixel size to the size the cache reports: 2000 over 1000
            // gives 2.
            float sx = (float)(run.PixelWidth / size.Item1);
            float sy = (float)(run.PixelHeight / size.Item2);
            // The visible world rect is moved into image-local coordinates, mapped to run pixels,
            // then divided by sx and sy into the cache's pixel space for the tile lookup.
            var local = new SKRect(
                (float)(worldRect.MinX - image.Origin.X), (float)(worldRect.MinY - image.Origin.Y),
                (float)(worldRect.MaxX - image.Origin.X), (float)(worldRect.MaxY - image.Origin.Y));
            var pixels = localToPixel.MapRect(local);
            var visible = new SKRect(pixels.Left / sx, pixels.Top / sy, pixels.Right / sx, pixels.Bottom / sy);
            cache.CollectTiles(path, visible, Math.Min(run.U.Length * sx, run.V.Length * sy) * pixelsPerWorld, _tiles, out _);
            if (_tiles.Count == 0)
                return false;
            // An opaque raster first paints the background inside the clip. It keeps the stencil
            // so the tiles still clip to it.
            if (!run.Transparent)
                FillRect(bounds, Options.BackgroundSk, view, true);
            var gl = _gl;
            gl.UseProgram(_imageProgram);
            gl.Uniform4(_imageView, view.Item1, view.Item2, view.Item3, view.Item4);
            gl.Uniform4(_imageTwist, _twist.Item1, _twist.Item2, 0f, 0f);
            // With no adjustment, the shader receives -1 as the first component.
            if (SceneRenderer.ImageAdjustment(run, Options.BackgroundSk) is { } adjust)
                gl.Uniform4(_imageAdjust, adjust.Item1, adjust.Item2, adjust.Item3, adjust.Item4);
            else
                gl.Uniform4(_imageAdjust, -1f, 0f, 0f, 0f);
            gl.ActiveTexture(GlConst.Texture0);
            gl.Uniform1(_imageSampler, 0);
            // Tiles pass only inside the stenciled clip and leave it intact for the next tile.
            gl.StencilFunc(GlConst.NotEqual, 0, 0xFF);
            gl.StencilOpSeparate(GlConst.FrontAndBack, GlConst.Keep, GlConst.Keep, GlConst.Keep);
            gl.BindVertexArray(_quadVao);
            // Sampling is smooth when the option and the document's high image quality are both
            // set, or whenever plotting; otherwise it is nearest.
            bool smooth = (Options.SmoothImages && list.Document.Settings.ImageQualityHigh) || Options.Plotting;
            foreach (var tile in _tiles)
            {
                var dest = tile.Dest;
                // Each tile's destination corners go from cache pixels back through sx and sy to
                // run pixels, then to image-local space. Rotated or sheared images keep their
                // shape.
                var topLeft = pixelToLocal.MapPoint(dest.Left * sx, dest.Top * sy);
                var topRight = pixelToLocal.MapPoint(dest.Right * sx, dest.Top * sy);
                var bottomRight = pixelToLocal.MapPoint(dest.Right * sx, dest.Bottom * sy);
                var bottomLeft = pixelToLocal.MapPoint(dest.Left * sx, dest.Bottom * sy);
                gl.Uniform4(_imageTop, topLeft.X, topLeft.Y, topRight.X, topRight.Y);
                gl.Uniform4(_imageBottom, bottomRight.X, bottomRight.Y, bottomLeft.X, bottomLeft.Y);
                float w = tile.Image.Width;
                float h = tile.Image.Height;
                // The source rect is normalised to 0–1 of the tile image's size.
                gl.Uniform4(_imageSource, tile.Src.Left / w, tile.Src.Top / h, tile.Src.Right / w, tile.Src.Bottom / h);
                gl.BindTexture(GlConst.Texture2D, EnsureImageTexture(tile.Image));
                gl.TexParameter(GlConst.Texture2D, GlConst.TextureMinFilter, smooth ? GlConst.LinearMipmapLinear : GlConst.Nearest);
                gl.TexParameter(GlConst.Texture2D, GlConst.TextureMagFilter, smooth ? GlConst.Linear : GlConst.Nearest);
                gl.DrawArrays(GlConst.Triangles, 0, 6);
                _passes++;
            }
            // Clears the clip's stencil once every tile is drawn.
            ResetStencil(bounds, view);
            return true;
        }

        /// <summary>Map imagery drawn under the drawing.</summary>
        public MapUnderlay? Map { get; set; }

        private void DrawMap(Viewport vp, SKColor background)
        {
            var map = Map;
            if (map is null || map.Tiles is not { Count: > 0 } || vp.Width <= 0 || vp.Height <= 0)
                return;
            var gl = _gl;
            // Map imagery draws without the stencil, straight onto the cleared frame or pane.
            gl.Disable(GlConst.StencilTest);
            gl.UseProgram(_blitProgram);
            // Vertex positions are in view units; 2 over width and height maps them to clip space.
            gl.Uniform4(_blitView, (float)(2 / vp.Width), (float)(2 / vp.Height), 0f, 0f);
            var (a, b, c, d) = map.Adjustment(background);
            gl.Uniform4(_blitFade, a, b, c, d);
            gl.Uniform1(_blitTexture, 0);
            gl.ActiveTexture(GlConst.Texture0);
            gl.BindVertexArray(_blitVao);
            gl.BindBuffer(GlConst.ArrayBuffer, _blitBuffer);
            // Opacity is a percentage clamped to 0–100, so 150 becomes 1.0 and 40 becomes 0.4.
            float opacity = Math.Clamp(map.Opacity, 0, 100) / 100f;
            foreach (var tile in map.Tiles)
            {
                int corners = tile.Positions.Length;
                // The lattice staging is rebuilt only when the cell count or corner count changes
                // from the previous tile.
                if (_mapCells != tile.Cells || _mapCorners.Length != corners)
                {
                    _mapCells = tile.Cells;
                    _mapCorners = new SKPoint[corners];
                    _mapIndices = MapUnderlay.Indices(tile.Cells);
                    _mapVertices = new float[_mapIndices.Length * 4];
                }
                // A tile that cannot be placed on screen is skipped.
                if (!MapUnderlay.ToScreen(vp, tile, _mapCorners))
                    continue;
                // Texture coordinates come from lattice position. With 4 cells the stride is 5, so
                // corner 7 is column 2, row 1, giving s 0.5 and t 0.25.
                int stride = tile.Cells + 1;
                for (int i = 0; i < _mapIndices.Length; i++)
                {
                    int index = _mapIndices[i];
                    var p = _mapCorners[index];
                    _mapVertices[i * 4] = p.X;
                    _mapVertices[i * 4 + 1] = p.Y;
                    _mapVertices[i * 4 + 2] = (float)(index % stride) / tile.Cells;
                    _mapVertices[i * 4 + 3] = (float)(index / stride) / tile.Cells;
                }
                // Per-tile multiply holds the monochrome flag, then the map opacity times the
                // tile's own alpha.
                gl.Uniform4(_blitMultiply, map.Monochrome ? 1f : 0f, opacity * tile.Alpha, 1f, 0f);
                gl.BindTexture(GlConst.Texture2D, EnsureImageTexture(tile.Image));
                gl.BufferData<float>(GlConst.ArrayBuffer, _mapVertices, _mapVertices.Length, GlConst.StreamDraw);
                gl.DrawArrays(GlConst.Triangles, 0, _mapIndices.Length);
                _passes++;
            }
            gl.BindVertexArray(0);
        }

        /// <summary>Grid drawn under the drawing.</summary>
        public GridRaster? Grid { get; set; }

        /// <summary>Draws the grid: explicit lines as thin quads coloured from a palette
        /// texture, or column and row bands coloured from their own textures.</summary>
        private unsafe void DrawGrid(Viewport vp)
        {
            var grid = Grid;
            if (grid is null || vp.Width <= 0 || vp.Height <= 0 || grid.Right <= grid.Left || grid.Bottom <= grid.Top)
                return;
            var gl = _gl;
            // Both colour textures are created together on first use.
            if (_gridColumnTexture == 0)
            {
                _gridColumnTexture = gl.GenTexture();
                _gridRowTexture = gl.GenTexture();
            }
            gl.ActiveTexture(GlConst.Texture0);

            // Packs colours to RGBA bytes in a buffer that only grows. create re-specifies the
            // texture; otherwise its texels are replaced at the existing size.
            void UploadColors(uint tex, SKColor[] colors, int w, int h, bool create)
            {
                if (_colorBytes.Length < colors.Length * 4)
                    _colorBytes = new byte[colors.Length * 4];
                var bytes = _colorBytes;
                for (int i = 0; i < colors.Length; i++)
                {
                    var c = colors[i];
                    bytes[i * 4 + 0] = c.Red;
                    bytes[i * 4 + 1] = c.Green;
                    bytes[i * 4 + 2] = c.Blue;
                    bytes[i * 4 + 3] = c.Alpha;
                }
                gl.BindTexture(GlConst.Texture2D, tex);
                gl.PixelStore(GlConst.UnpackAlignment, 1);
                fixed (byte* bytesPtr = bytes)
                {
                    if (create)
                    {
                        gl.TexImage2D(GlConst.Texture2D, 0, GlConst.Rgba8, w, h, GlConst.Rgba, GlConst.UnsignedByte, bytesPtr);
                        gl.TexParameter(GlConst.Texture2D, GlConst.TextureMinFilter, GlConst.Nearest);
                        gl.TexParameter(GlConst.Texture2D, GlConst.TextureMagFilter, GlConst.Nearest);
                        gl.TexParameter(GlConst.Texture2D, GlConst.TextureWrapS, GlConst.ClampToEdge);
                        gl.TexParameter(GlConst.Texture2D, GlConst.TextureWrapT, GlConst.ClampToEdge);
                    }
                    else
                    {
                        gl.TexSubImage2D(GlConst.Texture2D, 0, 0, 0, w, h, GlConst.Rgba, GlConst.UnsignedByte, bytesPtr);
                    }
                }
            }

            // Line mode: each line becomes a quad one grid unit wide, coloured from a palette
            // texture of its distinct colours.
            if (grid.Lines.Count > 0)
            {
                var palette = new List<SKColor>();
                float lineW = (float)vp.Width;
                float lineH = (float)vp.Height;
                float scaleX = lineW / grid.Width;
                float scaleY = lineH / grid.Height;
                if (_gridVertices.Length < grid.Lines.Count * 24)
                    _gridVertices = new float[grid.Lines.Count * 24];
                var lineVertices = _gridVertices;
                int lineCount = 0;
                var slots = new int[grid.Lines.Count];
                for (int i = 0; i < grid.Lines.Count; i++)
                {
                    // IndexOf removes duplicate colours: lines in red, blue, red give a two-entry
                    // palette with slots 0, 1, 0.
                    int slot = palette.IndexOf(grid.Lines[i].Item5);
                    if (slot < 0)
                    {
                        slot = palette.Count;
                        palette.Add(grid.Lines[i].Item5);
                    }
                    slots[i] = slot;
                }
                for (int i = 0; i < grid.Lines.Count; i++)
                {
                    var (x0, y0, x1, y1, _) = grid.Lines[i];
                    float dx = x1 - x0;
                    float dy = y1 - y0;
                    float length = MathF.Sqrt(dx * dx + dy * dy);
                    if (length <= 0f)
                        continue;
                    // The normal has length half a grid unit, so the quad spans 0.5 on each side
                    // of the line.
                    float nx = -dy / length * 0.5f;
                    float ny = dx / length * 0.5f;
                    // u points at the centre of the palette texel: with 3 colours, slot 1 reads u
                    // 0.5.
                    float u = (slots[i] + 0.5f) / palette.Count;
                    void AddLineVertex(float x, float y)
                    {
                        // Grid units become view units through vp.Width over grid.Width, and the
                        // same ratio for height.
                        lineVertices[lineCount] = x * scaleX;
                        lineVertices[lineCount + 1] = y * scaleY;
                        lineVertices[lineCount + 2] = u;
                        lineVertices[lineCount + 3] = 0.5f;
                        lineCount += 4;
                    }
                    // Two triangles per line make six vertices, 24 floats, which is the per-line
                    // room reserved above.
                    AddLineVertex(x0 + nx, y0 + ny);
                    AddLineVertex(x1 + nx, y1 + ny);
                    AddLineVertex(x1 - nx, y1 - ny);
                    AddLineVertex(x0 + nx, y0 + ny);
                    AddLineVertex(x1 - nx, y1 - ny);
                    AddLineVertex(x0 - nx, y0 - ny);
                }
                // Every line had zero length, so there is nothing to draw.
                if (lineCount == 0)
                    return;
                // The palette is uploaded only when the grid object changes. _gridSize is reset so
                // a later band-mode grid re-specifies its textures.
                if (!ReferenceEquals(grid, _gridUploaded))
                {
                    UploadColors(_gridColumnTexture, palette.ToArray(), palette.Count, 1, true);
                    _gridSize = (-1, -1);
                    _gridUploaded = grid;
                }
                gl.Disable(GlConst.StencilTest);
                gl.UseProgram(_blitProgram);
                gl.Uniform4(_blitView, 2f / lineW, 2f / lineH, 0f, 0f);
                gl.Uniform4(_blitFade, 1f, 0f, 0f, 0f);
                gl.Uniform4(_blitMultiply, 0f, 1f, 0f, 0f);
                gl.Uniform1(_blitTexture, 0);
                gl.BindVertexArray(_blitVao);
                gl.BindBuffer(GlConst.ArrayBuffer, _blitBuffer);
                gl.BufferData<float>(GlConst.ArrayBuffer, lineVertices, lineCount, GlConst.StreamDraw);
                gl.BindTexture(GlConst.Texture2D, _gridColumnTexture);
                // lineCount counts floats, so the vertex count is a quarter of it.
                gl.DrawArrays(GlConst.Triangles, 0, lineCount / 4);
                _passes++;
                gl.BindVertexArray(0);
                return;
            }

            // Band-mode textures are refreshed only for a new grid object. They are re-specified
            // when the size changed and overwritten in place otherwise.
            if (!ReferenceEquals(grid, _gridUploaded))
            {
                bool resized = _gridSize.Item1 != grid.Width || _gridSize.Item2 != grid.Height;
                UploadColors(_gridColumnTexture, grid.Columns, grid.Columns.Length, 1, resized);
                UploadColors(_gridRowTexture, grid.Rows, 1, grid.Rows.Length, resized);
                _gridSize = (grid.Width, grid.Height);
                _gridUploaded = grid;
            }
            float viewW = (float)vp.Width;
            float viewH = (float)vp.Height;
            float cellW = viewW / grid.Width;
            float cellH = viewH / grid.Height;
            float left = grid.Left * cellW;
            float right = grid.Right * cellW;
            float top = grid.Top * cellH;
            float bottom = grid.Bottom * cellH;
            // Room for one quad per visible column and row plus the two tinted bands, at 24 floats
            // each.
            int capacity = (grid.Right - grid.Left + (grid.Bottom - grid.Top) + 2) * 24;
            if (_gridVertices.Length < capacity)
                _gridVertices = new float[capacity];
            var vertices = _gridVertices;
            int count = 0;

            void AddQuad(float x0, float y0, float x1, float y1, float u, float v)
            {
                void Vertex(float x, float y)
                {
                    vertices[count] = x;
                    vertices[count + 1] = y;
                    vertices[count + 2] = u;
                    vertices[count + 3] = v;
                    count += 4;
                }
                Vertex(x0, y0);
                Vertex(x1, y0);
                Vertex(x1, y1);
                Vertex(x0, y0);
                Vertex(x1, y1);
                Vertex(x0, y1);
            }

            // Only columns with non-zero alpha get a quad, covering the visible row span.
            for (int column = grid.Left; column < grid.Right; column++)
            {
                if (grid.Columns[column].Alpha != 0)
                    AddQuad(column * cellW, top, (column + 1) * cellW, bottom, (column + 0.5f) / grid.Columns.Length, 0.5f);
            }
            // The tinted column reads the texel just past the regular columns, at index
            // grid.Width, so Columns needs that extra entry. Item1 is the column and Item2 to
            // Item3 its row span.
            if (grid.TintedColumn is { } tintedColumn && tintedColumn.Item3 > tintedColumn.Item2)
            {
                AddQuad(tintedColumn.Item1 * cellW, tintedColumn.Item2 * cellH, (tintedColumn.Item1 + 1) * cellW,
                    tintedColumn.Item3 * cellH, (grid.Width + 0.5f) / grid.Columns.Length, 0.5f);
            }
            // Column vertices come first in the shared buffer; the row quads follow and are drawn
            // from this offset with the row texture.
            int columnVertices = count / 4;
            for (int row = grid.Top; row < grid.Bottom; row++)
            {
                if (grid.Rows[row].Alpha != 0)
                    AddQuad(left, row * cellH, right, (row + 1) * cellH, 0.5f, (row + 0.5f) / grid.Rows.Length);
            }
            // Here Item1 is the row and Item2 to Item3 its column span, coloured from the texel at
            // index grid.Height.
            if (grid.TintedRow is { } tintedRow && tintedRow.Item3 > tintedRow.Item2)
            {
                AddQuad(tintedRow.Item2 * cellW, tintedRow.Item1 * cellH, tintedRow.Item3 * cellW,
                    (tintedRow.Item1 + 1) * cellH, 0.5f, (grid.Height + 0.5f) / grid.Rows.Length);
            }
            int rowVertices = count / 4 - columnVertices;
            if (count == 0)
                return;
            gl.Disable(GlConst.StencilTest);
            gl.UseProgram(_blitProgram);
            gl.Uniform4(_blitView, 2f / viewW, 2f / viewH, 0f, 0f);
            gl.Uniform4(_blitFade, 1f, 0f, 0f, 0f);
            gl.Uniform4(_blitMultiply, 0f, 1f, 0f, 0f);
            gl.Uniform1(_blitTexture, 0);
            gl.BindVertexArray(_blitVao);
            gl.BindBuffer(GlConst.ArrayBuffer, _blitBuffer);
            gl.BufferData<float>(GlConst.ArrayBuffer, vertices, count, GlConst.StreamDraw);
            // One buffer upload feeds two draws, each with its own colour texture.
            if (columnVertices > 0)
            {
                gl.BindTexture(GlConst.Texture2D, _gridColumnTexture);
                gl.DrawArrays(GlConst.Triangles, 0, columnVertices);
                _passes++;
            }
            if (rowVertices > 0)
            {
                gl.BindTexture(GlConst.Texture2D, _gridRowTexture);
                gl.DrawArrays(GlConst.Triangles, columnVertices, rowVertices);
                _passes++;
            }
            gl.BindVertexArray(0);
        }

        /// <summary>A picture stretched over the whole viewport under the drawing.</summary>
        public SKImage? Underlay { get; set; }

        private unsafe void DrawUnderlay(Viewport vp)
        {
            var image = Underlay;
            if (image is null || vp.Width <= 0 || vp.Height <= 0)
                return;
            var gl = _gl;
            if (_underlayTexture == 0)
                _underlayTexture = gl.GenTexture();
            gl.ActiveTexture(GlConst.Texture0);
            gl.BindTexture(GlConst.Texture2D, _underlayTexture);
            // Pixels are read into a premultiplied RGBA bitmap and uploaded once per image object;
            // a new object replaces the texture contents.
            if (!ReferenceEquals(image, _underlayUploaded))
            {
                using var bmp = new SKBitmap(new SKImageInfo(image.Width, image.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
                using (var pix = bmp.PeekPixels())
                    image.ReadPixels(pix);
                gl.PixelStore(GlConst.UnpackAlignment, 1);
                gl.TexImage2D(GlConst.Texture2D, 0, GlConst.Rgba8, image.Width, image.Height,
                    GlConst.Rgba, GlConst.UnsignedByte, (void*)bmp.GetPixels());
                gl.TexParameter(GlConst.Texture2D, GlConst.TextureMinFilter, GlConst.Linear);
                gl.TexParameter(GlConst.Texture2D, GlConst.TextureMagFilter, GlConst.Linear);
                gl.TexParameter(GlConst.Texture2D, GlConst.TextureWrapS, GlConst.ClampToEdge);
                gl.TexParameter(GlConst.Texture2D, GlConst.TextureWrapT, GlConst.ClampToEdge);
                _underlayUploaded = image;
            }
            float w = (float)vp.Width;
            float h = (float)vp.Height;
            // One quad covering the viewport from (0, 0) to (w, h), two triangles of x, y, s, t.
            var quad = new float[]
            {
                0f, 0f, 0f, 0f, w, 0f, 1f, 0f, w, h, 1f, 1f,
                0f, 0f, 0f, 0f, w, h, 1f, 1f, 0f, h, 0f, 1f
            };
            gl.Disable(GlConst.StencilTest);
            gl.UseProgram(_blitProgram);
            gl.Uniform4(_blitView, 2f / w, 2f / h, 0f, 0f);
            gl.Uniform4(_blitFade, 1f, 0f, 0f, 0f);
            gl.Uniform4(_blitMultiply, 0f, 1f, 1f, 0f);
            gl.Uniform1(_blitTexture, 0);
            gl.BindVertexArray(_blitVao);
            gl.BindBuffer(GlConst.ArrayBuffer, _blitBuffer);
            gl.BufferData<float>(GlConst.ArrayBuffer, quad, quad.Length, GlConst.StreamDraw);
            gl.DrawArrays(GlConst.Triangles, 0, 6);
            _passes++;
            gl.BindVertexArray(0);
        }

        /// <summary>Uploads an image's pixels as a mipmapped GL texture, scaled down to the
        /// maximum texture size, once per image object.</summary>
        private unsafe uint EnsureImageTexture(SKImage image)
        {
            if (_imageTextures.TryGetValue(image, out var hit))
            {
                // A hit only refreshes the frame of last use.
                _imageTextures[image] = (hit.Texture, _frame);
                return hit.Texture;
            }
            var gl = _gl;
            // The size cap is the GL maximum, but never below 1024. An 8000×2000 image at cap 4096
            // scales by 0.512 to 4096×1024.
            int cap = Math.Max(gl.GetInteger(GlConst.MaxTextureSize), 1024);
            int w = image.Width, h = image.Height;
            if (w > cap || h > cap)
            {
                double r = cap / (double)Math.Max(w, h);
                w = Math.Max(1, (int)(w * r));
                h = Math.Max(1, (int)(h * r));
            }
            using var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var pix = bmp.PeekPixels())
                image.ScalePixels(pix, SKFilterQuality.Medium);
            var tex = gl.GenTexture();
            gl.BindTexture(GlConst.Texture2D, tex);
            gl.PixelStore(GlConst.UnpackAlignment, 1);
            gl.TexImage2D(GlConst.Texture2D, 0, GlConst.Rgba8, w, h,
                GlConst.Rgba, GlConst.UnsignedByte, (void*)bmp.GetPixels());
            // Mipmaps let minified images use trilinear filtering.
            gl.GenerateMipmap(GlConst.Texture2D);
            gl.TexParameter(GlConst.Texture2D, GlConst.TextureMinFilter, GlConst.LinearMipmapLinear);
            gl.TexParameter(GlConst.Texture2D, GlConst.TextureMagFilter, GlConst.Linear);
            gl.TexParameter(GlConst.Texture2D, GlConst.TextureWrapS, GlConst.ClampToEdge);
            gl.TexParameter(GlConst.Texture2D, GlConst.TextureWrapT, GlConst.ClampToEdge);
            _imageTextures[image] = (tex, _frame);
            // Byte estimate: RGBA8 base plus roughly a third for the mip chain.
            long bytes = (long)w * h * 4 * 4 / 3;
            // For example, 4096×1024 has a 16,777,216-byte base and is charged 22,369,621 bytes.
            _imageBytes[image] = bytes;
            _imageTextureBytes += bytes;
            return tex;
        }

        /// <summary>Retires a cached image's byte charge.</summary>
        private long RetireImageBytes(SKImage image)
            => _imageBytes.Remove(image, out long bytes) ? bytes : 0;

        /// <summary>Drops image textures not drawn for 120 frames; when still over budget,
        /// frees the least recently drawn ones (never one drawn this frame) down to three
        /// quarters of the budget.</summary>
        private void EvictImages()
        {
            if (_imageTextures.Count == 0 || (_frame % 60 != 0 && _imageTextureBytes <= TextureBudgetBytes))
                return; // sweep every 60 frames, or when over budget now
            // The first pass drops textures idle for more than 120 frames.
            foreach (var image in _imageTextures
                .Where(IsStaleImage)
                .ToList())
            {
                var entry = image.Value;
                _gl.DeleteTexture(entry.Texture);
                _imageTextures.Remove(image.Key);
                _imageTextureBytes -= RetireImageBytes(image.Key);
            }
            // If the total is still over 256 MiB, the oldest-drawn go first, skipping any drawn
            // this frame, until it is at most 192 MiB.
            if (_imageTextureBytes > TextureBudgetBytes)
            {
                foreach (var image in _imageTextures
                    .Where(DrawnBeforeThisFrame)
                    .OrderBy(kv => kv.Value.Frame)
                    .ToList())
                {
                    if (_imageTextureBytes <= TextureBudgetBytes / 4 * 3)
                        return;
                    var entry = image.Value;
                    _gl.DeleteTexture(entry.Texture);
                    _imageTextures.Remove(image.Key);
                    _imageTextureBytes -= RetireImageBytes(image.Key);
                }
            }
        }

        private void SetColor(int location, SKColor color)
        {
            _gl.Uniform4(location, color.Red / 255f, color.Green / 255f, color.Blue / 255f, color.Alpha / 255f);
        }

        /// <summary>Flattens the selected entities' geometry into overlay segments, placed
        /// relative to the first entity's origin and drawn with the selection style.</summary>
        private void EnsureOverlay(DisplayList list, IReadOnlyCollection<Entity> selection, int band, int style)
        {
            // The key mixes the count with each entity's identity hash in iteration order.
            // Together with the list and version, it decides whether the overlay is rebuilt.
            long key = selection.Count;
            foreach (var entity in selection)
                key = key * 31 + RuntimeHelpers.GetHashCode(entity);
            if (_target.OverlayList == (object)list && _target.OverlayVersion == list.Version && _target.OverlayKey == key)
                return;
            // Same tolerance tier as the mesh itself.
            float tolerance = GpuMesh.ToleranceOf(band);
            var segs = new List<GpuSegment>();
            bool haveOrigin = false;
            foreach (var entity in selection)
            {
                // Entities with no geometry in this list are skipped.
                if (!list.ByEntity.TryGetValue(entity, out var geometry))
                    continue;
                // The first entity found sets the overlay origin, and later ones are offset from
                // it, so the float coordinates stay small.
                if (!haveOrigin)
                {
                    _target.OverlayOrigin = geometry.Origin;
                    haveOrigin = true;
                }
                float ox = (float)(geometry.Origin.X - _target.OverlayOrigin.X);
                float oy = (float)(geometry.Origin.Y - _target.OverlayOrigin.Y);
                int start = segs.Count;
                foreach (var part in geometry.Parts)
                {
                    if (!Shown(part.Visibility))
                    {
                        continue;
                    }
                    // Both the stroke and fill outlines are flattened, so filled shapes show their
                    // outline when selected.
                    foreach (PathData pd in new[] { part.Stroke, part.Fill })
                    {
                        if (pd.IsEmpty)
                            continue;
                        using var path = pd.ToPath();
                        segs.AddRange(GpuMesh.FlattenSegments(path, tolerance));
                    }
                }
                // Shifts only the segments this entity added, from start to the end of the list.
                for (int i = start; i < segs.Count; i++)
                {
                    var segment = segs[i];
                    segment.Ax += ox;
                    segment.Ay += oy;
                    segment.Bx += ox;
                    segment.By += oy;
                    segs[i] = segment;
                }
            }
            for (int i = 0; i < segs.Count; i++)
            {
                var segment = segs[i];
                segment.Style = (uint)style;
                segs[i] = segment;
            }
            // If no entity was found, the overlay is empty and DrawView skips it.
            _target.Overlay = [.. segs];
            _target.OverlayList = list;
            _target.OverlayVersion = list.Version;
            _target.OverlayKey = key;
        }

        /// <summary>Point symbols (PDMODE), drawn in screen pixels. Returns the number drawn.</summary>
        private int DrawPoints(Viewport vp, DisplayList list, int firstStyle, int widthPx, int heightPx, float pixelsPerUnit)
        {
            if (list.PointBatches.Count == 0)
                return 0;
            int symbol = list.Document.Settings.PointDisplayMode;
            if (symbol == 1)
                return 0; // PDMODE 1: blank
            // The symbol half size is converted from view units to pixels.
            float half = SceneRenderer.PointHalfSize(vp, list) * pixelsPerUnit;
            var seg = _pointSegments;
            seg.Clear();
            int count = 0;
            // Dots use the slot just before the first point style, the second selection style
            // (white, 1.5 wide), not the batch colour.
            uint dotStyle = (uint)(firstStyle - 1);
            for (int i = 0; i < list.PointBatches.Count; i++)
            {
                var batch = list.PointBatches[i];
                if (!Shown(batch.Visibility))
                    continue;
                if (!batch.Visibility.ShownAt(vp.Scale))
                    continue;
                uint style = (uint)(firstStyle + i);
                foreach (var p in batch.Points)
                {
                    var (sx, sy) = vp.WorldToScreen(p.X, p.Y);
                    float x = (float)sx * pixelsPerUnit;
                    float y = (float)sy * pixelsPerUnit;
                    // Points are culled in pixels with a margin of the half size, so symbols on
                    // the edge still show in part.
                    if (x < -half || y < -half || x > widthPx + half || y > heightPx + half)
                        continue;
                    AddPointSegments(seg, x, y, symbol, half, style, dotStyle);
                    count++;
                }
            }
            if (seg.Count == 0)
                return count;
            // Screen space through a centred, y-down frame.
            var view = (-widthPx / 2f, -heightPx / 2f, 2f / widthPx, -2f / heightPx);
            // Symbols are already in screen space, so rotation is reset; _twist stays at identity
            // until the next DrawView sets it.
            _twist = (1f, 0f);
            UseLineProgram(view, widthPx, heightPx);
            ReadOnlySpan<GpuSegment> data = CollectionsMarshal.AsSpan(seg);
            _gl.BindBuffer(GlConst.ArrayBuffer, _segBuffer);
            // Streams through the shared segment buffer, and the symbols draw as quads.
            _gl.BufferData<GpuSegment>(GlConst.ArrayBuffer, data, GlConst.StreamDraw);
            DrawSegments(_segVao, _segBuffer, 0, seg.Count, true);
            return count;
        }

        /// <summary>Adds a point symbol's segments: dot, plus, x or tick, optionally with
        /// a circle (32) and a square (64) around it.</summary>
        private static void AddPointSegments(List<GpuSegment> segs, float cx, float cy,
            int symbol, float half, uint style, uint dotStyle)
        {
            void S(float ax, float ay, float bx, float by, uint s)
                => segs.Add(new GpuSegment { Ax = ax, Ay = ay, Bx = bx, By = by, Style = s });

            float inset = 0.5f; // half a pixel in from the ends
            // The low three bits pick the glyph, and 32 and 64 add a circle and a square. 35 draws
            // an x in a circle and 98 a plus with both. Low bits 1 add no glyph, so 33 draws only
            // a circle; a mode of exactly 1 returns early in DrawPoints.
            switch (symbol & 7)
            {
                case 0: // dot
                    // A dot is a 0.01-pixel segment drawn in the dot style.
                    S(cx - 0.005f, cy, cx + 0.005f, cy, dotStyle);
                    break;
                case 2: // plus
                    S(cx - half + inset, cy, cx + half - inset, cy, style);
                    S(cx, cy - half + inset, cx, cy + half - inset, style);
                    break;
                case 3: // x
                    S(cx - half + inset, cy - half + inset, cx + half - inset, cy + half - inset, style);
                    S(cx - half + inset, cy + half - inset, cx + half - inset, cy - half + inset, style);
                    break;
                case 4: // tick
                    S(cx, cy, cx, cy - half + inset, style);
                    break;
            }
            if ((symbol & 32) != 0) // circle: 32 chords
            {
                for (int k = 0; k < 32; k++)
                {
                    // Each chord spans 2π/32, which is 11.25 degrees.
                    float a = k * (2 * MathF.PI) / 32;
                    float b = (k + 1) * (2 * MathF.PI) / 32;
                    S(cx + half * MathF.Cos(a), cy + half * MathF.Sin(a),
                        cx + half * MathF.Cos(b), cy + half * MathF.Sin(b), style);
                }
            }
            if ((symbol & 64) != 0) // square
            {
                S(cx - half, cy - half, cx + half, cy - half, style);
                S(cx + half, cy - half, cx + half, cy + half, style);
                S(cx + half, cy + half, cx - half, cy + half, style);
                S(cx - half, cy + half, cx - half, cy - half, style);
            }
        }

        /// <summary>Does bounds <i>e</i> moved by <i>o</i> and grown by <i>expand</i> reach rect <i>v</i>?</summary>
        private static bool Overlaps(SKRect e, Vector3d o, Rect2d v, double expand)
            => e.Left + o.X - expand <= v.MaxX && e.Right + o.X + expand >= v.MinX
            && e.Top + o.Y - expand <= v.MaxY && e.Bottom + o.Y + expand >= v.MinY;

        private (uint, uint) CreateInstancedSegVao()
        {
            var gl = _gl;
            var va = gl.GenVertexArray();
            var buf = gl.GenBuffer();
            gl.BindVertexArray(va);
            gl.BindBuffer(GlConst.ArrayBuffer, buf);
            gl.EnableVertexAttribArray(0);
            gl.EnableVertexAttribArray(1);
            gl.EnableVertexAttribArray(2);
            // Each instance reads one 24-byte record: four floats, one float at byte 16 and an
            // unsigned integer at byte 20. DrawSegments re-points these for a run's offset.
            gl.VertexAttribPointer(0, 4, GlConst.Float, false, 24, 0);
            gl.VertexAttribPointer(1, 1, GlConst.Float, false, 24, 16);
            gl.VertexAttribIPointer(2, 1, GlConst.UnsignedInt, 24, 20);
            // Divisor 1 advances all three attributes once per instance rather than per vertex.
            gl.VertexAttribDivisor(0, 1);
            gl.VertexAttribDivisor(1, 1);
            gl.VertexAttribDivisor(2, 1);
            gl.BindVertexArray(0);
            return (va, buf);
        }

        private (uint, uint) CreateInstancedFillVao()
        {
            var gl = _gl;
            var va = gl.GenVertexArray();
            var buf = gl.GenBuffer();
            gl.BindVertexArray(va);
            gl.BindBuffer(GlConst.ArrayBuffer, buf);
            gl.EnableVertexAttribArray(0);
            // Per-vertex two-float positions at an 8-byte stride, read by StencilFill's triangle
            // draws.
            gl.VertexAttribPointer(0, 2, GlConst.Float, false, 8, 0);
            gl.BindVertexArray(0);
            return (va, buf);
        }

        private uint CreateDashTexture()
        {
            var gl = _gl;
            var tex = gl.GenTexture();
            gl.BindTexture(GlConst.Texture2D, tex);
            // Nearest filtering with edge clamping returns stored values exactly, as data textures
            // need.
            gl.TexParameter(GlConst.Texture2D, GlConst.TextureMinFilter, GlConst.Nearest);
            gl.TexParameter(GlConst.Texture2D, GlConst.TextureMagFilter, GlConst.Nearest);
            gl.TexParameter(GlConst.Texture2D, GlConst.TextureWrapS, GlConst.ClampToEdge);
            gl.TexParameter(GlConst.Texture2D, GlConst.TextureWrapT, GlConst.ClampToEdge);
            return tex;
        }

        /// <summary>Uploads float RGBA texels; re-specifies the texture unless
        /// <paramref name="reuse"/> is set and the row count is unchanged.</summary>
        private unsafe void UploadData(uint tex, int w, int h, float[] data, ref int uploadedRows, bool reuse)
        {
            var gl = _gl;
            gl.BindTexture(GlConst.Texture2D, tex);
            // Float rows are 4-byte aligned.
            gl.PixelStore(GlConst.UnpackAlignment, 4);
            fixed (float* dataPtr = data)
            {
                // TexImage2D re-specifies the size and format. TexSubImage2D only replaces texels,
                // so it needs the size to be unchanged.
                if (!reuse || uploadedRows != h)
                {
                    gl.TexImage2D(GlConst.Texture2D, 0, GlConst.Rgba32F, w, h, GlConst.Rgba, GlConst.Float, dataPtr);
                    uploadedRows = h;
                }
                else
                {
                    gl.TexSubImage2D(GlConst.Texture2D, 0, 0, 0, w, h, GlConst.Rgba, GlConst.Float, dataPtr);
                }
            }
        }

        public void Dispose()
        {
            // Every GpuList goes through DestroyList, which also cancels its background build.
            DestroyList(_model);
            if (_paper is not null)
                DestroyList(_paper);
            foreach (var (list, _) in _lists.Values)
                DestroyList(list);
            _lists.Clear();
            var gl = _gl;
            gl.DeleteProgram(_lineProgram);
            gl.DeleteProgram(_maskProgram);
            gl.DeleteProgram(_fillProgram);
            gl.DeleteProgram(_imageProgram);
            gl.DeleteProgram(_blitProgram);
            gl.DeleteVertexArray(_blitVao);
            gl.DeleteBuffer(_blitBuffer);
            foreach (var va in new[] { _quadVao, _segVao, _fillVao })
                gl.DeleteVertexArray(va);
            foreach (var buffer in new[] { _segBuffer, _fillBuffer })
                gl.DeleteBuffer(buffer);
            gl.DeleteTexture(_styleTexture);
            gl.DeleteTexture(_offsetTexture);
            if (_gridColumnTexture != 0)
            {
                gl.DeleteTexture(_gridColumnTexture);
                gl.DeleteTexture(_gridRowTexture);
            }
            if (_underlayTexture != 0)
                gl.DeleteTexture(_underlayTexture);
            foreach (var (_, (texture, _)) in _imageTextures)
                gl.DeleteTexture(texture);
            _imageTextures.Clear();
        }

        /// <summary>GPU state for one display list: the drawn mesh and its buffers, a spare
        /// buffer set a large mesh is staged into over several frames, a background
        /// rebuild, and the selection overlay.</summary>
        private sealed class GpuList
        {
            /// <summary>
            /// The live buffers and dash texture; DashH is the dash texture's row count as tracked
            /// by UploadData.
            /// </summary>
            public uint Va, SegBuf, FillVa, FillBuf, DashTex;
            public int DashH;
            public GpuMesh? Mesh;
            /// <summary>
            /// PrepareUpdate writes this, possibly from another thread, and EnsureMesh reads it.
            /// </summary>
            public volatile GpuMesh? PendingUpdate;
            /// <summary>
            /// The spare set stays zero until the first staged upload creates it.
            /// </summary>
            public uint Va2, SegBuf2, FillVa2, FillBuf2;
            public GpuMesh? Staged;
            /// <summary>
            /// Elements already uploaded into the spare buffers for the staged mesh.
            /// </summary>
            public int Uploaded, FillUploaded;
            public Task<GpuMesh>? Rebuild;
            public CancellationTokenSource? RebuildCts;
            /// <summary>
            /// The band the running rebuild targets, so EnsureMesh does not restart it.
            /// </summary>
            public int RebuildBand;
            public TimeSpan BuildTime;
            public Vector3d OverlayOrigin;
            /// <summary>
            /// The list the overlay was built for; together with OverlayKey and OverlayVersion it
            /// decides whether EnsureOverlay rebuilds.
            /// </summary>
            public object? OverlayList;
            public long OverlayKey;
            /// <summary>-1 = none built.</summary>
            public int OverlayVersion = -1;
            public GpuSegment[] Overlay = [];
        }
    }
}
