namespace JalteTia.Core.Terrain;

using System;
using System.Collections.Generic;
using System.Linq;
using wa = wa.aab;

/// <summary>
/// The whole accumulation study in one object: the grid, basins, drainage tree,
/// catchments and verdicts — computed once and reusable.
/// </summary>
public sealed class DrainageStudy 
{
	/// <summary>
	/// The number of cells in the grid the terrain is resampled onto.
	/// </summary>
	public const int GridCells = 147456;

	readonly WaterAnalysis _analysis;
	readonly AccumulationOptions _options;

	readonly int[] _drainsTo;
	readonly bool[] _stream;
	readonly bool[] _hydrography;

	readonly IReadOnlyList<AccumulationItem> _items;

	readonly double _validArea;

	DrainageStudy(WaterAnalysis analysis, AccumulationOptions options, int[] drainsTo, bool[] stream, bool[] hydrography, List<AccumulationItem> items, double area) {
		_analysis = analysis;
		_options = options;
		_drainsTo = drainsTo;
		_stream = stream;
		_hydrography = hydrography;
		_items = items;
		_validArea = area;
	}

	/// <summary>
	/// The watershed analysis this study is built on — the surface the field and
	/// the basin list were derived from.
	/// </summary>
	public WaterAnalysis Analysis => _analysis;

	/// <summary>
	/// The grid of the watershed analysis.
	/// </summary>
	public WaterGrid Grid => Analysis.Grid;

	/// <summary>
	/// The options the study was built with.
	/// </summary>
	public AccumulationOptions Options => _options;

	/// <summary>
	/// For every cell, the catchment it drains into — its basin, or 0 for the
	/// cells that drain off the surface.
	/// </summary>
	public int[] DrainsTo => _drainsTo;

	/// <summary>
	/// The cells of the main drainage tree: the valid cells along which at least
	/// <see cref="AccumulationOptions.StreamShare"/> of the site area collects.
	/// </summary>
	public bool[] Stream => _stream;

	/// <summary>
	/// True where a mapped watercourse runs, as reported for the cell's centre.
	/// </summary>
	public bool[] Hydrography => _hydrography;

	/// <summary>
	/// All catchments.
	/// </summary>
	public IReadOnlyList<AccumulationItem> All => _items;

	/// <summary>
	/// The catchments that are not negligible — the ones worth showing.
	/// </summary>
	public IEnumerable<AccumulationItem> Shown => from item in All where item.Class != AccumulationClass.Negligible select item;

	/// <summary>
	/// The area of the grid’s valid cells — the site the study covers.
	/// </summary>
	public double ValidArea => _validArea;

	/// <summary>
	/// The catchment by its index in <see cref="All"/> — 1-based, like the rest.
	/// </summary>
	/// <param name="id">Catchment number (1-based)</param>
	/// <returns>The catchment, or null for a number out of range</returns>
	public AccumulationItem Find(int id) {
		// Numbers are 1-based; 0 means no catchment, so it is out of range.
		if (id < 1 || id > All.Count)
			return null;
		return All[id - 1];
	}

	/// <summary>
	/// The basin at a point — 0 where the point is over the drained terrain rather than a depression.
	/// </summary>
	/// <param name="x">Horizontal position x</param>
	/// <param name="y">Horizontal position y</param>
	/// <returns>The number, 0 outside the surface</returns>
	public int ItemAt(double x, double y) {
		var at = Grid.CellAt(x, y);
		// CellAt returns a negative index off the grid.
		return at < 0 ? 0 : Analysis.DepressionOf[at];
	}

