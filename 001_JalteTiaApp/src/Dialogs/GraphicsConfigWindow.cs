/*
 * A modal dialog edits a GraphicsConfigState. The constructor copies each field of the given state
 * into a control and builds the layout, and Accept reads the controls back into a copy of that
 * state. The GPU combo box shows display text, while the parallel _adapterIds list holds the id at
 * the same index, so a selected index maps straight to an id. Accept checks the duration box first
 * and keeps the dialog open with an error on bad input. On success it stores Result and closes
 * with it; Cancel closes with null and leaves Result unset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Controls.Scene;

namespace JalteTia.App.Dialogs;

public sealed class GraphicsConfigWindow : UmbrellaWindow
{
    /// <summary>
    /// Accept starts from this state and changes only the edited fields, so the rest carries over,
    /// such as the adapter list and the other VtEnable bits.
    /// </summary>
    private readonly GraphicsConfigState _initial;

    private readonly ComboBox _renderer = new()
    {
        Name = cpk.iqh.btg(),
        MinWidth = 220,
    };

    private readonly ComboBox _gpu = new()
    {
        Name = cpk.iqh.btH(),
        MinWidth = 300,
    };

    private readonly CheckBox _lowLatency = new()
    {
        Name = cpk.iqh.bth(),
        Content = cpk.iqh.btI(),
    };

    /// <summary>
    /// Holds the id for each GPU combo entry at the same index. It must be appended in step with
    /// the display list, or a selection maps to the wrong id.
    /// </summary>
    private readonly List<string> _adapterIds = new();

    private readonly CheckBox _smoothing = new()
    {
        Name = cpk.iqh.bti(),
        Content = cpk.iqh.btJ(),
    };

    private readonly CheckBox _wheel = new()
    {
        Name = cpk.iqh.btj(),
        Content = cpk.iqh.btK(),
    };

    private readonly CheckBox _vtEnable = new()
    {
        Name = cpk.iqh.btk(),
        Content = cpk.iqh.btL(),
    };

    private readonly TextBox _vtDuration = new()
    {
        Name = cpk.iqh.btl(),
        Width = 80,
    };

    private readonly TextBlock _error = new()
    {
        Name = cpk.iqh.btM(),
        Foreground = Brushes.OrangeRed,
        IsVisible = false,
    };

    private GraphicsConfigState _result;

    /// <summary>
    /// Opens with fixed starting values when no state is supplied.
    /// </summary>
    public GraphicsConfigWindow()
        : this(new GraphicsConfigState(RendererPreference.Auto, false, false, 3, 750, cpk.iqh.btG(), cpk.iqh.Md(), null))
    {
    }

    /// <summary>Edits the graphics settings held in <paramref name="state"/>.</summary>
    public GraphicsConfigWindow(GraphicsConfigState state)
    {
        _initial = state;
        Title = cpk.iqh.BMm();
        HelpCommand = cpk.iqh.btm();
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The enum value is used directly as the item index, so the item order must follow the
        // RendererPreference order.
        _renderer.ItemsSource = new[] { cpk.iqh.btN(), cpk.iqh.btn(), cpk.iqh.btO() };
        _renderer.SelectedIndex = (int)state.Renderer;
        _smoothing.IsChecked = state.LineSmoothing;
        _wheel.IsChecked = state.SmoothWheel;
        _lowLatency.IsChecked = state.LowLatency;

        // The saved adapter is always listed, even if it is not installed.
        var adapterList = new List<string> { cpk.iqh.bto(), cpk.iqh.btP(), cpk.iqh.btp() };
        // These three fixed ids line up by position with the three fixed display entries added
        // just above.
        _adapterIds.AddRange(_gpuIds);
        // Distinct drops only exact duplicates. Each listed adapter serves as both its own display
        // text and its id.
        foreach (var adapter in state.Adapters.Distinct())
        {
            adapterList.Add(adapter);
            _adapterIds.Add(adapter);
        }

        // The check ignores case, so a saved id that differs only in case from a listed one reuses
        // that entry instead of adding another.
        if (!_adapterIds.Contains(state.Gpu, StringComparer.OrdinalIgnoreCase))
        {
            adapterList.Add(state.Gpu);
            _adapterIds.Add(state.Gpu);
        }

        _gpu.ItemsSource = adapterList;
        // FindIndex returns the first match that ignores case. After the block above, a match
        // always exists.
        _gpu.SelectedIndex = _adapterIds.FindIndex(id => string.Equals(id, state.Gpu, StringComparison.OrdinalIgnoreCase));

        var chosenTooltip = new TextBlock
        {
            Name = cpk.iqh.btQ(),
            Text = cpk.iqh.btq() + (state.ChosenAdapter ?? cpk.iqh.Bhw()) + cpk.iqh.btR(),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
        };

        // Only bit 0 of VtEnable drives the checkbox; Accept carries the other bits over
        // unchanged.
        _vtEnable.IsChecked = (state.VtEnable & 1) != 0;
        _vtDuration.Text = state.VtDuration.ToString(CultureInfo.InvariantCulture);

        // With a non-empty Device, the renderer name and device are joined by a separator string;
        // otherwise only the renderer name is shown.
        var active = state.Device.Length > 0 ? $"{state.ActiveRenderer}{cpk.iqh.aAf()}{state.Device}" : state.ActiveRenderer;
        var activeText = new TextBlock
        {
            Name = cpk.iqh.btr(),
            Text = cpk.iqh.btS() + active,
            TextWrapping = TextWrapping.Wrap,
        };

        // Shown only when a reason is given.
        var unavailableText = new TextBlock
        {
            Name = cpk.iqh.bts(),
            Text = state.GpuUnavailableReason is { } unavailable ? cpk.iqh.btT() + unavailable : cpk.iqh.Md(),
            IsVisible = state.GpuUnavailableReason is not null,
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
        };

        var ok = new Button
        {
            Name = cpk.iqh.afo(),
            Content = cpk.iqh.nz(),
            MinWidth = 80,
            IsDefault = true,
        };

        var cancel = new Button
        {
            Name = cpk.iqh.afP(),
            Content = cpk.iqh.qM(),
            MinWidth = 80,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
        };

        // Accept may keep the window open. Cancel closes with null as the dialog result.
        ok.Click += (_, _) => Accept();
        cancel.Click += (_, _) => Close(null);

        var stack = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = cpk.iqh.btt(), FontWeight = FontWeight.SemiBold },
                _renderer,
                activeText,
                unavailableText,
                new TextBlock { Text = cpk.iqh.btU(), FontWeight = FontWeight.SemiBold },
                _gpu,
                _lowLatency,
                chosenTooltip,
                new Separator { Margin = new Thickness() },
                new TextBlock { Text = cpk.iqh.btu(), FontWeight = FontWeight.SemiBold },
                _smoothing,
                _wheel,
                _vtEnable,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = cpk.iqh.btV(), VerticalAlignment = VerticalAlignment.Center },
                        _vtDuration,
                    },
                },
                _error,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ok, cancel },
                },
            },
        };

        Content = stack;
    }

    /// <summary>The edited graphics state, set when the dialog is accepted.</summary>
    public GraphicsConfigState Result
    {
        get => _result;
        private set => _result = value;
    }

    private void Accept()
    {
        // Accepts whole numbers from 0 to 5000 inclusive, parsed with the invariant culture. For
        // example, "750" passes, while "5001", "-1" or "7.5" show the error and keep the dialog
        // open.
        if (!int.TryParse(_vtDuration.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var vtDuration)
            || vtDuration is < 0 or > 5000)
        {
            _error.Text = cpk.iqh.btv();
            _error.IsVisible = true;
            return;
        }

        // Clears bit 0 of the initial value and sets it from the checkbox. Initial 6 with the box
        // checked gives 7; initial 7 unchecked gives 6.
        var vtEnable = (_initial.VtEnable & ~1) | (_vtEnable.IsChecked.GetValueOrDefault() ? 1 : 0);
        // An empty renderer selection (-1) falls back to index 0, and an empty GPU selection keeps
        // the initial GPU id.
        Result = _initial with
        {
            Renderer = (RendererPreference)Math.Max(0, _renderer.SelectedIndex),
            LineSmoothing = _smoothing.IsChecked.GetValueOrDefault(),
            SmoothWheel = _wheel.IsChecked.GetValueOrDefault(),
            VtEnable = vtEnable,
            VtDuration = vtDuration,
            LowLatency = _lowLatency.IsChecked.GetValueOrDefault(),
            Gpu = _gpu.SelectedIndex >= 0 ? _adapterIds[_gpu.SelectedIndex] : _initial.Gpu,
        };
        // The accepted state becomes the dialog result.
        Close(Result);
    }

    /// <summary>
    /// Being static, it is filled before any constructor reads it, even though it is declared last.
    /// </summary>
    private static readonly string[] _gpuIds = { cpk.iqh.Nj(), cpk.iqh.NK(), cpk.iqh.bq() };
}
