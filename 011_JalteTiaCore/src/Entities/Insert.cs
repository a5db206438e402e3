/*
 * Represents a block reference placed by an insertion point, per-axis scale, rotation and normal,
 * optionally repeated as a grid of columns and rows. GetBlockTransforms turns this state into one
 * matrix per grid element. Grips and properties report the insertion point in world coordinates
 * through the OCS from Normal. TransformBy updates these values for a world matrix, puts any
 * mirror into X scale, rotation and column spacing, and passes the matrix on to each attribute.
 */
using System.Globalization;

using JalteTia.Core.Commands;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities;

/// <summary>A block reference from INSERT. MINSERT arrays are described by column/row counts
/// and spacing and yield one transform per array element.</summary>
public sealed class Insert : Entity
{
    private BlockDefinition _block;
    private Vector3d _insertPoint;
    private Vector3d _scale = new(1, 1, 1);
    private double _rotation;
    private Vector3d _normal = Vector3d.UnitZ;
    private int _columns = 1;
    private int _rows = 1;
    private double _columnSpacing;
    private double _rowSpacing;
    private List<AttributeReference> _attributes = new();

    public Insert(Layer layer, BlockDefinition block, Vector3d insertPoint) : base(layer)
    {
        Block = block;
        InsertPoint = insertPoint;
    }

    public BlockDefinition Block { get => _block; set => _block = value; }
    public Vector3d InsertPoint { get => _insertPoint; set => _insertPoint = value; }
    public Vector3d Scale { get => _scale; set => _scale = value; }
    /// <summary>Rotation in the OCS.</summary>
    public double Rotation { get => _rotation; set => _rotation = value; }
    public Vector3d Normal { get => _normal; set => _normal = value; }

    public int ColumnCount { get => _columns; set => _columns = value; }
    public int RowCount { get => _rows; set => _rows = value; }
    public double ColumnSpacing { get => _columnSpacing; set => _columnSpacing = value; }
    public double RowSpacing { get => _rowSpacing; set => _rowSpacing = value; }

    public List<AttributeReference> Attributes { get => _attributes; private set => _attributes = value; }

    public override string DxfName => AcadObjectIds.EntityInsert;
    public override string DisplayName => CadCommands.Insert;

    /// <summary>The per-instance transforms of a MINSERT array (including (0,0) at index 0).</summary>
    public IEnumerable<Matrix3d> GetBlockTransforms()
    {
        // The iterator runs only when it is enumerated, so it reads the property values current at
        // that time. The block base point is subtracted before scaling, and the grid offset sits
        // between the rotation and the scaling in the product.
        var ocs = Ocs.ToWorld(Normal);
        var baseTransform = ocs * Matrix3d.Translation(InsertPoint) * Matrix3d.RotationZ(Rotation);
        var scale = Matrix3d.Scaling(Scale.X, Scale.Y, Scale.Z) * Matrix3d.Translation(-Block.BasePoint);

        // Counts below one are clamped to one, so a zero or negative count still yields the single
        // base transform. Rows form the outer loop: with 3 columns and 2 rows, six transforms come
        // out with the column changing fastest. Element (col 2, row 1) is offset by
        // (2*ColumnSpacing, RowSpacing, 0).
        int columns = Math.Max(1, ColumnCount);
        int rows = Math.Max(1, RowCount);
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < columns; col++)
            {
                var offset = col == 0 && row == 0
                    ? Matrix3d.Identity
                    : Matrix3d.Translation(new Vector3d(col * ColumnSpacing, row * RowSpacing, 0));
                yield return baseTransform * offset * scale;
            }
    }

    public override void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink)
    {
    }

    public override IEnumerable<Vector3d> GetGripPoints()
    {
        // InsertPoint is stored in OCS coordinates, so it is mapped to world before it becomes the
        // first grip. Each gripped attribute then adds only its first grip point.
        var points = new List<Vector3d> { Ocs.ToWorld(Normal).Transform(InsertPoint) };
        points.AddRange(GrippedAttributes().Select(c => c.GetGripPoints().First()));
        return points;
    }

    /// <summary>The attribute values shown as separate grips, in insertion order.</summary>
    public IEnumerable<AttributeReference> GrippedAttributes()
        => Attributes.Where(c => !c.IsHidden && !c.LockPosition);

    /// <summary>
    /// The copy gets its own list of cloned attribute references, so editing attributes on one
    /// insert leaves the other unchanged.
    /// </summary>
    protected override void CloneCollections()
        => Attributes = Attributes.Select(c => (AttributeReference)c.Clone()).ToList();

    public override void TransformBy(Matrix3d m)
    {
        // The OCS-to-OCS transform is built from the current Normal, so Normal may be overwritten
        // only at the end of the method. Only a single uniform scale factor is taken from m.
        var normal = PlanarTransform.TransformNormal(Normal, m);
        var ocsTransform = PlanarTransform.OcsToOcs(Normal, m, normal);
        double uniformScale = PlanarTransform.UniformScale(m);
        double newRotation = PlanarTransform.TransformAngle(Rotation, ocsTransform);

        InsertPoint = ocsTransform.Transform(InsertPoint);
        if (ocsTransform.IsMirroredInPlan)
        {
            // Insert X scale and rotation absorb the mirror together.
            Rotation = PlanarTransform.NormalizeAngle(newRotation + Math.PI);
            Scale = new Vector3d(-Scale.X * uniformScale, Scale.Y * uniformScale, Scale.Z * uniformScale);
            // The uniform scale is applied after this branch. For example, with Scale (2,2,1),
            // ColumnSpacing 5 and a mirror of uniform scale 1, the result is Scale (-2,2,1) and
            // ColumnSpacing -5.
            ColumnSpacing = -ColumnSpacing;
        }
        else
        {
            Rotation = newRotation;
            Scale *= uniformScale;
        }

        ColumnSpacing *= uniformScale;
        RowSpacing *= uniformScale;
        Normal = normal;

        // Attributes receive the world matrix m itself, not the OCS-to-OCS transform used above.
        foreach (var attribute in Attributes)
            attribute.TransformBy(m);
    }

    public override IEnumerable<EntityProperty> GetProperties()
    {
        // The insertion point is listed in world coordinates. Rotation is kept in radians, as the
        // Math.PI shift in TransformBy shows, and is formatted through Deg.
        return new[]
        {
            new EntityProperty(AcadPropertyCategories.Misc, AcadPropertyNames.BlockName, Block.Name),
            new EntityProperty(AcadPropertyCategories.Geometry, AcadPropertyNames.InsertionPoint, F(Ocs.ToWorld(Normal).Transform(InsertPoint))),
            new EntityProperty(AcadPropertyCategories.Geometry, AcadPropertyNames.ScaleX, F(Scale.X)),
            new EntityProperty(AcadPropertyCategories.Geometry, AcadPropertyNames.ScaleY, F(Scale.Y)),
            new EntityProperty(AcadPropertyCategories.Geometry, AcadPropertyNames.ScaleZ, F(Scale.Z)),
            new EntityProperty(AcadPropertyCategories.Geometry, AcadPropertyNames.Rotation, Deg(Rotation)),
            new EntityProperty(AcadPropertyCategories.Misc, AcadPropertyNames.AttributeCount, Attributes.Count.ToString(CultureInfo.InvariantCulture)),
        };
    }
}
