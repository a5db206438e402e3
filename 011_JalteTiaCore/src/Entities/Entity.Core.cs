using System;
using System.Collections.Generic;
using System.Globalization;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Core.Entities
{
    /// <summary>
    /// A CAD entity. Carries identity (handle), its drawing properties, and the behavioral
    /// hooks every entity must implement: tessellation (via <see cref="BuildGeometry"/>),
    /// snap/grip points (<see cref="GetGripPoints"/>) and transformation (<see cref="TransformBy"/>).
    /// </summary>
    public abstract partial class Entity
    {
        /// <summary>Entity handle.</summary>
        public ulong Handle { get; set; }

        /// <summary>
        /// Handle of the object this entity originated from; <c>0</c> when it has none.
        /// </summary>
        public ulong SourceHandle { get; set; }

        private int _editRevision;

        internal void MarkEdited() => _editRevision++;

        /// <summary>Readies a fresh entity to join a block: it replaces nothing.</summary>
        internal void PrepareForAdd() => Replaces = null;

        /// <summary>
        /// Initializes a new entity on the specified layer, applying any scoped
        /// <see cref="EntityDefaults"/>.
        /// </summary>
        protected Entity(Layer layer)
        {
            Layer = layer;

            // This runs after the field initializers, so scoped values replace the ByLayer / 1.0
            // defaults. Outside a scope those defaults remain.
            if (EntityDefaults.Active is { } defaults)
            {
                LineTypeName = defaults.LineTypeName ?? LineTypeName;
                LineTypeScale = defaults.LineTypeScale;
                Color = defaults.Color;
                LineWeight = defaults.LineWeight;
                Transparency = defaults.Transparency;
            }
        }

        /// <summary>Count of edits marked since construction.</summary>
        public int EditRevision => _editRevision;

        /// <summary>DWG symbol-table / DXF entity name (e.g. "LINE", "LWPOLYLINE").</summary>
        public abstract string DxfName { get; }

        /// <summary>Short human label for inspectors/property panels.</summary>
        public abstract string DisplayName { get; }

        /// <summary>Tessellates this entity into <paramref name="sink"/>.</summary>
        public abstract void BuildGeometry(GeometryContext context, Matrix3d toWorld, IGeometrySink sink);

        /// <summary>Snap/grip points of this entity.</summary>
        public abstract IEnumerable<Vector3d> GetGripPoints();

        /// <summary>Transforms this entity by <paramref name="m"/>.</summary>
        public abstract void TransformBy(Matrix3d m);

        /// <summary>Resolved layer.</summary>
        public Layer Layer { get; set; }

        /// <summary>Entity color; defaults to ByLayer.</summary>
        public CadColor Color { get; set; } = CadColor.ByLayer;

        /// <summary>Linetype name; defaults to ByLayer.</summary>
        public string LineTypeName { get; set; } = LineTypes.ByLayer;

        /// <summary>Stroke weight; defaults to ByLayer.</summary>
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        /// <summary>Transparency; defaults to ByLayer.</summary>
        public CadTransparency Transparency { get; set; } = CadTransparency.ByLayer;

        /// <summary>Scale applied to the linetype pattern in drawing units.</summary>
        public double LineTypeScale { get; set; } = 1.0;

        /// <summary>Whether the entity is invisible.</summary>
        public bool IsInvisible { get; set; }

        /// <summary>The entity this one replaces, if any.</summary>
        public Entity? Replaces { get; internal set; }

        /// <summary><see cref="Handle"/> as hexadecimal text.</summary>
        public string HandleHex => Handle.ToString("X", CultureInfo.InvariantCulture);

        /// <summary>Property rows for inspectors/property panels.</summary>
        public virtual IEnumerable<EntityProperty> GetProperties() => Array.Empty<EntityProperty>();

        /// <summary>
        /// Copy of this entity; subclasses copy their collections in <see cref="CloneCollections"/>.
        /// </summary>
        public Entity Clone()
        {
            // MemberwiseClone is shallow. Layer, Replaces and the app-data map are shared with the
            // original, and the handle and edit revision are copied as they are. Subclasses must
            // deep-copy any mutable collections in CloneCollections. Sharing the app-data map is
            // harmless because SetAppData never mutates it in place.
            var copy = (Entity)MemberwiseClone();
            copy.CloneCollections();
            return copy;
        }

        protected virtual void CloneCollections()
        {
        }

        public void RestoreFrom(Entity snapshot)
        {
            // An exact type match is required because the field list below is taken from this
            // instance's type. Fields declared only on a different subclass would not line up.
            if (snapshot.GetType() != GetType())
                throw new ArgumentException($"Cannot restore from {snapshot.GetType().Name} into {GetType().Name}.", nameof(snapshot));

            // The snapshot is cloned first so this entity does not end up sharing collections with
            // the snapshot, which could then be edited independently.
            var copy = snapshot.Clone();
            // Every instance field is copied, including backing fields, _editRevision and the
            // app-data map, so Handle and the edit count are also rolled back to the snapshot's
            // values.
            foreach (var field in EntityProperties.Of(GetType()))
                field.SetValue(this, field.GetValue(copy));
        }

        /// <summary>
        /// Values are rounded to at most five decimals with trailing zeros dropped, e.g. 1.234567
        /// gives "1.23457" and 2.0 gives "2". Invariant culture always yields '.' as the decimal
        /// separator.
        /// </summary>
        protected static string F(double v) => v.ToString("0.#####", CultureInfo.InvariantCulture);
        protected static string F(Vector3d p) => $"{p.X.ToString("0.#####", CultureInfo.InvariantCulture)}, {p.Y.ToString("0.#####", CultureInfo.InvariantCulture)}, {p.Z.ToString("0.#####", CultureInfo.InvariantCulture)}";
        /// <summary>
        /// Converts radians to degrees for display, e.g. π/2 gives "90°".
        /// </summary>
        protected static string Deg(double radians) => (radians * 180.0 / Math.PI).ToString("0.#####", CultureInfo.InvariantCulture) + "°";

        public override string ToString() => $"{DxfName} #{HandleHex} layer={Layer.Name}";
    }
}
