/*
 * Builds the list of property-palette rows for one selected entity. Build resets the shared row
 * list and owner, adds the common rows, then dispatches on the entity's runtime type to a per-type
 * method. Where a session exists, it appends extra editable properties. Each row holds display
 * text and an optional parser; the parser's tuple result carries either a message or an Action to
 * run later. Distances and angles are formatted and parsed through the document settings captured
 * in the constructor. Types without their own method fall back to GeometryRows, which merges the
 * entity's own property list with the session's editable geometry properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

public static partial class PropertyPalette
{
    /// <summary>
    /// Populates the palette rows: common properties first, then the
    /// geometry rows of the selected entity.
    /// </summary>
    private sealed partial class Builder
    {
        /// <summary>
        /// The session may be null. Build and GeometryRows check for null and then skip every
        /// session-supplied editable property.
        /// </summary>
        public Builder(Document document, EditorSession session)
        {
            this.document = document;
            this.session = session;
            sheet = document.Settings;
        }

        /// <summary>
        /// The last two arguments are fixed here, so every distance row is formatted the same way
        /// apart from the sheet's units and precision.
        /// </summary>
        private string FormatDistance(double value) =>
            UnitFormat.Distance(value, sheet.LinearUnits, sheet.LinearUnitPrecision, 0, false);

        private string FormatAngle(double value) =>
            UnitFormat.Angle(value, sheet.AngularUnits, sheet.AngularUnitPrecision, sheet.AngleBase, sheet.AngleClockwise, 0, false);

        private static string FormatInvariant(double value) => value.ToString(aho.aqe.Bl(), System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// With a positive precision, the format is a prefix followed by that many zeros, capped at
        /// eight. Precision 3 gives three zeros and precision 12 gives eight. Invariant culture
        /// keeps the decimal separator independent of the user's locale.
        /// </summary>
        private string FormatScale(double value) =>
            value.ToString(sheet.LinearUnitPrecision > 0 ? aho.aqe.lF() + new string('0', Math.Min(sheet.LinearUnitPrecision, 8)) : aho.aqe.D(), System.Globalization.CultureInfo.InvariantCulture);

        private static bool TryParseNumber(string text, out double value) => InputParser.TryParseNumber(text.Trim(), out value);

        /// <summary>
        /// This undoes the display convention. Typed degrees become radians, are negated when the
        /// sheet measures clockwise, and are then offset by the base angle. For example, 90 typed
        /// with clockwise on and base 0 gives -π/2. With counter-clockwise and a base of π/2 it
        /// gives π. On failure the result is 0 and false.
        /// </summary>
        private bool TryParseAngle(string text, out double radians)
        {
            radians = 0d;
            if (!UnitFormat.TryParseAngle(text, out double degrees))
                return false;
            double angle = degrees * Math.PI / 180d;
            radians = (sheet.AngleClockwise ? -angle : angle) + sheet.AngleBase;
            return true;
        }

        /// <summary>
        /// A parser result is (message, action). Apply leaves the message null, so the change runs
        /// only when the caller invokes the action.
        /// </summary>
        private static (string, Action) Error(string message) => (message, null);

        private static (string, Action) Apply(Action apply) => (null, apply);

        /// <summary>
        /// Every row is stamped with the current owner, so Build must set owner before any row is
        /// added. Rows appear in the order these calls happen.
        /// </summary>
        private void AddRow(string category, string name, string value, Func<string, (string, Action)>? parse = null, IReadOnlyList<string>? options = null, bool rebuild = false)
        {
            fields.Add(new PropertyEntry(category, name, value, owner, parse, options, rebuild));
        }

        private void AddRow(string category, string name, string value)
        {
            AddRow(category, name, value, null, null, false);
        }

        /// <summary>
        /// A null setter leaves the parser null, so the row is read-only. With positive set, zero
        /// or negative input returns default, meaning neither a message nor an action. For example,
        /// a radius of "0" changes nothing.
        /// </summary>
        private void DistanceRow(string category, string name, double value, Action<double>? set, bool positive = false)
        {
            AddRow(category, name, FormatDistance(value),
                set == null ? null : text => TryParseNumber(text, out var parsed) && (!positive || parsed > 0) ? Apply(() => set(parsed)) : default,
                null, false);
        }

        private void ScaleRow(string category, string name, double value, Action<double>? set, bool positive = false)
        {
            AddRow(category, name, FormatScale(value),
                set == null ? null : text => TryParseNumber(text, out var parsed) && (!positive || parsed > 0) ? Apply(() => set(parsed)) : default,
                null, false);
        }

        /// <summary>
        /// The setter receives radians already adjusted for the sheet's direction and base angle,
        /// matching how FormatAngle displayed the value.
        /// </summary>
        private void AngleRow(string category, string name, double value, Action<double>? set)
        {
            AddRow(category, name, FormatAngle(value),
                set == null ? null : text => TryParseAngle(text, out var radians) ? Apply(() => set(radians)) : default,
                null, false);
        }

        /// <summary>
        /// Input is trimmed and compared case-insensitively against the same two texts offered as
        /// options. Anything else yields no action.
        /// </summary>
        private void BoolRow(string category, string name, bool value, Action<bool>? set)
        {
            AddRow(category, name, value ? aho.aqe.Bx() : aho.aqe.BX(),
                set == null ? null : text =>
                    string.Equals(text.Trim(), aho.aqe.Bx(), StringComparison.OrdinalIgnoreCase) ? Apply(() => set(true))
                    : string.Equals(text.Trim(), aho.aqe.BX(), StringComparison.OrdinalIgnoreCase) ? Apply(() => set(false))
                    : default,
                new[] { aho.aqe.Bx(), aho.aqe.BX() }, false);
        }

        /// <summary>
        /// Each axis setter rebuilds the whole vector from the edited component plus the other two
        /// components captured when the rows were built. Editing X therefore keeps the Y and Z
        /// shown at build time.
        /// </summary>
        private void VectorRows(string category, Func<string, string> label, Vector3d vector, Action<Vector3d>? set)
        {
            DistanceRow(category, label(aho.aqe.cL()), vector.X, set == null ? null : x => set(new Vector3d(x, vector.Y, vector.Z)), false);
            DistanceRow(category, label(aho.aqe.Cu()), vector.Y, set == null ? null : y => set(new Vector3d(vector.X, y, vector.Z)), false);
            DistanceRow(category, label(aho.aqe.co()), vector.Z, set == null ? null : z => set(new Vector3d(vector.X, vector.Y, z)), false);
        }

        public List<PropertyEntry> Build(Entity entity)
        {
            // A fresh list is created on each call, so rows from a previous entity never leak into
            // this one. Owner is set before CommonRows runs because AddRow reads it.
            fields = new List<PropertyEntry>();
            owner = entity;
            // inPlane is true when IsWorldZ holds for the entity's normal. It is also true for 3D
            // polylines and for types without a listed normal. The per-type methods use it to
            // decide which positional values may be edited.
            bool inPlane = entity switch
            {
                Circle circle => IsWorldZ(circle.Normal),
                Ellipse ellipse => IsWorldZ(ellipse.Normal),
                Text text => IsWorldZ(text.Normal),
                MText mtext => IsWorldZ(mtext.Normal),
                Insert insert => IsWorldZ(insert.Normal),
                Polyline polyline => polyline.Is3D || IsWorldZ(polyline.Normal),
                _ => true,
            };
            CommonRows(entity);
            switch (entity)
            {
                case Line line:
                    LineRows(line);
                    break;
                // Order matters here. Only 2D polylines match this case; 3D polylines fall to the
                // next case, get generic rows and return early without the session extras.
                case Polyline polyline when !polyline.Is3D:
                    PolylineRows(polyline, inPlane);
                    break;
                case Polyline:
                    GeometryRows(entity);
                    return fields;
                case Arc arc:
                    ArcRows(arc, inPlane);
                    break;
                case Circle circle:
                    CircleRows(circle, inPlane);
                    break;
                case Ellipse ellipse:
                    DrawEllipseProperties(ellipse, inPlane);
                    break;
                case Spline spline:
                    DrawSplineProperties(spline);
                    break;
                case Hatch hatch:
                    DrawHatchProperties(hatch);
                    break;
                // This case sits before Text. Any attribute entity that would also match Text
                // therefore gets generic geometry rows instead of text rows.
                case AttributeReference or AttributeDefinition:
                    GeometryRows(entity);
                    break;
                case Text text:
                    DrawTextProperties(text, inPlane);
                    break;
                case MText mtext:
                    DrawMTextProperties(mtext, inPlane);
                    break;
                case Insert insert:
                    DrawInsertProperties(insert, inPlane);
                    break;
                case Point point:
                    VectorRows(aho.aqe.bb(), static axis => $"{S("Snap_Location")} {axis}", point.Location, location => point.Location = location);
                    break;
                case Dimension dimension:
                    AddDimensionRows(dimension);
                    break;
                case RasterImage image:
                    AddRasterImageRows(image);
                    break;
                // Viewports whose IsPaperView is true skip this case and reach the default branch.
                case PaperViewport viewport when !viewport.IsPaperView:
                    AddPaperViewportRows(viewport);
                    break;
                // GeometryRows already includes the session's editable geometry properties, and
                // this branch returns before the extras are appended.
                default:
                    GeometryRows(entity);
                    return fields;
            }
            // Extras need a session and are never added for attribute entities. They are appended
            // after all type-specific rows.
            if (session != null && entity is not (AttributeReference or AttributeDefinition))
            {
                foreach (EditableProperty property in PropertyEdits.Extra(session, entity))
                    EditableRow(property);
            }
            return fields;
        }

        /// <summary>
        /// Editable properties are keyed by (Category, Name). ToDictionary throws if the session
        /// returns two with the same key. An entity property that has a matching editable entry is
        /// replaced in place, so the entity's own ordering is kept. The others become read-only
        /// rows with rebuild set. Editable entries with no matching entity property are appended at
        /// the end.
        /// </summary>
        private void GeometryRows(Entity entity)
        {
            var editable = session == null
                ? new Dictionary<(string, string), EditableProperty>()
                : PropertyEdits.Geometry(session, entity).ToDictionary(property => (property.Category, property.Name));
            var shown = new HashSet<(string, string)>();
            foreach (EntityProperty property in entity.GetProperties())
            {
                if (editable.TryGetValue((property.Category, property.Name), out var edit))
                {
                    shown.Add((property.Category, property.Name));
                    EditableRow(edit);
                }
                else
                {
                    AddRow(property.Category, property.Name, property.Value, null, null, true);
                }
            }
            foreach (EditableProperty edit in editable.Values.Where(property => !shown.Contains((property.Category, property.Name))))
                EditableRow(edit);
        }

        /// <summary>
        /// The typed text goes straight to property.Apply, and its result becomes the message slot
        /// with no deferred action. That Apply therefore runs during parsing, not when the action
        /// is invoked.
        /// </summary>
        private void EditableRow(EditableProperty property)
        {
            AddRow(property.Category, property.Name, property.Value, text => (property.Apply(text), null), null, true);
        }

        /// <summary>
        /// The option lists start with two fixed entries. Line types then add the document's names,
        /// skipping case-insensitive repeats of those two entries.
        /// </summary>
        private void CommonRows(Entity entity)
        {
            var layers = document.Layers.Select(layer => layer.Name).ToList();
            var lineTypes = new List<string> { aho.aqe.Cb(), aho.aqe.CC() };
            lineTypes.AddRange(document.LineTypes.Select(lineType => lineType.Name)
                .Where(name => !string.Equals(name, aho.aqe.Cb(), StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(name, aho.aqe.CC(), StringComparison.OrdinalIgnoreCase)));
            var lineWeights = new List<string> { aho.aqe.Cb(), aho.aqe.CC(), aho.aqe.bd() };
            lineWeights.AddRange(LineWeight.Standard.Select(weight => LineWeightText(new LineWeight(weight))));

            string[] colours = [aho.aqe.Cb(), aho.aqe.CC(), .. ColorNames, aho.aqe.lf()];
            AddRow(aho.aqe.Bi(), aho.aqe.Bj(), ColorText(entity.Color),
                text => TryParseColor(text, out var color) ? Apply(() => entity.Color = color) : default,
                colours, false);
            // Only an existing layer matched case-insensitively by trimmed name is accepted. An
            // unknown name yields no action, and no layer is created.
            AddRow(aho.aqe.Bi(), aho.aqe.BJ(), entity.Layer.Name,
                text => document.Layers.FirstOrDefault(layer => string.Equals(layer.Name, text.Trim(), StringComparison.OrdinalIgnoreCase)) is { } layer
                    ? Apply(() => entity.Layer = layer)
                    : default,
                layers, false);
            // Any trimmed text is assigned as the line type name. Unlike the layer row, it is not
            // checked against the document's line types.
            AddRow(aho.aqe.Bi(), aho.aqe.BK(), LineTypeText(entity.LineTypeName),
                text => Apply(() => entity.LineTypeName = text.Trim()),
                lineTypes, false);
            // Inserts get a read-only scale row. Other entities accept only a positive scale.
            ScaleRow(aho.aqe.Bi(), aho.aqe.Bk(), entity.LineTypeScale, entity is Insert ? null : scale => entity.LineTypeScale = scale, true);
            AddRow(aho.aqe.Bi(), aho.aqe.lG(), aho.aqe.lg());
            AddRow(aho.aqe.Bi(), aho.aqe.BM(), LineWeightText(entity.LineWeight),
                text => LineWeight.TryParse(text, out var weight) ? Apply(() => entity.LineWeight = weight) : default,
                lineWeights, false);
            AddRow(aho.aqe.Bi(), aho.aqe.BL(), TransparencyText(entity.Transparency),
                text => JalteTia.Core.Colors.CadTransparency.TryParse(text, out var transparency) ? Apply(() => entity.Transparency = transparency) : default,
                new[] { aho.aqe.Cb(), aho.aqe.CC(), aho.aqe.D(), aho.aqe.lH(), aho.aqe.lh(), aho.aqe.lI(), aho.aqe.li(), aho.aqe.lJ(), aho.aqe.lj(), aho.aqe.lK(), aho.aqe.lk(), aho.aqe.lL() },
                false);
            AddRow(aho.aqe.Bi(), aho.aqe.ll(), string.Empty);
            // Dimensions end the common rows here, so they never receive the two optional rows
            // added below.
            if (entity is Dimension dimension)
            {
                AddRow(aho.aqe.Bi(), aho.aqe.bJ(), dimension.Associations.Count > 0 ? aho.aqe.Bx() : aho.aqe.BX());
                return;
            }
            if (entity is Line or Arc or Circle or Point
                || entity is Polyline { Is3D: false }
                || entity is Text and not (AttributeReference or AttributeDefinition))
                AddRow(aho.aqe.Bi(), aho.aqe.Bm(), FormatDistance(0d));
            if (entity is not (Ellipse or Spline or Hatch or RasterImage or PaperViewport))
                AddRow(aho.aqe.lM(), aho.aqe.lm(), aho.aqe.Cb());
        }

        /// <summary>
        /// The deltas, length and angle are computed from the current endpoints and are read-only.
        /// Editing a start or end row changes them on the next build.
        /// </summary>
        private void LineRows(Line line)
        {
            VectorRows(aho.aqe.bb(), static axis => $"{S("Snap_Start")} {axis}", line.Start, start => line.Start = start);
            VectorRows(aho.aqe.bb(), static axis => $"{S("Snap_End")} {axis}", line.End, end => line.End = end);
            var delta = line.End - line.Start;
            AddRow(aho.aqe.bb(), aho.aqe.lN(), FormatDistance(delta.X));
            AddRow(aho.aqe.bb(), aho.aqe.ln(), FormatDistance(delta.Y));
            AddRow(aho.aqe.bb(), aho.aqe.lO(), FormatDistance(delta.Z));
            AddRow(aho.aqe.bb(), aho.aqe.bV(), FormatDistance(delta.Length));
            // Atan2 takes (dy, dx), so a delta of (0, 1) gives π/2 before FormatAngle applies the
            // sheet's base and direction.
            AddRow(aho.aqe.bb(), aho.aqe.bF(), FormatAngle(Math.Atan2(delta.Y, delta.X)));
        }

        private void PolylineRows(Polyline polyline, bool inPlane)
        {
            int count = polyline.Vertices.Count;
            // The current vertex index is stored per polyline outside the entity, so it persists
            // across rebuilds of the palette.
            var state = EntityCounters.GetValue(polyline, static _ => new StrongBox<int>(0));
            // The clamp keeps the index valid if vertices were removed. With 5 vertices a stored 7
            // becomes 4, and with none it becomes 0, which pairs with the default vertex below.
            int index = Math.Clamp(state.Value, 0, Math.Max(0, count - 1));
            var vertex = count != 0 ? polyline.Vertices[index] : default(PolylineVertex);
            // The row shows a 1-based number. Input must lie between 1 and count and is stored as
            // number - 1. Rebuild is set so the palette reloads and shows the newly chosen vertex.
            AddRow(aho.aqe.bb(), aho.aqe.lo(), (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                text => int.TryParse(text.Trim(), NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) && number >= 1 && number <= count
                    ? Apply(() => state.Value = number - 1)
                    : default,
                null, true);
            // Vertex edits replace the whole record at the captured index, copied from the vertex
            // read at build time with one field changed. They are allowed only in plane and when a
            // vertex exists. Constant width and elevation stay editable regardless.
            bool editable = inPlane && count > 0;
            DistanceRow(aho.aqe.bb(), aho.aqe.lP(), vertex.Location.X,
                editable ? (double x) => polyline.Vertices[index] = vertex with { Location = vertex.Location with { X = x } } : null, false);
            DistanceRow(aho.aqe.bb(), aho.aqe.lp(), vertex.Location.Y,
                editable ? (double y) => polyline.Vertices[index] = vertex with { Location = vertex.Location with { Y = y } } : null, false);
            DistanceRow(aho.aqe.bb(), aho.aqe.lQ(), vertex.StartWidth,
                editable ? (double width) => polyline.Vertices[index] = vertex with { StartWidth = width } : null, false);
            DistanceRow(aho.aqe.bb(), aho.aqe.lq(), vertex.EndWidth,
                editable ? (double width) => polyline.Vertices[index] = vertex with { EndWidth = width } : null, false);
            DistanceRow(aho.aqe.bb(), aho.aqe.bv(), polyline.ConstantWidth, width => polyline.ConstantWidth = width, false);
            DistanceRow(aho.aqe.bb(), aho.aqe.lR(), polyline.Elevation, elevation => polyline.Elevation = elevation, false);
            var curve = PlanarCurve.From(polyline);
            // The absolute value is taken because PolylineArea may be signed by winding direction.
            // Length falls back to 0 when PlanarCurve.From returns null.
            AddRow(aho.aqe.bb(), aho.aqe.bY(), FormatDistance(Math.Abs(PolylineArea(polyline))));
            AddRow(aho.aqe.bb(), aho.aqe.bV(), FormatDistance(curve?.Length ?? 0d));
            BoolRow(aho.aqe.BW(), aho.aqe.bW(), polyline.IsClosed, closed => polyline.IsClosed = closed);
            AddRow(aho.aqe.BW(), aho.aqe.lr(), polyline.LineTypeGeneration ? aho.aqe.bD() : aho.aqe.bc(),
                text => string.Equals(text.Trim(), aho.aqe.bD(), StringComparison.OrdinalIgnoreCase) ? Apply(() => polyline.LineTypeGeneration = true)
                    : string.Equals(text.Trim(), aho.aqe.bc(), StringComparison.OrdinalIgnoreCase) ? Apply(() => polyline.LineTypeGeneration = false)
                    : default,
                new[] { aho.aqe.bD(), aho.aqe.bc() }, false);
        }

        private void ArcRows(Arc arc, bool inPlane)
        {
            // Start and end points come from the converted curve and are read-only. The centre is
            // editable in local coordinates only when inPlane; otherwise its world position is
            // shown read-only.
            EllipticArc curve = arc.ToArc();
            VectorRows(aho.aqe.bb(), static axis => $"{S("Snap_Start")} {axis}", curve.StartPoint, null);
            VectorRows(aho.aqe.bb(), static axis => $"{S("Snap_Center")} {axis}", inPlane ? arc.Center : arc.CenterWcs,
                inPlane ? (Vector3d center) => arc.Center = center : null);
            VectorRows(aho.aqe.bb(), static axis => $"{S("Snap_End")} {axis}", curve.EndPoint, null);
            DistanceRow(aho.aqe.bb(), aho.aqe.Bt(), arc.Radius, inPlane ? (double radius) => arc.Radius = radius : null, true);
            AngleRow(aho.aqe.bb(), aho.aqe.lS(), arc.StartAngle, inPlane ? (double angle) => arc.StartAngle = angle : null);
            AngleRow(aho.aqe.bb(), aho.aqe.ls(), arc.EndAngle, inPlane ? (double angle) => arc.EndAngle = angle : null);
            // Sweep is formatted with a zero base and counter-clockwise direction because it is an
            // angle difference, not a direction. The same is true of the arc length below. For
            // example, a radius of 2 with a sweep of π/2 gives a length of π ≈ 3.1416.
            AddRow(aho.aqe.bb(), aho.aqe.lT(), UnitFormat.Angle(arc.Sweep, sheet.AngularUnits, sheet.AngularUnitPrecision, 0d, false, 0, false));
            AddRow(aho.aqe.bb(), aho.aqe.lt(), FormatDistance(arc.Radius * arc.Sweep));
            // Circular segment area between the arc and its chord.
            AddRow(aho.aqe.bb(), aho.aqe.bY(), FormatDistance(arc.Radius * arc.Radius * (arc.Sweep - Math.Sin(arc.Sweep)) / 2d));
            VectorRows(aho.aqe.bb(), static axis => $"{S("Circ_Normal")} {axis}", arc.Normal, null);
        }

        private void CircleRows(Circle circle, bool inPlane)
        {
            VectorRows(aho.aqe.bb(), static axis => $"{S("Circ_Center")} {axis}", inPlane ? circle.Center : circle.CenterWcs,
                inPlane ? (Vector3d center) => circle.Center = center : null);
            // Radius, diameter, circumference and area all write the radius through inverse
            // formulas, each requiring a positive value. They are editable even when the centre is
            // not. For example, a circumference of 10 sets the radius to 10/τ ≈ 1.5915.
            DistanceRow(aho.aqe.bb(), aho.aqe.Bt(), circle.Radius, radius => circle.Radius = radius, true);
            DistanceRow(aho.aqe.bb(), aho.aqe.BU(), circle.Radius * 2d, diameter => circle.Radius = diameter / 2d, true);
            DistanceRow(aho.aqe.bb(), aho.aqe.bx(), Math.Tau * circle.Radius, circumference => circle.Radius = circumference / Math.Tau, true);
            // An area of 100 sets the radius to √(100/π) ≈ 5.642.
            DistanceRow(aho.aqe.bb(), aho.aqe.bY(), Math.PI * circle.Radius * circle.Radius, area => circle.Radius = Math.Sqrt(area / Math.PI), true);
            VectorRows(aho.aqe.bb(), static axis => $"{S("Circ_Normal")} {axis}", circle.Normal, null);
        }
    }
}
