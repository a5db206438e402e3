/*
 * Carries a cursor position as X and Y world coordinates.
 */
using System;

namespace JalteTia.App.Controls
{
    public sealed class CursorWorldEventArgs : EventArgs
    {
        public CursorWorldEventArgs(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }
}
