using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>
/// The hatch and gradient edit dialog: what it reads off an existing hatch, what it
/// folds back, and the validation of either.
/// </summary>
public static class HatchEditing
{
    /// <summary>The name prefix of a gradient pattern.</summary>
    public const string GradientPrefix = "GR_";

    /// <summary>
    /// The hatch gallery: the solid fill first, then the gradients by their "GR_" names,
    /// then the library's fills — one flat list, so neither needs its own chooser.
    /// </summary>
    public static IEnumerable<string> GalleryNames(HatchPatternLibrary library)
    {
        List<string> names = ["SOLID"];
        names.AddRange(HatchGradient.Names.Select(n => GradientPrefix + n));
        // The library's own SOLID entry is left out, so the solid fill appears only once, at the
        // head of the list.
        names.AddRange(library.All.Select(p => p.Name).Where(n => !n.Equals("SOLID", StringComparison.OrdinalIgnoreCase)));
        return names;
    }

    /// <summary>
    /// Whether the edits would take. When <paramref name="creating"/> is set the dialog is
    /// the draw session's settings form, where an empty transparency, colour or layer
    /// still lets the default apply.
    /// </summary>
    public static string? Validate(EditorSession s, HatchChange c, bool creating)
    {
        if (c.Pattern is { } pattern && !IsKnownPattern(s.HatchPatterns, pattern))
            return "There is no hatch pattern named '" + pattern + "'.";
        // A null value means "unchanged" and passes. Only a given value of zero or less is
        // refused.
        if (c.Scale is <= 0 || c.Spacing is <= 0)
            return "The pattern scale and the line spacing must be larger than zero.";
        // While creating, an empty text passes so the session default applies. When editing, it
        // must parse.
        if (c.Transparency is { } transparency && !(creating && transparency == "") && !PropertyEdits.TryTransparency(transparency, out _))
            return "The transparency must be ByLayer, ByBlock, 0, or a percentage from 0 to 90.";
        if (c.Color is { } color && !(creating && color == "") && !PropertyEdits.TryParseColor(color, out _))
            return "The color must be ByLayer, ByBlock, or an ACI number.";
        if (c.Background is { } background && !Automatic(background) && BackgroundOf(background) is null)
            return "The background color must be none, ByLayer, ByBlock, or an ACI number.";
        if (c.Layer is { } layer && !(creating && layer == "") && s.Document.Layers[layer] is null)
            return "There is no layer '" + layer + "'.";
        // Editing can only turn associativity off. Turning it on is refused outside the draw
        // session.
        if (c.Associative == true && !creating)
            return "An associative hatch is re-derived from its boundary every time the drawing is updated.";
        return null;
    }

    /// <summary>
    /// What a hatch's edit dialog is built over: the values the dialog reads every time it
    /// opens.
    /// </summary>
    public static HatchChange ChangeFrom(Hatch source)
    {
        bool userDefined = source.PatternType == HatchPatternType.UserDefined;
        return new HatchChange
        {
            Pattern = PatternOf(source),
            Scale = !userDefined && source.Gradient is null ? source.PatternScale : null,
            Spacing = userDefined ? source.PatternScale : null,
            AngleDegrees = (source.Gradient?.Angle ?? source.PatternAngle) * 180 / Math.PI,
            Double = source.IsDouble,
            Style = source.Style,
            Color = ColorText(source.Color),
            Layer = source.Layer.Name,
            Transparency = source.Transparency.ToString(),
            Background = source.BackgroundColor is { } background ? ColorText(background) : "",
            GradientColor1 = source.Gradient?.Color1,
            GradientColor2 = source.Gradient?.Color2,
        };
    }

    /// <summary>
    /// Whether a pattern name is one the library knows — the built-in fills, the
    /// gradients, and the hatch-pattern library.
    /// </summary>
    public static bool IsKnownPattern(HatchPatternLibrary library, string name)
    {
        // Names are matched after trimming and upper-casing, so case and surrounding spaces do not
        // matter.
        string upper = name.Trim().ToUpperInvariant();
        if (upper is "SOLID" or "USERSOLID" or "ANSI37" or "ANSI31")
            return true;
        // A gradient name counts only when the part after the prefix is a known gradient.
        if (upper.StartsWith(GradientPrefix, StringComparison.Ordinal) && HatchGradient.Names.Contains(upper[GradientPrefix.Length..]))
            return true;
        return library.Find(upper) is not null;
    }