	/// <summary>
	/// Computes the study over a computed watershed analysis. A catchment whose
	/// outlet lies on a course named by <paramref name="hydrography"/> is taken as
	/// natural. <paramref name="decisions"/> are the decisions already in place,
	/// matched against the catchments.
	/// </summary>
	public static DrainageStudy Compute(WaterAnalysis analysis, AccumulationOptions options = null, Func<double, double, string> hydrography = null, IReadOnlyList<AccumulationDecision> decisions = null) {
		options ??= new AccumulationOptions();

		var grid = analysis.Grid;
		var cells = grid.Z.Length;

		// Which catchment each cell drains into: label every other cell by
		// walking down until a labelled cell or a basin, then spread.
		// Cells draining off the surface are catchment 0.
		var basin = analysis.DepressionOf;
		var down = analysis.Downstream;
		var drains = new int[cells];
		// -1 marks a cell not yet labelled; every label written later is 0 or a basin number, so
		// the test drains >= 0 tells done from pending.
		Array.Fill(drains, -1);
		var path = new List<int>();
		for (var start = 0; start < cells; start++) {
			// Invalid cells are never walked; the final pass gives them 0.
			if (drains[start] >= 0 || !grid.IsValid(start))
				continue;
			path.Clear();
			var v = start;
			int into;
			while (true) {
				// A basin cell ends the walk before its own label is read, so water reaching a
				// depression always takes that basin's number.
				if (basin[v] > 0) {
					into = basin[v];
					break;
				}

				// Reaching a cell labelled by an earlier walk reuses its answer, so each cell is
				// walked about once.
				if (drains[v] >= 0) {
					into = drains[v];
					break;
				}

				path.Add(v);
				var next = down[v];
				// Off the grid, or a walk longer than the cell count (a cycle in Downstream),
				// drains off the surface as catchment 0.
				if (next < 0 || path.Count > cells) {
					into = 0;
					break;
				}

				v = next;
			}

			// Every cell passed on the way gets the same catchment.
			foreach (var c in path)
				drains[c] = into;

			// A start cell inside a basin keeps its basin's number.
			if (basin[start] > 0)
				drains[start] = basin[start];
		}

		// Basin cells always carry their own basin, and anything still unlabelled becomes 0, so no
		// -1 survives.
		for (var c = 0; c < cells; c++) {
			if (basin[c] > 0)
				drains[c] = basin[c];
			else if (drains[c] < 0)
				drains[c] = 0;
		}

		// The site area — the sum of the grid’s valid cells.
		var cellCount = 0;
		for (var c = 0; c < cells; c++)
			cellCount += grid.IsValid(c) ? 1 : 0;

		var siteArea = cellCount * grid.CellArea;

		// Per catchment: area and the sums the elongation is read from —
		// second moments about the mean.
		var num = analysis.Depressions.Count;
		var area = new double[num + 1];
		var sumX = new double[num + 1];
		var sumY = new double[num + 1];
		var sumXx = new double[num + 1];
		var sumYy = new double[num + 1];
		var sumXy = new double[num + 1];
		var flow = new string[num + 1];
		var hydro = new bool[cells];
		for (var c = 0; c < cells; c++) {
			if (!grid.IsValid(c))
				continue;
			// Slot 0 collects the area that drains off the surface.
			area[drains[c]] += grid.CellArea;
			var (x, y) = grid.Center(c);
			var name = hydrography?.Invoke(x, y);
			if (name is not null) {
				hydro[c] = true;

				// The first course named inside the basin speaks for it.
				if (basin[c] > 0)
					flow[basin[c]] ??= name;
			}

			// The moments cover only the basin's own cells, not its whole catchment.
			var into = basin[c];
			if (into <= 0)
				continue;
			sumX[into] += x;
			sumY[into] += y;
			sumXx[into] += x * x;
			sumYy[into] += y * y;
			sumXy[into] += x * y;
		}

		// The main drainage tree: the valid cells along which at least the
		// share of the site area the options name collects, and no less than 30 cells.
		var stream = new double[cells];
		for (var x = 0; x < cells; x++)
			stream[x] = analysis.Accumulation[x];

		// The floor of 30 cells keeps tiny sites from marking every cell as stream. Example:
		// StreamShare 0.01, site 10000 and CellArea 4 give max(100, 120) = 120.
		var streamMin = Math.Max(options.StreamShare * siteArea, grid.CellArea * 30d);
		var onStream = new bool[cells];
		for (var x = 0; x < cells; x++)
			onStream[x] = grid.IsValid(x) && stream[x] >= streamMin;

		// The basins the stream runs into from outside.
		var reached = new bool[num + 1];
		for (var x = 0; x < cells; x++) {
			// A stream cell outside any basin whose next cell lies in a basin marks that basin as
			// fed by the stream.
			if (!onStream[x] || basin[x] != 0 || down[x] < 0 || basin[down[x]] <= 0)
				continue;
			reached[basin[down[x]]] = true;
		}

		// How each catchment is classed, from its measurements.
		var items = new List<AccumulationItem>(num);
		foreach (var basinFound in analysis.Depressions) {
			var at = basinFound.Id;
			// Guards the division when a basin reports no cells.
			var count = Math.Max(basinFound.Cells, 1);
			var mx = sumX[at] / count;
			var my = sumY[at] / count;
			// Rounding can push a variance slightly below zero; clamping keeps the square roots
			// defined.
			var covxx = Math.Max(sumXx[at] / count - mx * mx, 0d);
			var covyy = Math.Max(sumYy[at] / count - my * my, 0d);
			var covxy = sumXy[at] / count - mx * my;
			var mid = covxx + covyy;
			var cross = covxx * covyy - covxy * covxy;
			// The covariance eigenvalues are mid/2 ± spread.
			var spread = Math.Sqrt(Math.Max(mid * mid / 4d - cross, 0d));
			// The variance of a uniform spread across one cell width, w²/12, is the floor, so a
			// basin one cell thick still gets a finite ratio.
			var thin = grid.CellArea / 12d;
			// Elongation is the ratio of principal spreads. Example: eigenvalues 9 and 1 give
			// sqrt(9/1) = 3.
			var elongation = Math.Sqrt(Math.Max(mid / 2d + spread, thin) / Math.Max(mid / 2d - spread, thin));

			var (spillX, spillY) = basinFound.SpillCell >= 0 ? grid.Center(basinFound.SpillCell) : (basinFound.X, basinFound.Y);
			var spillsTo = basinFound.SpillCell >= 0 ? drains[basinFound.SpillCell] : 0;
			// A basin spilling back into its own catchment counts as spilling nowhere.
			if (spillsTo == at)
				spillsTo = 0;

			// The tiny floor avoids dividing by zero on a site with no valid cells.
			var siteShare = area[at] / Math.Max(siteArea, 1e-9);
			var mapped = flow[at];
			AccumulationClass suggested;
			string reason;
			// Order matters: a mapped course wins before size is tested, and a negligible basin is
			// never classed from its share or shape.
			if (mapped is not null) {
				// A mapped course runs here — the water is taken from the map, not traced.
				suggested = AccumulationClass.Natural;
				reason = wa.cY() + mapped;
			}
			else if (basinFound.Volume < options.MinVolume || basinFound.Depth < options.MinDepth) {
				suggested = AccumulationClass.Negligible;
				reason = basinFound.Volume < options.MinVolume ? wa.cZ() + options.MinVolume.ToString(wa.cb()) + wa.cz() : wa.cy() + options.MinDepth.ToString(wa.T()) + wa.ca();
			}
			else if (siteShare >= options.NaturalCatchmentShare && reached[at]) {
				suggested = AccumulationClass.Natural;
				reason = wa.DA() + (siteShare * 100d).ToString(wa.bQ()) + wa.Da();
			}
			else if (elongation >= options.NaturalElongation && siteShare >= options.ElongatedCatchmentShare) {
				suggested = AccumulationClass.Natural;
				reason = wa.DB() + elongation.ToString(wa.bQ()) + wa.Db() + (siteShare * 100d).ToString(wa.bQ()) + wa.DC();
			}
			else {
				suggested = AccumulationClass.Ponding;
				reason = wa.Dc();
			}

			var item = new AccumulationItem {
				Id = at, Depression = basinFound, Catchment = area[at], SpillX = spillX, SpillY = spillY, SpillsTo = spillsTo, Elongation = elongation, Suggested = suggested, Reason = reason, Class = suggested
			};

			if (decisions is not null) {
				var standing = Match(grid, basin, item, decisions);
				if (standing is not null) {
					// A decision with no class keeps the suggestion and can still carry the drain
					// option.
					var keeping = standing.Class ?? suggested;
					// Drain survives only on Ponding, and ClassChanged is set only when the kept
					// class truly differs from the suggestion.
					item = item with { Class = keeping, ClassChanged = standing.Class != suggested && keeping != suggested, Drain = standing.Drain && keeping == AccumulationClass.Ponding };
				}
			}

			items.Add(item);
		}

		return new DrainageStudy(analysis, options, drains, onStream, hydro, items, siteArea);
	}

