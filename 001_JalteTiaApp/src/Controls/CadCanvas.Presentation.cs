using Avalonia;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;
using JalteTia.Rendering;
using JalteTia.Rendering.Live;

using Point = Avalonia.Point;

namespace JalteTia.App.Controls;

public sealed partial class CadCanvas
{
	/// <summary>
	/// The live area's screen rect, in device pixels — the whole canvas
	/// normally, the current layout's viewport rect when one is shown.
	/// </summary>
	private SKRect LivePane => PaneRect
		?? new SKRect(0, 0, (float)Viewport.Width, (float)Viewport.Height);

	/// <summary>
	/// The rectangle the live area shows, in world coordinates: the world
	/// point under the pane's centre and the pane's size at the current scale.
	/// </summary>
	public LiveView LiveViewRect()
	{
		var pane = LivePane;
		var (centerX, centerY) = Viewport.ScreenToWorld(pane.MidX, pane.MidY);
		return new LiveView(centerX, centerY,
			pane.Width / Viewport.Scale, pane.Height / Viewport.Scale);
	}

	/// <summary>
	/// Width of the live area, in device pixels.
	/// </summary>
	public double LivePaneWidth
		=> LivePane.Width;

	/// <summary>
	/// Points the canvas at a rectangle of the world, fitted into the live pane.
	/// </summary>
	public void SetLiveView(LiveView view)
	{
		var pane = LivePane;
		// The flag is raised only around the fit, so a view change caused by the fit can tell it
		// came from the live view and is not pushed back; finally clears it even if the fit
		// throws.
		_paneFramed = null;
		_liveViewSet = true;
		try
		{
			Viewport.Fit(view.CenterX, view.CenterY,
				view.Width, view.Height,
				pane.Left, pane.Top, pane.Width, pane.Height, 0);
		}
		finally
		{
			_liveViewSet = false;
		}
	}

	/// <summary>
	/// Runs a change of the canvas's view that is treated as coming from the
	/// live view, so it is not pushed back to it.
	/// </summary>
	public void RunAsLiveView(Action change)
	{
		// The flag is cleared in finally, so a throwing change cannot leave later view changes
		// looking as if they came from the live view.
		_liveViewSet = true;
		try
		{
			change();
		}
		finally
		{
			_liveViewSet = false;
		}
	}

	/// <summary>
	/// The (unrotated) rectangle around a world rectangle, centred on it and a
	/// bit larger, at the live area's shape.
	/// </summary>
	public LiveView LiveViewFor(
		double minX,
		double minY,
		double maxX,
		double maxY)
	{
		var pane = LivePane;
		// Guards a zero-height pane; below one pixel the aspect is taken against 1, so width over
		// height never divides by zero.
		float aspect = pane.Width / Math.Max(pane.Height, 1f);
		// The larger of the box's width and its height in width units sets the size, floored at
		// 1e-9 so an empty box still yields a view, then divided by 0.96 to leave about a 2%
		// margin each side. For a 100×50 box on an 800×400 pane (aspect 2), both measures are 100
		// and the result is about 104.17 wide by 52.08 high.
		double height = Math.Max(
			Math.Max(maxX - minX, (maxY - minY) * aspect), 1e-9) / 0.96;
		return new LiveView(
			(minX + maxX) / 2, (minY + maxY) / 2,
			height, height / aspect);
	}

	/// <summary>
	/// Draws the live frame as a screen-space overlay, tinted with the
	/// selection glow colour.
	/// </summary>
	private void DrawLiveFrame(SKCanvas canvas, Viewport cadView)
	{
		var frame = _liveFrame;
		if (frame == null || frame.IsEmpty)
			return;
		_flatScene.Options = Options;
		_flatScene.Images = Images;
		_live.Draw(
			canvas, cadView, _flatScene!, frame, Options.SelectionGlowColor);
	}

	/// <summary>The filter the active request's picks use — null when nothing is on.
	/// An explicit <see cref="InputRequest.Pick"/> wins; an entity request or an
	/// object-cursor request without preview or vertex picking takes anything.</summary>
	internal PickFilter? ActivePick
	{
		get
		{
			var request = _input?.Request;
			if (request == null)
				return null;
			if (request.Pick != null)
				return request.Pick;
			if (request.Kind == InputKind.Entity
				|| (request.ObjectCursor && request.Preview == null
					&& request.PickVertices == null))
				return PickFilters.Any;
			return null;
		}
	}