    /// <summary>
    /// The edit dialog's OK: one transaction over the given hatches. Returns the refusal,
    /// or null when the edit went through.
    /// </summary>
    public static string? Edit(EditorSession s, IReadOnlyList<Hatch> hatches, HatchChange c, string undoName)
    {
        string? refusal = Validate(s, c, creating: false);
        if (refusal is not null)
            return refusal;
        // Nothing to apply, so no transaction is opened and no undo step is recorded.
        if (hatches.Count == 0 || c.IsEmpty)
            return null;

        using (Transaction t = s.StartTransaction(undoName))
        {
            foreach (Hatch h in hatches)
            {
                // The hatch is marked before it changes, so the undo step can restore its earlier
                // state.
                t.Modify(h);
                ApplyTo(s, h, c);
            }
            t.Commit();
        }
        return null;
    }

    /// <summary>
    /// Folds a change into a hatch and rebuilds its pattern. The transaction marks the
    /// entity before this runs.
    /// </summary>
    public static void ApplyTo(EditorSession s, Hatch h, HatchChange c)
    {
        // The face — a gradient name, a solid fill, the user-defined lines, or a library pattern.
        if (c.Pattern is { } pattern)
        {
            string upper = pattern.Trim().ToUpperInvariant();
            if (upper.StartsWith(GradientPrefix, StringComparison.Ordinal))
            {
                // Keeps the hatch's own gradient colours and angle when it already has a gradient;
                // otherwise it starts from the draw defaults. Underneath, the hatch becomes a
                // predefined solid.
                h.Gradient = (h.Gradient ?? s.Defaults.HatchGradient) with { Name = upper[GradientPrefix.Length..] };
                h.IsSolid = true;
                h.PatternName = "SOLID";
                h.PatternType = HatchPatternType.Predefined;
            }
            else if (upper is "SOLID" or "USERSOLID")
            {
                h.Gradient = null; h.IsSolid = true; h.PatternName = "SOLID"; h.PatternType = HatchPatternType.Predefined;
            }
            else if (upper is "ANSI37" or "ANSI31")
            {
                // User-defined lines are always stored under the name ANSI37, whichever of the two
                // names was chosen. The spacing goes into PatternScale and falls back to the
                // session default when the change carries none.
                h.Gradient = null; h.IsSolid = false; h.PatternName = "ANSI37"; h.PatternType = HatchPatternType.UserDefined;
                                                                               h.PatternScale = c.Spacing ?? s.Defaults.HatchSpacing;
            }
            else
            {
                h.Gradient = null;
                h.IsSolid = false;
                h.PatternName = upper;
                h.PatternType = HatchPatternType.Predefined;
            }
        }

        // For a user-defined face, PatternScale holds the line spacing, so only Spacing applies
        // there. Every other face takes Scale instead. This reads the PatternType that was just
        // set above, so a switch to user-defined lines in the same change takes the spacing.
        if (h.PatternType == HatchPatternType.UserDefined)
        {
            if (c.Spacing is { } spacing)
                h.PatternScale = spacing;
        }
        else if (c.Scale is { } scale)
            h.PatternScale = scale;

        if (c.AngleDegrees is { } angle)
        {
            // Wraps into [0, 2π): a negative angle is turned up by one full turn. For example,
            // -90° becomes -π/2, which wraps to 3π/2 (270°). A gradient keeps its angle on the
            // gradient itself; any other face keeps it in PatternAngle.
            double radians = Wrap(angle * Math.PI / 180.0);
            if (h.Gradient is { } tilted)
                h.Gradient = tilted with { Angle = radians };
            else
                h.PatternAngle = radians;
        }

        // A gradient's two colours.
        if (h.Gradient is { } gradient
            && (c.GradientColor1 is not null || c.GradientColor2 is not null))
            h.Gradient = gradient with
            {
                Color1 = c.GradientColor1 ?? gradient.Color1,
                Color2 = c.GradientColor2 ?? gradient.Color2,
                SingleColor = gradient.SingleColor && c.GradientColor2 is null,
            };

        if (c.Double is { } @double)
            h.IsDouble = @double;
        if (c.Style is { } style)
            h.Style = style;
        if (c.Origin is { } origin)
            h.PatternOrigin = origin;

        // Text that does not parse is skipped here rather than refused. Edit has already refused
        // it through Validate.
        if (c.Transparency is { } text && PropertyEdits.TryTransparency(text, out string canonical))
            h.Transparency = CadTransparency.Parse(canonical);
        if (c.Color is { } colorText && PropertyEdits.TryParseColor(colorText, out CadColor color))
            h.Color = color;
        // An unknown layer name leaves the layer as it is.
        if (c.Layer is { } layer && s.Document.Layers[layer] is { } target)
            h.Layer = target;

        // Any background text is applied. Text that reads as none, ByLayer or ByBlock clears the
        // background to null.
        if (c.Background is { } background)
            h.BackgroundColor = BackgroundOf(background);

        // Turning associativity off severs the link to the boundary objects.
        if (c.Associative == false && h.IsAssociative)
        {
            h.IsAssociative = false;
            // The boundary objects are cleared together with the flag, so the hatch no longer
            // follows them.
            h.BoundaryObjects.Clear();
        }

        // Runs last, after every field is set, so the pattern lines are rebuilt from the final
        // scale, angle, origin and face. The metric flag follows the drawing's measurement
        // setting.
        h.RebuildPattern(s.HatchPatterns, s.Document.Settings.Measurement == (int)JalteTia.Core.Model.Measurement.Metric);
    }

