/*
 * Prints a drawing-status report to the text screen: the object count, the drawing limits, the
 * model-space extents, the insertion base, the snap and grid spacing, and the current space,
 * layout and layer. A second block follows only if the user continues past a prompt: current
 * color, line type, line weight, elevation and thickness, the grid, ortho and snap toggles, and
 * the active object snaps. Points are printed through Pt, which formats each coordinate with the
 * session's Rtos, and labels are padded to 37 columns.
 */
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Drafting;

namespace JalteTia.Editor.Commands;

/// <summary>STATUS — the session / drawing-status screen: object counts, the drawing limits and
/// extents, and the osnap / ortho / grid / snap state.</summary>
public sealed class StatusCommand : EditorCommand
{
	public override string Name => Loc.StatusName;
	public override string LocalName => Loc.StatusName;
	public override string Description => Loc.StatDescription;

	public override async Task RunAsync(EditorSession s)
	{
		var doc = s.Document;
		var cfg = doc.Settings;
		var d = s.Drafting;
		// The count adds model space to each layout's block; for example, 10 model-space objects
		// and layouts holding 3 and 2 give 15.
		int objects = doc.ModelSpace.Entities.Count + doc.Layouts.Sum(l => l.Block.Entities.Count);

		s.Ui.ShowTextScreen();
		s.WriteLine($"{objects}{Loc.StatObjectsUnits}{(string.IsNullOrEmpty(doc.FilePath) ? Loc.CurrentDrawingLower : Path.GetFileName(doc.FilePath))}");
		s.WriteLine($"{Loc.StatModelSpaceMinimum,-37}{Pt((cfg.LimitsMin.X, cfg.LimitsMin.Y), s)}");
		s.WriteLine($"{string.Empty,-37}{Pt((cfg.LimitsMax.X, cfg.LimitsMax.Y), s)}");
		// Extents are computed only when model space has objects. The test below checks the count
		// again and also IsEmpty, so an empty model space or an empty computed box prints the
		// no-objects line.
		BoundingBox3d ext = doc.ModelSpace.Entities.Count > 0
			? doc.ComputeExtents(null, doc.ModelSpace)
			: default;
		if (doc.ModelSpace.Entities.Count > 0 && !ext.IsEmpty)
		{
			s.WriteLine($"{Loc.StatModelSpaceExtents,-37}{Pt((ext.Min.X, ext.Min.Y), s)}");
			s.WriteLine($"{string.Empty,-37}{Pt((ext.Max.X, ext.Max.Y), s)}");
		}
		else
		{
			s.WriteLine($"{Loc.StatModelSpaceExtents,-37}{Loc.StatNoObjects}");
		}
		s.WriteLine($"{Loc.StatInsertionBase,-37}{Pt((cfg.InsertionBase.X, cfg.InsertionBase.Y), s)}{Loc.StatCoord}{s.Rtos(cfg.InsertionBase.Z),11}");
		s.WriteLine($"{Loc.StatSnapSpacing,-37}{Pt((d.SnapUnit, d.EffectiveSnapY), s)}");
		s.WriteLine($"{Loc.StatGridSpacing,-37}{Pt((d.GridUnit, d.EffectiveGridY), s)}");
		s.WriteLine(string.Empty);
		s.WriteLine($"{Loc.StatCurrentSpace,-37}{(doc.IsPaperSpace ? Loc.SpacePaper : Loc.SpaceModel)}");
		s.WriteLine($"{Loc.StatCurrentLayout,-37}{doc.ActiveLayout?.Name ?? Loc.LayoutModelTab}");
		s.WriteLine($"{Loc.StatCurrentLayer,-37}{Loc.Quote}{cfg.CurrentLayerName}{Loc.Quote}");

		if (await ConfirmMoreAsync(s))
		{
			s.WriteLine($"{Loc.StatCurrentColor,-37}{Fmt(cfg.CurrentColor)}");
			// An empty name, or one equal to Loc.TypeName (case ignored), is shown as ByLayer; any
			// other name is quoted.
			s.WriteLine($"{Loc.StatLineType,-37}{(string.IsNullOrEmpty(cfg.CurrentLineTypeName) || cfg.CurrentLineTypeName.Equals(Loc.TypeName, StringComparison.OrdinalIgnoreCase) ? Loc.ByLayer : Loc.Quote + cfg.CurrentLineTypeName + Loc.Quote)}");
			s.WriteLine($"{Loc.StatLineWeight,-37}{(cfg.CurrentLineWeight == LineWeight.ByLayer ? Loc.ByLayer : cfg.CurrentLineWeight.ToString())}");
			// Elevation is printed as Rtos(0), not read from the settings.
			s.WriteLine($"{Loc.StatElevation,-37}{s.Rtos(0),11}{Loc.StatThickness}{s.Rtos(cfg.Thickness),11}");
			s.WriteLine($"{Loc.StatModesGrid}{Fmt(d.GridMode)}{Loc.StatModesOrtho}{Fmt(d.OrthoMode)}{Loc.StatModesSnap}{Fmt(d.SnapMode)}");
			OsnapModes o = d.ActiveOsnapModes;
			s.WriteLine($"{Loc.StatObjectSnap,-37}{(o == OsnapModes.None ? Loc.None : OsnapCatalog.Describe(o))}");
		}
	}

	private static string Pt((double X, double Y) p, EditorSession s) => $"X= {s.Rtos(p.X),11}  Y= {s.Rtos(p.Y),11}";

	/// <summary>
	/// A non-interactive UI skips the prompt and gets the full report; interactively, only a cancel
	/// stops it.
	/// </summary>
	internal static async Task<bool> ConfirmMoreAsync(EditorSession s)
	{
		if (!s.Ui.IsInteractive) return true;
		return !((await s.GetStringAsync(Loc.StatHitEnterToContinue)).IsCancel);
	}

	internal static string Fmt(bool on) => on ? Loc.StatOn : Loc.StatOff;

	/// <summary>
	/// ByLayer is tested first, then ByBlock; any other color prints its index in invariant
	/// culture.
	/// </summary>
	private static string Fmt(CadColor c) => c.IsByLayer ? Loc.ByLayer : c.IsByBlock ? Loc.ByBlock : c.Index.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
