/*
 * Runs the window's own title bar when the options turn off the system one. WireTitleBar
 * subscribes to the active state, window state and off-screen margin, hooks the search box and
 * pointer presses, and then applies the mode, title text and layout in that order. TitleBarHitTest
 * sorts a point into nowhere, client, a resize edge or corner, the maximize button or caption.
 * Pointer presses use it to drag or maximize only when no Win32TitleBar has been created.
 * UsesCustomTitleBar drives the chrome hints, the caption buttons and the maximized padding, and
 * the quick-access bar is rebuilt from its items minus the hidden keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using JalteTia.App.Services;

namespace JalteTia.App;

// Custom title bar: caption dragging, resize-border hit testing, the window buttons and
// the quick-access toolbar.
public partial class MainWindow
{
    /// <summary>
    /// Width of the resize band measured inward from each window edge. At zero no point passes the
    /// bounds check and lands in the band, so edge resizing turns off.
    /// </summary>
    internal double TitleResizeBand { get; set; }

    public bool UsesCustomTitleBar => !_options.SystemTitleBar;

    private void WireTitleBar()
    {
        // These observables report the current value when subscribed, so the handlers also run
        // once during wiring. The search key handler uses tunnelling so it sees keys before the
        // TextBox does.
        this.GetObservable(IsActiveProperty).Subscribe(new ActionObserver<bool>(OnActiveChanged));
        this.GetObservable(WindowStateProperty).Subscribe(new ActionObserver<WindowState>(OnWindowStateChanged));
        this.GetObservable(OffScreenMarginProperty).Subscribe(new ActionObserver<Thickness>(OnMarginChanged));
        titleSearchBox.TextChanged += OnTitleSearchTextChanged;
        titleSearchBox.AddHandler<KeyEventArgs>(KeyDownEvent, OnTitleSearchKeyDown, RoutingStrategies.Tunnel);
        titleSearchBox.GotFocus += OnTitleSearchGotFocus;
        titleBar.PointerPressed += OnTitleBarPointerPressed;
        Opened += OnWindowOpened;
        SetUpTitleBarCommands();
        ApplyTitleBarMode();
        UpdateTitleText();
        UpdateTitleBarLayout();
    }

    private void ApplyTitleBarMode()
    {
        // Returns early when titleBar has not been assigned yet, so mode changes are safe to call
        // at any point.
        if (titleBar is null)
        {
            return;
        }

        var custom = UsesCustomTitleBar;
        ExtendClientAreaToDecorationsHint = custom;
        ExtendClientAreaChromeHints = custom ? ExtendClientAreaChromeHints.NoChrome : ExtendClientAreaChromeHints.PreferSystemChrome;
        // A hint of -1 hands the title bar height back to the platform when the system chrome is
        // used.
        ExtendClientAreaTitleBarHeightHint = custom ? TitleBarHeight : -1;
        captionButtons.IsVisible = custom;
        titleBarDivider.IsVisible = custom;
        titleBar.Classes.Set("", custom);
        UpdateMaximizedPadding();
    }

    /// <summary>
    /// Falls back to 34 when the theme resource is missing or is not a double.
    /// </summary>
    private double TitleBarHeight =>
        this.TryFindResource("", ActualThemeVariant, out var value) && value is double height ? height : 34;

    private void EnsureWin32TitleBar()
    {
        // Created at most once, only on Windows and only for a matching native handle type;
        // otherwise the field stays null and Avalonia handles title bar input.
        if (win32TitleBar == null && OperatingSystem.IsWindows())
        {
            var handle = TryGetPlatformHandle();
            if (handle != null && handle.HandleDescriptor == "")
            {
                win32TitleBar = new Win32TitleBar(this);
            }
        }
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Skipped when a Win32TitleBar exists, in system title bar mode, for any button other than
        // the left one, or when the press is not on caption area.
        if (win32TitleBar != null || !UsesCustomTitleBar
            || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || TitleBarHitTest(e.GetPosition(this)) != TitleBarHit.Caption)
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            ToggleMaximized();
        }
        else
        {
            BeginMoveDrag(e);
        }
        // Marking the press handled stops it from reaching controls further along the route.
        e.Handled = true;
    }

    /// <summary>
    /// The order of checks matters. Resize edges are tested before the title bar so the top band
    /// resizes instead of dragging. The maximize button is tested before the control walk, which
    /// would otherwise report it as Client because it is a Button.
    /// </summary>
    public TitleBarHit TitleBarHitTest(Point p)
    {
        if (p.X < 0 || p.Y < 0 || p.X >= Bounds.Width || p.Y >= Bounds.Height)
        {
            return TitleBarHit.Nowhere;
        }
        if (!UsesCustomTitleBar || !titleBar.IsVisible)
        {
            return TitleBarHit.Client;
        }
        if (WindowState == WindowState.Normal && CanResize && HitTestResizeBorder(p) is { } edge)
        {
            return edge;
        }
        if (!IsPointOver(titleBar, p))
        {
            return TitleBarHit.Client;
        }
        if (IsPointOver(maximizeButton, p))
        {
            return TitleBarHit.MaxButton;
        }

        // Interactive controls inside the bar keep their clicks.
        for (var visual = this.InputHitTest(p) as Visual; visual != null && visual != titleBar; visual = visual.GetVisualParent())
        {
            if (visual is Avalonia.Controls.Button or TextBox or ComboBox or Avalonia.Controls.MenuItem)
            {
                return TitleBarHit.Client;
            }
        }
        return TitleBarHit.Caption;
    }

    /// <summary>
    /// Top and bottom bands win over left and right. Corners reach resizeCornerSize along each
    /// edge, so with a band of 4 and a corner size of 16, a point at (10, 2) is TopLeft and a point
    /// at (400, 2) is Top.
    /// </summary>
    private TitleBarHit? HitTestResizeBorder(Point p)
    {
        double width = Bounds.Width;
        double height = Bounds.Height;
        var band = TitleResizeBand;
        bool left = p.X < band;
        bool right = p.X >= width - band;
        bool top = p.Y < band;
        bool bottom = p.Y >= height - band;

        if (top | bottom)
        {
            bool nearLeft = p.X < resizeCornerSize;
            bool nearRight = p.X >= width - resizeCornerSize;
            if (top)
            {
                return nearLeft ? TitleBarHit.TopLeft : nearRight ? TitleBarHit.TopRight : TitleBarHit.Top;
            }
            return nearLeft ? TitleBarHit.BottomLeft : nearRight ? TitleBarHit.BottomRight : TitleBarHit.Bottom;
        }
        if (left | right)
        {
            bool nearTop = p.Y < resizeCornerSize;
            bool nearBottom = p.Y >= height - resizeCornerSize;
            if (left)
            {
                return nearTop ? TitleBarHit.TopLeft : nearBottom ? TitleBarHit.BottomLeft : TitleBarHit.Left;
            }
            return nearTop ? TitleBarHit.TopRight : nearBottom ? TitleBarHit.BottomRight : TitleBarHit.Right;
        }
        return null;
    }

    private bool IsPointOver(Visual visual, Point p)
    {
        // Only the visual's origin is mapped into window coordinates and its unscaled size is
        // used; hidden visuals, or visuals that cannot be mapped, never match.
        if (visual.IsEffectivelyVisible && visual.TranslatePoint(default, this) is { } origin)
        {
            return new Rect(origin, visual.Bounds.Size).Contains(p);
        }
        return false;
    }

    private void UpdateTitleText()
    {
        if (titleText is null)
        {
            return;
        }

        // The title is empty with no drawing open; otherwise the drawing name gets a suffix while
        // the document is modified.
        titleText.Text = _activeDrawing == null
            ? string.Empty
            : string.Concat(DrawingName, _document?.IsModified ?? false ? "" : string.Empty);
        // The tab button also stays disabled while the start page is showing.
        titleTabButton.IsEnabled = _activeDrawing != null && !StartPage.IsVisible;
        titleCloseButton.IsEnabled = _activeDrawing != null;
        UpdateTitleTabs();
    }

    internal void OnActiveChanged(bool active)
    {
        titleBar.Classes.Set("", !active);
    }

    private void UpdateMaximizeButton()
    {
        var maximized = WindowState == WindowState.Maximized;
        maximizeIcon.IsVisible = !maximized;
        restoreIcon.IsVisible = maximized;
        ToolTip.SetTip(maximizeButton, maximized ? "" : "");
        UpdateMaximizedPadding();
    }

    private void UpdateMaximizedPadding()
    {
        // When the window is maximized in custom mode, padding equal to the off-screen margin
        // keeps content inside the visible screen area. In every other case padding is reset to
        // zero.
        Padding = UsesCustomTitleBar && WindowState == WindowState.Maximized ? OffScreenMargin : default;
    }

    internal void ToggleMaximized()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    internal void SetMaximizeButtonHover(bool hover)
    {
        maximizeButton.Classes.Set("", hover);
    }

    internal void SetMaximizeButtonPressed(bool pressed)
    {
        maximizeButton.Classes.Set("", pressed);
    }

    private void OnMinimizeClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnMaximizeClick(object? sender, RoutedEventArgs e)
    {
        ToggleMaximized();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnAppMenuClick(object? sender, RoutedEventArgs e)
    {
        // A new menu is built on every click, so its items come from BuildAppMenuItems at the time
        // of the click.
        var menu = new ContextMenu { Name = "" };
        foreach (var item in BuildAppMenuItems())
        {
            menu.Items.Add(item);
        }
        menu.Open(appMenuButton);
    }

    private void OnHomeClick(object? sender, RoutedEventArgs e)
    {
        // The title is refreshed after the start page opens because the tab button's enabled state
        // depends on whether the start page is showing.
        ShowStartPage(true);
        UpdateTitleText();
    }

    private void OnTitleCommandClick(object? sender, RoutedEventArgs e)
    {
        RunCommandLine("");
    }

    private void SetTitleSearchVisible(bool visible)
    {
        titleSearchHost.IsVisible = visible;
        titleSearchSeparator.IsVisible = visible;
    }

    private void RebuildQuickAccessBar()
    {
        quickAccessPanel.Children.Clear();
        // Hidden keys are compared without regard to case.
        var hidden = new HashSet<string>(_options.QuickAccessHidden, StringComparer.OrdinalIgnoreCase);
        foreach (var item in QuickAccessItems.Where(i => !hidden.Contains(i.Key)))
        {
            quickAccessPanel.Children.Add(Button(new Tool(item.Icon, item.Command, item.Tip), "", false, false));
            var key = item.Key;
            // Two specific keys also get a history drop-down right after their button, and the
            // flag is true only for the second key.
            if (key == cpk.iqh.aTZ() || key == cpk.iqh.atA())
            {
                quickAccessPanel.Children.Add(HistoryDropDown(item.Key == cpk.iqh.atA()));
            }
        }

        // The customize button and its separator are shown unless their own key is in the hidden
        // set.
        var showCustomize = !hidden.Contains("");
        quickAccessCustomizeButton.IsVisible = showCustomize;
        quickAccessSeparator.IsVisible = showCustomize;
    }
}
