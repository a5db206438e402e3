/*
 * Edits a NavigationCompassSettings value in a fixed-width modal dialog. The constructor copies
 * the incoming settings into check boxes, two combo boxes that index into Locations and Sizes, and
 * an opacity slider, clamping the indexes and opacity into range first. Reset pushes the built-in
 * default settings back into the controls through ApplyValues. OK closes the window with a fresh
 * value read back by Build, and Cancel closes it with null. A property-change handler keeps the
 * percentage label in step with the slider, so any code that moves the slider also refreshes the
 * label.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>Configures the viewport navigation compass: visibility, corner and size.</summary>
public sealed class NavigationCompassSettingsWindow : UmbrellaWindow
{
    /// <summary>
    /// The settings store positions in these arrays, not their text, so the order of the entries is
    /// what the stored Location and Size numbers mean.
    /// </summary>
    public static readonly string[] Locations = { cpk.iqh.bze(), cpk.iqh.bzF(), cpk.iqh.bzf(), cpk.iqh.bzG() };
    public static readonly string[] Sizes = { cpk.iqh.bzg(), cpk.iqh.cq(), cpk.iqh.bzH(), cpk.iqh.aAT(), cpk.iqh.bzh() };

    private readonly CheckBox display = new() { Name = cpk.iqh.bZV(), Content = cpk.iqh.bZv() };
    private readonly ComboBox location = new() { Name = cpk.iqh.bZW(), MinWidth = 160, ItemsSource = Locations };
    private readonly ComboBox size = new() { Name = cpk.iqh.bZw(), MinWidth = 160, ItemsSource = Sizes };
    /// <summary>
    /// Opacity is a whole percentage from 0 to 100, and the slider snaps to steps of 5.
    /// </summary>
    private readonly Slider opacity = new() { Name = cpk.iqh.bZX(), Minimum = 0, Maximum = 100, Width = 160, TickFrequency = 5, IsSnapToTickEnabled = true };
    private readonly TextBlock opacityValue = new() { VerticalAlignment = VerticalAlignment.Center, MinWidth = 36 };
    private readonly CheckBox compass = new() { Name = cpk.iqh.bZx(), Content = cpk.iqh.bZY() };
    private readonly CheckBox snapDrag = new() { Name = cpk.iqh.bZy(), Content = cpk.iqh.bZZ() };
    private readonly CheckBox zoomExtents = new() { Name = cpk.iqh.bZz(), Content = cpk.iqh.bzA() };
    private readonly CheckBox followUcs = new() { Name = cpk.iqh.bKZ(), Content = cpk.iqh.bza() };

    /// <summary>
    /// The defaults here match the ones the Reset button applies.
    /// </summary>
    public NavigationCompassSettingsWindow()
        : this(new NavigationCompassSettings(true, 0, 4, 50, true, true, false, true))
    {
    }

    public NavigationCompassSettingsWindow(NavigationCompassSettings s)
    {
        Name = cpk.iqh.bzB();
        Title = cpk.iqh.bzb();
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        display.IsChecked = s.Display;
        // Out-of-range stored indexes are pulled to the nearest end. For example, a Size of 9
        // selects index 4, the last of the five sizes, and a Location of -2 selects index 0.
        location.SelectedIndex = Math.Clamp(s.Location, 0, Locations.Length - 1);
        size.SelectedIndex = Math.Clamp(s.Size, 0, Sizes.Length - 1);
        opacity.Value = Math.Clamp(s.Opacity, 0, 100);
        // The label shows the slider value truncated to an integer. It is set once here because
        // the handler below only fires on later changes.
        opacityValue.Text = $"{(int)opacity.Value}{cpk.iqh.Pl()}";
        opacity.PropertyChanged += (_, e) =>
        {
            if (e.Property == Slider.ValueProperty)
            {
                opacityValue.Text = $"{(int)opacity.Value}{cpk.iqh.Pl()}";
            }
        };
        compass.IsChecked = s.Compass;
        snapDrag.IsChecked = s.SnapDrag;
        zoomExtents.IsChecked = s.ZoomExtents;
        followUcs.IsChecked = s.FollowUcs;

        var reset = new Button { Name = cpk.iqh.bzC(), Content = cpk.iqh.pS() };
        // Reset only changes the controls; nothing is returned until OK is pressed.
        reset.Click += (_, _) => ApplyValues(new NavigationCompassSettings(true, 0, 4, 50, true, true, false, true));
        var ok = new Button { Name = cpk.iqh.afo(), Content = cpk.iqh.nz(), MinWidth = 80, IsDefault = true };
        // The built settings become the dialog result; a null result from Cancel or Escape means
        // no change.
        ok.Click += (_, _) => Close(Build());
        var cancel = new Button { Name = cpk.iqh.afP(), Content = cpk.iqh.qM(), MinWidth = 80, IsCancel = true, Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        cancel.Click += (_, _) => Close(null);
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 6,
            Children =
            {
                display,
                PageSetupWindow.Heading(cpk.iqh.brB()),
                PageSetupWindow.Row(cpk.iqh.bzc(), location),
                PageSetupWindow.Row(cpk.iqh.bzD(), size),
                PageSetupWindow.Row(cpk.iqh.bzd(), opacity, opacityValue),
                PageSetupWindow.Row(string.Empty, compass),
                PageSetupWindow.Heading(cpk.iqh.bzE()),
                PageSetupWindow.Row(string.Empty, snapDrag),
                PageSetupWindow.Row(string.Empty, zoomExtents),
                PageSetupWindow.Row(string.Empty, followUcs),
                new DockPanel
                {
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children =
                    {
                        reset,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { ok, cancel }
                        }
                    }
                }
            }
        };
    }

    private void ApplyValues(NavigationCompassSettings d)
    {
        display.IsChecked = d.Display;
        // Unlike the constructor, no clamping happens here, so callers pass indexes within the
        // arrays. The opacity label refreshes itself through the slider's ValueProperty handler.
        location.SelectedIndex = d.Location;
        size.SelectedIndex = d.Size;
        opacity.Value = d.Opacity;
        compass.IsChecked = d.Compass;
        snapDrag.IsChecked = d.SnapDrag;
        zoomExtents.IsChecked = d.ZoomExtents;
        followUcs.IsChecked = d.FollowUcs;
    }

    /// <summary>
    /// A SelectedIndex of -1 (no selection) maps to 0. A null IsChecked counts as false. The slider
    /// value is rounded to the nearest integer, for example 49.6 gives 50.
    /// </summary>
    public NavigationCompassSettings Build() => new(
        display.IsChecked == true,
        Math.Max(location.SelectedIndex, 0),
        Math.Max(size.SelectedIndex, 0),
        (int)Math.Round(opacity.Value),
        compass.IsChecked == true,
        snapDrag.IsChecked == true,
        zoomExtents.IsChecked == true,
        followUcs.IsChecked == true);
}