	/// <summary>
	/// The recorded decision standing at a catchment: one whose point lies in
	/// the catchment's basin, nearest first, else the nearest within two cells.
	/// </summary>
	static AccumulationDecision Match(WaterGrid grid, int[] basin, AccumulationItem item, IReadOnlyList<AccumulationDecision> decisions) {
		AccumulationDecision best = null;
		var bestDistance = double.PositiveInfinity;
		foreach (var decision in decisions) {
			var at = grid.CellAt(decision.X, decision.Y);
			var owned = at >= 0 && basin[at] == item.Id;
			var distance = Math.Sqrt((decision.X - item.X) * (decision.X - item.X) + (decision.Y - item.Y) * (decision.Y - item.Y));
			// Outside the basin, only decisions within two cells of the catchment point are
			// candidates.
			if (!owned && distance > grid.Cell * 2d)
				continue;
			// The 1e9 offset ranks any decision inside the basin ahead of every nearby one outside
			// it.
			var key = owned ? distance : distance + 1e9d;
			if (key < bestDistance) {
				bestDistance = key;
				best = decision;
			}
		}

		return best;
	}

	/// <summary>
	/// The decisions the study carries: only the catchments with a change of
	/// class or the drain option — all other catchments follow the geometry
	/// and are left out.
	/// </summary>
	public IReadOnlyList<AccumulationDecision> Decisions() {
		var result = new List<AccumulationDecision>();
		// Class is null when unchanged, so a drain-only decision does not pin the class if the
		// suggestion later moves.
		result.AddRange(from item in All where item.ClassChanged || item.Drain select new AccumulationDecision {
			X = item.X, Y = item.Y, Class = item.ClassChanged ? item.Class : null, Drain = item.Drain
		});
		return [.. result];
	}

