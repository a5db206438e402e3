/*
 * Builds a horizontal row of icon toggle buttons, one per key, and keeps them in Dict for lookup
 * by key. Each button's checked change goes to OnTogle, which in single-choice mode unchecks the
 * other buttons and then raises Changed. SetSelected and OnTogle share the _suppress flag, so
 * checks they set themselves neither re-enter OnTogle nor raise Changed.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace JalteTia.App.Controls;

/// <summary>
/// Row of pictogram toggle buttons with tooltips
/// </summary>
public sealed partial class PictogramChoice : StackPanel 
{
    private readonly bool _multiple;
    private bool _suppress;
    public PictogramChoice(
        string name, 
        bool multiple, 
        params (string Key, string Pictogram, string Tooltip)[] items)
    {
        Dict = new(StringComparer.Ordinal);
        Name = name;
        _multiple = multiple;
        Orientation = Orientation.Horizontal;
        Spacing = 2;
        foreach ((var key, var pictogram, var tooltip) in items)
        {
            var b = new ToggleButton
            {
                Name = name + EditorConstants.PosOfName + key,
                Classes = { EditorConstants.PickLocationWidget },
                Content = new Icon { Kind = pictogram },
                Width = 24,
                MinHeight = 20,
                Padding = new(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(b, tooltip);
            b.IsCheckedChanged += (_, _) => OnTogle(key);
            // A repeated key leaves the later button in Dict, while both buttons stay in the row.
            Dict[key] = b;  // Use indexer to avoid duplicate key errors
            Children.Add(b);
        }
    }

    public event EventHandler Changed;

    public IReadOnlyList<string> Selected
    {
        get
        {
            var list = new List<string>();
            list.AddRange(Dict
                .Where(b => b.Value.IsChecked.GetValueOrDefault())
                .Select(b => b.Key));
            return new ReadOnlyCollection<string>(list);
        }
    }

    /// <summary>
    /// Sets the state without raising Changed. Keys not found in Dict are ignored, and every button
    /// whose key is absent from keys is unchecked.
    /// </summary>
    public void SetSelected(IEnumerable<string> keys)
    {
        _suppress = true;
        var selected = keys.ToHashSet(StringComparer.Ordinal);
        foreach ((var key, var b) in Dict)
        { 
            b.IsChecked = selected.Contains(key);
        }
        _suppress = false;
    }

    public void Click(string key)
    {
        // In multiple mode this toggles the button. In single mode it always checks, so clicking
        // an already checked button keeps it checked.
        Dict[key].IsChecked = !((Dict[key].IsChecked ?? false) && _multiple);
    }

    private void OnTogle(string selectedKey)
    {
        if (_suppress) return;
        if (_multiple == false)
        {
            _suppress = true;
            foreach ((var key, var b) in Dict)
            {
                // Each assignment fires IsCheckedChanged again, and _suppress stops that
                // recursion. If a user unchecks the chosen button, it is rechecked here, so single
                // mode keeps the last clicked button selected.
                b.IsChecked = (key == selectedKey);
            }
            _suppress = false;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
