/*
 * Builds a dialog window from a FormRequest: each FormField becomes a widget whose getter and
 * setter are registered by key, laid out in sections, tabs, shared rows and checkbox blocks, and
 * Values is read back from those getters each time it is asked for. A field change clears the
 * error and updates enabling. It then asks the synchronous Refresh, redraws the optional picture,
 * starts a serialized Recalculate and restarts a debounce timer that later runs Changed. The
 * picture is a bitmap that the request renders for the current values and view; pointer input
 * pans, zooms, hits a field or is sent to PictureEdit as gestures that run one after another. OK,
 * actions and Cancel first wait until edits and recalculations still in flight have settled, then
 * validate and close with the values or with null.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Editor.Input;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Drives a FormField tree through a Window. Values is rebuilt from the widgets whenever it
/// is asked, and the window closes with those values on OK or with null on Cancel.
/// </summary>
public sealed partial class FormWindow : UmbrellaWindow
{
    /// <summary>
    /// Supplies the fields and the callbacks. Each optional callback is checked for null before
    /// use, so leaving one null switches off that behaviour: picture, hit, grab, edit, refresh,
    /// recalculate, changed or validate.
    /// </summary>
    private readonly FormRequest Request;
    /// <summary>
    /// Field key to a function that reads the current value from its widget. Only number, choice,
    /// check, multi-choice and text fields register one, so Info captions and buttons never appear
    /// in Values.
    /// </summary>
    private readonly Dictionary<string, Func<string>> Getters = new(StringComparer.Ordinal);
    /// <summary>
    /// Field key to a function that writes a value into its widget, used by Set and by Show for the
    /// system's answers. Info fields have a setter but no getter.
    /// </summary>
    private readonly Dictionary<string, Action<string>> Setters = new(StringComparer.Ordinal);
    /// <summary>
    /// Every widget that passes through Tip, by key; used to focus a field after a picture click,
    /// to grey it out, and by Field.
    /// </summary>
    private readonly Dictionary<string, Control> FieldControls = new(StringComparer.Ordinal);
    /// <summary>
    /// Note labels by key. A field only gets one when it starts with a note or the request has
    /// Refresh, so a note sent later for any other field is ignored by Note.
    /// </summary>
    private readonly Dictionary<string, TextBlock> FieldNotes = new(StringComparer.Ordinal);
    /// <summary>
    /// The typed-value adders of choice fields that offer a new option, reached from outside
    /// through AddOption.
    /// </summary>
    private readonly Dictionary<string, Func<string, string?>> AddOptions = new(StringComparer.Ordinal);
    /// <summary>
    /// One grid per section, so that MeasureLabels can give all of them the same label-column floor
    /// and every label column lines up.
    /// </summary>
    private readonly List<FieldGrid> Grids = new();
    /// <summary>
    /// The first-column labels of every grid, measured once the window has opened.
    /// </summary>
    private readonly List<TextBlock> FieldLabels = new();
    /// <summary>Field changes are reported at most this often.</summary>
    public static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Shows the problem Validate returned, just above the footer; any field change hides it again.
    /// </summary>
    private readonly TextBlock ErrorNote;
    /// <summary>
    /// Debounce for Changed: each field change stops and restarts it, and its tick stops it and
    /// runs PreviewAsync.
    /// </summary>
    private readonly DispatcherTimer PreviewTimer;
    private readonly DialogTabs? Tabs;
    /// <summary>
    /// The Changed call in flight; PreviewAsync starts a new one only after this has completed.
    /// </summary>
    private Task Previewing = Task.CompletedTask;
    /// <summary>
    /// Set when a preview is asked for during a running one, so the loop runs Changed once more
    /// with fresh values.
    /// </summary>
    private bool PreviewAgain;
    /// <summary>True while the constructor builds the widgets: their initial values are no changes.</summary>
    private bool Building = true;
    /// <summary>
    /// True while answers from Refresh or Recalculate are written into widgets; the change events
    /// they raise then skip Refresh and Recalculate, so one answer does not ask again.
    /// </summary>
    private bool Refreshing;
    private Image? PictureImage;
    private Border? PictureBorder;
    /// <summary>
    /// The bitmap shown right now; disposed when replaced and when the window closes.
    /// </summary>
    private Bitmap? Picture;
    /// <summary>
    /// Text fields flagged EnterNext, in creation order, which is the order Enter walks through.
    /// </summary>
    private readonly List<TextBox> EnterNext = new();
    /// <summary>
    /// Set once the user has pressed, typed, clicked an inline button or edited the picture. Until
    /// then a focus change does not steer the picture, so the focus given at opening leaves the
    /// view alone.
    /// </summary>
    private bool Pressed;
    /// <summary>
    /// True only while ClickPicture focuses the clicked field, so the focus it causes marks that
    /// field without changing the view.
    /// </summary>
    private bool PictureHere;
    /// <summary>
    /// True from a left or middle press in the picture until release, capture loss or a double
    /// click.
    /// </summary>
    private bool Dragging;
    /// <summary>
    /// True once the pointer has moved at least 4 pixels from the press; only then does a press
    /// count as a drag rather than a click.
    /// </summary>
    private bool Dragged;
    /// <summary>
    /// Both in picture coordinates. DragStart anchors every move gesture; DragLast is where the
    /// last pan step ended.
    /// </summary>
    private Point DragStart, DragLast;
    private Cursor? HandOpen, HandClosed;
    /// <summary>
    /// What the press took. A Drag thing receives edit gestures; anything else makes the drag pan
    /// the view.
    /// </summary>
    private FormPictureGrab DragGrab;
    /// <summary>
    /// The last edit in the chain. A new gesture is queued or chained behind it, and closing waits
    /// for it.
    /// </summary>
    private Task EditTask = Task.CompletedTask;
    /// <summary>
    /// The newest Move waiting for the running edit loop; each later Move replaces it until the
    /// loop takes it.
    /// </summary>
    private FormPictureGesture? QueuedGesture;
    /// <summary>Gestures chained behind the edit in flight that have not started yet.</summary>
    private int ChainedGestures;
    /// <summary>
    /// The last recalculation started; closing waits for it, and a new key during it is queued
    /// rather than run alongside.
    /// </summary>
    private Task RecalculateTask = Task.CompletedTask;
    /// <summary>
    /// The newest key asked while a recalculation ran; the same loop runs it next, and older
    /// waiting keys are overwritten.
    /// </summary>
    private string? QueuedKey;
    /// <summary>
    /// The action to finish with once the system has settled. An empty string stands for plain
    /// accept, because null means nothing is pending.
    /// </summary>
    private string? PendingAction;
    /// <summary>
    /// Cancel asked while busy; Settle lets it win over any pending action.
    /// </summary>
    private bool CancelPending;
    private TextBlock? PictureHint;
    private Button? PictureReset;
    /// <summary>The picture's screen size — what the system draws into and the picture answers in.</summary>
    public Size PictureSize { get; private set; }
    /// <summary>
    /// Fit until the user zooms, pans or a field focus answers with a view; FitPicture returns to
    /// Fit.
    /// </summary>
    public FormPictureView PictureView { get; private set; } = FormPictureView.Fit;
    /// <summary>The field a click or a focus put first.</summary>
    public string PictureFocus { get; private set; } = string.Empty;

    /// <summary>Asks the system for a fresh picture of the current values and shows it.</summary>
    public void RenderPicture()
    {
        // Without a picture callback, an image widget or a drawing area there is nothing to ask
        // for, and the current bitmap stays.
        if (Request.Picture is null || PictureImage is null || Space() is not { } screen)
            return;

        // The system draws the current values into the area it is given, at that area's size,
        // scaling and colours.
        byte[]? bytes = Request.Picture(Values, screen);
        // A null or empty answer keeps the bitmap already shown rather than blanking the picture.
        if (bytes is not { Length: > 0 }) return;
        using var stream = new MemoryStream(bytes);
        // The previous bitmap is released before it is replaced; the window's Closed handler
        // releases the last one.
        Picture?.Dispose();
        Picture = new Bitmap(stream);
        PictureImage.Source = Picture;
        // Remembers the size the bitmap was drawn for, in device-independent units, not the
        // bitmap's pixel size.
        PictureSize = new Size(screen.Width, screen.Height);
        // The reset button shows only while the view differs from Fit.
        if (PictureReset is not null) PictureReset.IsVisible = !PictureView.IsFit;
    }

    /// <summary>The drawing area as the system sees it — what it is drawing into right now,
    /// zoom included, and what every hit test asks the model.</summary>
    private FormPictureSpace? Space()
    {
        // Null before the picture border exists, that is when the request has no picture, which
        // also stops every picture callback that needs a space.
        if (PictureBorder is null) return null;
        // Subtracts the one-pixel border on each side, so the size is the part the image actually
        // fills.
        var inner = PictureBorder.Bounds.Size.Deflate(PictureBorder.BorderThickness);
        // Before layout has given the border a real size (under 40 either way), a fallback of
        // PictureWidth minus the two border pixels by 320 is used, so a picture can still be asked
        // for at opening.
        if (inner.Width < 40 || inner.Height < 40) inner = new Size(Request.PictureWidth - 2, 320);
        // The render scaling lets the system draw at device resolution; without a top level it is
        // 1. Each colour comes from the window's current theme with a fixed fallback, and the
        // background falls back first to the window background.
        return new FormPictureSpace(inner.Width, inner.Height,
            TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0,
            ThemeColor("PictureBackgroundColor", ThemeColor("WindowBackgroundColor", 0xFFFBFCFD)),
            ThemeColor("PictureInkColor", 0xFF1D232B),
            ThemeColor("PictureMutedColor", 0xFF7A828C),
            ThemeColor("PictureWarningColor", 0xFFC26A00),
            AppThemes.IsDark(ActualThemeVariant))
        {
            // The stored view passes through Clamp with the current inner size, and the focused
            // field rides along so the system can mark it.
            View = PictureView.Clamp(inner.Width, inner.Height),
            Focus = PictureFocus,
            Accent = ThemeColor("SystemAccentColor", 0xFF1C7FD6),
            Error = ThemeColor("SystemErrorTextColor", 0xFFB3261E)
        };
    }

    /// <summary>One notch of wheel zooms around the given point, or around the centre.</summary>
    public void ZoomPicture(double steps, Point? at = null)
    {
        // Zoom is only possible when the request allows it and a drawing area exists.
        if (!Request.PictureZoom || Space() is not { } screen) return;
        // Without a point it zooms around the centre; a 400 by 300 area zooms around (200, 150).
        var point = at ?? new Point(screen.Width / 2, screen.Height / 2);
        // The new view replaces the stored one and is drawn at once; the picture is asked for
        // again on every notch.
        PictureView = screen.View.ZoomAt(screen.Width, screen.Height, point.X, point.Y, steps);
        RenderPicture();
    }

    /// <summary>Drag the view around.</summary>
    public void MovePicture(double dx, double dy)
    {
        // Pans by the pointer's movement since the last step, not since the press, so repeated
        // calls add up to the whole drag.
        if (!Request.PictureZoom || Space() is not { } screen) return;
        PictureView = screen.View.Move(screen.Width, screen.Height, dx, dy);
        RenderPicture();
    }

    /// <summary>
    /// Returns to the whole picture; used by the reset button and by a double click.
    /// </summary>
    public void FitPicture()
    {
        // A fresh render also hides the reset button, because the view is Fit again.
        PictureView = FormPictureView.Fit;
        RenderPicture();
    }

    /// <summary>A click in the drawing: asks what the point is and puts the field it names first
    /// — without zooming to it.</summary>
    public string? ClickPicture(Point at)
    {
        // Without a hit callback or drawing area a click does nothing and returns null.
        if (Request.PictureHit is not { } hit || Space() is not { } screen) return null;
        // The system answers with the key of the field under the point, or null when the point
        // hits nothing.
        var key = hit(Values, screen, at.X, at.Y);
        if (key is null) return null;
        // Marks the user as active so later focus changes steer the picture, and PictureHere keeps
        // the focus raised below from changing the view.
        Pressed = true;
        PictureHere = true;
        try
        {
            // The key may name a field without a widget; the picture is still pointed at it.
            if (FieldControls.TryGetValue(key, out var control))
            {
                control.BringIntoView();
                control.Focus();
            }
            // Called directly as well, because focusing a field that already has focus raises no
            // GotFocus.
            PointPictureAt(key);
        }
        finally { PictureHere = false; }
        return key;
    }

    /// <summary>Points the picture at one field: the system may answer with a view around it.</summary>
    public void PointPictureAt(string key)
    {
        // Without a focus callback the picture never follows fields.
        if (Request.PictureFocus is not { } focus || Space() is not { } screen) return;
        // Compared before PictureFocus changes, so a repeated focus with no new view skips the
        // render.
        var unchanged = PictureFocus == key;
        PictureFocus = key;
        // The system is asked against a Fit space, so its answer does not depend on the current
        // zoom. During a picture click it is not asked at all, and a returned view replaces the
        // current one.
        if (!PictureHere && focus(Values, screen with { View = FormPictureView.Fit }, key) is { } view)
            PictureView = view;
        else if (unchanged) return;
        // Reached on a new view or a new key; drawing again shows the new focus mark.
        RenderPicture();
    }

    /// <summary>A press in the drawing — a thing can be taken, then the image can, then nothing.</summary>
    public FormPictureGrab GrabAt(Point at) =>
        Request.PictureGrab is { } grab && Space() is { } screen
            ? grab(Values, screen, at.X, at.Y) : FormPictureGrab.None;

    /// <summary>Asks the system about a drawn gesture: waits behind any edit already in flight,
    /// never drops a gesture, and keeps only the most recent move of a drag queued.</summary>
    public Task EditPictureAsync(FormPictureGesture gesture)
    {
        // Without an edit callback gestures are dropped at once and the returned task is already
        // done.
        if (Request.PictureEdit is null) return Task.CompletedTask;
        // A gesture counts as user activity, so focus changes afterwards steer the picture.
        Pressed = true;
        if (!EditTask.IsCompleted)
        {
            // Only a Move may be replaced, and only by a later Move: if a Drop, Click or Cancel is
            // already queued or chained, this Move must run after it rather than overwrite it.
            if (gesture.Phase == FormPictureGesturePhase.Move && ChainedGestures == 0
                && (QueuedGesture is null || QueuedGesture.Value.Phase == FormPictureGesturePhase.Move))
            {
                // The running loop picks this Move up after its current answer, so a fast drag
                // sends only its latest position. Example: Move1 runs, Move2 is queued, Move3
                // replaces Move2, and the system sees Move1 then Move3.
                QueuedGesture = gesture;
                // The caller awaits the whole chain, which completes only after the queued Move
                // has run.
                return EditTask;
            }
            // Every other gesture is chained behind the edit in flight, so a Drop is never lost
            // and always comes after the Moves before it, and before the Moves after it.
            ChainedGestures++;
            // Example: while Move1 runs, a Drop is chained and the count becomes 1; any Move after
            // it is chained too, so it runs after the Drop instead of replacing a queued Move.
            return EditTask = EditAfter(EditTask, gesture);
        }
        // Nothing in flight: the gesture starts its own loop, which later Moves can feed through
        // QueuedGesture.
        return EditTask = EditPicture(gesture);
    }

    private async Task EditAfter(Task previous, FormPictureGesture gesture)
    {
        // The count drops as soon as the previous link ends, whether it completed or failed, so
        // Moves may queue into this link's loop again.
        try { await previous; }
        finally { ChainedGestures--; }
        // Starts its own loop, so Moves queued while this gesture runs follow it in order.
        await EditPicture(gesture);
    }

    private async Task EditPicture(FormPictureGesture first)
    {
        // Runs the first gesture, then whatever Move has been queued meanwhile, until nothing is
        // queued.
        FormPictureGesture? next = first;
        while (next is { } gesture)
        {
            // Cleared before each round, so only a Move that arrives during this round's await is
            // run next.
            QueuedGesture = null;
            // Without a drawing area the loop stops, and any Move still queued is cleared by the
            // next loop that starts.
            if (Space() is not { } screen) return;
            // The system gets the current values, the space the gesture was drawn in and the
            // gesture; it answers with field updates.
            var updates = await Request.PictureEdit!(Values, screen, gesture);
            // Updates go in without feedback, then the picture is drawn again to show the edited
            // state.
            Show(updates);
            RenderPicture();
            if (gesture.Phase is FormPictureGesturePhase.Drop or FormPictureGesturePhase.Click)
                _ = RecalculateAsync("picture"); // a dropped thing may change derived values
            next = QueuedGesture;
        }
    }

    /// <summary>Asks the system for values the rest of the window derives: waits behind one
    /// already in flight and keeps the latest key asked meanwhile.</summary>
    public Task RecalculateAsync(string key)
    {
        // Without a recalculate callback the returned task is already done.
        if (Request.Recalculate is null) return Task.CompletedTask;
        if (!RecalculateTask.IsCompleted)
        {
            // A later key overwrites an earlier waiting one. Example: while "a" runs, "b" then "c"
            // are asked; after "a" only "c" runs, and the caller gets the running task.
            QueuedKey = key;
            return RecalculateTask;
        }
        return RecalculateTask = Recalculate(key);
    }

    /// <summary>
    /// Lets callers wait for the edit chain to finish.
    /// </summary>
    public Task Editing => EditTask;

    /// <summary>
    /// Lets callers wait for the running recalculation, including any key queued behind it.
    /// </summary>
    public Task Recalculating => RecalculateTask;

    private async Task Recalculate(string key)
    {
        // The hint text is saved and put back in the finally, so the busy text never outlasts the
        // work.
        var wasShown = PictureHint?.Text;
        if (PictureHint is not null)
            PictureHint.Text = "Berechnet …"; // visible only if the system is slow
        try
        {
            string? next = key;
            while (next is not null)
            {
                // Cleared before each await, so only a key asked during this round is taken next.
                QueuedKey = null;
                try
                {
                    // The callback gets a fresh snapshot each round, so it sees updates shown by
                    // the previous round.
                    var updates = await Request.Recalculate!(Values, next);
                    Show(updates);
                }
                catch (OperationCanceledException) { }
                // Drawn after every round, including a cancelled one, so the picture matches the
                // values now shown.
                RenderPicture();
                next = QueuedKey;
            }
        }
        finally
        {
            if (PictureHint is not null) PictureHint.Text = wasShown;
        }
    }

    /// <summary>Renders answers without feedback: a dependent field's own change event would ask
    /// the system again, and two answers would race.</summary>
    private void Show(IReadOnlyList<FormUpdate> updates)
    {
        // Saves the flag rather than clearing it afterwards, so Show called within a Refresh
        // leaves it set for the caller.
        var was = Refreshing;
        Refreshing = true;
        try
        {
            foreach (var update in updates)
            {
                // An update may carry only a value, only a note, or both; a key with no setter
                // ignores its value.
                if (update.Value is { } value && Setters.TryGetValue(update.Key, out var set)) set(value);
                if (update.Note is { } note) Note(update.Key, note, update.Warning);
            }
        }
        finally { Refreshing = was; }
        // Run after all updates, since a new value may switch other fields on or off.
        FieldEnabling();
    }

    private Control PictureSurface(FormRequest request)
    {
        // Only called when the picture border and image were built already in the constructor.
        var host = PictureBorder!;
        var picture = PictureImage!;
        // A transparent background makes the whole border hit-testable, so presses and the wheel
        // reach it outside the image.
        host.Background = Brushes.Transparent; // the whole area takes the pointer, not only the image

        // A corner button that returns to Fit; not focusable, so clicking it does not move
        // keyboard focus away from a field.
        PictureReset = new Button
        {
            Name = "PictureReset",
            Content = "⌂",
            IsVisible = false,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0)
        };
        ToolTip.SetTip(PictureReset, "Ganzes Bild (Doppelklick)");
        PictureReset.Click += (_, _) => FitPicture();
        // A control has only one parent, so the existing child is detached before it joins the
        // panel with the reset button.
        var holder = host.Child!;
        host.Child = null;
        host.Child = new Panel { Children = { holder, PictureReset } };
        host.PointerWheelChanged += (_, e) =>
        {
            // Each wheel step along Y zooms around the pointer's position relative to the image;
            // marking it handled stops any outer scroll viewer from scrolling.
            ZoomPicture(e.Delta.Y, e.GetPosition(picture));
            e.Handled = true;
        };
        host.PointerPressed += (_, e) =>
        {
            var point = e.GetCurrentPoint(picture).Properties;
            // Presses on the reset button, and presses other than left or middle, are left to
            // others.
            if (e.Source is Button || !point.IsLeftButtonPressed && !point.IsMiddleButtonPressed) return;
            // A double click returns to the whole picture; Dragging is cleared so the release that
            // follows does nothing.
            if (e.ClickCount >= 2)
            {
                Dragging = false;
                FitPicture();
                e.Handled = true;
                return;
            }
            Dragging = true;
            Dragged = false;
            // Both points start at the press, in image coordinates, so pan deltas and gesture
            // positions share one frame.
            DragStart = DragLast = e.GetPosition(picture);
            // The left button takes what the system says it takes; the middle button only looks around.
            DragGrab = point.IsLeftButtonPressed ? GrabAt(DragStart) : FormPictureGrab.None;
            // Capturing the pointer keeps moves and the release coming here even outside the
            // border.
            e.Pointer.Capture(host);
            e.Handled = true;
        };
        host.PointerMoved += (_, e) =>
        {
            var point = e.GetPosition(picture);
            // Without a press the move only sets the cursor: a move cross over a draggable thing,
            // a hand over anything that can be taken or clicked, and the default elsewhere.
            // Cursors are created on first use and disposed when the window closes.
            if (!Dragging)
            {
                var grab = GrabAt(point);
                var hit = grab != FormPictureGrab.None
                    || Request.PictureHit is { } pictureHit && Space() is { } screen
                       && pictureHit(Values, screen, point.X, point.Y) is not null;
                host.Cursor = grab == FormPictureGrab.Drag
                    ? HandClosed ??= new Cursor(StandardCursorType.SizeAll)
                    : hit ? HandOpen ??= new Cursor(StandardCursorType.Hand) : null;
                return;
            }
            // Manhattan distance against 4: moving by (2, 1) gives 3 and is ignored, (3, 2) gives
            // 5 and starts the drag. Once Dragged is set every move counts.
            if (!Dragged && Math.Abs(point.X - DragStart.X) + Math.Abs(point.Y - DragStart.Y) < 4) return;
            Dragged = true;
            host.Cursor = HandClosed ??= new Cursor(StandardCursorType.SizeAll);
            // A taken thing receives Move gestures from the press to the current point; the system
            // gets the whole displacement each time, not a step.
            if (DragGrab == FormPictureGrab.Drag)
                _ = EditPictureAsync(new FormPictureGesture(DragStart.X, DragStart.Y, point.X, point.Y, FormPictureGesturePhase.Move));
            else
            {
                // Otherwise the view pans by the step since the last move, and DragLast advances.
                MovePicture(point.X - DragLast.X, point.Y - DragLast.Y);
                DragLast = point;
            }
        };
        host.PointerReleased += (_, e) =>
        {
            // Only releases that end a press handled here do anything.
            if (!Dragging) return;
            var grab = DragGrab;
            // The state is reset before the capture is released, because releasing it may raise
            // capture-lost, which would otherwise cancel a finished drag.
            Dragging = false;
            DragGrab = FormPictureGrab.None;
            e.Pointer.Capture(null);
            host.Cursor = null;
            var at = e.GetPosition(picture);
            // A drag of a taken thing ends with a Drop at the release point.
            if (grab == FormPictureGrab.Drag && Dragged)
            {
                _ = EditPictureAsync(new FormPictureGesture(DragStart.X, DragStart.Y, at.X, at.Y, FormPictureGesturePhase.Drop));
                return;
            }
            // A left click without movement sends a Click gesture when something was taken, and
            // then still asks which field the point names. A middle click and the end of a pan do
            // nothing here.
            if (!Dragged && e.InitialPressMouseButton == MouseButton.Left)
            {
                if (grab != FormPictureGrab.None)
                    _ = EditPictureAsync(new FormPictureGesture(at.X, at.Y, at.X, at.Y, FormPictureGesturePhase.Click));
                ClickPicture(at);
            }
        };
        host.PointerCaptureLost += (_, _) =>
        {
            // A drag cut off while a thing was taken ends with Cancel, placed back at its start,
            // so the system is not left in a half-finished gesture.
            if (Dragging && DragGrab == FormPictureGrab.Drag && Dragged)
                // An interrupted drag must end the gesture the system has begun.
                _ = EditPictureAsync(new FormPictureGesture(DragStart.X, DragStart.Y, DragStart.X, DragStart.Y, FormPictureGesturePhase.Cancel));
            Dragging = false;
            DragGrab = FormPictureGrab.None;
        };
        // The lazily created cursors are disposed with the window.
        Closed += (_, _) => { HandOpen?.Dispose(); HandClosed?.Dispose(); };
        // Without a hint text, the border alone is the surface.
        if (request.PictureHint.Length == 0) return host;
        PictureHint = new TextBlock
        {
            Name = "PictureHint",
            Text = request.PictureHint,
            TextWrapping = TextWrapping.Wrap,
            Classes = { "note", "muted" },
            Margin = new Thickness(0, 0, 10, 8)
        };
        // The border's bottom margin shrinks to 4, since the hint below now carries the space.
        host.Margin = new Thickness(0, 10, 10, 4);
        // Ten wider than the picture, to hold the border's right margin of 10.
        var panel = new DockPanel { Width = request.PictureWidth + 10 };
        // The hint is docked at the bottom, and the border fills the rest of the panel.
        DockPanel.SetDock(PictureHint, Dock.Bottom);
        panel.Children.Add(PictureHint);
        panel.Children.Add(host);
        return panel;
    }

    /// <summary>Colours the picture is drawn in — taken from the theme the window has.</summary>
    private uint ThemeColor(string key, uint fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is Color color ? color.ToUInt32() : fallback;

    /// <summary>
    /// Builds the form from the fixed sample request below.
    /// </summary>
    public FormWindow() : this(Sample()) { }

    public FormWindow(FormRequest request)
    {
        // Created first and kept hidden until Validate returns a problem.
        ErrorNote = new TextBlock
        {
            Name = "Error",
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 0, 10, 6)
        };
        PreviewTimer = new DispatcherTimer { Interval = PreviewDelay };
        Request = request;
        // Widget names are built as "JalteTia" plus a key, so field "name" becomes "JalteTianame".
        Name = request.Name + "Window";
        Title = request.Title;
        HelpCommand = request.HelpCommand;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The colour follows a resource, so it changes with the theme.
        ErrorNote.Bind(TextBlock.ForegroundProperty, ErrorNote.GetResourceObservable("LockBrush"));

        // The third argument is 170 for accept labels longer than 12 characters and 88 otherwise.
        var footer = new DialogFooter(request.AcceptLabel, "Abbrechen",
            request.AcceptLabel.Length > 12 ? 170 : 88, true);
        foreach (var action in request.Actions)
        {
            // Each request action gets a footer button that finishes the dialog under its key, as
            // RunAction does.
            var button = new Button { Name = nameof(JalteTia) + action.Key, Content = action.Label };
            button.Click += (_, _) => RunAction(action.Key);
            footer.Actions.Children.Add(button);
        }
        footer.Ok.Click += OkClicked;
        footer.Cancel.Click += CancelClicked;
        Footer = footer;
        Control content;
        // With tabs each tab gets its own panel of fields; without tabs all fields with an empty
        // Tab form one panel.
        if (request.Tabs.Count > 0)
        {
            Tabs = new DialogTabs(nameof(JalteTia) + request.Name, "Reiter",
                request.Tabs.Select(tab => (tab.Key, tab.Label, TabPanel(tab.Key))));
            content = new Border { Padding = new Thickness(10, 8, 0, 0), Child = Tabs.Control };
            // A tabbed window defaults to 560 by 470, can be resized, and cannot shrink narrower
            // than its starting width.
            Width = request.Width > 0 ? request.Width : 560;
            Height = request.Height > 0 ? request.Height : 470;
            MinWidth = Width;
            MinHeight = 320;
            CanResize = true;
            // Attach gets the initial tab, or the first one when none is given; Select is then
            // called for an explicit initial tab.
            Tabs.Attach(this, request.InitialTab ?? request.Tabs[0].Key);
            if (request.InitialTab is { } tab) Tabs.Select(tab);
        }
        else
        {
            var panel = TabPanel(string.Empty);
            var border = new Border { Padding = new Thickness(10, 10, 10, 8) };
            // A positive ScrollHeight puts the panel in a scroll viewer of that height; zero or
            // less leaves it unwrapped.
            border.Child = !(request.ScrollHeight > 0)
                ? panel
                : new ScrollViewer
                {
                    Name = "ScrollViewer",
                    // Scrollable rather than taller: the window stays where the user left it.
                    MaxHeight = request.ScrollHeight,
                    VerticalAlignment = VerticalAlignment.Top,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                    Content = panel
                };
            content = border;
            // Without tabs the window defaults to 500 wide, takes its height from its content, and
            // cannot be resized.
            Width = request.Width > 0 ? request.Width : 500;
            SizeToContent = SizeToContent.Height;
            CanResize = false;
        }
        if (request.Picture is not null)
        {
            // Fill stretches the bitmap to the area, which matches because the picture is drawn at
            // the area's own size.
            PictureImage = new Image { Name = "PictureImage", Stretch = Stretch.Fill };
            PictureBorder = new Border
            {
                Name = "PictureBorder",
                Width = request.PictureWidth,
                MinHeight = Math.Max(220, request.PictureWidth * 0.75),
                Margin = new Thickness(0, 10, 10, 8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true,
                Child = new PictureHost { Child = PictureImage }
            };
            PictureBorder.Bind(Border.BorderBrushProperty, PictureBorder.GetResourceObservable("GridLineBrush"));
            // A resized area is drawn again at its new size.
            PictureBorder.SizeChanged += (_, _) => RenderPicture();
            Control pictureSurface = PictureBorder;
            // Only a zoomable picture gets pointer handling, the reset button and the hint;
            // otherwise the bare border is shown.
            if (request.PictureZoom) pictureSurface = PictureSurface(request);
            var withPicture = new DockPanel();
            // The picture sits to the right of the fields.
            DockPanel.SetDock(pictureSurface, Dock.Right);
            withPicture.Children.Add(pictureSurface);
            withPicture.Children.Add(content);
            content = withPicture;
            // The first render happens on opening, when the top level and the render scaling are
            // known.
            Opened += (_, _) => RenderPicture();
            Closed += (_, _) => Picture?.Dispose();
            // Tunnel handlers that also see handled events mark any press or key in the window as
            // user activity before a control reacts.
            AddHandler(InputElement.PointerPressedEvent, (_, _) => Pressed = true, RoutingStrategies.Tunnel, true);
            AddHandler(InputElement.KeyDownEvent, (_, _) => Pressed = true, RoutingStrategies.Tunnel, true);
        }
        // An introduction, when given, sits above the fields and the picture.
        if (request.Intro.Length > 0)
        {
            var intro = new TextBlock
            {
                Name = "Intro",
                Text = request.Intro,
                TextWrapping = TextWrapping.Wrap,
                Classes = { "note" },
                Margin = new Thickness(10, 10, 10, 0)
            };
            var withIntro = new DockPanel();
            DockPanel.SetDock(intro, Dock.Top);
            withIntro.Children.Add(intro);
            withIntro.Children.Add(content);
            content = withIntro;
        }
        // The error note and the footer stack at the bottom, below all the content.
        var rooms = new StackPanel();
        rooms.Children.Add(ErrorNote);
        rooms.Children.Add(footer);
        var body = new DockPanel();
        DockPanel.SetDock(rooms, Dock.Bottom);
        body.Children.Add(rooms);
        body.Children.Add(content);
        Content = body;
        // Each tick runs PreviewDue; the timer is stopped on close so no Changed starts
        // afterwards.
        PreviewTimer.Tick += PreviewDue;
        Closed += (_, _) => PreviewTimer.Stop();
        // Labels and the footer are measured only once the window is open, when the font and
        // layout are in place.
        Opened += (_, _) =>
        {
            MeasureLabels();
            FooterWidthFix();
        };
        // All widgets exist now; cleared only after building, so initial values assigned to
        // widgets never count as changes.
        Building = false;
        // Greys out the fields whose triggers start off, for example the sample's angle while its
        // filter is 0.
        FieldEnabling();
    }

    /// <summary>
    /// The footer every dialog carries below its content, exposed so a system
    /// widget can join the action button row in one line.
    /// </summary>
    public DialogFooter Footer { get; }

    public string? SelectedTab => Tabs?.Selected;

    public bool SelectTab(string key) => Tabs?.Select(key) ?? false;

    /// <summary>
    /// A new array on each call, in the request's tab order.
    /// </summary>
    public IReadOnlyList<string> TabKeys => [.. Request.Tabs.Select(tab => tab.Key)];

    /// <summary>The current field values — a function of the widgets.</summary>
    public FormValues Values => CurrentValues(null);

    /// <summary>The problem still shown — empty once the dialog is content.</summary>
    public string Error => ErrorNote.IsVisible ? ErrorNote.Text ?? string.Empty : string.Empty;

    /// <summary>The widget of one field.</summary>
    public Control? Field(string key) => FieldControls.GetValueOrDefault(key);

    /// <summary>The note currently shown for a field.</summary>
    public string Note(string key) =>
        FieldNotes.TryGetValue(key, out var note) && note.IsVisible ? note.Text ?? string.Empty : string.Empty;

    /// <summary>Whether a field's note warns.</summary>
    public bool NoteWarns(string key) =>
        FieldNotes.TryGetValue(key, out var note) && note.IsVisible && note.Classes.Contains("warning");

    /// <summary>Shows the new-option dialog; without it the dialog is shown modally over this window.</summary>
    public Func<FormWindow, Task<FormValues?>>? NewOptionDialog { get; set; }

    /// <summary>Sets a field's value through its widget and reports the change.</summary>
    public void Set(string key, string value)
    {
        // Unknown keys and fields without setters are ignored.
        if (Setters.TryGetValue(key, out var set))
        {
            set(value);
            // Reported explicitly, because some setters, like a choice selected under its guard,
            // raise no change event of their own.
            FieldChanged(key);
        }
    }

    /// <summary>What a field's new option does with what is typed: null on success, else the problem.</summary>
    public string? AddOption(string key, string typed) =>
        AddOptions.TryGetValue(key, out var add) ? add(typed) : "add option unknown";

    /// <summary>Accepts programmatically, as the Ok button does.</summary>
    public void Accept() => Finish(null);

    /// <summary>Runs an action programmatically, as clicking its button does.</summary>
    public void RunAction(string key) => Finish(key);

    /// <summary>Closes with cancel — like Escape; waits for answers still in flight.</summary>
    public void Cancel()
    {
        // While an edit or recalculation is still running, the close is remembered and carried out
        // by Settle.
        if (!RecalculateTask.IsCompleted || !EditTask.IsCompleted)
        {
            CancelPending = true;
            _ = Settle();
            return;
        }
        // The timer stops first, so no Changed fires after the close.
        PreviewTimer.Stop();
        Close(null);
    }

    /// <summary>Carries out a close asked for while the system was still answering.</summary>
    private async Task Settle()
    {
        // Waits for the edit chain first, then the recalculation, which a Drop may just have
        // started.
        await EditTask;
        await RecalculateTask;
        // A new edit or recalculation may have started during the awaits; settling starts over and
        // waits for that run as well before it finishes the close.
        if (!RecalculateTask.IsCompleted || !EditTask.IsCompleted) { await Settle(); return; }
        // A cancel asked while busy wins over any pending action, and closes through Cancel, which
        // now finds nothing running.
        if (CancelPending)
        {
            CancelPending = false;
            PendingAction = null;
            Cancel();
        }
        else if (PendingAction is { } action)
        {
            PendingAction = null;
            // The empty string marks a plain accept and goes back to null; Finish then validates,
            // and may keep the window open.
            Finish(action.Length == 0 ? null : action);
        }
    }

    /// <summary>Runs the system's Changed once the current one has finished.</summary>
    public Task PreviewAsync()
    {
        // Without a Changed callback there is nothing to preview.
        if (Request.Changed is null) return Task.CompletedTask;
        if (!Previewing.IsCompleted)
        {
            // The running call is not interrupted; the loop runs once more afterwards with the
            // values current then.
            PreviewAgain = true;
            return Previewing;
        }
        return Previewing = Preview();
    }

    private async Task Preview()
    {
        do
        {
            // Cleared before the call, so a request arriving during the await causes exactly one
            // more round.
            PreviewAgain = false;
            // Cancellation is swallowed; any other exception ends the loop and faults the task.
            try { await Request.Changed!(Values); }
            catch (OperationCanceledException) { }
        }
        while (PreviewAgain);
    }

    /// <summary>Validates and closes with the values under the given action.</summary>
    private void Finish(string? action)
    {
        // Busy: the action is kept (accept as an empty string) and carried out once everything has
        // settled.
        if (!RecalculateTask.IsCompleted || !EditTask.IsCompleted)
        {
            PendingAction = action ?? string.Empty;
            _ = Settle();
            return;
        }
        // Validation sees exactly the values the window will close with, action included.
        var values = CurrentValues(action);
        var problem = Request.Validate?.Invoke(values);
        // A non-empty problem is shown and the window stays open; null or empty passes.
        if (problem is { Length: > 0 })
        {
            ErrorNote.Text = problem;
            ErrorNote.IsVisible = true;
            return;
        }
        PreviewTimer.Stop();
        // The values become the dialog result, for example what ShowDialog returns to the owner.
        Close(values);
    }

    private FormValues CurrentValues(string? action) =>
        new(Getters.ToDictionary(field => field.Key, field => field.Value(), StringComparer.Ordinal)) { Action = action };

    /// <summary>Renders the system's answer to a change and reports at most every PreviewDelay.</summary>
    private void FieldChanged(string key)
    {
        // Initial values set while building are not changes.
        if (Building) return;
        ErrorNote.IsVisible = false;
        FieldEnabling();
        var wasRefreshing = Refreshing;
        // Read before Refresh, which sets Refreshing itself, so only changes coming from the user
        // start a recalculation.
        Refresh(key);
        RenderPicture();
        // Changes raised while an answer is shown do not ask Recalculate again.
        if (!wasRefreshing) _ = RecalculateAsync(key);
        if (Request.Changed is not null)
        {
            // Stopping before starting restarts the interval, so a burst of changes less than 250
            // ms apart brings one Changed, 250 ms after the last one.
            PreviewTimer.Stop();
            PreviewTimer.Start();
        }
    }

    private void Refresh(string key)
    {
        // Skipped while already refreshing, so setters run by Show cannot call Refresh again.
        if (Request.Refresh is null || Refreshing) return;
        Refreshing = true;
        // Refresh answers synchronously with updates shown without feedback; the flag is cleared
        // even if it throws.
        try { Show(Request.Refresh(Values, key)); }
        finally { Refreshing = false; }
    }

    private void Note(string key, string note, bool warn)
    {
        // Fields without a note label ignore notes.
        if (!FieldNotes.TryGetValue(key, out var label)) return;
        label.Text = note;
        // An empty note hides the label.
        label.IsVisible = note.Length > 0;
        label.Classes.Set("warning", warn);
        label.Classes.Set("muted", !warn); // the note and the warning never fight over their colour
    }

    /// <summary>Greys out every field whose trigger is off.</summary>
    private void FieldEnabling()
    {
        // Triggers have the form "key=value1|value2": the field is enabled while the getter of key
        // returns any listed value, compared by ordinal. Example: "filter=1" enables the field
        // only while filter's value is "1".
        foreach (var field in Request.Fields)
        {
            if (field.EnabledBy is not { } trigger) continue;
            // Splitting at the first equals sign lets the listed values contain further equals
            // signs.
            var parts = trigger.Split('=', 2);
            // A trigger without an equals sign, or naming a field without a getter or widget,
            // leaves the field's enabling alone.
            if (parts.Length != 2) continue;
            if (!Getters.TryGetValue(parts[0], out var container)
                || !FieldControls.TryGetValue(field.Key, out var control)) continue;
            control.IsEnabled = parts[1].Split('|').Contains(container(), StringComparer.Ordinal);
        }
    }

    private void FooterWidthFix()
    {
        // Measured without limits, to find the width the action row wants on one line.
        Footer.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Rounded up plus 2; 301.4 becomes 304.
        var needed = Math.Ceiling(Footer.DesiredSize.Width) + 2;
        // Both floors only grow, so a wider window is never narrowed.
        if (needed > MinWidth) MinWidth = needed;
        if (double.IsNaN(Width) || Width < needed) Width = needed;
    }

    private Control TabPanel(string tab)
    {
        // One vertical stack per tab, with one block per section.
        var page = new StackPanel { Spacing = 6 };
        // GroupBy keeps sections in the order they first appear, and fields in request order
        // within each.
        foreach (var group in Request.Fields.Where(field => field.Tab == tab).GroupBy(field => field.Section))
        {
            // Two columns, label and control, with the request's label floor and row spacing.
            var rows = new FieldGrid(2, false, LabelMinWidth) { RowSpacing = Request.RowSpacing };
            Grids.Add(rows);
            StackPanel? buttons = null;
            var items = group.ToList();
            for (var i = 0; i < items.Count; i++)
            {
                var field = items[i];
                // A further unlabelled button joins the open button line instead of starting a
                // row.
                if (field.Kind == FormFieldKind.Button && field.Label.Length == 0 && buttons is not null)
                {
                    buttons.Children.Add(ActionButton(field));
                    continue;
                }
                // Any other field closes the open button line, so the next unlabelled button
                // starts a new one.
                buttons = null;
                if (field.Kind == FormFieldKind.Button && field.Label.Length == 0)
                {
                    // Unlabelled buttons in a row share one line.
                    buttons = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children = { ActionButton(field) }
                    };
                    Control body = buttons;
                    // Only the first button of a line gets a note label under the line.
                    var buttonNote = NoteLabel(field);
                    if (buttonNote is not null)
                        body = new StackPanel { Spacing = 2, Classes = { "notes" }, Children = { buttons, buttonNote } };
                    // Added with an empty label.
                    rows.Add(string.Empty, body, null, null, true);
                    continue;
                }
                // The next field joins this row when it is marked SameRow and is not a checkbox.
                var sameRow = i + 1 < items.Count && items[i + 1].SameRow
                    && items[i + 1].Kind != FormFieldKind.Check;
                // A checkbox that opens no row collects every checkbox right after it, whether
                // marked SameRow or not.
                if (field.Kind == FormFieldKind.Check && !sameRow)
                {
                    // Consecutive checkboxes form one block.
                    var cluster = new List<FormField> { field };
                    while (i + 1 < items.Count && items[i + 1].Kind == FormFieldKind.Check) cluster.Add(items[++i]);
                    // If any of them is marked SameRow, the block gets the three-column layout;
                    // otherwise each checkbox takes its own full row.
                    if (cluster.Any(member => member.SameRow)) FullWidth(rows, cluster);
                    else foreach (var member in cluster) Full(rows, [member]);
                    continue;
                }
                var row = new List<FormField> { field };
                while (i + 1 < items.Count && items[i + 1].SameRow) row.Add(items[++i]);
                Full(rows, row);
            }
            // A named section gets a collapsible header whose key is built from tab and section;
            // an unnamed one shows its grid bare.
            page.Children.Add(group.Key.Length != 0
                ? new SectionHeader(nameof(JalteTia) + Request.Name, CodeKey(tab + "_" + group.Key), group.Key, null, rows, true)
                : rows);
        }
        return page;
    }

    /// <summary>The label column's floor unless the longest label needs more.</summary>
    private double LabelMinWidth => Request.LabelWidth > 0 ? Request.LabelWidth : 150;

    /// <summary>Sets the label column's floor to its longest label, measured in the window's font.</summary>
    private void MeasureLabels()
    {
        // Nothing to measure in a form without labelled rows.
        if (FieldLabels.Count == 0) return;
        var face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch.Normal);
        // Every label is measured in the window's font, family, style, weight and size, with
        // normal stretch; the widest counts.
        var width = FieldLabels.Max(label => new FormattedText(
            label.Text ?? string.Empty, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, face, FontSize, null).Width);
        // Rounded up plus 10 padding and never below the floor: a widest label of 163.2 gives 174,
        // and one of 120 keeps 150.
        var floor = Math.Max(LabelMinWidth, Math.Ceiling(width) + 10);
        // Applied to every section's grid so label columns align across sections.
        foreach (var grid in Grids) grid.ColumnDefinitions[0].MinWidth = floor;
    }

    private TextBlock? NoteLabel(FormField field)
    {
        // Without a note and without Refresh the field never shows one, so no label is built.
        if (field.Note.Length == 0 && Request.Refresh is null) return null;
        var label = new TextBlock
        {
            Name = nameof(JalteTia) + field.Key + "Note",
            Text = field.Note,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = field.Note.Length > 0,
            Classes = { "note" }
        };
        label.Classes.Set("warning", field.NoteWarning);
        label.Classes.Set("muted", !field.NoteWarning);
        // Registered by key so Note can change it later, and returned for placement.
        return FieldNotes[field.Key] = label;
    }

    /// <summary>Several fields in one row, each with its own label.</summary>
    private Grid SideBySide(IReadOnlyList<FormField> fields, Control first)
    {
        // Columns are added left to right as fields are placed; each control goes into the last
        // column added.
        var grid = new Grid();
        var fitsWidth = false;
        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            // The first field's control is passed in, already built by the caller, so it is not
            // built twice.
            Control control = i == 0 ? first : LabeledControl(field).Control;
            // A later labelled field other than a checkbox gets an auto-sized label column, named
            // by position (Column1, Column2, ...).
            if (i > 0 && field.Kind != FormFieldKind.Check && field.Label.Length > 0)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)
                {
                    SharedSizeGroup = "Column" + i.ToString(CultureInfo.InvariantCulture)
                });
                var label = new TextBlock
                {
                    Name = nameof(JalteTia) + field.Key + "Label",
                    Text = field.Label,
                    Classes = { "field" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 6, 0)
                };
                Grid.SetColumn(label, grid.ColumnDefinitions.Count - 1);
                grid.Children.Add(label);
            }
            else if (i > 0)
            {
                // An unlabelled later field just keeps 12 units from its left neighbour.
                control.Margin = new Thickness(12, 0, 0, 0);
            }
            // Fixed width means an explicit width, or a number, checkbox or button, or an Info
            // caption after the first position; anything else stretches. Example: a number beside
            // a labelled text gives Auto for the number, Auto for the label and Star for the text.
            var fixedWidth = !double.IsNaN(control.Width)
                             || field.Kind is FormFieldKind.Number or FormFieldKind.Check or FormFieldKind.Button;
            fixedWidth = fixedWidth || i > 0 && field.Kind == FormFieldKind.Info;
            // Records whether any column stretches.
            fitsWidth |= !fixedWidth;
            grid.ColumnDefinitions.Add(new ColumnDefinition(fixedWidth ? GridLength.Auto : new GridLength(1, GridUnitType.Star)));
            control.VerticalAlignment = VerticalAlignment.Center;
            if (fixedWidth)
                control.HorizontalAlignment = HorizontalAlignment.Left;
            else
            {
                // A star column owns its space; a labelled control must not self-size to content.
                control.Width = double.NaN;
                control.MinWidth = 0;
                control.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            Grid.SetColumn(control, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(control);
        }
        // No stretching member: one star column takes the rest of the row.
        if (!fitsWidth)
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        return grid;
    }

    private void FullWidth(FieldGrid grid, IReadOnlyList<FormField> row)
    {
        // Three equal columns: a field not marked SameRow starts a new row in the first column,
        // and one marked SameRow goes into the second column of the current row.
        var page = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), RowSpacing = Request.RowSpacing };
        page.Name = nameof(JalteTia) + row[0].Key + "Page";
        var rowIndex = -1;
        foreach (var field in row)
        {
            var control = LabeledControl(field).Control;
            // The first field always starts a row, even if marked SameRow, because no row exists
            // yet.
            var sameRow = field.SameRow && rowIndex >= 0;
            if (!sameRow)
            {
                page.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 22 });
                rowIndex++;
            }
            control.VerticalAlignment = VerticalAlignment.Center;
            control.HorizontalAlignment = HorizontalAlignment.Left;
            // Indented fields move 22 in; a first-column checkbox keeps 12 units of space to its
            // right.
            control.Margin = new Thickness(field.Indent ? 22 : 0, 0, sameRow ? 0 : 12, 0);
            Grid.SetRow(control, rowIndex);
            Grid.SetColumn(control, sameRow ? 1 : 0);
            page.Children.Add(control);
        }
        Control full = page;
        // Notes of every field in the block are stacked under the whole grid.
        var notes = row.Select(NoteLabel).OfType<TextBlock>().ToList();
        if (notes.Count > 0)
        {
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(page);
            stack.Children.AddRange(notes);
            full = stack;
        }
        full.Classes.Add("notes");
        grid.AddFull(full);
    }

    private void Full(FieldGrid grid, IReadOnlyList<FormField> row)
    {
        // The first field gets the row label; any further fields sit beside it with their own
        // labels.
        var first = row[0];
        var name = nameof(JalteTia) + first.Key;
        var (control, inline) = LabeledControl(first);
        Control column = row.Count <= 1 ? control : SideBySide(row, control);
        // Notes for every field of the row go below the row, in row order.
        var notes = row.Select(NoteLabel).OfType<TextBlock>().ToList();
        if (notes.Count > 0)
        {
            var stack = new StackPanel { Spacing = 2, Classes = { "notes" }, Children = { column } };
            stack.Children.AddRange(notes);
            column = stack;
        }
        // An unlabelled caption spans the whole row as plain text, with the row's other fields
        // beside it.
        if (first.Kind == FormFieldKind.Info && first.Label.Length == 0)
        {
            grid.AddFull(column);
            return;
        }
        // A checkbox carries its own text, so it spans the row with no label; an indented one
        // moves 22 in.
        if (first.Kind == FormFieldKind.Check)
        {
            column.VerticalAlignment = VerticalAlignment.Center;
            control.HorizontalAlignment = HorizontalAlignment.Left;
            if (first.Indent) column.Margin = new Thickness(22, 0, 0, 0);
            grid.AddFull(column);
            return;
        }
        // The last argument is true when the widget carries its own label or the row holds more
        // than the widget.
        var label = grid.Add(first.Label, column, null, null, inline || column != control);
        label.Name = name + "Label";
        // Kept so MeasureLabels can widen the label column after opening.
        FieldLabels.Add(label);
        // Shared rows are laid out by SideBySide and need no more.
        if (row.Count > 1) return;
        // With Stretch set, a lone number or choice without its own width fills the row.
        var stretch = Request.Stretch && first.Width <= 0 && first.Kind is FormFieldKind.Number or FormFieldKind.Choice;
        if (stretch)
        {
            control.Width = double.NaN;
            control.MinWidth = 0;
            control.HorizontalAlignment = HorizontalAlignment.Stretch;
            return;
        }
        // A number, choice or button wrapped with its notes stays at its own width on the left
        // instead of stretching.
        var lone = column != control && first.Kind is FormFieldKind.Number or FormFieldKind.Choice or FormFieldKind.Button;
        if (lone) control.HorizontalAlignment = HorizontalAlignment.Left;
    }

    /// <summary>The field's widget, and whether it carries its own label.</summary>
    private (Control Control, bool Inline) LabeledControl(FormField field)
    {
        // Widget names are "JalteTia" plus the key.
        var name = nameof(JalteTia) + field.Key;
        Control control;
        var inline = false;
        switch (field.Kind)
        {
            case FormFieldKind.Number:
            {
                // Default width 110 when the field sets none.
                var number = new NumberField(name, field.Minimum, field.Maximum, field.Step, field.Decimals, field.Unit, field.Width > 0 ? field.Width : 110);
                // The initial value is parsed with the invariant culture; text that does not parse
                // starts at the minimum.
                number.Value = double.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : field.Minimum;
                number.ValueChanged += (_, _) => FieldChanged(field.Key);
                if (Request.Refresh is not null)
                {
                    // With Refresh, each edit typed into the focused box counts at once, before
                    // the number commits.
                    number.Box.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty && number.Box.IsFocused) FieldChanged(field.Key); };
                    // The typed digits count before they are committed, clamped to the field's range.
                    Getters[field.Key] = () => FormField.Num(
                        double.TryParse(number.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var typed)
                            ? Math.Clamp(typed, number.Minimum, number.Maximum)
                            : number.Value);
                }
                else Getters[field.Key] = () => FormField.Num(number.Value);
                // A value that does not parse leaves the number as it is.
                Setters[field.Key] = value => number.Value = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var numberValue) ? numberValue : number.Value;
                control = number;
                break;
            }
            case FormFieldKind.Choice:
            {
                // A private copy, so options inserted here never touch the field's own list.
                var options = field.Options.ToList();
                var items = new ObservableCollection<string>(options.Select(option => option.Label));
                // Width from the field, or estimated from the options; zero or less makes the
                // combo stretch and carry its own label.
                var width = field.Width > 0 ? field.Width : FormWidths.ForOptions(options);
                var combo = new ComboBox
                {
                    Name = name,
                    ItemsSource = items,
                    SelectedIndex = Math.Max(0, FindByKey(options, field.Value)),
                    HorizontalAlignment = width > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch
                };
                if (width > 0) combo.Width = width;
                inline = width <= 0;
                var newOption = field.NewOption;
                // The index of the last real choice. It is -1 when the initial selection is the
                // new-option entry, so the getter then returns an empty string.
                var last = newOption is not null && combo.SelectedIndex >= 0 && combo.SelectedIndex < options.Count
                           && options[combo.SelectedIndex].Key == newOption.Key
                    ? -1
                    : combo.SelectedIndex;
                // True while the code itself changes the selection, so the change handler ignores
                // it.
                var setting = false;

                string? AddTyped(string typed)
                {
                    if (field.NewOption is not { } option) return "add option unknown";
                    // A non-empty problem refuses the typed text and is returned as is.
                    if (option.Problem(typed) is { Length: > 0 } problem) return problem;
                    var created = option.Create(typed);
                    // A created key that already exists is selected rather than inserted twice;
                    // keys compare ignoring case.
                    var at = FindByKey(options, created.Key);
                    if (at < 0)
                    {
                        // A new option goes just before the new-option entry, or first when that
                        // entry is missing, in both the key list and the shown labels.
                        at = Math.Max(0, FindByKey(options, option.Key));
                        options.Insert(at, created);
                        items.Insert(at, created.Label);
                    }
                    // Selected under the guard, then reported once as a change.
                    setting = true;
                    combo.SelectedIndex = at;
                    setting = false;
                    last = at;
                    FieldChanged(field.Key);
                    return null;
                }

                async Task CreateOption(FormNewOption option)
                {
                    // A small form with one name field, prefilled by Suggest and checked by the
                    // same Problem rule, so a refused name cannot be accepted.
                    var dialog = new FormWindow(new FormRequest
                    {
                        Name = Request.Name + "Create",
                        Title = option.Title,
                        HelpCommand = Request.HelpCommand,
                        AcceptLabel = "Speichern",
                        Width = 380,
                        LabelWidth = 90,
                        Fields = [new FormField { Key = "name", Label = option.Label, Value = option.Suggest() }],
                        Validate = values => option.Problem(values.Text("name"))
                    });
                    // The hook decides how the dialog is shown; without it it is shown modally
                    // over this window.
                    var values = NewOptionDialog is { } ask ? await ask(dialog) : await dialog.ShowDialog<FormValues?>(this);
                    // Even a name the dialog accepted is checked again by AddTyped.
                    if (values is null || AddTyped(values.Text("name")) is not null)
                    {
                        // Cancelled, or the name was refused — the selection goes back.
                        setting = true;
                        // Goes back to the last real choice; -1 clears the selection.
                        combo.SelectedIndex = last;
                        setting = false;
                    }
                }

                combo.SelectionChanged += (_, _) =>
                {
                    if (setting) return;
                    var selected = combo.SelectedIndex;
                    // Choosing the new-option entry opens the create dialog and leaves last
                    // unchanged.
                    if (field.NewOption is { } option && selected >= 0 && selected < options.Count
                        && options[selected].Key == option.Key)
                    {
                        // Never opened during building.
                        if (!Building) _ = CreateOption(option);
                        return;
                    }
                    last = selected;
                    FieldChanged(field.Key);
                };
                // An index outside the list gives an empty string.
                Getters[field.Key] = () => last < 0 || last >= options.Count ? string.Empty : options[last].Key;
                Setters[field.Key] = value =>
                {
                    var index = FindByKey(options, value);
                    // An unknown value may name an existing sibling option through Existing; its
                    // key is then looked up instead.
                    if (index < 0 && field.NewOption?.Existing?.Invoke(value) is { } sibling)
                        index = FindByKey(options, sibling);
                    // The new-option entry itself is never selected through the setter.
                    if (index >= 0 && (field.NewOption is null || options[index].Key != field.NewOption.Key))
                    {
                        setting = true;
                        combo.SelectedIndex = index;
                        setting = false;
                        last = index;
                        return;
                    }
                    // A non-blank unknown value is added as a new option when the field allows it;
                    // AddTyped reports that change itself.
                    if (index < 0 && field.NewOption is not null && value.Trim().Length > 0)
                        AddTyped(value);
                };
                if (field.NewOption is not null)
                    AddOptions[field.Key] = AddTyped;
                control = combo;
                break;
            }
            case FormFieldKind.Check:
            {
                var check = new CheckBox
                {
                    Name = name,
                    Content = field.Label,
                    IsChecked = field.Value == "1"
                };
                if (field.Width > 0) check.MinWidth = field.Width;
                check.IsCheckedChanged += (_, _) => FieldChanged(field.Key);
                // An undecided state reads as unchecked.
                Getters[field.Key] = () => FormField.Bool(check.IsChecked ?? false);
                Setters[field.Key] = value => check.IsChecked = value == "1";
                control = check;
                break;
            }
            case FormFieldKind.MultiChoice:
            {
                // The value holds one key per line, matched ignoring case; blank lines are
                // skipped.
                var chosen = field.Value.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var boxes = field.Options.Select(option => new CheckBox
                {
                    Name = name + "_" + CodeKey(option.Key),
                    Content = option.Label,
                    Tag = option.Key,
                    IsChecked = chosen.Contains(option.Key)
                }).ToList();
                var panel = new StackPanel { Name = name, Spacing = 2 };
                EventHandler<RoutedEventArgs> changed = (_, _) => FieldChanged(field.Key);
                foreach (var box in boxes)
                {
                    box.IsCheckedChanged += changed;
                    panel.Children.Add(box);
                }
                // With no options a muted "Keine" is shown in their place.
                if (boxes.Count == 0) panel.Children.Add(new TextBlock { Text = "Keine", Classes = { "muted" } });
                // Checked keys joined by line breaks in option order, using each option's own key.
                // Example: with keys erste and zweite, a value of "ZWEITE\nerste" reads back as
                // "erste\nzweite".
                Getters[field.Key] = () => string.Join('\n', boxes.Where(box => box.IsChecked ?? false).Select(box => (string)box.Tag!));
                Setters[field.Key] = value =>
                {
                    // Replaces the whole selection: each box not named in the value is cleared.
                    var values = value.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    foreach (var box in boxes) box.IsChecked = values.Contains((string)box.Tag!);
                };
                control = panel;
                inline = true;
                break;
            }
            case FormFieldKind.Info:
            {
                // Selectable, so the shown text can be copied; it has no getter, so it never
                // reaches Values.
                var caption = new SelectableTextBlock { Name = name, Text = field.Value, TextWrapping = TextWrapping.Wrap };
                Setters[field.Key] = value => caption.Text = value;
                control = caption;
                if (field.Width > 0) caption.Width = field.Width;
                // A labelled caption carries the notes style and its own label flag.
                if (field.Label.Length != 0) { caption.Classes.Add("notes"); inline = true; }
                break;
            }
            case FormFieldKind.Button:
                // A button registers neither getter nor setter.
                control = ActionButton(field);
                break;
            default:
            {
                // A secret field masks each character; '\0' masks nothing.
                var text = new TextBox { Name = name, Text = field.Value, PasswordChar = field.Secret ? '•' : '\0' };
                if (field.Rows > 1)
                {
                    // Multi-line fields keep a fixed height of 22 per row: 4 rows give 88.
                    text.AcceptsReturn = true; // the line breaks are part of the typed text
                    text.TextWrapping = TextWrapping.Wrap;
                    text.MinHeight = field.Rows * 22;
                    text.MaxHeight = field.Rows * 22;
                }
                if (field.Watermark.Length > 0) text.Watermark = field.Watermark;
                if (field.Width > 0)
                {
                    text.Width = field.Width;
                    text.HorizontalAlignment = HorizontalAlignment.Left;
                }
                // Every text change counts, including one made by a setter; Refreshing decides
                // what it may set off.
                text.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) FieldChanged(field.Key); };
                if (field.EnterNext)
                {
                    EnterNext.Add(text);
                    text.KeyDown += (_, e) =>
                    {
                        // Only plain Enter moves on; with a modifier the key stays unhandled.
                        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
                        {
                            e.Handled = true;
                            FocusNext(text);
                        }
                    };
                }
                Getters[field.Key] = () => text.Text ?? string.Empty;
                Setters[field.Key] = value => text.Text = value;
                control = text;
                // A text field without its own width fills the row and carries its own label flag.
                inline = field.Width <= 0;
                break;
            }
        }
        // Every widget, whatever its kind, is registered for focus and tooltips here.
        Tip(field, control);
        return (control, inline);
    }

    private Button ActionButton(FormField field)
    {
        var button = new Button
        {
            Name = nameof(JalteTia) + field.Key,
            Content = field.Value,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        button.Click += (_, _) =>
        {
            // An inline button reports a change under its key instead of closing, so Refresh and
            // the callbacks react to it.
            if (field.Inline)
            {
                Pressed = true;
                FieldChanged(field.Key);
                return;
            }
            // Any other button finishes the dialog under its action, or under its key when none is
            // set.
            RunAction(field.Action ?? field.Key);
        };
        Tip(field, button);
        return button;
    }

    /// <summary>Registers a field's widget, its tooltip, and its focus as a pointer into the picture.</summary>
    private void Tip(FormField field, Control control)
    {
        if (field.Tip is { } tip) ToolTip.SetTip(control, tip);
        // Keys map to the latest widget registered for them.
        FieldControls[field.Key] = control;
        if (Request.PictureFocus is not null)
            control.GotFocus += (_, _) => { if (Pressed) PointPictureAt(field.Key); };
    }

    /// <summary>Enter moves on to the next enabled, visible text field of the same kind.</summary>
    private void FocusNext(TextBox text)
    {
        // Starts after the given field; a field not in the list gives index -1, the loop starts at
        // 0 and its condition stops it at once. It does not wrap past the last field.
        for (var i = EnterNext.IndexOf(text) + 1; i > 0 && i < EnterNext.Count; i++)
        {
            // Disabled or hidden fields are skipped.
            if (EnterNext[i].IsEffectivelyEnabled && EnterNext[i].IsEffectivelyVisible)
            {
                EnterNext[i].BringIntoView();
                EnterNext[i].Focus();
                return;
            }
        }
    }

    private static int FindByKey(IReadOnlyList<FormOption> options, string value)
    {
        // Keys compare ignoring case, so "Gitter" finds "gitter".
        for (var i = 0; i < options.Count; i++)
            if (string.Equals(options[i].Key, value, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// <summary>A control name from any text: ASCII letters and digits only, accents dropped.</summary>
    private static string CodeKey(string text) =>
        new(text.Normalize(System.Text.NormalizationForm.FormD).Where(char.IsAsciiLetterOrDigit).ToArray());

    /// <summary>
    /// Two tabs, a sectioned second tab, and a number enabled only while the checkbox is 1.
    /// </summary>
    private static FormRequest Sample() => new()
    {
        Name = "FormSample",
        Title = "Beispiel",
        Tabs = [new FormOption("allgemein", "Allgemein"), new FormOption("erweitert", "Erweitert")],
        Fields =
        [
            new FormField { Key = "name", Label = "Name", Value = "Beispiel", Tab = "allgemein" },
            new FormField { Key = "hinweis", Label = "Hinweis", Kind = FormFieldKind.Info, Value = "Ein Beispielformular.", Tab = "allgemein" },
            new FormField { Key = "filter", Label = "Filter", Kind = FormFieldKind.Check, Value = "0", Tab = "erweitert", Section = "Erweitert" },
            new FormField { Key = "winkel", Label = "Winkel", Kind = FormFieldKind.Number, Value = "1", Unit = "°", Minimum = 0.01, Maximum = 1000, Tab = "erweitert", Section = "Erweitert", EnabledBy = "filter=1" },
            new FormField { Key = "art", Label = "Art", Kind = FormFieldKind.Choice, Value = "gitter", Options = [new FormOption("gitter", "Gitter"), new FormOption("biegung", "Biegung")], Tab = "erweitert", Section = "Erweitert" },
            new FormField { Key = "aufgaben", Label = "Aufgaben", Kind = FormFieldKind.MultiChoice, Value = "erste", Options = [new FormOption("erste", "Erste"), new FormOption("zweite", "Zweite")], Tab = "allgemein" }
        ]
    };

    private void OkClicked(object? sender, RoutedEventArgs e) => Accept();

    private void CancelClicked(object? sender, RoutedEventArgs e) => Cancel();

    /// <summary>Reports field changes at most every PreviewDelay.</summary>
    private void PreviewDue(object? sender, EventArgs e)
    {
        // Stopped so it fires once per burst; the next field change starts it again.
        PreviewTimer.Stop();
        _ = PreviewAsync();
    }

    /// <summary>Hosts the picture without letting its pixel size grow the layout.</summary>
    private sealed class PictureHost : Decorator
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            // The child is measured at 1 by 1 and zero is reported, so the bitmap's pixel size
            // never grows the border; its Width and MinHeight give the size.
            Child?.Measure(new Size(1, 1));
            return default;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The child fills whatever room the border gives.
            Child?.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }
}