	/// <summary>The pick under the cursor.</summary>
	public PickHit? CurrentPick
		=> _pickIndex < _pickHits.Count ? _pickHits[_pickIndex] : null;

	/// <summary>Every pick under the cursor.</summary>
	public IReadOnlyList<PickHit> PickHits
		=> _pickHits;

	/// <summary>
	/// Bit 0 of the aperture turns on pick highlighting and point-request area preview; bit 1 turns
	/// on drag-box and lasso preview.
	/// </summary>
	private bool PickHighlight
		=> (_aperture & 1) != 0;

	/// <summary>Rebuilds the stack of picks under the cursor, keeping a
	/// cycled-to pick when the new stack still holds it.</summary>
	private void UpdatePickHits(Vector3d world)
	{
		var filter = ActivePick;
		if (filter == null || _rubberBand)
		{
			ClearPickHits();
			return;
		}
		// Taken before the re-find, because the stack and index are replaced below.
		var previous = CurrentPick;
		double pickRange = Viewport.PixelsToWorld(PickHalfSize);
		// The refresh callback is made once and cached, so each re-find hands the filter the same
		// delegate instead of a new one.
		filter.Refresh = _repaintPickFilter
			?? (_repaintPickFilter = RepaintPickFilterOverlay);
		_pickHits = filter.Find(_displayList, world, pickRange);
		// The index is reset before the search, so a pick that is no longer present falls back to
		// the top of the new stack.
		_pickIndex = 0;
		bool kept = false;
		if (_pickAnchored && previous != null)
		{
			// Keep the cycled-to pick across the re-find.
			for (int i = 0; i < _pickHits.Count; i++)
			{
				if (_pickHits[i].SameAs(previous))
				{
					_pickIndex = i;
					kept = true;
					break;
				}
			}
		}
		// Anchoring lasts only while the cycled-to pick keeps turning up; once it drops out, later
		// re-finds go back to the first hit.
		_pickAnchored = kept;
	}

	/// <summary>Asks for the picks to be refreshed on the UI thread.</summary>
	private void RepaintPickFilterOverlay()
	{
		// Posted at input priority rather than run inline, so a refresh the filter asks for from
		// another thread or mid-find is rebuilt later on the UI thread.
		Dispatcher.UIThread.Post(RefreshPickState, DispatcherPriority.Input);
	}

	/// <summary>Drops every pick and any cycling over them.</summary>
	private void ClearPickHits()
	{
		_pickHits = Array.Empty<PickHit>();
		_pickIndex = 0;
		_pickAnchored = false;
	}

	/// <summary>Tab — while a point pick hovers more than one, the pick the
	/// next click takes is the next in the stack, cycling; false with a
	/// single pick. Without a running request it cycles the hovered entities.</summary>
	public bool CyclePick()
	{
		// With no running request, Tab cycles the hovered entities instead of picks.
		if (_input == null)
			return ChewNextCandidate();
		if (ActivePick == null || _pickHits.Count < 2)
			return false;
		// Wraps around: with three hits the index goes 0, 1, 2, 0.
		_pickIndex = (_pickIndex + 1) % _pickHits.Count;
		_pickAnchored = true;
		PinCycledPick();
		InvalidateOverlay();
		return true;
	}

	/// <summary>Holds the cycled-to pick as the pending point and marks its
	/// entity when the pick has no geometry of its own to draw.</summary>
	private void PinCycledPick()
	{
		var hit = CurrentPick;
		// Only a request with an explicit pick filter takes the cycled point as its pending point;
		// it is recorded as an endpoint snap so the next click lands exactly on it.
		if (_input != null && _input.Request.Pick != null && hit?.Point is { } point)
		{
			_snap = new SnapResult(point, OsnapModes.Endpoint, null);
			_cursorWorld = point;
			_nearPaper = null;
			PinMark(point);
		}
		// The entity itself is hovered only when the pick has no outline, segment or point of its
		// own to show, so the highlight never draws twice.
		SetHover(PickHighlight && hit?.Entity is { } entity
			&& hit.From == null && hit.Point == null && hit.Outline == null
			? entity
			: null);
	}

	/// <summary>The pick's stack readout — the tip, with its position in the
	/// stack once there are more than one.</summary>
	internal string? PickBadge()
	{
		if (!PickHighlight || CurrentPick is not { } hit)
			return null;
		if (_input?.Request.Pick == null)
			return null;
		return _pickHits.Count > 1
			? $"{hit.Tip}{cpk.iqh.aFN()}{_pickIndex + 1}{cpk.iqh.ak()}{_pickHits.Count}{cpk.iqh.aFn()}"
			: hit.Tip;
	}

