/*
 * Animates newly committed entities on one canvas. A helper tool takes a Capture, and each
 * DocumentChange passed to Track sorts entities into created and modified lists, hiding new
 * entities through the shared concealed set. Committing the capture turns those lists into a Job
 * of LiveShape items, and Enqueue opens a working period that saves the canvas view and asks for a
 * frame. Each frame callback builds a LiveFrame from in-progress steps, settled shapes and fading
 * ripple outlines, and hands it to the canvas with a callback that disposes retired objects.
 * FlushAll cancels all of this at once and redraws every concealed entity; it also runs whenever
 * the display list is changed from outside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SkiaSharp;
using JalteTia.App.Controls;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Rendering;
using JalteTia.Rendering.Live;

namespace JalteTia.App.Services;

/// <summary>
/// 활성 캔버스의 라이브 드로잉 상태기계.<br/>
/// 작성 커밋은 캔버스의 DisplayList를 <b>즉시</b> 갱신하고, 새로 만든 엔티티는 합성이 끝날 때까지 숨겨 둔 채<br/>
/// 라이브 계층이 셰이프로 그려 보인다 — 그 기간에 숨긴 엔티티는 이 서비스가 소유한다.
/// </summary>
internal sealed partial class LiveDrawing
{
    /// <summary>넘어간 셰이프를 마감 상태로 붙들어 두는 시간(ms).</summary>
    public const double SettleMs = 90;

    private readonly CadCanvas _canvas;
    private readonly Func<DisplayListBuilder> _builderFactory;
    private readonly Action _renderChanged;
    /// <summary>
    /// Millisecond clock behind the idle deadline, ripple start times and settle deadlines.
    /// </summary>
    private readonly Func<double> _timeMs;
    /// <summary>
    /// Receives OnFrame; RequestFrame guards it with _frameRequested so at most one frame callback
    /// is outstanding.
    /// </summary>
    private readonly Action<Action> _startFrames;
    private readonly Queue<Job> _queue = new();
    /// <summary>
    /// Reference equality tracks each entity instance even if Entity overrides Equals; membership
    /// means Redraw leaves the entity out of the display list.
    /// </summary>
    private readonly HashSet<Entity> _concealed = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Each ripple owns a copied outline path, and its glow fades from 1 to 0 over Settings.GlowMs
    /// from At.
    /// </summary>
    private readonly List<(SKPath Outline, Vector3d Origin, double At)> _ripples = [];
    /// <summary>
    /// Shapes whose step has finished, drawn at full progress until Until (now + SettleMs).
    /// </summary>
    private readonly List<(LiveShape Shape, double Until)> _settled = [];
    /// <summary>
    /// Retired paths and shapes are never disposed where they are retired; PushFrame hands them to
    /// the canvas and they are disposed in the callback given to SetLiveFrame.
    /// </summary>
    private readonly List<IDisposable> _disposeLater = [];
    private LiveMode _mode = LiveMode.Normal;
    private LiveSettings _settings = LiveSettings.For(LiveMode.Normal);
    private Job? _current;
    private Capture? _capture;
    private bool _working;
    private bool _finalPending;
    /// <summary>
    /// Camera animation from From to To over Duration; null while the camera is not moving, and
    /// cleared by StopFollowing and FlushAll.
    /// </summary>
    private (LiveView From, LiveView To, double Duration, double Elapsed)? _viewTween;
    /// <summary>
    /// Union of every job box in the current working period; Resume frames it first and falls back
    /// to _lastBox, which Stop does not reset.
    /// </summary>
    private LiveBox? _totalBox;
    private LiveBox? _lastBox;
    private double _startedAt;
    private double _idleUntil;
    private bool _finishRequested;
    /// <summary>
    /// Set while this class itself is causing a display update, so FlushAll and
    /// OnDisplayListRebuilt do not react to their own changes.
    /// </summary>
    private bool _selfUpdating;
    private bool _frameRequested;
    /// <summary>
    /// Whether the last pushed frame had content, so PushFrame sends one null frame to clear the
    /// layer and then stays quiet.
    /// </summary>
    private bool _hadFrame;
    private bool _following = true;
    private bool _showTip = true;

    public LiveDrawing(
        CadCanvas canvas,
        Func<DisplayListBuilder> builderFactory,
        Action renderChanged,
        Func<double> timeMs,
        Action<Action> startFrames)
    {
        _canvas = canvas;
        _builderFactory = builderFactory;
        _renderChanged = renderChanged;
        _timeMs = timeMs;
        _startFrames = startFrames;
        _startedAt = timeMs();
        // A view moved by someone else stops following, an outside display-list change flushes
        // everything, and a rebuild reapplies the concealed set.
        canvas.ViewMovedByOthers += StopFollowing;
        canvas.DisplayListChanging += OnDisplayListChanging;
        canvas.DisplayListRebuilt += OnDisplayListRebuilt;
    }

    /// <summary>캔버스 단위 라이브 모드. Off로 바꾸면 진행 중인 시퀀스는 합성을 바로 끝낸다.</summary>
    public LiveMode Mode
    {
        get => _mode;
        set
        {
            // Setting the same mode returns early, so the settings are not reloaded.
            if (_mode == value)
                return;
            _mode = value;
            Settings = LiveSettings.For(value);
            if (value == LiveMode.Off)
            {
                // FlushAll(true) sets _finishRequested, but Stop clears it immediately, so turning
                // Off ends the working period at once.
                FlushAll(true);
                Stop();
            }
        }
    }

    /// <summary>현재 라이브 표현의 튜닝.</summary>
    public LiveSettings Settings
    {
        get => _settings;
        private set => _settings = value;
    }

    /// <summary>카메라가 라이브를 따르는가.</summary>
    public bool Following
    {
        get => _following;
        private set => _following = value;
    }

    /// <summary>라이브 처리가 살아 있는가.</summary>
    public bool IsWorking => _working;

    /// <summary>큐에 남은 처리 단위 수.</summary>
    public int Waiting => _queue.Count;

    /// <summary>합성이 끝나면 그리기로 되돌릴 엔티티 수.</summary>
    public int ConcealedCount => _concealed.Count;

    /// <summary>라이브 공지를 보여야 하는가 — 처리 중 **그리고** 카메라가 따르지 않는 중.</summary>
    public bool NoticeVisible => _working && !Following;

    /// <summary>라이브 프레임에 팁을 함께 보이는가.</summary>
    public bool ShowTip
    {
        get => _showTip;
        set => _showTip = value;
    }

    /// <summary>라이브 관찰 UI의 다시 그리기 신호.</summary>
    public event Action? StateChanged;

    #region -- 보조툴 경계 --

    /// <summary>보조툴이 캔버스 뷰·DisplayList에 손대기 직전에 잡는다 — 소유 전환.</summary>
    public Capture? BeginCapture()
    {
        // Only one capture can be open at a time; callers must handle null when live drawing is
        // off, a capture is already held or the canvas has no display list.
        if (_mode == LiveMode.Off || _capture is not null || _canvas.DisplayList is null)
            return null;
        return _capture = new Capture(this);
    }

    /// <summary>
    /// 보조툴이 만든 변경을 라이브의 몫으로 넘겨받는다 —<br/>
    /// 삭제 알림은 포획된 그룹 안에서 정리한다.
    /// </summary>
    public void Track(DocumentChange change)
    {
        var list = _canvas.DisplayList;
        if (list is null)
            return;
        // Only entities in the display list's own space are considered.
        var entities = change.EntitiesIn(list.Space);
        var capture = _capture;
        // 큰 변경 하나는 합성하지 않고 바로 그린다.
        var tooBig = entities.Count >= 1500;
        // An edit that touches a hidden entity not created by the open capture (one still waiting
        // in a queued job), or any change of 1500 or more entities, flushes everything first. With
        // no open capture, capture?.CreatedSet.Contains(e) is null and null != true, so any
        // concealed entity triggers the flush.
        if (_concealed.Count > 0
            && (tooBig || entities.Any(e => _concealed.Contains(e) && capture?.CreatedSet.Contains(e) != true)))
            FlushAll(false);
        // Without an open capture, only the flush above happens; nothing is recorded.
        if (capture is null)
            return;
        // A too-big change reveals everything the capture has hidden so far, and TooBig keeps
        // later created entities visible.
        if (tooBig)
        {
            capture.TooBig = true;
            Release(capture);
        }
        foreach (var entity in entities)
        {
            if (change.IsRemoved(entity))
            {
                // A removed entity leaves both the ordered list and its lookup set, and stops
                // being hidden, so no shape is built for it.
                if (capture.CreatedSet.Remove(entity))
                {
                    capture.Created.Remove(entity);
                    _concealed.Remove(entity);
                }
                if (capture.ModifiedSet.Remove(entity))
                    capture.Modified.Remove(entity);
                continue;
            }
            if (capture.CreatedSet.Contains(entity))
                continue;                   // 그룹 안에서 만든 엔티티는 마지막 결과 그대로
            // An entity already in the display list counts as modified; one that is not counts as
            // created.
            if (list.ByEntity.ContainsKey(entity))
            {
                if (capture.ModifiedSet.Add(entity))
                    capture.Modified.Add(entity);
            }
            else
            {
                capture.CreatedSet.Add(entity);
                capture.Created.Add(entity);
                // Entities are hidden only while the created count stays below NoAnimationFrom.
                // With a limit of 200, counts 1 to 199 are concealed; the entity that brings the
                // count to 200 marks the capture TooBig, and Release reveals the 199.
                if (!capture.TooBig && capture.Created.Count < Settings.NoAnimationFrom)
                    _concealed.Add(entity);
                else if (!capture.TooBig)
                {
                    capture.TooBig = true;
                    Release(capture);
                }
            }
        }
    }

    /// <summary>엔티티가 합성 대기 중에 숨겨져 있는가.</summary>
    public bool IsConcealed(Entity entity) => _concealed.Contains(entity);

    /// <summary>그룹이 큐에 들어가지 못했다(큰 작업·모드 Off) — 그리기로 되돌린다.</summary>
    private void Release(Capture capture)
    {
        // Using _concealed.Remove as the filter unhides and selects in one pass, so only entities
        // that were actually hidden get redrawn.
        var revealed = capture.Created.Where(_concealed.Remove).ToList();
        if (revealed.Count > 0)
            Redraw(revealed);
    }

    private void Abandon(Capture capture)
    {
        // Only the active capture is released; disposing a capture after Commit is a no-op because
        // Commit already cleared _capture.
        if (ReferenceEquals(_capture, capture))
        {
            _capture = null;
            Release(capture);
        }
    }

    /// <summary>그룹의 명령이 정상으로 끝났다 — 라이브 큐 1건(또는 모드 Off 직통).</summary>
    private void Commit(Capture capture)
    {
        // A second Commit, or a Commit on a stale capture, does nothing.
        if (!ReferenceEquals(_capture, capture))
            return;
        _capture = null;
        if (_mode == LiveMode.Off || _canvas.DisplayList is null
            || capture.Created.Count + capture.Modified.Count == 0)
        { Release(capture); return; }
        var list = _canvas.DisplayList;
        var document = list.Document;
        // Extents cover created and modified entities; when they are empty the job gets no Box,
        // and the camera has nothing to follow for it.
        var extents = document.ComputeExtents(capture.Created.Concat(capture.Modified), null);
        var job = new Job {
            Box = extents.IsEmpty
                ? null : new LiveBox(extents.Min.X, extents.Min.Y, extents.Max.X, extents.Max.Y) };
        var settings = Settings;
        var created = capture.Created;
        try
        {
            if (created.Count > 0 && !capture.TooBig)
            {
                var builder = _builderFactory();
                // Up to OneByOneLimit created entities each become their own shape. Beyond that,
                // LiveTimeline plans steps grouped by the identity hash of each entity's Layer
                // object, and each step's entities are merged into one shape, so shape i matches
                // step i.
                if (created.Count <= settings.OneByOneLimit)
                {
                    foreach (var entity in created)
                        job.Shapes.Add(LiveShape.Create(builder, document, list.Space, new[] { entity }));
                }
                else
                {
                    var items = created.Select(
                        e => new LiveItem(0, LiveKind.Fade, RuntimeHelpers.GetHashCode(e.Layer))).ToList();
                    job.Plan = LiveTimeline.Plan(items, settings);
                    foreach (var step in job.Plan.Steps)
                    {
                        job.Shapes.Add(LiveShape.Create(
                            builder, document, list.Space,
                            step.Items.Select(i => created[i]).ToList()));
                    }
                }
                // A flush from Track can have revealed this capture's entities; they are hidden
                // again and Redraw removes them from the display list, so only the shapes show
                // them.
                var visible = created.Where(e => !_concealed.Contains(e)).ToList();
                if (visible.Count > 0)
                {
                    _concealed.UnionWith(visible);
                    Redraw(visible);
                }
            }
            else if (capture.Modified.Count > 0 && capture.Modified.Count <= settings.OneByOneLimit && capture.Created.Count == 0)
            {
                var builder = _builderFactory();
                foreach (var entity in capture.Modified.Where(list.ByEntity.ContainsKey))
                    job.Shapes.Add(LiveShape.Create(builder, document, list.Space, new[] { entity }));
                job.DrawOnly = true;
                job.FloorMs = settings.ItemFloorMs;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or NotSupportedException)
        {
            AppLog.Error($"{nameof(LiveDrawing)}: 시퀀스 튜닝에 실패했다 — 결과를 바로 그린다.", ex);
            // If shape creation or planning throws one of these types, partial shapes are disposed
            // and the job falls through to Release below, so the result is drawn directly.
            foreach (var shape in job.Shapes)
                shape.Dispose();
            job.Shapes.Clear();
            job.Plan = null;
        }
        // With no shapes, or with a draw-only job, nothing should remain hidden for this capture.
        if (job.Shapes.Count == 0 || job.DrawOnly) // 합성 몫이 없다 — 숨긴 엔티티를 바로 그린다
            Release(capture);
        AppLog.Info($"LIVE: 명령 {capture.Created.Count}+{capture.Modified.Count} →"
            + (job.DrawOnly ? " 그리기" : job.Shapes.Count > 0
                ? (job.Plan is { Waves: true } ? $" 파틀 {job.Shapes.Count}개, 파동" : $" 합성 {job.Shapes.Count}개")
                : " 합성 없음") + $", 대기 {_queue.Count}건");
        // The job is queued even with no shapes, so its Box still feeds the camera union.
        Enqueue(job);
    }

    #endregion

    #region -- 카메라 제안 --

    /// <summary>최종 카메라 제안을 큐에 넣는다 — 라이브가 꺼져 있으면 false.</summary>
    public bool Propose(double minX, double minY, double maxX, double maxY)
    {
        if (_mode == LiveMode.Off || _canvas.DisplayList is null)
            return false;
        // The proposal becomes its own view job and goes through the same queue as shape jobs.
        Enqueue(new Job { View = _canvas.LiveViewFor(minX, minY, maxX, maxY) });
        return true;
    }

    /// <summary>작업을 큐에 넣는다 — 처리가 꺼져 있었으면 켜고 뷰를 저장한다.</summary>
    private void Enqueue(Job job)
    {
        // The first job of a working period resets per-period state, forces following and saves
        // the current canvas view with PushView.
        if (!_working)
        {
            _working = true;
            _finalPending = false;
            _finishRequested = false;
            _totalBox = null;
            _lastBox = null;
            Following = true;
            _canvas.PushView();          // 소유 전까지의 뷰
        }
        _queue.Enqueue(job);
        // Every queued job pushes the idle deadline out again and asks for a frame.
        ExtendIdle();
        RequestFrame();
    }

    /// <summary>휴식 종료 시각을 지금부터 다시 잡는다.</summary>
    public void ExtendIdle()
    {
        _idleUntil = _timeMs() + Settings.IdleEndMs;
        // Fresh activity cancels a pending final framing unless the current job is itself the
        // final one.
        if (_finalPending && _current is not { Final: true })
            _finalPending = false;
    }

    /// <summary>처리 중이면 휴식 기준 시각을 지금으로 당기고 프레임을 요청한다.</summary>
    public void Hold()
    {
        if (_working)
        {
            // Moves the idle deadline to now instead of extending it.
            _idleUntil = _timeMs();
            RequestFrame();
        }
    }

    private void Redraw(IReadOnlyCollection<Entity> entities)
    {
        var updated = true;
        // The builder updates only the given entities, filtering out anything still concealed.
        _canvas.UpdateDisplayList(list => updated = _builderFactory().Update(list, entities, e => !_concealed.Contains(e)));
        // When Update returns false, the concealed set is cleared so nothing stays hidden, and
        // _renderChanged runs with _selfUpdating set so its handlers do not flush. The previous
        // value is restored so a call nested inside FlushAll keeps the flag on.
        if (!updated)
        {
            _concealed.Clear();
            var wasSelfUpdating = _selfUpdating;      // 캔버스가 바뀌는 신호
            _selfUpdating = true;
            try { _renderChanged(); }
            finally { _selfUpdating = wasSelfUpdating; }
        }
    }

    /// <summary>셰이프가 맡던 숨긴 엔티티를 다시 그린다.</summary>
    private void Reveal(LiveShape shape)
    {
        var revealed = shape.Entities.Where(_concealed.Remove).ToList();
        if (revealed.Count > 0)
            Redraw(revealed);
    }

    #endregion

    #region -- 작업자 스레드 (UI) --

    private void StopFollowing()
    {
        // Only acts during a working period while following; NoticeVisible becomes true, so the UI
        // is told.
        if (!_working || !Following)
            return;
        Following = false;
        _viewTween = null;         // 뷰 구간을 중단한다
        StateChanged?.Invoke();
    }

    /// <summary>카메라가 라이브를 다시 따르게 하고 지금까지의 결과로 간다.</summary>
    public void Resume()
    {
        if (Following)
            return;
        Following = true;
        // Tweens from the current view to frame everything drawn so far, or only the last box if
        // no union exists.
        if ((_totalBox ?? _lastBox) is { } box)
        {
            var view = _canvas.LiveViewRect();
            if (LiveCamera.Final(view, box, 0.55) is { } target)
                _viewTween = (view, target, LiveCamera.DurationMs(view, target, Settings), 0);
        }
        StateChanged?.Invoke();
        RequestFrame();
    }

    public bool FlushAll(bool ending)
    {
        // Returns false during our own display update, so a re-entrant call never takes ownership
        // back mid-update.
        if (_selfUpdating)
            return false;   // 우리 몫의 표시 갱신 중 — 되받아 소유 규칙을 깨지 않는다
        // Returns true only if something was pending and has now been cancelled.
        var pending = _current is not null || _queue.Count > 0 || _viewTween is not null
            || _concealed.Count > 0 || _ripples.Count > 0 || _settled.Count > 0;
        if (!pending)
        {
            if (ending && _working)
                _finishRequested = true;
            return false;
        }
        _selfUpdating = true;
        try
        {
            if (_current is not null || _queue.Count > 0)
                AppLog.Info($"LIVE: {(ending ? "종료" : "복귀")} — 처리 단위 {_concealed.Count}개, 잔여 작업 {_queue.Count + (_current is null ? 0 : 1)}건");
            LiveView? proposed = null;
            // 제안은 여러 번 들어올 수 있다 — 뷰는 마지막 제안으로만 정한다.
            foreach (var job in (_current is null ? Array.Empty<Job>() : new[] { _current }).Concat(_queue))
            {
                if (job.View is { } view) proposed = view;
                if (job.Box is { } box)
                {
                    _totalBox = _totalBox is { } total ? total.Union(box) : box;
                    _lastBox = box;
                }
                _disposeLater.AddRange(job.Shapes);
            }
            _current = null;
            _queue.Clear();
            // The set is copied and cleared before Redraw, so its filter sees these entities as
            // visible and draws them.
            if (_concealed.Count > 0)
            {
                var concealed = _concealed.ToList();
                _concealed.Clear();
                Redraw(concealed);           // 취소 몫은 다시 그린다
            }
            // An unfinished tween jumps to its destination only while following and when no
            // proposal overrides it.
            if (_viewTween is { } tween)
            {
                _viewTween = null;
                if (Following && proposed is null)
                    _canvas.SetLiveView(tween.To);
            }
            if (proposed is { } target)     // 제안이 있으면 뷰 구간보다 우선한다
            {
                if (Following)
                    _canvas.SetLiveView(target);
            }
            foreach (var ripple in _ripples)
            {
                var outline = ripple.Outline;
                _disposeLater.Add(outline);
            }
            _ripples.Clear();
            _disposeLater.AddRange(_settled.Select(s => s.Shape));
            _settled.Clear();
            if (ending)
                _finishRequested = true;

            // Pushes a frame with whatever remains, typically null, together with the callback
            // that disposes everything retired above.
            PushFrame();
        }
        finally
        {
            // Reset to false rather than restored, because the early return above already covers a
            // nested call.
            _selfUpdating = false;
        }

        return true;
    }

    #endregion

    #region -- 프레임 상태기계 (프리젠터 스레드) --

    /// <summary>프레임을 한 번만 요청한다.</summary>
    private void RequestFrame()
    {
        // Further requests are ignored until OnFrame clears the flag.
        if (_frameRequested)
            return;
        _frameRequested = true;
        _startFrames(OnFrame);
    }

    /// <summary>
    /// True while any job, tween, ripple or settled shape still needs animating.
    /// </summary>
    private bool NeedsFrames => _current is not null || _queue.Count > 0 || _viewTween is not null
        || _ripples.Count > 0 || _settled.Count > 0;

    /// <summary>작업의 셰이프 표시를 시작한다 — 카메라 목표를 정하고 시간 계획을 세운다.</summary>
    private void Activate(Job job, bool cut)
    {
        // A final framing is dropped when more jobs are queued behind it.
        if (job.Final && _queue.Count > 0)
        {
            job.Final = false;   // 뒤에 더 있으면 최종 프레이밍을 하지 않는다
            _finalPending = false;
        }
        var view = _canvas.LiveViewRect();
        LiveView? target = null;
        // A final job frames the whole union; otherwise an explicit View wins, then the job box is
        // followed within the union. When not following, there is no target.
        if (Following)
            target = job.Final
                ? _totalBox is { } total ? LiveCamera.Final(view, total) : null
                : job.View ?? (job.Box is { } box ? LiveCamera.Follow(view, box, _totalBox) : null);
        // The union grows only after the target is chosen, so Follow sees the union before this
        // job's box.
        if (job.Box is { } jobBox)
        {
            _totalBox = _totalBox is { } union ? union.Union(jobBox) : jobBox;
            _lastBox = jobBox;
        }
        if (target is { } to)
        {
            // A cut jumps the view at once. Otherwise a tween starts and AwaitsCamera keeps
            // PushFrame from drawing this job's shapes until the camera arrives.
            if (cut)
            {
                _viewTween = null;   // 전환 없이 바로 자른다
                _canvas.SetLiveView(to);
            }
            else
            {
                _viewTween = (view, to, LiveCamera.DurationMs(view, to, Settings), 0);
                job.AwaitsCamera = true;
            }
        }
        // Pane width per world unit of the target view; the 1e-300 floor prevents division by
        // zero. For example, a 1000-wide pane over a view 50 wide gives scale 20, so a shape of
        // length 3 becomes a 60-unit item.
        var scale = _canvas.LivePaneWidth / Math.Max((target ?? view).Width, 1e-300);
        // A plan already built in Commit for grouped shapes is kept; otherwise each shape becomes
        // one timed item.
        if (job.Plan is null)
            job.Plan = job.DrawOnly
                ? LivePlan.Empty
                : LiveTimeline.Plan(job.Shapes.Select(
                    s => new LiveItem(s.Length * scale, s.Kind, s.Group)).ToList(), Settings);
        job.Done = new bool[job.Plan.Steps.Count];
        // A draw-only job has no steps; its shapes become ripples immediately and are retired.
        if (job.DrawOnly)
        {
            var now = _timeMs();
            foreach (var shape in job.Shapes)
            {
                AddRipple(shape, now);
                _disposeLater.Add(shape);
            }
            job.Shapes.Clear();
        }
    }

    /// <summary>셰이프 윤곽으로 파동 발생기를 만든다 — 정점이 많으면 만들지 않는다.</summary>
    private void AddRipple(LiveShape shape, double at)
    {
        // The outline is copied so the ripple's path stays valid after the shape is disposed;
        // outlines over 4000 points get no ripple.
        var outline = shape.Outline;
        if (outline is not null && !outline.IsEmpty && outline.PointCount <= 4000)
            _ripples.Add((new SKPath(outline), shape.Origin, at));
    }

    /// <summary>마감 시각이 지난 스텝의 셰이프를 넘긴다 — 숨긴 엔티티를 그리고 마감 상태로 붙든다.</summary>
    private void Advance(Job job, double now)
    {
        if (job.Plan is not { } plan)
            return;
        // Every unfinished step whose EndMs has been reached reveals its shape, which shares the
        // step's index. Wave plans skip the per-shape ripple.
        for (int i = 0; i < plan.Steps.Count; i++)
        {
            if (job.Done[i] || job.Elapsed < plan.Steps[i].EndMs)
                continue;
            job.Done[i] = true;
            var shape = job.Shapes[i];
            Reveal(shape);
            if (!plan.Waves)
                AddRipple(shape, now);
            _settled.Add((shape, now + SettleMs));
        }
    }

    /// <summary>작업 전체를 합성 없이 끝낸다 — 그리기로 되돌린다.<br/>
    /// 이미 넘어간 몫은 건너뛴다.</summary>
    private void Abort(Job job, double now, bool ripple)
    {
        // The Done.Length check covers a job that was never activated, whose Done array is still
        // empty.
        for (int i = 0; i < job.Shapes.Count; i++)
        {
            if (i < job.Done.Length && job.Done[i])
                continue;
            var shape = job.Shapes[i];
            Reveal(shape);
            if (ripple)
            {
                var plan = job.Plan;
                // Ripples are added only when asked for and only for non-wave plans; a job without
                // a plan gets none.
                if (plan is { Waves: false })
                    AddRipple(shape, now);
            }
            _disposeLater.Add(shape);
        }
        job.Shapes.Clear();
        // Emptying Done keeps later passes from indexing the cleared shapes.
        job.Done = [];
    }

    /// <summary>처리가 끝났다 — 카메라는 다시 따르는 상태로 돌아간다.</summary>
    private void Stop()
    {
        // Read before the flags change, so the UI is told only if the notice was showing and now
        // disappears.
        var noticeWasVisible = NoticeVisible;
        _working = false;
        _finalPending = false;
        _finishRequested = false;
        _totalBox = null;
        Following = true;
        if (noticeWasVisible)
            StateChanged?.Invoke();
    }

    /// <summary>셰이프 리스트 + glow를 만들어 넘긴다 — 비면 라이브 계층을 비운다.</summary>
    private void PushFrame()
    {
        List<LiveDraw> draws = [];
        // The current job's steps are drawn only once its camera tween no longer holds it back.
        if (_current is { AwaitsCamera: false } job && job.Plan is { } plan)
        {
            for (int i = 0; i < plan.Steps.Count && i < job.Shapes.Count; i++)
            {
                var step = plan.Steps[i];
                // Finished steps are drawn from _settled instead, and steps that have not started
                // are skipped.
                if (job.Done[i] || job.Elapsed <= step.StartMs) // 넘어갔거나 아직 시작 전
                    continue;
                // A step with StartMs 100, DurationMs 200 and Elapsed 200 has progress 0.5. A
                // Trace shape is eased, and progress is capped at 0.9999 so that full progress
                // stays reserved for settled shapes.
                var progress = step.DurationMs <= 0 ? 1 : (job.Elapsed - step.StartMs) / step.DurationMs;
                draws.Add(new LiveDraw(job.Shapes[i], Math.Min(job.Shapes[i].Kind == LiveKind.Trace
                    ? Ease(progress) : progress, 0.9999)));
            }
        }
        foreach (var settled in _settled)
        {
            var shape = settled.Shape;
            draws.Add(new LiveDraw(shape, 1));             // 넘어간 몫 — 마감
        }
        var now = _timeMs();
        // Glow strength is 1 minus the clamped age fraction; with GlowMs 400, a ripple 100 ms old
        // glows at 0.75.
        List<LiveGlow> glows = [.. _ripples.Select(r => new LiveGlow(r.Outline, r.Origin,
            1 - Math.Clamp((now - r.At) / Settings.GlowMs, 0.0, 1.0)))];
        // Nothing to show, nothing shown last time and nothing to dispose, so no frame is sent.
        if (draws.Count == 0 && glows.Count == 0 && !_hadFrame && _disposeLater.Count == 0)
            return;                             // 직전 프레임도 비었다 — 넘길 것이 없다
        _hadFrame = draws.Count > 0 || glows.Count > 0;
        // Snapshots the retired objects so they are disposed in the canvas callback, not here.
        var toDispose = _disposeLater.ToArray();
        _disposeLater.Clear();
        _canvas.SetLiveFrame(_hadFrame ? new LiveFrame(draws, glows, ShowTip) : null, () =>
        {
            foreach (var disposable in toDispose) disposable.Dispose();
        });
    }

    /// <summary>아이템 마감 진행도 — 선형과 이징을 섞는다.</summary>
    private static double Ease(double t) => 0.6 * t + 0.4 * LiveTimeline.Ease(t);

    #endregion

    #region -- 강제 동기화 --

    /// <summary>바깥에서 DisplayList를 바꾸기 직전 — 진행 중인 합성을 멈추고 대기를 되돌린다.</summary>
    private void OnDisplayListChanging() => FlushAll(false);

    /// <summary>우리 몫 바깥의 표시 갱신 — 숨긴 엔티티를 새 DisplayList에 다시 반영한다.</summary>
    private void OnDisplayListRebuilt()
    {
        // Skipped during our own updates; otherwise hidden entities are filtered out of the
        // rebuilt display list again.
        if (_concealed.Count > 0 && !_selfUpdating)
            Redraw([.. _concealed]);
    }

    #endregion
    private void OnFrame()
    {
        // The flag is cleared first so that work during this frame can request the next one.
        _frameRequested = false;
        PushFrame();
    }

    /// <summary>라이브 큐의 작업 하나.</summary>
    private sealed class Job
    {
        /// <summary>
        /// Plan steps index Shapes and Done one-to-one; View is an explicit camera target, Box the
        /// job's world extents, and Elapsed the time compared against step StartMs and EndMs.
        /// </summary>
        public LivePlan? Plan;
        public LiveView? View;
        public LiveBox? Box;
        public readonly List<LiveShape> Shapes = [];
        public bool Final, DrawOnly, AwaitsCamera;
        public double FloorMs, Elapsed;
        public bool[] Done = [];
    }

    #region -- 보조툴 경계 포획 (보형툴) --

    /// <summary>보조툴이 캔버스 뷰·DisplayList를 건드리는 동안 잡는 그룹 —<br/>
    /// 안에서 만들어진 엔티티와 수정된 엔티티를 모은다.</summary>
    public sealed class Capture : ILiveCapture, IDisposable
    {
        private readonly LiveDrawing _owner;
        private readonly List<Entity> _created = [];
        /// <summary>
        /// Ordered lists keep creation order for shape building, and the reference sets give fast
        /// lookups; Track keeps each pair in step.
        /// </summary>
        private readonly HashSet<Entity> _createdSet = new(ReferenceEqualityComparer.Instance);
        private readonly List<Entity> _modified = [];
        private readonly HashSet<Entity> _modifiedSet = new(ReferenceEqualityComparer.Instance);
        private bool _tooBig;

        /// <summary>
        /// Created only by BeginCapture, bound to the owner that receives its Commit and Dispose.
        /// </summary>
        internal Capture(LiveDrawing owner) => _owner = owner;

        /// <summary>소유한 그룹의 명령이 정상으로 끝났다 — 합성은 큐 경계에서.</summary>
        public void Commit() => _owner.Commit(this);

        internal List<Entity> Created => _created;
        internal HashSet<Entity> CreatedSet => _createdSet;
        internal List<Entity> Modified => _modified;
        internal HashSet<Entity> ModifiedSet => _modifiedSet;
        /// <summary>
        /// Once set, no further created entities are hidden, and the commit draws results directly.
        /// </summary>
        internal bool TooBig { get => _tooBig; set => _tooBig = value; }

        /// <summary>커밋 없이 닫힘(명령 취소 등) — 숨긴 엔티티를 그리기로 되돌린다.</summary>
        public void Dispose() => _owner.Abandon(this);
    }

    #endregion
}