	/// <summary>
	/// The study with one catchment’s class and drain option changed — a new
	/// study, the original untouched. The drain option is kept only where the
	/// class is Ponding.
	/// </summary>
	/// <param name="id">The catchment’s number</param>
	/// <param name="cls">The choice, null to leave it</param>
	/// <param name="drain">The drain option, null to leave it</param>
	/// <returns>The study with the change, this one where the number is unknown</returns>
	public DrainageStudy With(int id, AccumulationClass? cls, bool? drain) {
		// A copy, so this study's list is never changed.
		var items = All.ToList();
		var item = Find(id);
		if (item is null)
			return this;
		var kept = cls ?? item.Class;
		// Measured against the suggestion, so choosing the suggested class again clears the
		// change.
		var changed = kept != item.Suggested;
		var dryWell = (drain ?? item.Drain) && kept == AccumulationClass.Ponding;
		items[id - 1] = item with { Class = kept, ClassChanged = changed, Drain = dryWell };
		// The grid arrays are shared with this study, not copied.
		return new DrainageStudy(Analysis, Options, DrainsTo, Stream, Hydrography, items, ValidArea);
	}

	/// <summary>
	/// The class’s word.
	/// </summary>
	public static string ClassName(AccumulationClass c) {
		return c switch { AccumulationClass.Natural => wa.DD(), AccumulationClass.Ponding => wa.Dd(), _ => wa.DE() };
	}
}
