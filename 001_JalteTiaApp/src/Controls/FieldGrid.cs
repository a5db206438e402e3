using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalteTia.App.Controls;

/// <summary>
/// Fält-rutnät med PIKTOGRAM-kolumn: etikett | piktogram | fält, ett par per rad — eller två par
/// per rad när columns ≥ 4. Breda fält och AddFull spänner över hela raden. Piktogrammet
/// signalerar fältets typ; etikettkolumnerna delar bredd via SharedSizeGroup.
/// </summary>
public sealed class FieldGrid : Grid, System.Collections.IEnumerable
{
	public const double RowHeight = 22;
	public const double PictogramWidth = 20;
	public const double PairGap = 16;
	public const string BlockClass = "fieldBlock";
	const string SharedGroup = "fieldGridLabel";
	readonly int fPairs; readonly bool fPictograms;
	int fRow = -1, fCol;

	// Lets dialogs fill the grid with a collection initializer of Add pairs.
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Children.GetEnumerator();

	public FieldGrid(int columns = 2, bool pictograms = true, double labelMinWidth = 0)
	{
		// Three columns give one pair, just like two; only 4 or more give two pairs.
		fPairs = columns >= 4 ? 2 : 1; fPictograms = pictograms;
		for (var i = 0; i < fPairs; i++)
		{
			if (i > 0) ColumnDefinitions.Add(new ColumnDefinition(PairGap, GridUnitType.Pixel));
			// Each pair index has its own shared group, so left labels align with left labels
			// across grids in the same scope, and right with right.
			ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = SharedGroup + i.ToString(System.Globalization.CultureInfo.InvariantCulture), MinWidth = labelMinWidth });
			// The column is 0 px wide without pictograms, so column indices stay the same either
			// way.
			ColumnDefinitions.Add(new ColumnDefinition(pictograms ? PictogramWidth : 0, GridUnitType.Pixel));
			ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
		}
	}

	/// <summary>
	/// Lägger till ETIKETT | PIKTOGRAM | FÄLT och returnerar etikett-kontrollen.
	/// wide = fältet spänner över resten av raden.
	/// tip = piktogrammets tips (default = etiketten).
	/// </summary>
	public TextBlock Add(string label, Control field, string? pictogram = null, string? tip = null, bool wide = false)
	{
		// A wide field always starts a new row, even if the current row still has a free pair.
		if ((fRow < 0 || fCol >= fPairs) || wide) NewRow();
		// Each pair uses four columns (gap, label, pictogram, field), so pair 1 starts at column
		// 4; pair 0 has no gap, so its label is at 0.
		int gap = fCol * 4;
		var lbl = new TextBlock { Text = label, Classes = { "fieldLabel" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
		if (field.Name is { } n) lbl.Name = n + ".label";
		Grid.SetRow(lbl, fRow); Grid.SetColumn(lbl, gap); Children.Add(lbl);
		if (fPictograms && pictogram is not null)
		{
			var ico = new Icon { Kind = pictogram, Classes = { "fieldIcon" }, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left }; ToolTip.SetTip(ico, tip ?? label);
			Grid.SetRow(ico, fRow); Grid.SetColumn(ico, gap + 1); Children.Add(ico);
		}
		field.Classes.Add("field"); field.VerticalAlignment = VerticalAlignment.Center;
		// Smala fält (siffror/kryss/piktogramval) och fält med satt Width vänsterjusteras
		// i stället för att sträckas över kolumnen.
		if (field is NumberField || field is CheckBox || field is PictogramChoice || !double.IsNaN(field.Width))
			field.HorizontalAlignment = HorizontalAlignment.Left;
		Grid.SetRow(field, fRow); Grid.SetColumn(field, gap + 2);
		// The span runs to the last column, and setting fCol to fPairs forces the next Add onto a
		// new row.
		if (wide) { Grid.SetColumnSpan(field, ColumnDefinitions.Count - gap - 2); fCol = fPairs; } else fCol++;
		Children.Add(field);
		return lbl;
	}

	/// <summary>Ett fält över hela raden.</summary>
	public void AddFull(Control control)
	{
		NewRow();
		Grid.SetRow(control, fRow); Grid.SetColumnSpan(control, ColumnDefinitions.Count);
		// Marks the row as full so that the next Add begins a new row.
		Children.Add(control); fCol = fPairs;
	}

	void NewRow()
	{
		RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = RowHeight }); fRow++; fCol = 0;
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		var result = base.MeasureOverride(availableSize);
		// Radhöjden = högsta synliga enkelradiga kontroll (< 44px, utan noAlign), minst RowHeight,
		// avrundad uppåt till hel pixel.
		var rowHeight = RowHeight;
		// Fields of 44 px or more, multi-row spans and noAlign controls are left out, so one tall
		// field cannot stretch every row.
		foreach (var c in Children)
			if (c.IsVisible && Grid.GetRowSpan(c) == 1 && c.DesiredSize.Height < 44 && !c.Classes.Contains("noAlign")) rowHeight = Math.Max(rowHeight, Math.Ceiling(c.DesiredSize.Height));
		// Every row gets the same min height, so all rows in the grid are as tall as the tallest
		// single-line control.
		var fHeightChanged = false; foreach (var rd in RowDefinitions) if (rd.MinHeight != rowHeight) { rd.MinHeight = rowHeight; fHeightChanged = true; }

		// Fält på 44px eller mer (eller med noAlign) toppjusteras; radens övriga kontroller
		// (etikett, piktogram) får då en toppmarginal som centrerar dem på radhöjden.
		// Annars centreras hela raden utan toppmarginal.
		foreach (var fld in Children.OfType<Control>().Where(c => c.Classes.Contains("field")))
		{
			var rowHeightField = fld.DesiredSize.Height >= 44 || fld.Classes.Contains("noAlign") ? VerticalAlignment.Top : VerticalAlignment.Center;
			foreach (var se in Children.OfType<Control>().Where(c => c != fld && Grid.GetRow(c) == Grid.GetRow(fld) && Grid.GetColumn(c) / 4 == Grid.GetColumn(fld) / 4 && Grid.GetRowSpan(c) == 1 && !c.Classes.Contains("field")))
			{
				if (se.VerticalAlignment != rowHeightField) { se.VerticalAlignment = rowHeightField; fHeightChanged = true; }
				var height = se.DesiredSize.Height - se.Margin.Top - se.Margin.Bottom;
				// For example, with a 28 px row and a 16 px label, the top margin is round(12 / 2)
				// = 6, which centres the label next to a top-aligned field.
				var newMargin = new Thickness(se.Margin.Left, rowHeightField == VerticalAlignment.Top ? Math.Max(0, Math.Round((rowHeight - height) / 2)) : 0, se.Margin.Right, se.Margin.Bottom);
				if (se.Margin != newMargin) { se.Margin = newMargin; fHeightChanged = true; }
			}
			if (fld.VerticalAlignment != rowHeightField) { fld.VerticalAlignment = rowHeightField; fHeightChanged = true; }
			// Toppjusterat fält som är (eller börjar med) en TextBlock: centrera dess första
			// textlinje på radhöjden.
			var tb = fld as TextBlock ?? (fld is StackPanel { Children.Count: >= 1 } sp ? sp.Children[0] as TextBlock : null);
			if (rowHeightField == VerticalAlignment.Top && tb is { TextLayout.TextLines.Count: > 0 })
			{
				// The margin is applied to both top and bottom, so the first text line sits
				// centred and the block stays symmetric.
				var top = Math.Max(0, Math.Round((rowHeight - tb.TextLayout.TextLines[0].Height) / 2));
				if (tb.Margin.Top != top || tb.Margin.Bottom != top) { tb.Margin = new Thickness(tb.Margin.Left, top, tb.Margin.Right, top); fHeightChanged = true; }
			}
		}
		// A second measure pass runs only when a min height, alignment or margin changed;
		// otherwise the first result stands, so repeated layouts settle.
		return fHeightChanged ? base.MeasureOverride(availableSize) : result;
	}
}
