using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace JalteTia.Core.Entities;

/// <summary>A formatted multi-line text object.</summary>
public sealed class MText : Entity
{
    /// <summary>The default 5/3 grid-spacing ratio used when <c>\P</c> is written without explicit spacing.</summary>
    public const double DefaultLineSpacingRatio = 1.6666666666666667;

    private string? _value;
    private Vector3d _insertPoint;
    private double _height;
    private double _rectangleWidth;
    private MTextAttachment _attachment = MTextAttachment.TopLeft;
    private Vector3d _xAxisDirection;
    private double _rotation;
    private Vector3d _normal = Vector3d.UnitZ;
    private double _lineSpacingFactor = 1.0;
    private MTextLineSpacingStyle _lineSpacingStyle = MTextLineSpacingStyle.AtLeast;
    private TextStyle? _style;
    private MTextBackground _background;
    private CadColor _backgroundColor = CadColor.FromIndex(1);
    private double _backgroundScale = 1.5;

    /// <summary>Creates a text object on the given layer.</summary>
    public MText(Layer layer, string value, Vector3d insertPoint, double height) : base(layer)
    {
        Value = value;
        InsertPoint = insertPoint;
        Height = height;
    }

    /// <summary>The complete, unparsed DXF content, including backslash formatting codes.</summary>
    public string? Value { get => _value; set => _value = value; }

    /// <summary>The attachment point of the object in the local X-Y plane.</summary>
    public Vector3d InsertPoint { get => _insertPoint; set => _insertPoint = value; }

    /// <summary>The nominal text height in drawing units.</summary>
    public double Height { get => _height; set => _height = value; }

    /// <summary>Raw width of the layout rectangle; not necessarily the measured paragraph width.</summary>
    public double RectangleWidth { get => _rectangleWidth; set => _rectangleWidth = value; }

    /// <summary>The nine-point attachment relative to the insert point and relevant extents.</summary>
    public MTextAttachment Attachment { get => _attachment; set => _attachment = value; }

    /// <summary>The local text X direction; when zero, <see cref="Rotation"/> is used instead.</summary>
    public Vector3d XAxisDirection { get => _xAxisDirection; set => _xAxisDirection = value; }

    /// <summary>The text rotation in OCS x-y.</summary>
    public double Rotation { get => _rotation; set => _rotation = value; }

    /// <summary>The entity normal.</summary>
    public Vector3d Normal { get => _normal; set => _normal = value; }

    /// <summary>The line or grid spacing multiplier.</summary>
    public double LineSpacingFactor { get => _lineSpacingFactor; set => _lineSpacingFactor = value; }

    /// <summary>The established <c>\P</c> spacing style.</summary>
    public MTextLineSpacingStyle LineSpacingStyle { get => _lineSpacingStyle; set => _lineSpacingStyle = value; }

    /// <summary>The style used by <c>\F...|p...;</c> runs and uncoded text.</summary>
    public TextStyle? Style { get => _style; set => _style = value; }

    /// <summary>Background fill mode.</summary>
    public MTextBackground Background { get => _background; set => _background = value; }

    /// <summary>Background fill color when <see cref="Background"/> is <see cref="MTextBackground.Color"/>.</summary>
    public CadColor BackgroundColor { get => _backgroundColor; set => _backgroundColor = value; }

    /// <summary>The background fill boundary scale.</summary>
    public double BackgroundScale { get => _backgroundScale; set => _backgroundScale = value; }

    /// <inheritdoc />
    public override string DxfName => Localization.Strings.Entity_MTEXT;

    /// <inheritdoc />
    public override string DisplayName => Localization.Strings.Entity_MTextDisplay;

    /// <summary>The parsed and transcoded source text with paragraph boundaries normalized to newlines.</summary>
    public string PlainText => string.Join(Localization.Strings.NewLine, TextCodes.MTextToParagraphs(_value));

