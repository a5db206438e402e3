using System;
using System.Linq;
using Avalonia.Controls;
using JalteTia.Core.Model;

namespace JalteTia.App.Controls;

/// <summary>
/// The Blocks panel: the named blocks of the current drawing; a double-click hands the block's
/// name to <see cref="Insert"/>.
/// </summary>
public sealed class BlocksPanel : UserControl
{
    private readonly Func<Document?> _document;
    private readonly ListBox _list = new() { SelectionMode = SelectionMode.Single };

    public BlocksPanel(Func<Document?> document)
    {
        _document = document;
        _list.DoubleTapped += (_, _) =>
        {
            if (_list.SelectedItem is string name) Insert?.Invoke(name);
        };
        Content = _list;
    }

    /// <summary>Inserts the block whose name it is given.</summary>
    public Action<string>? Insert { get; set; }

    /// <summary>Lists the drawing's blocks again (anonymous and layout blocks left out).</summary>
    public void Reload()
    {
        _list.ItemsSource = _document()?.Blocks
            .Where(b => !b.IsAnonymous && !b.IsLayout)
            .Select(b => b.Name)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