    /// <summary>
    /// Remembers a change as the next hatch's defaults: a gradient remembers itself as one,
    /// a fill as itself — so the draw session opens with the gallery selection last used.
    /// </summary>
    public static void Remember(CommandDefaults d, HatchChange c)
    {
        if (c.Pattern is { } pattern)
        {
            string upper = pattern.Trim().ToUpperInvariant();
            if (upper.StartsWith(GradientPrefix, StringComparison.Ordinal))
            {
                // Only the name changes here; the remembered gradient keeps its colours and angle.
                d.HatchGradient = d.HatchGradient with { Name = upper[GradientPrefix.Length..] };
                d.HatchGradientActive = true;
            }
            else
            {
                d.HatchGradientActive = false;
                d.HatchSolid = upper is "SOLID" or "USERSOLID";
                // Either user-defined name is remembered as the user-defined type under ANSI31.
                // PatternOf then shows it as ANSI37 in the gallery.
                d.HatchType = upper is "ANSI37" or "ANSI31" ? HatchPatternType.UserDefined : HatchPatternType.Predefined;
                d.HatchName = upper is "ANSI37" or "ANSI31" ? "ANSI31" : upper;
            }
        }
        if (c.Scale is { } scale)
            d.HatchScale = scale;
        if (c.Spacing is { } spacing)
            d.HatchSpacing = spacing;
        if (c.AngleDegrees is { } angle)
        {
            double radians = Wrap(angle * Math.PI / 180.0);
            d.HatchAngle = radians;
            // The angle goes to both the fill and the gradient defaults, so the next hatch opens
            // with it whichever face is chosen.
            d.HatchGradient = d.HatchGradient with { Angle = radians };
        }
        if (c.Double is { } @double)
            d.HatchDouble = @double;
        if (c.Style is { } style)
            d.HatchStyle = style;
        if (c.Associative is { } associative)
            d.HatchAssociative = associative;
        if (c.Origin is { } origin)
            d.HatchOrigin = origin;
        if (c.GradientColor1 is not null || c.GradientColor2 is not null)
            d.HatchGradient = d.HatchGradient with
            {
                Color1 = c.GradientColor1 ?? d.HatchGradient.Color1,
                Color2 = c.GradientColor2 ?? d.HatchGradient.Color2,
                SingleColor = d.HatchGradient.SingleColor && c.GradientColor2 is null,
            };

        if (c.Transparency is { } transparency)
            d.HatchTransparency = transparency == "" ? "" : PropertyEdits.TryTransparency(transparency, out string canonical) ? canonical : d.HatchTransparency;
        if (c.Color is { } colorText)
            d.HatchColor = colorText == "" ? "" : PropertyEdits.TryParseColor(colorText, out CadColor color) ? ColorText(color) : d.HatchColor;
        if (c.Layer is { } layer)
            d.HatchLayer = layer;
        if (c.Background is { } background)
            d.HatchBackground = BackgroundOf(background) is { } bg ? ColorText(bg) : "";
    }

