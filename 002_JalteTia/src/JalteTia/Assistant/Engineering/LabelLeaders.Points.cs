using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

/// <summary>The leader of a point's number label: a label the user moved off the ring around the
/// symbol where the arrangement places it is manual and gets a leader from the symbol's edge to the
/// nearest point of the label.</summary>
internal static class LabelLeaderPoints
{
    extension(PointLabels)
    {
        /// <summary>Whether the point's label sits away from its symbol, and then the leader's two
        /// ends (on the symbol, on the label).</summary>
        public static (bool, (Vector3d pole, Vector3d label)?) ManualLeader(EditorSession session, Insert mark)
        {
            var label = mark.Attributes.FirstOrDefault(a => a.Tag == "NUMERO")
                ?? mark.Attributes.FirstOrDefault(a => !a.IsHidden && a.Value.Length > 0);
            if (label is null || label.Value.Length == 0) return (false, null);
            double h = label.Height, w = label.Value.Length * h * 0.8;
            Vector3d at = mark.InsertPoint;
            // The label box as the arrangement sizes it, from its insertion corner.
            double x0 = label.InsertPoint.X, y0 = label.InsertPoint.Y;
            double nx = Math.Clamp(at.X, x0, x0 + w), ny = Math.Clamp(at.Y, y0, y0 + h);
            double dx = nx - at.X, dy = ny - at.Y, gap = Math.Sqrt(dx * dx + dy * dy);
            // The arrangement leaves the label 1.2 symbol scales away; one label height more is still its own place.
            double ring = Math.Abs(mark.Scale.X) * 1.2 + h;
            if (gap <= ring) return (false, null);
            double r = Math.Abs(mark.Scale.X) * PointLabels.SymbolRadius(mark);
            var pole = new Vector3d(at.X + dx / gap * r, at.Y + dy / gap * r, at.Z);
            return (true, (pole, new Vector3d(nx, ny, at.Z)));
        }

        /// <summary>The leader line of the point <paramref name="name"/> at the given elevation, stopped
        /// <paramref name="clear"/> short of the label.</summary>
        public static Line A(Layer layer, string name, double clear, (Vector3d pole, Vector3d label) leader, double height)
        {
            double dx = leader.label.X - leader.pole.X, dy = leader.label.Y - leader.pole.Y, length = Math.Sqrt(dx * dx + dy * dy);
            double k = length > clear && length > 0 ? (length - clear) / length : 1.0;
            var line = new Line(layer, new Vector3d(leader.pole.X, leader.pole.Y, height),
                new Vector3d(leader.pole.X + dx * k, leader.pole.Y + dy * k, height));
            line.SetAppData(PointLabels.LeaderRecord, name);
            return line;
        }
    }
}