    /// <summary>The plain text of each laid-out line.</summary>
    public List<string> GetLines(ITextMeasurer measurer) => MTextLayout.Build(this, measurer).Lines.Select(x => x.Text).ToList();

    /// <summary>The object frame relative to its entity normal and text direction.</summary>
    public Matrix3d FrameToWorld()
    {
        // The normal is normalized first so the cross product below yields a unit Y axis only when
        // X is perpendicular to it.
        Vector3d normal = Normal.Normalize();
        // A near-zero XAxisDirection falls back to Rotation measured in the OCS of the normal, so
        // either source gives a frame.
        Vector3d x = XAxisDirection.LengthSquared > 1.0e-24
            ? XAxisDirection.Normalize()
            : Ocs.ToWorld(normal).TransformVector(new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0.0));
        // Y is derived from normal and X, giving a right-handed frame even when the stored X axis
        // is not exactly in plane.
        Vector3d y = Vector3d.Cross(normal, x).Normalize();
        return Matrix3d.FromAxes(x, y, normal, InsertPoint);
    }

    /// <inheritdoc />
    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
        MTextLayoutResult layout = MTextLayout.Build(this, context.Measurer);
        // The object frame is applied first, so layout coordinates are local to the insert point
        // and text direction.
        Matrix3d objectToWorld = toWorld * FrameToWorld();
        if (Background != MTextBackground.None && layout.Lines.Count > 0)
        {
            // Attachment values run 1 to 9 row by row: for example, 5 gives column 1 and row 1,
            // the middle center.
            int column = ((int)Attachment - 1) % 3;
            int row = ((int)Attachment - 1) / 3;
            // Left shifts the box so the attachment point sits on the left edge, the middle, or
            // the right edge of the measured width.
            double left = column switch { 0 => 0, 1 => -layout.Width / 2.0, _ => -layout.Width };
            // Y grows upward, so for a top row the box hangs below the insert point and its top
            // edge is at 0.
            double top = row switch { 0 => 0, 1 => layout.Height / 2.0, _ => layout.Height };
            // The mask grows by (scale - 1) times the height on every side; with scale 1.5 and
            // height 2.5 that is 1.25 units, and scales below 1 never shrink it.
            double inflate = Math.Max(0.0, BackgroundScale - 1.0) * Height;
            Vector3d[] local =
            {
                new(left - inflate, top - layout.Height - inflate, 0.0),
                new(left + layout.Width + inflate, top - layout.Height - inflate, 0.0),
                new(left + layout.Width + inflate, top + inflate, 0.0),
                new(left - inflate, top + inflate, 0.0)
            };
            // A null color asks the sink for its window color; only the explicit color mode passes
            // BackgroundColor.
            sink.AddMask([CurvePath.FromPoints([.. local.Select(objectToWorld.Transform)], closed: true)], Background == MTextBackground.Color ? BackgroundColor : null);
        }

        foreach (MTextPlacedRun run in layout.Runs)
        {
            // Blank runs draw nothing, and skipping them keeps empty text records out of the sink.
            if (string.IsNullOrWhiteSpace(run.Text))
            {
                continue;
            }

            MTextCharFormat format = run.Format;
            // Run offsets are in the object frame, so the translation is applied before the
            // frame-to-world matrix.
            Matrix3d transform = objectToWorld * Matrix3d.Translation(new Vector3d(run.X, run.Y, 0.0));
            sink.AddText(new TextRun(run.Text, transform, format.Height, format.WidthFactor,
                format.ObliqueAngle, format.Style, format.Color));
        }

        foreach (MTextDecoration decoration in layout.Decorations)
        {
            sink.AddPath(CurvePath.FromPoints(new[]
            {
                objectToWorld.Transform(new Vector3d(decoration.X1, decoration.Y1, 0.0)),
                objectToWorld.Transform(new Vector3d(decoration.X2, decoration.Y2, 0.0))
            }, closed: false), 0.0);
        }
    }

    /// <inheritdoc />
    /// <returns>The attachment grip in model space.</returns>
    public override IEnumerable<Vector3d> GetGripPoints()
    {
        yield return InsertPoint;
    }

    /// <inheritdoc />
    public override void TransformBy(Matrix3d m)
    {
        // The current frame is read before any field changes, because it depends on the Normal,
        // XAxisDirection and Rotation overwritten below.
        Matrix3d frame = FrameToWorld();
        Vector3d xAxis = frame.XAxis;
        Vector3d normal = PlanarTransform.TransformNormal(Normal, m);
        Vector3d xTransformed = m.TransformVector(xAxis).Normalize();
        // Under a mirror the transformed X axis would show text reversed, so an angle is chosen
        // through Text.NearestTwin from the old and new OCS angles.
        if (PlanarTransform.IsReflection(m))
        {
            Matrix3d normalFrame = Ocs.FromWorld(normal);
            double oldAngle = Math.Atan2(normalFrame.TransformVector(xAxis).Y, normalFrame.TransformVector(xAxis).X);
            double newAngle = Math.Atan2(normalFrame.TransformVector(xTransformed).Y,
                normalFrame.TransformVector(xTransformed).X);
            double angle = Text.NearestTwin(PlanarTransform.NormalizeAngle(oldAngle),
                PlanarTransform.NormalizeAngle(newAngle));
            // The chosen angle is rebuilt in the OCS of the transformed normal so the new X axis
            // lies in the new text plane.
            xTransformed = Ocs.ToWorld(normal).TransformVector(new Vector3d(Math.Cos(angle), Math.Sin(angle), 0.0));
        }
        double scale = PlanarTransform.UniformScale(m);

        InsertPoint = m.Transform(InsertPoint);
        Normal = normal;
        XAxisDirection = xTransformed;
        // Rotation is kept consistent with XAxisDirection, so either can rebuild the frame later.
        Vector3d localX = Ocs.FromWorld(normal).TransformVector(xTransformed);
        Rotation = PlanarTransform.NormalizeAngle(Math.Atan2(localX.Y, localX.X));
        // Only a uniform scale factor is applied, so non-uniform transforms do not distort the
        // text aspect.
        Height *= scale;
        RectangleWidth *= scale;
    }

    /// <inheritdoc />
    public override IEnumerable<EntityProperty> GetProperties()
    {
        var textCategory = Localization.Strings.Property_Text;
        var styleTitle = Localization.Strings.Property_Style;
        var heightTitle = Localization.Strings.Property_Height;
        var rectangleWidthTitle = Localization.Strings.Property_RectangleWidth;
        var attachmentTitle = Localization.Strings.Property_Attachment;
        var backgroundTitle = Localization.Strings.Property_Background;
        var geometryCategory = Localization.Strings.Property_Geometry;

        var insertPointTitle = Localization.Strings.Property_InsertPoint;

        yield return new EntityProperty(textCategory, Localization.Strings.Property_Contents, PlainText);
        yield return new EntityProperty(textCategory, styleTitle, _style?.Name ?? Localization.Strings.NotAvailable);
        yield return new EntityProperty(textCategory, heightTitle, F(_height));
        yield return new EntityProperty(textCategory, rectangleWidthTitle, F(_rectangleWidth));
        yield return new EntityProperty(textCategory, attachmentTitle, _attachment.ToString());
        // Any mode other than the two fill modes, including None, is shown as no background.
        yield return new EntityProperty(textCategory, backgroundTitle, _background switch
        {
            MTextBackground.WindowColor => Localization.Strings.Background_WindowColor,
            MTextBackground.Color => Localization.Strings.Background_Color,
            _ => Localization.Strings.Property_No
        });
        yield return new EntityProperty(geometryCategory, insertPointTitle, F(_insertPoint));
    }
}
