/*
 * Exposes three AI tools that edit a drawing's paper layouts: one lists, activates, creates,
 * renames, copies, deletes, reorders and page-sets layouts, one lists, adds and updates viewports
 * and freezes or thaws layers in them, and one places a border and a stamped title block on a
 * sheet. Each ToolDefinition pairs a JSON argument schema with a handler and a lambda that words
 * the action's label from the arguments. Every handler resolves its layout through SheetOf, which
 * falls back to the active layout when no name is given. Read-only paths return before a
 * transaction exists, while editing paths make all changes inside one transaction and commit only
 * after every argument check has passed.
 */
using System.Text.Json.Nodes;
using AreaTracing;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;
using JalteTia.Editor.Sheets;
using JalteTia.Rendering.Plotting;

namespace Subdivision2;

/// <summary>
/// The AI's layouts: the sheets of the drawing, the viewports on them and the
/// title block placed on a sheet.
/// </summary>
internal static class LayoutCommands
{
    /// <summary>
    /// Yields the definitions lazily and in a fixed order: layouts, then viewports, then sheet
    /// chrome.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        yield return new ToolDefinition(
            "manage_layout",
            StringTable.GetString14207(),
            """
            The document's layouts — the sheets a drawing set is made of, one per printed sheet plus Model. Actions: list; set_active (name, or "Model"); create (name, or a copy of the current pagesetup); rename (name, new_name); delete; move (the 1-based tab position to move it to); page_setup (device, area, landscape, paper, style_table, plot_scale_value — renames no viewport). Layouts the model creates are listed back by print_pdf and may be removed with undo; the rest is not the model's to remove.
            """,
            SchemaHelpers.BuildObject([
                ("action", SchemaHelpers.EnumProperty(StringTable.GetString14209(), LayoutActions), true),
                ("name", SchemaHelpers.ObjectProperty("The layout to act on; omitted means the active layout."), false),
                ("new_name", SchemaHelpers.ObjectProperty("rename/create: the layout's name."), false),
                ("position", SchemaHelpers.NumberProperty("move: where it goes in the tab order, 1-based."), false),
                ("paper", SchemaHelpers.ObjectProperty("page_setup: an ISO or ANSI paper size by name — A0, A3, ansi_d, 36x24in, 768.1x575in."), false),
                ("landscape", SchemaHelpers.EnumProperty(StringTable.GetString1545(), ["landscape", StringTable.GetString14214()]), false),
                ("style_table", SchemaHelpers.ObjectProperty("page_setup: a CTB or STB name, or \"\" for plotting without styles."), false)]),
            ToolKind.Write,
            CreateLayout,
            args =>
            {
                // Words the label from the action alone; actions are matched by exact,
                // case-sensitive string equality.
                string action = args.String("action");
                if (action == StringTable.GetString2141())
                {
                    return "New layout " + (args.OptionalString("name") ?? string.Empty);
                }
                if (action == "delete")
                {
                    return "Delete " + args.OptionalString("name");
                }
                if (action == "list")
                {
                    return StringTable.GetString14200();
                }
                // Any action not matched above falls through to this generic label; a missing name
                // concatenates as nothing.
                return StringTable.GetString2691() + args.OptionalString("name") + StringTable.GetString167() + action;
            });

        yield return new ToolDefinition(
            "edit_viewports",
            StringTable.GetString14216(),
            """
            The printed views on a layout: what the model space shows and at what scale to plot it. Actions: list; add (frames the whole drawing, or rect = [x1,y1,x2,y2] sheet inches; scale or view_height; view_center; layers_off); update (a viewport by its handle from list_plot_layouts, or the overall one on a page; plus rect, scale, view_center, view_height); locks; freeze and thaw in one viewport (layers_off / layers_on). One viewport should read as a scale — the rest are sketches of the site.
            """,
            SchemaHelpers.BuildObject([
                ("action", SchemaHelpers.EnumProperty(StringTable.GetString14209(), ViewportActions), true),
                ("layout", SchemaHelpers.ObjectProperty("list and add: which sheet. Omitted means the active one."), false),
                ("viewport", SchemaHelpers.ObjectProperty("update/locks/freeze/thaw: the viewport's handle, as list_plot_layouts reports it."), false),
                ("rect", new JsonObject { ["type"] = "array", [StringTable.GetString1003()] = new JsonObject { ["type"] = StringTable.GetString995() }, ["description"] = "add/update: the printed region on the sheet, [x1,y1,x2,y2] in paper inches." }, false),
                ("window", SchemaHelpers.WindowSchema(StringTable.GetString14221()), false),
                ("view_center", SchemaHelpers.PointSchema("add/update: the drawing point in the middle of the viewport, [x,y], in drawing units."), false),
                ("scale", SchemaHelpers.ObjectProperty("add/update: how the drawing plots, as list_plot_layouts reports it — \"1:20\" is one meter for each 20 millimeters of paper (\"1:20.0004\"), \"12:1\" enlarges twelvefold, \"1:96.06\" is nearly exactly 1/96 inch. The drawing's own units are handled for you. Anything looser than a piled \"0.652548426694394\" is an error — if a sheet set calls for that scale, say what the ratio should be."), false),
                ("display_locked", SchemaHelpers.BooleanProperty("update: whether the viewport stops panning and zooming on its own."), false),
                ("layers_off", new JsonObject { ["type"] = "array", [StringTable.GetString1003()] = SchemaHelpers.ObjectProperty(StringTable.GetString1545()), ["description"] = "add/freeze: layer names to turn off in this viewport only." }, false),
                ("layers_on", new JsonObject { ["type"] = "array", [StringTable.GetString1003()] = SchemaHelpers.ObjectProperty(StringTable.GetString1545()), ["description"] = "thaw: layer names to thaw again, where frozen." }, false),
                ("layer", SchemaHelpers.ObjectProperty(StringTable.GetString14227()), false)]),
            ToolKind.Write,
            ViewportsEdit,
            args =>
            {
                string action = args.String("action");
                if (action == StringTable.GetString2141())
                {
                    string? scale = args.OptionalString("scale");
                    // Without a scale argument nothing follows the fixed prefix.
                    return "New viewport on " + (scale != null ? StringTable.GetString170() + scale : string.Empty);
                }
                if (action == "list")
                {
                    return StringTable.GetString14202();
                }
                if (action == StringTable.GetString2715())
                {
                    return StringTable.GetString14203();
                }
                return StringTable.GetString14204();
            })
        {
            // Only the list action is flagged as a dry run; a missing action compares as null and
            // so counts as a write.
            DryRun = args => args.OptionalString("action") == "list",
        };

        yield return new ToolDefinition(
            "add_sheet_chrome",
            StringTable.GetString14229(),
            """
            The layers that sit on a sheet but not on the model: the DWG To PDF only shows the drawing's viewports, so anything else — a title block, north arrow, legend — is composed here. Put a named, plottable layer outside the model space, then place the finished drawing as a block: a .dwg (_get_drawing_file's /symbol.dwg, say) comes in through the drawing's own block machinery, so its layers and linetypes follow the template's rules. Launch text is filled from the project's stamp — set the project block (UED project_info set patch) and the model writes the same title strip by hand AutoCAD prints, per-sheet fields and ${Date}/${Scale} deferred — or say ${Tag} right in a layout cell, and report the values back verbatim.
            """,
            SchemaHelpers.BuildObject([
                ("layout", SchemaHelpers.ObjectProperty("list and add: which sheet. Omitted means the active one."), false),
                ("file", SchemaHelpers.EnumProperty("Path of a .dwg or .dxf to print instead of drawing one: the title block is the drawing's own ModelSpace (or a named block, and the title's layer sits under it). dwg_to_pdf — the entity-level path — reads only PaperSpace viewports, so a title block composed anywhere else is not on the sheet; whatever the file drew in its own ModelSpace (named views, even a skeleton view that prints nothing of itself) comes along too, unless the block is named.", [StringTable.GetString2725(), StringTable.GetString4722()]), false),
                ("frame", SchemaHelpers.BooleanProperty("Also add a border ~25 mm in either side of the printable area."), false),
                ("values", new JsonObject { ["type"] = "object", ["description"] = "Overrides over the stamp: UED project fields by tag (PROJECT, DRAWING, SHEET_TITLE, DIBUJO, JEFE, REV, DATE_FORMAT, NORTH_ANGLE), Date and Scale. A block prompt without one comes out blank." }, false)]),
            ToolKind.Write,
            AddSheetChrome,
            args => StringTable.GetString14205() + (args.OptionalString("layout") ?? StringTable.GetString14206()));
    }

    // --- Layouts -------------------------------------------------------------

    private static Layout SheetOf(Document document, string? name, bool required = true)
    {
        // With no name, the active layout is used, but only when required is true.
        if (name == null)
        {
            // When required is false, current is forced to null, so a missing name ends in the
            // exception below instead of the active layout.
            Layout? current = required ? document.ActiveLayout : null;
            // The message lists the existing layout names so the caller can retry with one of
            // them.
            return current ?? throw new ToolArgumentException("Name the layout; the drawing has no paper sheets yet." + ListLine(document) + StringTable.GetString165());
        }
        Layout? layout = document.FindLayout(name);
        return layout ?? throw new ToolArgumentException($"There is no layout named \"{name}\". {ListLine(document)}{StringTable.GetString165()}");
    }

    /// <summary>
    /// Joins layout names in tab order with a separator, or returns a fixed fallback string when
    /// the document has none.
    /// </summary>
    private static string ListLine(Document document) =>
        document.OrderedLayouts.Any() ? string.Join(StringTable.GetString205(), document.OrderedLayouts.Select(layout => layout.Name)) : StringTable.GetString1585();

    /// <summary>
    /// Sizes are rounded to one decimal, so a sheet width of 16.535 reports as 16.5. "current" uses
    /// reference identity with the active layout, not name equality.
    /// </summary>
    private static JsonObject SheetSummary(Document document, Layout layout) => new()
    {
        ["layout"] = layout.Name,
        ["paper"] = layout.Page.PaperDisplayName,
        ["sheet_inches"] = new JsonArray(JsonValue.Create(Math.Round(layout.Page.Sheet.Width, 1)), JsonValue.Create(Math.Round(layout.Page.Sheet.Height, 1))),
        ["printable_rect"] = new JsonArray(JsonValue.Create(Math.Round(layout.Page.Printable.MinX, 1)), JsonValue.Create(Math.Round(layout.Page.Printable.MinY, 1)),
            JsonValue.Create(Math.Round(layout.Page.Printable.MaxX, 1)), JsonValue.Create(Math.Round(layout.Page.Printable.MaxY, 1))),
        ["viewports"] = layout.Viewports.Count(),
        ["current"] = ReferenceEquals(document.ActiveLayout, layout),
    };

    /// <summary>
    /// Only arguments that are present change the setup. Paper is applied before orientation, so an
    /// explicit "landscape" argument always has the last word.
    /// </summary>
    private static void ApplyPageSetup(ToolContext context, PageSetup setup, bool defaultSetup)
    {
        string? paper = context.Args.OptionalString("paper");
        if (paper != null)
        {
            PaperSize size = PaperSizes.Named(paper) ?? throw new ToolArgumentException($"There is no paper size named \"{paper}\" — A0 through A4, letter, legal, tabloid, 750x1000mm, 36x24in.");
            // Orientation is read before SetPaper and written back afterwards, so a paper change
            // keeps the current orientation; for a new layout (defaultSetup) it is forced to
            // landscape.
            bool landscape = setup.Landscape;
            setup.SetPaper(size);
            setup.SetLandscape(landscape || defaultSetup);
        }
        string? orientation = context.Args.OptionalString("landscape");
        if (orientation != null)
        {
            // Only "landscape", in any letter case, selects landscape; every other value,
            // including a misspelling, sets portrait.
            setup.SetLandscape(orientation.Equals("landscape", StringComparison.OrdinalIgnoreCase));
        }
        string? styleTable = context.Args.OptionalString("style_table");
        if (styleTable != null)
        {
            // An empty string, or the special name matched here in any case, clears the table.
            // PlotWithStyles then follows whether a name remains, so both of those inputs plot
            // without styles.
            setup.StyleSheet = styleTable.Equals(StringTable.GetString1585(), StringComparison.OrdinalIgnoreCase) ? string.Empty : styleTable;
            setup.PlotWithStyles = setup.StyleSheet.Length > 0;
        }
        else if (defaultSetup)
        {
            // A new layout given no style_table argument still gets a default table and plots with
            // styles; page_setup on an existing layout leaves its table alone.
            setup.StyleSheet = StringTable.GetString2687();
            setup.PlotWithStyles = true;
        }
    }

    /// <summary>
    /// Dispatches on action. list and set_active return before a transaction is opened, so they
    /// leave nothing to undo.
    /// </summary>
    private static Task<ToolOutcome> CreateLayout(ToolContext context)
    {
        Document document = context.Document;
        string action = context.Args.String("action");
        if (action == "list")
        {
            // Layouts are reported in tab order; with no active layout, "current" takes a fixed
            // fallback name.
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["layouts"] = new JsonArray(document.OrderedLayouts.Select(layout => (JsonNode)SheetSummary(document, layout)).ToArray()),
                ["current"] = document.ActiveLayout?.Name ?? StringTable.GetString1036(),
            }));
        }
        if (action == "set_active")
        {
            string? name = context.Args.OptionalString("name");
            // No name, the string matched here, or "default" (case-insensitive) clears the active
            // layout, which the reply reports as showing Model space.
            if (name == null || name.Equals(StringTable.GetString1036(), StringComparison.OrdinalIgnoreCase) || name.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                document.SetActiveLayout(null);
                return Task.FromResult(ToolOutcome.Json(new JsonObject { ["changed"] = "Showing Model space." }));
            }
            Layout target = SheetOf(document, name);
            document.SetActiveLayout(target);
            return Task.FromResult(ToolOutcome.Json(new JsonObject { ["changed"] = StringTable.GetString2691() + target.Name + "\".", ["layout"] = SheetSummary(document, target) }));
        }

        using Transaction transaction = document.StartTransaction(context.UndoName);
        // affected stays null for delete, so no layout summary is attached to that reply.
        Layout? affected = null;
        string changed;
        if (action == StringTable.GetString2141())
        {
            // A supplied name is trimmed; otherwise LayoutEdits.NextName picks one. Either way,
            // ValidateName checks it against every layout, because null excludes none.
            string name = context.Args.OptionalString("name")?.Trim() ?? LayoutEdits.NextName(document);
            string? problem = LayoutEdits.ValidateName(document, name, null);
            if (problem != null)
            {
                throw new ToolArgumentException(problem);
            }
            affected = LayoutEdits.Create(transaction, document, name, null);
            // Only layouts created through this branch are recorded in the AI session; copies are
            // not. The null-conditional skips this when there is no session.
            context.AiSession?.MarkCreatedLayout(affected);

            // The setup starts from defaults with a fixed device, layout area, 1:1 scale and
            // lineweights, then takes the arguments with defaultSetup set.
            PageSetup setup = PageSetup.Default();
            setup.Device = StringTable.GetString2694();
            setup.Area = PlotArea.Layout;
            setup.SetScale(1, 1);
            setup.PlotLineWeights = true;
            ApplyPageSetup(context, setup, defaultSetup: true);
            PageSetupEdits.Apply(transaction, document, affected, setup);
            // Limits are copied from the sheet after the setup is applied, so they match the paper
            // that was actually chosen.
            affected.LimitsMin = new Vector3d(setup.Sheet.MinX, setup.Sheet.MinY, 0);
            affected.LimitsMax = new Vector3d(setup.Sheet.MaxX, setup.Sheet.MaxY, 0);
            changed = $"{StringTable.GetString2691()}{affected.Name}\" ({affected.Page.PaperDisplayName}).";
        }
        else if (action == "rename")
        {
            affected = SheetOf(document, context.Args.OptionalString("name"));
            string name = context.Args.String("new_name").Trim();
            // Unlike create and copy, the layout being renamed is passed to ValidateName as the
            // one to exclude.
            string? problem = LayoutEdits.ValidateName(document, name, affected);
            if (problem != null)
            {
                throw new ToolArgumentException(problem);
            }
            // The old name is captured before Rename so the reply can report both names.
            string previous = affected.Name;
            LayoutEdits.Rename(transaction, document, affected, name);
            changed = $"{StringTable.GetString2691()}{previous}\" to \"{name}{StringTable.GetString165()}";
        }
        else if (action == "copy")
        {
            Layout source = SheetOf(document, context.Args.OptionalString("name"));
            // Without new_name, the copy's name is derived from the source name by CopyName;
            // Create then receives the source layout.
            string name = context.Args.OptionalString("new_name")?.Trim() ?? LayoutEdits.CopyName(document, source.Name);
            string? problem = LayoutEdits.ValidateName(document, name, null);
            if (problem != null)
            {
                throw new ToolArgumentException(problem);
            }
            affected = LayoutEdits.Create(transaction, document, name, source);
            changed = $"{StringTable.GetString2691()}{source.Name}\" as \"{name}{StringTable.GetString165()}";
        }
        else if (action == "delete")
        {
            Layout target = SheetOf(document, context.Args.OptionalString("name"), required: false);
            // This count check runs after the name lookup, so an unknown name is reported before
            // the last-layout rule.
            if (document.Layouts.Count <= 1)
            {
                throw new ToolArgumentException("The last layout cannot be deleted; a drawing keeps Model and at least one sheet.");
            }
            LayoutEdits.Delete(transaction, document, target);
            changed = $"{StringTable.GetString2691()}{target.Name}\". The model may still list it as one it created — a deleted name answers anyway.";
        }
        else if (action == "move")
        {
            affected = SheetOf(document, context.Args.OptionalString("name"));
            // position defaults to 1 and is clamped to 1 through the layout count, then passed
            // 0-based. With 4 layouts, 9 becomes tab 4 (index 3), and 0 or a negative value
            // becomes tab 1 (index 0).
            int wanted = Math.Clamp(context.Args.Int("position", 1), 1, document.Layouts.Count);
            LayoutEdits.Move(transaction, document, affected, wanted - 1);
            changed = $"{StringTable.GetString2691()}{affected.Name}\" to tab {wanted}{StringTable.GetString165()}";
        }
        else if (action == "page_setup")
        {
            affected = SheetOf(document, context.Args.OptionalString("name"));
            // Edits a clone of the effective setup and applies it through the transaction.
            // defaultSetup is false, so orientation and style table change only when given.
            PageSetup setup = Effective(affected);
            ApplyPageSetup(context, setup, defaultSetup: false);
            PageSetupEdits.Apply(transaction, document, affected, setup);
            changed = $"Page setup on \"{affected.Name}{StringTable.GetString167()}{affected.Page.PaperDisplayName}{StringTable.GetString165()}";
        }
        else
        {
            // Throwing here skips Commit, so the using declaration disposes the transaction
            // without committing it.
            throw new ToolArgumentException("Unknown action. Use one of: " + string.Join(StringTable.GetString205(), LayoutActions) + StringTable.GetString165());
        }

        // Commit runs once, after whichever branch succeeded, so each action is a single undo step
        // named by context.UndoName.
        transaction.Commit();
        JsonObject result = new() { ["changed"] = changed };
        if (affected != null)
        {
            result["layout"] = SheetSummary(document, affected);
        }
        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>
    /// The page setup to edit: a copy of the layout's effective one.
    /// </summary>
    private static PageSetup Effective(Layout layout) => PlotBatch.Effective(layout.Page).Clone();

    // --- Viewports -----------------------------------------------------------

    private static double ParseScale(ToolContext context, string value)
    {
        // Accepts "a:b" or a bare number, parsed with the invariant culture. "1:20" gives ratio
        // 20, "12:1" gives 1/12 and "96" gives 96. Zero, negative or unparsable input throws.
        string trimmed = value.Trim();
        string[] parts = trimmed.Split(':');
        double ratio;
        if (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double left)
                              && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double right)
                              && left > 0 && right > 0)
        {
            // If either side of a colon fails to parse, control falls to the bare-number parse of
            // the whole string. That parse fails too, because of the colon, and throws.
            ratio = right / left;
        }
        else if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ratio) || ratio <= 0)
        {
            throw new ToolArgumentException(StringTable.GetString2702());
        }

        // Returns the viewport scale as the inverse of ratio times the document's paper scale.
        // With a paper scale of 1, "1:20" becomes 0.05.
        return 1 / (ratio * AnnotationExport.GetPaperScale(context.Document));
    }

    /// <summary>
    /// This is the inverse of ParseScale: a viewport scale of 0.05 with a paper scale of 1 gives
    /// 20. A scale that is zero, negative or NaN yields 0.
    /// </summary>
    private static double ScaleValue(ToolContext context, PaperViewport viewport)
    {
        if (!(viewport.Scale > 0))
        {
            return 0;
        }
        return 1 / (viewport.Scale * AnnotationExport.GetPaperScale(context.Document));
    }

    /// <summary>
    /// Values within 0.01 of a whole number print as that integer, so 19.996 gives "1:20". Others
    /// keep up to four decimals, so 96.06 stays "1:96.06". A 0 from ScaleValue prints as "1:0".
    /// </summary>
    private static string FormatScale(double value) => "1:" + (Math.Abs(value - Math.Round(value)) < 0.01
        ? Math.Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture)
        : value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// An existing layer is returned untouched. A new one gets color index 8 and is plottable only
    /// when the caller named the layer explicitly, so the default layer does not plot.
    /// </summary>
    private static Layer LayerNamed(ToolContext context, Transaction transaction)
    {
        string name = context.Args.OptionalString("layer") ?? StringTable.GetString2703();
        if (context.Document.Layers[name] is Layer existing)
        {
            return existing;
        }
        Layer layer = new Layer(name) { Color = CadColor.FromIndex(8), IsPlottable = context.Args.Has("layer") };
        ToolCatalog3.AddNamedItem(transaction, context.Document.Layers, layer);
        return layer;
    }

    /// <summary>
    /// The handle is written as an invariant string so it round-trips through ToolArgs.ParseHandle.
    /// Frame values are rounded to 2 decimals and the view center to 3.
    /// </summary>
    private static JsonObject ViewportSummary(ToolContext context, PaperViewport viewport)
    {
        JsonObject result = new()
        {
            ["viewport"] = JsonExtensions.ToInvariantString(viewport.Handle),
            ["frame_inches"] = new JsonArray(JsonValue.Create(Math.Round(viewport.Bounds.MinX, 2)), JsonValue.Create(Math.Round(viewport.Bounds.MinY, 2)),
                JsonValue.Create(Math.Round(viewport.Bounds.MaxX, 2)), JsonValue.Create(Math.Round(viewport.Bounds.MaxY, 2))),
            ["scale"] = FormatScale(ScaleValue(context, viewport)),
            ["view_center"] = new JsonArray(JsonValue.Create(Math.Round(viewport.ModelCenter.X, 3)), JsonValue.Create(Math.Round(viewport.ModelCenter.Y, 3))),
            ["display_locked"] = viewport.DisplayLocked,
            ["frozen"] = new JsonArray(viewport.FrozenLayers.Select(layer => (JsonNode)layer.Name).ToArray()),
        };
        return result;
    }

    /// <summary>
    /// Returns null when rect is absent, so callers can use a default. Otherwise it needs exactly
    /// four non-null numbers.
    /// </summary>
    private static Rect2d? RectOf(ToolContext context)
    {
        JsonArray? rect = context.Args.Raw["rect"] as JsonArray;
        if (rect == null)
        {
            return null;
        }
        if (rect.Count != 4 || rect.Any(item => item == null))
        {
            throw new ToolArgumentException("rect is [x1,y1,x2,y2] in sheet inches, for example [20,20,400,278].");
        }
        double[] values = rect.Select(item => item!.GetValue<double>()).ToArray();
        // Corners are normalized, so [400,278,20,20] gives the same rectangle as [20,20,400,278].
        Rect2d result = new Rect2d(Math.Min(values[0], values[2]), Math.Min(values[1], values[3]), Math.Max(values[0], values[2]), Math.Max(values[1], values[3]));
        // A side of 1 unit or less is rejected.
        if (result.Width <= 1 || result.Height <= 1)
        {
            throw new ToolArgumentException("rect is too small to frame anything; give it the sheet's own coordinates, not paper millimeters.");
        }
        return result;
    }

    /// <summary>
    /// Sizing precedence is scale, then window, then (only when creating) the drawing's extents.
    /// The centre comes from view_center, then from the window's middle.
    /// </summary>
    private static void ApplyViewport(ToolContext context, PaperViewport viewport, bool creating)
    {
        BoundingBox3d? window = context.Args.OptionalWindow("window");
        string? scaleText = context.Args.OptionalString("scale");
        if (scaleText != null)
        {
            viewport.Scale = ParseScale(context, scaleText);
        }
        else if (window != null)
        {
            double width = Math.Max(window.Value.Max.X - window.Value.Min.X, 1e-9);
            double height = Math.Max(window.Value.Max.Y - window.Value.Min.Y, 1e-9);
            // Fits the window into the frame's aspect with a 2% margin. A window 100 wide and 40
            // tall in a 10×5 frame gives max(40, 100·5/10 = 50)·1.02 = 51. The 1e-9 floor keeps a
            // degenerate window from producing zero.
            viewport.ViewHeight = Math.Max(height, width * viewport.Height / viewport.Width) * 1.02;
        }
        else if (creating)
        {
            // A frame without a target scale shows the whole drawing.
            BoundingBox3d extents = context.Document.ComputeExtents(null, context.Document.ModelSpace);
            // An empty drawing keeps the view height the caller set and the viewport's own center.
            if (!extents.IsEmpty)
            {
                double width = Math.Max(extents.Max.X - extents.Min.X, 1e-9);
                double height = Math.Max(extents.Max.Y - extents.Min.Y, 1e-9);
                viewport.ViewHeight = Math.Max(height, width * viewport.Height / viewport.Width) * 1.02;
                viewport.ModelCenter = new Vector3d((extents.Min.X + extents.Max.X) / 2, (extents.Min.Y + extents.Max.Y) / 2, 0);
            }
        }

        Vector3d? center = context.Args.OptionalPoint("view_center");
        if (center != null)
        {
            viewport.ModelCenter = new Vector3d(center.Value.X, center.Value.Y, 0);
        }
        else if (window != null)
        {
            viewport.ModelCenter = new Vector3d((window.Value.Min.X + window.Value.Max.X) / 2, (window.Value.Min.Y + window.Value.Max.Y) / 2, 0);
        }
        // display_locked changes only when the argument is present, so an update that omits it
        // leaves the lock as it was.
        if (context.Args.Has("display_locked"))
        {
            viewport.DisplayLocked = context.Args.Bool("display_locked", false);
        }
    }

    /// <summary>
    /// Matches the parsed handle against the viewports of the given layout only, so a handle from
    /// another sheet is reported as not found.
    /// </summary>
    private static PaperViewport Viewport(ToolContext context, Layout layout) =>
        layout.Viewports.FirstOrDefault(viewport => viewport.Handle == ToolArgs.ParseHandle(context.Args.String("viewport")))
        ?? throw new ToolArgumentException($"{StringTable.GetString2711()}{context.Args.String("viewport")}\" on layout \"{layout.Name}\"; list_plot_layouts names them.");

    /// <summary>
    /// The layout is resolved first for every action, so an unknown layout name fails even for
    /// handle-based actions.
    /// </summary>
    private static Task<ToolOutcome> ViewportsEdit(ToolContext context)
    {
        Document document = context.Document;
        Layout layout = SheetOf(document, context.Args.OptionalString("layout"));
        string action = context.Args.String("action");
        if (action == "list")
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["layout"] = layout.Name,
                ["viewports"] = new JsonArray(layout.Viewports.Select(viewport => (JsonNode)ViewportSummary(context, viewport)).ToArray()),
            }));
        }

        using Transaction transaction = document.StartTransaction(context.UndoName);
        string result;
        PaperViewport viewport;
        if (action == StringTable.GetString2141())
        {
            // Without rect, the viewport fills the layout's printable area. It is centered on the
            // frame and given the frame's size.
            Rect2d frame = RectOf(context) ?? layout.Page.Printable;
            viewport = new PaperViewport(LayerNamed(context, transaction),
                new Vector3d((frame.MinX + frame.MaxX) / 2, (frame.MinY + frame.MaxY) / 2, 0), frame.Width, frame.Height)
            {
                Id = layout.NextViewportId(),
            };
            // Starts at a view height equal to the frame height; ApplyViewport then overrides it
            // from scale, window or extents.
            viewport.ViewHeight = frame.Height;
            ApplyViewport(context, viewport, creating: true);
            // The viewport is added to the layout's block only after it is fully configured.
            transaction.Add(viewport, layout.Block);
            result = $"Added a viewport on \"{layout.Name}\": {JsonExtensions.ToJsonString(ViewportSummary(context, viewport))}{StringTable.GetString165()}";
        }
        else if (action == "update")
        {
            viewport = Viewport(context, layout);
            // Modify is called before any property changes, so the transaction sees the viewport
            // before it is edited.
            transaction.Modify(viewport, layout.Block);
            Rect2d? frame = RectOf(context);
            if (frame != null)
            {
                // The scale is saved and restored around SetFrame, so resizing the frame keeps the
                // plotting scale.
                double scale = viewport.Scale;
                viewport.SetFrame(frame.Value);
                viewport.Scale = scale;
            }
            ApplyViewport(context, viewport, creating: false);
            result = $"{StringTable.GetString2711()}{JsonExtensions.ToInvariantString(viewport.Handle)}: {JsonExtensions.ToJsonString(ViewportSummary(context, viewport))}{StringTable.GetString165()}";
        }
        else if (action == StringTable.GetString2715())
        {
            // Freezes and thaws in one call, freezing first. A layer named in both lists therefore
            // ends thawed, because layers_on matches names case-insensitively.
            viewport = Viewport(context, layout);
            transaction.Modify(viewport, layout.Block);
            List<string> frozen = [];
            foreach (string name in context.Args.Has("layers_off") ? context.Args.Strings("layers_off") : [])
            {
                // An unknown name in layers_off throws before Commit. Names in layers_on are not
                // looked up, and one that matches nothing simply adds 0.
                Layer layer = document.Layers[name] ?? throw new ToolArgumentException($"There is no layer named \"{name}\"; list_plot_layouts names the drawing's layers.");
                // Layers that are already frozen are skipped, so the count reports only newly
                // frozen layers.
                if (!viewport.FrozenLayers.Contains(layer))
                {
                    viewport.FrozenLayers.Add(layer);
                    frozen.Add(layer.Name);
                }
            }
            int thawed = 0;
            foreach (string name in context.Args.Has("layers_on") ? context.Args.Strings("layers_on") : [])
            {
                // RemoveAll returns how many entries it removed, which gives the thawed count.
                thawed += viewport.FrozenLayers.RemoveAll(layer => string.Equals(layer.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            result = $"{StringTable.GetString2711()}{JsonExtensions.ToInvariantString(viewport.Handle)}{StringTable.GetString167()}{frozen.Count} layer(s) off, {thawed} back on (VP-FREEZE scopes the change to this viewport alone).";
        }
        else
        {
            throw new ToolArgumentException("Unknown action. Use one of: " + string.Join(StringTable.GetString205(), ViewportActions) + StringTable.GetString165());
        }

        // The reply is the viewport's summary plus the change message and a one-element array
        // holding its handle.
        transaction.Commit();
        JsonObject outcome = ViewportSummary(context, viewport);
        outcome["changed"] = result;
        outcome[StringTable.GetString244()] = new JsonArray((JsonNode)JsonExtensions.ToInvariantString(viewport.Handle));
        return Task.FromResult(ToolOutcome.Json(outcome));
    }

    // --- Sheet chrome --------------------------------------------------------

    private static Layer StockLayer(Document document, Transaction transaction, string name, int color)
    {
        if (document.Layers[name] is Layer existing)
        {
            return existing;
        }
        Layer layer = new Layer(name) { Color = CadColor.FromIndex(color) };
        ToolCatalog3.AddNamedItem(transaction, document.Layers, layer);
        return layer;
    }

    /// <summary>
    /// Sets up the session, style and layers, then the optional border, the block, the stamp values
    /// and the insert, all in one transaction. The unfilled-tag note is worked out after Commit.
    /// </summary>
    private static Task<ToolOutcome> AddSheetChrome(ToolContext context)
    {
        Document document = context.Document;
        Layout layout = SheetOf(document, context.Args.OptionalString("layout"));
        EditorSession session = context.Session(new ScriptEditorUi());
        ITextMeasurer measurer = session.TextMeasurer;

        Rect2d sheet = layout.Page.Sheet;
        // The inset is 10 sheet units when the larger side is at least 800, otherwise 7: 841×594
        // gives 10 and 420×297 gives 7.
        int frame = Math.Max(sheet.Width, sheet.Height) >= 800 ? 10 : 7;

        using Transaction transaction = document.StartTransaction(context.UndoName);
        List<Entity> added = [];
        TextStyle style = LotLabeling.EnsureStyle(document, transaction, measurer);
        Layer layer = StockLayer(document, transaction, StringTable.GetString2722(), 7);
        // frame defaults to true, so a border is drawn unless the caller passes false.
        if (context.Args.Bool("frame", true))
        {
            Layer frameLayer = StockLayer(document, transaction, StringTable.GetString2724(), 7);
            Polyline border = new Polyline(frameLayer, PolylineKind.Lightweight) { IsClosed = true, LineWeight = new LineWeight(50) };
            // The four vertices run counterclockwise from the bottom-left. The left edge sits 25
            // units in from the sheet edge, and the other three edges sit frame units in.
            border.Vertices.AddRange([
                new PolylineVertex(new Vector3d(sheet.MinX + 25, sheet.MinY + frame, 0), 0, 0, 0),
                new PolylineVertex(new Vector3d(sheet.MaxX - frame, sheet.MinY + frame, 0), 0, 0, 0),
                new PolylineVertex(new Vector3d(sheet.MaxX - frame, sheet.MaxY - frame, 0), 0, 0, 0),
                new PolylineVertex(new Vector3d(sheet.MinX + 25, sheet.MaxY - frame, 0), 0, 0, 0),
            ]);
            transaction.Add(border, layout.Block);
            added.Add(border);
        }

        // Without a file argument a fixed default source is used. SheetPlanner.GetOrCreateBlock
        // supplies the block definition.
        string source = context.Args.OptionalString("file") ?? StringTable.GetString2725();
        BlockDefinition block = SheetPlanner.GetOrCreateBlock(document, transaction, source, style);

        // Tags are matched case-insensitively. Project stamp values go in first, and TryAdd then
        // fills only missing keys, so project values win over the date and scale defaults.
        Dictionary<string, string> stamped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach ((ProjectField field, string value) in ProjectStamp.StampValues(document.Settings.Project))
        {
            stamped[field.Tag] = value;
        }
        // The date is written as two-digit day, two-digit month and four-digit year, separated by
        // hyphens, in the invariant culture.
        stamped.TryAdd("Date", DateTime.Now.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture));
        stamped.TryAdd(StringTable.GetString2727(), "1:1");
        // The first viewport in layout order supplies a scale; this is skipped when there is none
        // or its scale is not positive.
        PaperViewport? first = layout.Viewports.FirstOrDefault();
        if (first != null)
        {
            double scale = ScaleValue(context, first);
            if (scale > 0)
            {
                stamped.TryAdd(StringTable.GetString2729(), FormatScale(scale));
            }
        }
        // Explicit values are applied last with the indexer, so they overwrite stamp and default
        // entries alike.
        if (context.Args.Raw["values"] is JsonObject over)
        {
            foreach (KeyValuePair<string, JsonNode?> pair in over)
            {
                // A JSON null becomes an empty string; any other node is stored as its ToString
                // text.
                stamped[pair.Key] = pair.Value?.ToString() ?? string.Empty;
            }
        }

        // Inserts at the inner bottom-right corner at scale 1 and rotation 0. Each attribute tag
        // is looked up in stamped, and a missing tag yields null.
        Insert placed = BlockTools.CreateBlockInsert(session, layer, block, new Vector3d(sheet.MaxX - frame, sheet.MinY + frame, 0), 1, 0, tag => stamped.GetValueOrDefault(tag));
        // Attributes are fitted before the insert is added. SyncLogo runs after it is in the
        // layout block.
        SheetPlanner.FitStampAttributes(placed, session);
        transaction.Add(placed, layout.Block);
        ProjectStamp.SyncLogo(document, transaction, placed, layout.Block);
        added.Add(placed);
        transaction.Commit();

        // Reports only the three tags listed here, and only those the block defines as attributes
        // but stamped lacks.
        List<string> unfilled = new[] { StringTable.GetString2730(), StringTable.GetString2731(), StringTable.GetString2732() }
            .Where(tag => block.Entities.OfType<AttributeDefinition>().Any(definition => definition.Tag == tag) && !stamped.ContainsKey(tag))
            .ToList();
        ToolOutcome result = ToolCatalog3.BuildEntityResult(added, $"Placed title block '{source}' on layout '{layout.Name}{StringTable.GetString165()}");
        // The result text is re-parsed to attach a note. If it is not a JSON object, the original
        // result is returned unchanged.
        if (unfilled.Count > 0 && JsonNode.Parse(result.Text) is JsonObject json)
        {
            json[StringTable.GetString200()] = StringTable.GetString2735() + string.Join(StringTable.GetString205(), unfilled) + StringTable.GetString2736();
            return Task.FromResult(ToolOutcome.Json(json));
        }
        return Task.FromResult(result);
    }

    /// <summary>
    /// This order is used both in the schema's enum and in the unknown-action message.
    /// </summary>
    private static readonly string[] LayoutActions = [StringTable.GetString2141(), "rename", "copy", "delete", "move", "set_active", "page_setup", "list"];

    /// <summary>
    /// Shares its enum role with LayoutActions; the second and third entries each take their own
    /// branch in ViewportsEdit.
    /// </summary>
    private static readonly string[] ViewportActions = [StringTable.GetString2141(), "update", StringTable.GetString2715(), "list"];
}
