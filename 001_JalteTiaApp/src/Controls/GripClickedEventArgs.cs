/*
 * Event data for a grip click: the selected entities, the clicked grip point, and a tolerance
 * value, all fixed at construction.
 */
using System;
using System.Collections.Generic;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Controls
{
    public sealed class GripClickedEventArgs : EventArgs
    {
        public GripClickedEventArgs(IReadOnlyList<Entity> selection, Vector3d grip, double tolerance)
        {
            Selection = selection;
            Grip = grip;
            Tolerance = tolerance;
        }

        public IReadOnlyList<Entity> Selection { get; }

        public Vector3d Grip { get; }

        public double Tolerance { get; }
    }
}