	/// <summary>Draws the pick's tinted outline and a dashed indicator
	/// between its endpoints, beneath the entities.</summary>
	private void DrawPickUnder(SKCanvas canvas, Viewport viewport)
	{
		if (!PickHighlight || CurrentPick is not { } hit)
			return;
		var glow = Options.SelectionGlowColor;
		// A polygon needs at least three vertices, so shorter outlines draw no tint.
		if (hit.Outline is { Count: >= 3 } outline)
		{
			using var tint = new SKPath();
			tint.MoveTo(ScreenPoint(outline[0], viewport));
			for (int i = 1; i < outline.Count; i++)
				tint.LineTo(ScreenPoint(outline[i], viewport));
			tint.Close();
			using var fill = new SKPaint
			{
				Style = SKPaintStyle.Fill,
				Color = glow.WithAlpha(48),
				IsAntialias = true
			};
			canvas.DrawPath(tint, fill);
			using var edge = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				Color = glow.WithAlpha((byte)AdjustExitAci),
				StrokeWidth = 2.5f,
				IsAntialias = true,
				PathEffect = SKPathEffect.CreateDash([8f, 4f], 0)
			};
			canvas.DrawPath(tint, edge);
		}
		if (hit.From is { } from && hit.To is { } to)
		{
			var a = ScreenPoint(from, viewport);
			var b = ScreenPoint(to, viewport);
			using var wide = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				Color = glow.WithAlpha(90),
				StrokeWidth = 9f,
				StrokeCap = SKStrokeCap.Round,
				IsAntialias = true
			};
			canvas.DrawLine(a, b, wide);
			using var dashes = new SKPaint
			{
				Style = SKPaintStyle.Stroke,
				Color = glow,
				StrokeWidth = 3f,
				IsAntialias = true,
				PathEffect = SKPathEffect.CreateDash([10f, 5f], 0)
			};
			canvas.DrawLine(a, b, dashes);
		}
	}

	/// <summary>How many entities the selection preview may classify per
	/// redraw — 0 or less turns the preview off.</summary>
	public int SelectionPreviewLimit { get; set; }

	/// <summary>How selection cycling works — 0 off; 2 raises
	/// <see cref="SelectionCycleRequested"/> when a click hits more than one entity.</summary>
	public int SelectionCycling { get; set; }

	/// <summary>Whether a rollover tip shows for a hovered entity while no
	/// command runs.</summary>
	public bool RolloverTips { get; set; }

	/// <summary>The entities the selection area being dragged would take —
	/// empty while the preview is not active.</summary>
	public IReadOnlyCollection<Entity> AreaPreview
		=> AreaPreviewActive ? _areaPreview : [];

	/// <summary>The entities under the cursor's pick spot, in pick order.</summary>
	public IReadOnlyList<Entity> HoverHits
		=> _hoverHits;

	/// <summary>The entity the rollover tip names.</summary>
	public Entity? RolloverEntity
		=> _rolloverEntity;

	/// <summary>Raised with the pick spot's candidates when a click hits more
	/// than one entity and cycling by choice is on.</summary>
	public event EventHandler<SelectionCycleEventArgs>? SelectionCycleRequested;

	/// <summary>How many large entities the background prewarm has done.</summary>
	internal int PrewarmedPolylines { get; private set; }

	/// <summary>The running background prewarm.</summary>
	internal Task Prewarming { get; private set; } = Task.CompletedTask;

	/// <summary>Starts prewarming the large entities of a display list in the
	/// background; a newer call supersedes a running one.</summary>
	private void StartPrewarm(DisplayList? list)
	{
		// Each call takes a new generation number, so work from an older run can see it has been
		// superseded.
		int generation = ++_prewarmGeneration;
		// The count starts again from zero for the new list, even when the list is null or holds
		// nothing big.
		PrewarmedPolylines = 0;
		if (list == null)
			return;
		var big = new List<Entity>();
		foreach (var entity in list.ByEntity.Keys)
		{
			if (OsnapEngine.IsBig(entity))
				big.Add(entity);
		}
		// When nothing is large, Prewarming keeps its previous task.
		if (big.Count == 0)
			return;
		// Prewarming is swapped before the work is queued, so code awaiting it always sees the
		// newest run.
		var done = new TaskCompletionSource();
		Prewarming = done.Task;
		BackgroundWork.Run(cpk.iqh.aFO(), () => PrewarmAsync(list, big, generation, done));
	}

	/// <summary>Whether ortho is on right now — the standing mode, flipped
	/// while a held Shift overrides it.</summary>
	internal bool OrthoNow => Drafting.OrthoMode != _orthoShiftActive;

	/// <summary>The hold wait before a held Shift overrides the ortho setting.</summary>
	public static int OrthoOverrideDelayMs => _orthoOverrideDelayMs;

	/// <summary>
	/// Windows' keyboard repeat delay in milliseconds, or 500 when it cannot be read.
	/// </summary>
	private static int ReadKeyboardDelayMs()
	{
		try
		{
			// The setting is an index from 0 to 3, giving 250, 500, 750 or 1000 ms; a failed call
			// or an out-of-range value falls back to 500.
			if (OperatingSystem.IsWindows()
				&& SystemParametersInfo(SPI_GETKEYBOARDDELAY, 0, out int level, 0) != 0
				&& level is >= 0 and <= 3)
				return (level + 1) * 250;
		}
		catch (EntryPointNotFoundException) { }
		return 500;
	}

	/// <summary>
	/// Shift's hold state: held past the delay it overrides the ortho setting;
	/// released, the override ends.
	/// </summary>
	public void SetShift(bool down)
	{
		// Key repeat sends repeated downs; returning here keeps them from restarting the hold
		// timer.
		if (down == _shiftDown)
			return;
		// The tick handler is hooked once, on first use, so it is never attached twice.
		if (!_shiftTimerReady)
		{
			_shiftTimerReady = true;
			_shiftTimer.Tick += ShiftTimerTick;
		}
		_shiftDown = down;
		// Each new press or release clears the typing mark, so an earlier chord cannot block the
		// next hold.
		_shiftUsedForTyping = false;
		_shiftTimer.Stop();
		if (down)
			_shiftTimer.Start();
		else
			SetOrthoEased(false);
	}

	/// <summary>
	/// The held Shift is a modifier in a chord, not an ortho hint: it cancels
	/// the pending override and keeps the standing ortho setting.
	/// </summary>
	public void ShiftUsedForTyping()
	{
		if (!_shiftDown)
			return;
		_shiftUsedForTyping = true;
		_shiftTimer.Stop();
		SetOrthoEased(false);
	}

	/// <summary>The hold wait lapsed with Shift still held — the override
	/// goes through.</summary>
	internal void ShiftDelayElapsed()
	{
		_shiftTimer.Stop();
		// The timer may tick after a release or a chord; the override goes through only if Shift
		// is still held and was not used for typing.
		if (_shiftDown && !_shiftUsedForTyping)
			SetOrthoEased(true);
	}

	private void SetOrthoEased(bool eased)
	{
		if (eased == _orthoShiftActive)
			return;
		_orthoShiftActive = eased;
		// A line being drawn follows the new ortho state at once.
		if (_input?.Request is { Kind: InputKind.Line, BasePoint: not null }
			&& _lastPointer is { } at)
		{
			UpdateCursor(at);
			InvalidateOverlay();
		}
	}

	/// <summary>Whether the cycling badge shows — with cycling on and more
	/// than one candidate under the cursor.</summary>
	internal bool CyclingBadgeVisible
	{
		get
		{
			// A cycling mode above zero is needed; while dragging a rubber band there are no
			// stable candidates.
			if (SelectionCycling <= 0 || _rubberBand)
				return false;
			if (_input != null)
				return ActivePick != null && _pickHits.Count > 1;
			return _hoverHits.Count > 1 && _dragStart == null;
		}
	}

	private void UpdateAreaPreview()
	{
		Probe?.Mark(ProbeMark.PreviewStart);
		RecomputeAreaPreview();
		Probe?.Mark(ProbeMark.PreviewEnd);
	}

	/// <summary>Classifies the entities the current selection area takes,
	/// either a request's area from its base point or a dragged box or lasso.</summary>
	private void RecomputeAreaPreview()
	{
		var found = _previewScratch;
		found.Clear();
		bool complete = true;
		var list = _displayList;
		if (list != null && _lastPointer is { } cursor && !_rubberBand && AreaPreviewActive)
		{
			// A negative limit is treated as zero.
			int limit = Math.Max(SelectionPreviewLimit, 0);
			var (worldX, worldY) = Viewport.ScreenToWorld(cursor.X, cursor.Y);
			if (_input?.Request is { Selects: { } area, BasePoint: { } corner })
			{
				if ((_aperture & 1) != 0)
				{
					var at = new Vector3d(worldX, worldY, 0);
					// Window and crossing are fixed; any other area mode chooses by drag direction
					// on screen, taking twist into account.
					bool crossing = area switch
					{
						SelectionArea.Window => false,
						SelectionArea.Crossing => true,
						_ => SelectionRegion.LeftOnScreen(corner, at, Viewport.Twist)
					};
					// Under a twisted view the screen rectangle is no longer axis-aligned in the
					// world, so it is tested as a polygon.
					complete = Viewport.IsTwisted
						? HitTester.PreviewPolygon(list,
							SelectionRegion.ScreenRectangle(corner, at, Viewport.Twist),
							crossing, limit, found)
						: HitTester.PreviewRectangle(list, corner.X, corner.Y,
							worldX, worldY, crossing, limit, found);
				}
			}
			else if (_dragStart is { } start && (_aperture & 2) != 0)
			{
				if (_lassoing)
				{
					// A lasso of fewer than three points encloses nothing, so no preview is
					// computed.
					if (_lassoPoints.Count >= 3)
					{
						complete = HitTester.PreviewPolygon(list,
							[.. _lassoPoints.Select(ToWorld)],
							IsCrossingLasso(_lassoPoints), limit, found);
					}
				}
				else if (Distance(start, cursor) > 1)
				{
					// A right-to-left drag selects crossing; left-to-right selects window.
					bool crossing = cursor.X < start.X;
					if (Viewport.IsTwisted)
					{
						var corners = Viewport.ScreenCorners(
							Math.Min(start.X, cursor.X), Math.Min(start.Y, cursor.Y),
							Math.Max(start.X, cursor.X), Math.Max(start.Y, cursor.Y));
						complete = HitTester.PreviewPolygon(list, corners, crossing, limit, found);
					}
					else
					{
						var (startX, startY) = Viewport.ScreenToWorld(start.X, start.Y);
						complete = HitTester.PreviewRectangle(list, startX, startY,
							worldX, worldY, crossing, limit, found);
					}
				}
			}
		}
		// A preview cut short by the limit is dropped rather than shown partly filled.
		if (!complete || found.Count == 0)
		{
			if (_areaPreview.Count > 0)
				_areaPreview = Array.Empty<Entity>();
		}
		else if (_areaPreview is not EntityChunks chunks || !chunks.Matches(found))
		{
			_areaPreview = new EntityChunks(found);
		}
		// The scratch list is reused on every call; clearing it here releases its references
		// between redraws.
		found.Clear();
	}

	private Vector3d ToWorld(Point screen)
	{
		var (x, y) = Viewport.ScreenToWorld(screen.X, screen.Y);
		return new Vector3d(x, y, 0);
	}

	/// <summary>Rebuilds the entities under the cursor and hovers the first,
	/// or the cycled-to one while it is still among them.</summary>
	private void UpdateHoverHits(DisplayList list, Point screen)
	{
		var (x, y) = Viewport.ScreenToWorld(screen.X, screen.Y);
		_hoverHits = HitTester.PickAll(list, x, y, Viewport.PixelsToWorld(PickHalfSize));
		Entity? hover = _hoverHits.Count > 0 ? _hoverHits[0] : null;
		// A cycled-to entity stays hovered while it is still under the cursor; otherwise cycling
		// ends and the top hit is used.
		if (_hoverCycling && _hoverEntity is { } current && _hoverHits.Contains(current))
			hover = current;
		else
			_hoverCycling = false;
		SetHover(hover);
	}

	private void ClearHoverHits()
	{
		_hoverHits = new List<Entity>();
		_hoverCycling = false;
	}

	/// <summary>Hovers the next entity under the cursor; false with fewer than two.</summary>
	private bool ChewNextCandidate()
	{
		// Cycling starts from the hovered entity; if it is missing from the hits, IndexOf gives -1
		// and the first hit is chosen.
		if (_hoverHits.Count < 2 || _hoverEntity == null)
			return false;
		_hoverCycling = true;
		SetHover(_hoverHits[(_hoverHits.ToList().IndexOf(_hoverEntity) + 1) % _hoverHits.Count]);
		return true;
	}

	/// <summary>Picks the entity under a click. When cycling by choice is on
	/// and more than one entity is hit, raises <see cref="SelectionCycleRequested"/>
	/// with the candidates and returns false.</summary>
	private bool PickForSelection(DisplayList list, Point screen, bool shift, out Entity? hit)
	{
		var (x, y) = Viewport.ScreenToWorld(screen.X, screen.Y);
		var hits = HitTester.PickAll(list, x, y, Viewport.PixelsToWorld(PickHalfSize));
		Entity? first;
		if (hits.Count == 0)
			first = null;
		else if (_hoverCycling && _hoverEntity is { } current && hits.Contains(current))
			first = current;
		else
			first = hits[0];
		hit = first;
		if (SelectionCycling == 2 && hits.Count > 1 && SelectionCycleRequested is { } handler)
		{
			// The chosen entity is put first, followed by the others in pick order.
			var candidates = new List<Entity> { first! };
			candidates.AddRange(hits.Where(e => e != first));
			handler(this, new SelectionCycleEventArgs(candidates, screen, shift));
			// Returning false leaves the selection to the handler, which finishes it through
			// ChooseFromCycle.
			return false;
		}
		return true;
	}

	public void ChooseFromCycle(Entity entity, bool shift)
	{
		_hoverCycling = false;
		Select([entity], shift);
		SetHover(null);
	}

	public void PreviewFromCycle(Entity entity)
	{
		SetHover(entity);
	}

	/// <summary>Hides the rollover tip and restarts its delay for a newly
	/// hovered entity.</summary>
	private void RestartRolloverTimer(Entity? hovered)
	{
		if (!_rolloverTimerReady)
		{
			_rolloverTimerReady = true;
			_rolloverTimer.Tick += RolloverTimerTick;
		}
		_rolloverTimer.Stop();
		if (_rolloverEntity != null)
		{
			_rolloverEntity = null;
			InvalidateOverlay();
		}
		// The timer runs only when nothing else is asking for input.
		if (hovered != null && RolloverTips && _input == null
			&& !(IsCommandActive?.Invoke() ?? false))
			_rolloverTimer.Start();
	}

	/// <summary>The rollover delay lapsed — shows the tip for the hovered entity.</summary>
	internal void ShowRollover()
	{
		_rolloverTimer.Stop();
		// The conditions are checked again, since a request, command or drag may have started
		// during the delay.
		if (_hoverEntity is { } entity && RolloverTips && _input == null && _dragStart == null
			&& !(IsCommandActive?.Invoke() ?? false))
		{
			_rolloverEntity = entity;
			InvalidateOverlay();
		}
	}

	public static Func<Entity, (string, IReadOnlyList<(string, string)>)?>? RolloverOverride { get; set; }

	public static Func<Entity, Vector3d?, (string, IReadOnlyList<(string, string)>)?>? RolloverAt { get; set; }

	/// <summary>The rollover tip's title and rows for an entity: colour,
	/// layer and line type, unless an override supplies them.</summary>
	public static (string, IReadOnlyList<(string, string)>) RolloverText(Entity e, Vector3d? at = null)
	{
		// The entity-only override is asked first, and the point-aware one only if the first
		// returns nothing.
		if (RolloverOverride?.Invoke(e) is { } custom)
			return custom;
		if (RolloverAt?.Invoke(e, at) is { } atPoint)
			return atPoint;
		WindowColor color = e.Color.Method switch
		{
			ColorMethod.ByLayer => WindowColor.ByLayer,
			ColorMethod.ByBlock => WindowColor.ByBlock,
			ColorMethod.Index => new WindowColor(e.Color.Index, default(RgbColor)),
			_ => new WindowColor(0, e.Color.Rgb)
		};
		string lineType = string.Equals(e.LineTypeName, cpk.iqh.CB(), StringComparison.OrdinalIgnoreCase)
			? cpk.iqh.CI()
			: string.Equals(e.LineTypeName, cpk.iqh.Cb(), StringComparison.OrdinalIgnoreCase)
				? cpk.iqh.Ci()
				: e.LineTypeName;
		IReadOnlyList<(string, string)> rows =
		[
			(cpk.iqh.CK(), color.DisplayName),
			(cpk.iqh.Ck(), e.Layer.Name),
			(cpk.iqh.CL(), lineType)
		];
		return (e.DisplayName, rows);
	}

	private void ResetTypedInput()
	{
		_dynInputTexts[0] = _dynInputTexts[1] = null;
		_dynInputValues[0] = _dynInputValues[1] = null;
		_dynInputLabels[0] = _dynInputLabels[1] = null;
		_dynInputField = 0;
	}
}
