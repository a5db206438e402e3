/*
 * Builds a modal picker for a UTM zone and hemisphere and closes with the chosen answer as its
 * result. The list items are built from the Zones table, and the list's selected index is mapped
 * back through that same table to give Zone. Zone and South combine into Answer. Accept and Cancel
 * close the window: the OK button or a double-tap calls Accept, which closes with Answer, while
 * Cancel closes with an empty string. An optional reason shows a notice naming a preset zone and
 * hemisphere.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The SIGEF UTM zone picker: a zone and a hemisphere, resolved to the zone text
/// through <see cref="Answer"/>.
/// </summary>
public sealed class SigefZoneWindow : UmbrellaWindow
{
    /// <summary>
    /// List indexes map one-to-one to this table, so the labels, Zone and the preset lookups all
    /// rely on its order.
    /// </summary>
    public static readonly IReadOnlyList<int> Zones = [18, 19, 20, 21, 22, 23, 24, 25];

    private readonly ListBox _zones;
    private readonly RadioButton _north;
    private readonly RadioButton _south;
    private readonly Button _ok;

    /// <summary>
    /// Opens with no preset zone, the south option checked and the notice hidden.
    /// </summary>
    public SigefZoneWindow() : this(null, null, null)
    {
    }

    public SigefZoneWindow(int? zone, bool? south, string? reason)
    {
        _zones = new()
        {
            Name = cpk.iqh.CRA(),
            SelectionMode = SelectionMode.Single,
        };
        _south = new RadioButton
        {
            Name = cpk.iqh.CRa(),
            Content = cpk.iqh.CRB(),
            GroupName = cpk.iqh.CRb(),
            IsChecked = true,
        };
        _north = new RadioButton
        {
            Name = cpk.iqh.CRC(),
            Content = cpk.iqh.aMh(),
            GroupName = cpk.iqh.CRb(),
            Margin = new Thickness(16, 0, 0, 0),
        };
        _ok = new Button
        {
            Name = cpk.iqh.afo(),
            Content = cpk.iqh.nz(),
            MinWidth = 80,
            IsDefault = true,
        };
        Name = cpk.iqh.CRc();
        Title = cpk.iqh.CRD();
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Each label includes the zone's central meridian, 6 × zone − 183, written with a
        // typographic minus. For example, zone 18 gives 108 − 183 = −75 and zone 23 gives −45.
        _zones.ItemsSource = Zones.Select(d => cpk.iqh.cEc() + d
            + cpk.iqh.cNH() + ((d * 6) - 183).ToString(CultureInfo.InvariantCulture)
            .Replace('-', '−') + cpk.iqh.bEL()).ToList();
        // A zone not in the table gets IndexOf −1, which leaves nothing selected.
        _zones.SelectedIndex = zone is int d ? Zones.ToList().IndexOf(d) : -1;
        _zones.SelectionChanged += (_, _) => _ok.IsEnabled = _zones.SelectedIndex >= 0;
        _zones.DoubleTapped += (_, _) => Accept();
        (south == false ? _north : _south).IsChecked = true;
        // The handler is attached after SelectedIndex was set, so the OK button's first state is
        // set here. It stays disabled until a zone is picked.
        _ok.IsEnabled = _zones.SelectedIndex >= 0;

        var heading = new TextBlock
        {
            Name = cpk.iqh.CRd(),
            Text = cpk.iqh.CRE(),
            FontWeight = FontWeight.SemiBold,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        // The font size follows a resource through a binding, so it updates if that resource
        // changes.
        heading.Bind(TextBlock.FontSizeProperty, heading.GetResourceObservable(cpk.iqh.Bxf()));
        var lead = new TextBlock
        {
            Text = cpk.iqh.CRe(),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        // The notice is visible whenever a reason is given. Its text is filled only when a zone
        // was also supplied.
        var notice = new TextBlock
        {
            Name = cpk.iqh.CRF(),
            Classes = { cpk.iqh.Qq() },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            IsVisible = reason is not null,
            Text = zone is int h
                ? $"{cpk.iqh.CRf()}{reason}{cpk.iqh.CRG()}{h}{cpk.iqh.BM()}{(south == false ? cpk.iqh.aMh() : cpk.iqh.CRB())}{cpk.iqh.eR()}"
                : string.Empty,
        };
        var cancel = new Button
        {
            Name = cpk.iqh.afP(),
            Content = cpk.iqh.qM(),
            MinWidth = 80,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0),
        };
        _ok.Click += (_, _) => Accept();
        // An empty result matches Answer when no zone is chosen, so callers can treat both cases
        // the same way.
        cancel.Click += (_, _) => Close(string.Empty);
        var hemisphere = new StackPanel { Orientation = Orientation.Horizontal };
        hemisphere.Children.Add(new TextBlock
        {
            Text = cpk.iqh.CRg(),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        });
        hemisphere.Children.Add(_south);
        hemisphere.Children.Add(_north);

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                heading,
                lead,
                notice,
                _zones,
                hemisphere,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 6, 0, 0),
                    Children = { _ok, cancel },
                },
            },
        };
    }

    /// <summary>The picked UTM zone; null until one is selected.</summary>
    public int? Zone
    {
        // Translates the selected index back to the zone number through Zones.
        get => _zones.SelectedIndex < 0 ? null : Zones[_zones.SelectedIndex];
        set => _zones.SelectedIndex = value is int d ? Zones.ToList().IndexOf(d) : -1;
    }

    public bool South
    {
        get => _south.IsChecked == true;
        // Checking one button in the shared group unchecks the other, so false selects north.
        set => (value ? _south : _north).IsChecked = true;
    }

    /// <summary>The zone number followed by the hemisphere suffix; empty until a zone
    /// is selected.</summary>
    public string Answer => Zone is int z ? z.ToString(CultureInfo.InvariantCulture) + (South ? cpk.iqh.FU() : cpk.iqh.Fv()) : string.Empty;

    /// <summary>
    /// OK and double-tap both end here. Without a selected zone nothing happens and the window
    /// stays open.
    /// </summary>
    public void Accept()
    {
        if (Zone is not null)
        {
            Close(Answer);
        }
    }
}