    /// <summary>
    /// Whether the text asks for no background colour.
    /// </summary>
    private static bool Automatic(string text)
        => text.Trim() is ""
            || text.Trim().Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
            || text.Trim().Equals("""ByLayer""", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The background colour the text asks for, or null for none.
    /// </summary>
    public static CadColor? BackgroundOf(string text)
        => Automatic(text) || !PropertyEdits.TryParseColor(text.Trim().Replace("\"", "", StringComparison.OrdinalIgnoreCase), out CadColor color) || color.IsByLayer || color.IsByBlock
            ? null : color;

    /// <summary>
    /// The gallery name of the hatch's own face — either a fill's name or its gradient's.
    /// </summary>
    public static string PatternOf(Hatch h)
        => h.Gradient is { } gradient ? GradientPrefix + gradient.Name
            : h.IsSolid ? "SOLID" : h.PatternType == HatchPatternType.UserDefined ? "ANSI37" : h.PatternName.ToUpperInvariant();

    /// <summary>
    /// The gallery name of a fill carried by the draw defaults — either a fill's name or
    /// its gradient's.
    /// </summary>
    public static string PatternOf(CommandDefaults d)
        => d.HatchGradientActive ? GradientPrefix + d.HatchGradient.Name
            : d.HatchSolid ? "SOLID" : d.HatchType == HatchPatternType.UserDefined ? "ANSI37" : d.HatchName.ToUpperInvariant();

    /// <summary>
    /// The input text of a colour.
    /// </summary>
    public static string ColorText(CadColor c)
        => c.Method switch
        {
            ColorMethod.ByLayer => "",
            ColorMethod.ByBlock => "",
            ColorMethod.TrueColor => c.Rgb.ToString(),
            _ => c.Index.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// Wraps an angle into one turn, as the model stores them.
    /// </summary>
    private static double Wrap(double a) => a - Math.Floor(a / (2 * Math.PI)) * 2 * Math.PI;

    /// <summary>Whether the entity is a solid-filled hatch.</summary>
    public static bool IsSolidFill(Entity e) => e is Hatch { IsSolid: true };

    /// <summary>
    /// Rebuilds each hatch's loops from its closed polyline boundary objects, in one transaction;
    /// a hatch without such objects keeps its loops.
    /// </summary>
    public static Task Boundaries(EditorSession s, IReadOnlyList<Hatch> hatches)
    {
        using (Transaction t = s.StartTransaction("HATCHEDIT"))
        {
            foreach (Hatch h in hatches)
            {
                var loops = h.BoundaryObjects.OfType<Polyline>()
                    .Select(p => CurvePath.FromPoints([.. p.Vertices.Select(v => v.Location)], true)).ToList();
                if (loops.Count == 0) continue;
                t.Modify(h);
                h.SetLoops(loops);
            }
            t.Commit();
        }
        return Task.CompletedTask;
    }
    /// <summary>A transparency typed as text, as a change.</summary>
    public static HatchChange TransparencyChange(string text) => new() { Transparency = text.Trim() };

    /// <summary>An angle typed in degrees (a comma reads as the decimal point), as a change; unreadable text changes nothing.</summary>
    public static HatchChange AngleChange(string text) =>
        double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double degrees)
            ? new HatchChange { AngleDegrees = degrees }
            : new HatchChange();
}
