/*
 * Maps command names to help entries that carry a title, body text and an optional illustration
 * path, held in one fixed table built when the class is first used. Lookups ignore letter case, so
 * typed input such as "zoom" or "Zoom" reaches the same entry as "ZOOM". Callers can list every
 * registered name through the key collection, or ask for one entry and get null when nothing
 * matches. Nothing shown ever adds, removes or replaces an entry after setup, so every caller
 * reads the same table. Short names and long names are separate keys, each pointing at its own
 * entry.
 */
namespace JalteTia.App.Services;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One help page for a command: Title is the heading shown to the user, Text is the explanation and
/// may be an empty string for names registered with only a title, and Illustration is a relative
/// path such as "commands/line.svg". Most entries pass null for Illustration, so any consumer
/// should check it before loading an image. Being a record, two entries with equal fields compare
/// equal, which matters because several keys hold separately built entries with identical titles,
/// such as "DIMLIN" and "LINEAR".
/// </summary>
public sealed record CommandHelpEntry(string Title, string Text, string Illustration);

/// <summary>
/// Static lookup over a fixed table; there is nothing to construct or initialise before calling
/// Find or reading Commands. Every member reads the same private dictionary, so adding or editing
/// help means editing that table and nothing else. The names are plain strings with no link to the
/// code that runs a command, so a command can be added without a help entry. For such a name Find
/// returns null, and Commands does not list it.
/// </summary>
public static class CommandHelp
{
    /// <summary>
    /// Built with StringComparer.OrdinalIgnoreCase, so keys match without regard to case, with no
    /// culture rules applied. The initializer assigns through the indexer, so a later line whose
    /// key differs only in case from an earlier one overwrites it without an error. Keys are
    /// matched exactly apart from case: "SNAP MODE" contains a space and is found only when the
    /// lookup string has that space too, and "SURVEYNOTE" and "SURVEYNOTES" are two different keys
    /// with their own entries. The dictionary is built once and never modified after that.
    /// </summary>
    private static readonly Dictionary<string, CommandHelpEntry> Entries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PAN"] = new("Pan View", "The PAN command scrolls the current view without changing zoom. Type PAN, then use arrow keys or scroll. Useful when the drawing is zoomed and you need to move around. Interrupted?", null),
        ["ZOOM"] = new("Zoom View", "ZOOM changes how large the drawing appears. EXTENTS fits everything. WINDOW zooms into a selected rectangle. SCALED applies exact ratios? .", null),
        ["OSNAP"] = new("Object Snap", "OSNAP helps the cursor snap to exact object points: endpoints, midpoints, centers, quadrants, intersections. Shift chooses temporary object snap overrides ?, ?, ?, ? .", null),
        ["ORTHO"] = new("Ortho", "ORTHO keeps horizontal and vertical movement aligned while drawing or moving objects. Toggle Ortho while a command asks for the next point.", null),
        ["POLAR"] = new("Polar Tracking", "POLAR tracking snaps to angle increments while you move the cursor away from a start point. Useful for drawing at clean 15°, 30?, 45?, or 90 ? angles.", null),
        ["GRID"] = new("Grid", "GRID draws a background reference grid. It only helps you see spacing. It does not force drawing movement.", null),
        ["GRIPEDIT"] = new("Grip Editing", "Grip editing lets you drag endpoints, midpoints, centers, or other control points of a selected object. Suppress drawing clutter by turning off Grid.", null),
        ["LINE"] = new("Line", "The LINE command draws a one-point start and one-point end. Adjacent lines connect like tape measure segments, and pressing Enter returns you to normal mode.", "commands/line.svg"),
        ["RECTANGLE"] = new("Rectangle", "Rectangle draws an exact rectangle from first corner to second corner. Ortho Lock keeps it aligned with the axis and snaps it to a full rectangle.", "commands/line.svg"),
        ["CIRCLE"] = new("Circle", "Circle places a center point, then a radius. You can type clean grid values or use snap for vectorscale increments. Draft surveys use agreed scales so circle radius maps directly to ground surveys.", "commands/circle.svg"),
        ["ARC"] = new("Arc", "Arc places start, midpoint, endpoint — or calculators can implement start, center, angle. All objects, not imported images, stay selectable as CAD entities.", "commands/circle.svg"),
        ["ELLIPSE"] = new("Ellipse", "Ellipse width-to-height: handle z is fixed in 2021 productivity tools, semi-axis defines y. Minor axis shows in info stats.", null),
        ["POLYGON"] = new("Polygon", "Polygon picks a center point, then snaps a radius/rotation to get vertices. A 3-4-5 triangle preset is useful for testing distances and lot lines.", "commands/polygon.svg"),
        ["POLYLINE"] = new("Polyline", "Polyline joins joints with arcs/bulges; boundary areas and elevation panels use these. Join, draw, then pick Finish.", null),
        ["DONUT"] = new("Donut", "Donut / donut-fans are checklist symbols around critical elevation loops for survey corners, benchmarks, and compass sign bars.", null),
        ["CURSOR"] = new("Cursor Marker", "Cursor marker is an immediate reminder at the finger/cursor while you trace. Freeze / break-off the stylus so accidental marks stick.", null),
        ["DIMLINEAR"] = new("Dimension Linear", "DIMLINEAR charges the first two object-snapped points, then the offset/rotation outline. The underlying object entities, is their total perimeter, area, or something else.", "commands/dimlinear.svg"),
        ["DIMALIGNED"] = new("Dimension Aligned", "DIMALIGNED uses the centre of the angled/curved path between two user points, doing a straight offset for elevation panels or path-aligned marks.", null),
        ["DIMANGULAR"] = new("Dimension Angular", "DIMANGULAR measures the included angle between three object points. Add angle offset text for A-frame uprights and compress code elevation-of-path comments.", null),
        ["DIMCONTINUOUS"] = new("Continuous Dimensions", "DIMCONTINUOUS starts from the first side of an orthogonal elevation corner, then adds continuous offsets for persimmon catago or code-count of dimension sections.", null),
        ["DIMSTACKED"] = new("Stacked Dimension", "DIMSTACKED gives easier vertical stacks where the two top dimension guide heights are exactly uniform along A-shaped body sections.", null),
        ["LEADER"] = new("Leader", "LEADER places an arrow at an object point, then offsets the note and text. Routine positions pitade a stud-wall or amidstud.", null),
        ["TABLE"] = new("Table", "TABLE generates export-ready value grids with optional inches to metres, top, and middle header values on the tabulated entity.", "commands/table.svg"),
        ["TOOLPALETTES"] = new("Tool Palettes", "TOOLPALETTES opens a searchable tab with favourite commands. Practical layout is draw, modify, dimension, panels, annotation, settings, support.", null),
        ["COMMANDLINE"] = new("Command Window", "COMMANDLINE ranks type-ahead command options with aliases, values, and usage hints. Type dim, box, grid choose dimension, box, grid as keyboard instructions names.", null),
        ["RECOVERY"] = new("Crash Recovery", "RECOVERY saves dimension.", null),
        ["SURVEYNOTE"] = new("Survey/Construction Bearing Note", "SURVEYNOTE is a native note with bearing fractions and existing property-line bearing notes. Use this as dim, box (N/O, S/I).", "commands/dimlinear.svg"),
        ["PARCELLABELS"] = new("Parcel Labels", "PARCELLABELS adds friendly labels (square frontage, mm, code-count, compass front/side/rear/alley), built from handled measured geometry glueunion plus linear/aligned/angular dimension annotations for spreadsheet, procedure, daylily or reason sections.", null),
        ["LAYERS"] = new("Layer Highlight", "LAYERS highlights entities in the current drawing (set current layer) so shared layer, average flank, wall, window, path, slab, background, and template layers are easy to see but do not accidentally move into the rendered PDF, CAD, JPEG screenshot, or filmstrip layers. The Layers tab is the design studio/template library panel.", null),
        ["LAYERPALETTES"] = new("Layer Palettes", "LAYERPALETTES opens the named layer library with CAD, Construction, Review (ground shot), and Final Drawing presets, plus Graphing Paper and other color tests.", null),
        ["PROPERTIES"] = new("Properties", "PROPERTIES is a native Tool Properties panel for the selected entity, including code counts, locks, geometry value entry, layer highlighting, and colour.", null),
        ["PAPER"] = new("Custom Page Size", "Custom page size lets you print to any defined shape or size (metric or imperial) from the Paper card, including orientation (portrait/landscape) while previewing the PLAN sizes. Jobsite workflows stay in jobsite units.", null),
        ["PLOTSIZE"] = new("Plot Workspaces", "PLOTSIZE is a native A-series plot workspace. Select the jobsite layout to lock it to page-relative plan units, or choose a defined size and press Generate just to inspect the plot drawing in the CAD view. Screen Mode renders any paper size at raster quality (100–600 DPI) for inch-perfect on-screen and computer print-out. Bevel / Miter creates mitred bevel cuts. Import ART. Join V-Groove. Trim ends, to fit any drawing size, the PLAN sizes are intentionally separate from the paper sizes. Custom page size lets you define any series. Choose the printed area you need, the paper size, then Install/Print or export PDF. Workspace masks and page frames, measurements, and exports are based on the canvas width/height. The FIT view option fits the plotted paper from top to bottom of the preview.", null),
        ["DIMENSION"] = new("Dimension", "Dimension workspace", null),
        ["DIM"] = new("Dimensions", "", null),
        ["DIMLIN"] = new("Linear Dimension", "", null),
        ["LINEAR"] = new("Linear Dimension", "", null),
        ["ALIGNED"] = new("Aligned Dimension", "", null),
        ["DIMALI"] = new("Aligned Dimension", "", null),
        ["ANGULAR"] = new("Angular Dimension", "", null),
        ["DIMANG"] = new("Angular Dimension", "", null),
        ["CONTINUOUS"] = new("Continuous Dimensions", "", null),
        ["DIMCONT"] = new("Continuous Dimension", "", null),
        ["STACKED"] = new("Stacked Dimension", "", null),
        ["DIMSTK"] = new("Stacked Dimension", "", null),
        ["ANNOTATE"] = new("Annotation", "", null),
        ["NOTE"] = new("Note", "", null),
        ["LDR"] = new("Leader", "", null),
        ["MODIFY"] = new("Modify", "", null),
        ["EXPLODE"] = new("Explode", "", null),
        ["SPLODE"] = new("Explode", "", null),
        ["SPLIT"] = new("Split", "", null),
        ["JOIN"] = new("Join", "", null),
        ["UNION"] = new("Union", "", null),
        ["PICKADD"] = new("Pick add", "", null),
        ["SNAP MODE"] = new("Snap mode", "", null),
        ["NAVIGATE"] = new("Navigate", "", null),
        ["DISPLAY"] = new("Display", "", null),
        ["REDRAW"] = new("Regen", "", null),
        ["FILL"] = new("Pattern fill", "", null),
        ["GEOREF"] = new("Geo-reference", "", null),
        ["GRADIENTLABELS"] = new("Gradient Labels", "", null),
        ["SURVEYNOTES"] = new("Survey notes", "", null),
        ["CODECOUNT"] = new("Code Count", "", null),
        ["UNITSYSTEM"] = new("Units", "", null),
        ["UNITS"] = new("Units", "", null),
        ["FILM"] = new("Filmstrip", "", null),
        ["ANIM"] = new("Animation", "", null),
        ["DOME"] = new("Dome", "", null),
        ["ASSIST"] = new("Assistant", "", null),
        ["LOGARCHIVE"] = new("Log archive", "", null),
        ["COMPARE"] = new("Catalog compare", "", null),
        ["SUPPORT"] = new("Support", "", null),
        ["DIAGNOSE"] = new("Diagnostics", "", null),
        ["FEEDBACK"] = new("Feedback", "", null),
        ["UPDATE"] = new("Update", "", null),
        ["HELP"] = new("Help and Updates", "", null),
        ["UPLOAD"] = new("Upload Drawing", "", null),
        ["COLOR"] = new("Color", "", null),
        ["LINETYPE"] = new("Linetype", "", null),
        ["LINESCALE"] = new("Line scale", "", null),
        ["LTSCALE"] = new("Line scale", "", null),
        ["SAVE"] = new("Save", "", null),
        ["CLOSE"] = new("Close drawing", "", null),
    };

    /// <summary>
    /// Returns the dictionary's live key collection, typed as read-only, so callers see each key
    /// spelled as it was written in the table, for example "DIMSTK" or "SNAP MODE", and not as a
    /// user typed it. Dictionary makes no promise about enumeration order, so anything that shows
    /// this list in a fixed order, such as a command palette, should sort it first. Because the
    /// table never changes after setup, enumerating the collection while other code calls Find does
    /// not interfere with that enumeration.
    /// </summary>
    public static IReadOnlyCollection<string> Commands => Entries.Keys;
    /// <summary>
    /// Looks the name up with the table's case-insensitive comparer and returns the matching entry,
    /// or null when no key matches. For example, Find("circle") returns the Circle entry with its
    /// illustration path, and Find("CIRCLES") returns null. The name is matched exactly apart from
    /// case, with no trimming and no prefix or partial matching, so callers should strip stray
    /// spaces first. Passing a null name throws ArgumentNullException from the dictionary, not
    /// returning null. An empty string simply finds nothing.
    /// </summary>
    public static CommandHelpEntry? Find(string command) => Entries.GetValueOrDefault(command);
}
