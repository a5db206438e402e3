using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace JalteTia.App.Controls;

/// <summary>
/// En del av en fält-rad: fältet, fast bredd (0 = stjärnbredd enligt Star) och en valfri underetikett.
/// </summary>
public sealed record FieldPart(Control Field, double Width = 0, string? Label = null, double Star = 1);

/// <summary>
/// En fält-RAD i Åtgärder-sektionsmodellen: etikettkolumn | fältdelar. Etikettkolumnen hör till en
/// SharedSizeGroup, så alla rader med samma grupp delar etikettbredd.
/// </summary>
public static class FieldLine
{
	public const double Gap = 6;

	public static Grid Create(string group, string label, params FieldPart[] parts)
	{
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = group });
		var lbl = new TextBlock { Text = label, Classes = { "fieldLabel" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
		if (parts.Length > 0 && parts[0].Field.Name is { } n) lbl.Name = n + ".label";
		grid.Children.Add(lbl);
		for (var i = 0; i < parts.Length; i++)
		{
			var p = parts[i];
			if (p.Label is { Length: > 0 } sub)
			{
				grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
				// The first part has no left margin on its sublabel; later sublabels get 12 px to
				// set them apart from the previous field.
				var s = new TextBlock { Text = sub, Classes = { "fieldSub" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(i == 0 ? 0 : 12, 0, 6, 0) }; if (p.Field.Name is { } sn) s.Name = sn + ".sublabel";
				Grid.SetColumn(s, grid.ColumnDefinitions.Count - 1); grid.Children.Add(s);
			}
			// A fixed-width part without a sublabel gets Gap added to its width, because the
			// field's left margin uses that Gap; the field itself keeps its full width.
			var gl = p.Width > 0 ? new GridLength(p.Width + ((i > 0 && p.Label is null) ? Gap : 0)) : new GridLength(p.Star, GridUnitType.Star);
			grid.ColumnDefinitions.Add(new ColumnDefinition(gl));
			p.Field.VerticalAlignment = VerticalAlignment.Center;
			// Fälten (utom kryssrutor) fyller sin kolumn; delar utan underetikett får Gap till föregående del.
			if (!(p.Field is CheckBox)) p.Field.HorizontalAlignment = HorizontalAlignment.Stretch; p.Field.Margin = new Thickness(i > 0 && p.Label is null ? Gap : 0, 0, 0, 0);
			Grid.SetColumn(p.Field, grid.ColumnDefinitions.Count - 1); grid.Children.Add(p.Field);
		}
		return grid;
	}

	/// <summary>Visar/döljer en fältdel (fältet + ev. underetiketten framför det) så att raden inte lämnar något hål.</summary>
	public static void SetVisible(Control field, bool visible)
	{
		// Outside a Grid only visibility changes; there is no column to collapse.
		if (field.Parent is not Grid g) { field.IsVisible = visible; return; }
		var col = Grid.GetColumn(field);
		field.IsVisible = visible;
		// A sublabel, when present, is always in the column just before its field, as Create lays
		// it out.
		var lbl = g.Children.OfType<Control>().FirstOrDefault(c => c is TextBlock && Grid.GetColumn(c) == col - 1 && c.Classes.Contains("fieldSub"));
		if (lbl is not null) lbl.IsVisible = visible;
		// The first width is stored once per column, so hiding and then showing again restores the
		// real width rather than 0.
		var cd = g.ColumnDefinitions[col]; var w = _original.GetValue(cd, _ => new StrongBox<GridLength>(cd.Width)).Value;
		cd.Width = visible ? w : new GridLength(0);
	}
	/// <summary>
	/// The table is weakly keyed, so the stored widths do not keep discarded columns alive.
	/// </summary>
	static readonly ConditionalWeakTable<ColumnDefinition, StrongBox<GridLength>> _original = new();
}
