/*
 * Event data for a picked point, with Shift and Ctrl state, a pick index and an optional hit.
 */
using System;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.App.Controls
{
    public sealed class PointPickedEventArgs : EventArgs
    {
        public PointPickedEventArgs(Vector3d point)
        {
            Point = point;
            // Pick stays at -1 unless an object initializer sets it.
            Pick = -1;
        }

        public Vector3d Point { get; }
        public bool Shift { get; init; }
        public bool Ctrl { get; init; }

        public int Pick { get; init; }

        public PickHit? Hit { get; init; }
    }
}
