/*
 * Holds the fixed choice tables the nested builder draws on, and a helper that places an end angle
 * within one turn after a start angle.
 */
using System.Runtime.CompilerServices;
using JalteTia.Core.Colors;
using JalteTia.Core.Commands;
using JalteTia.Core.Annotations;
using JalteTia.Core.Database;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Rendering;
using JalteTia.Editor.Input;

namespace JalteTia.Editor;

public static partial class PropertyPalette
{
    private sealed partial class Builder
    {
        private static readonly string[] PrimaryChoices =
        [
            aho.aqe.Io(),
            aho.aqe.IO()
        ];
        private static readonly string[] SecondaryChoices =
        [
            aho.aqe.bD(),
            aho.aqe.bc()
        ];
        internal static readonly (string Name, string DisplayName)[] ArrowheadChoices =
        [
            (string.Empty, aho.aqe.Oy()),
            (aho.aqe.OZ(), aho.aqe.Oz()),
            (aho.aqe.oA(), aho.aqe.oa()),
            (aho.aqe.oB(), aho.aqe.ob()),
            (aho.aqe.oC(), aho.aqe.oc()),
            (aho.aqe.oD(), aho.aqe.od()),
            (aho.aqe.oE(), aho.aqe.oe()),
            (aho.aqe.oF(), aho.aqe.of()),
            (aho.aqe.oG(), aho.aqe.og()),
            (aho.aqe.oH(), aho.aqe.oh()),
            (aho.aqe.oI(), aho.aqe.oi()),
            (aho.aqe.oJ(), aho.aqe.oj()),
            (aho.aqe.oK(), aho.aqe.ok()),
            (aho.aqe.oL(), aho.aqe.ol()),
            (aho.aqe.oM(), aho.aqe.om()),
            (aho.aqe.oN(), aho.aqe.on()),
            (aho.aqe.oO(), aho.aqe.oo()),
            (aho.aqe.oP(), aho.aqe.op()),
            (aho.aqe.oQ(), aho.aqe.oq()),
            (aho.aqe.oR(), aho.aqe.hu())
        ];
        /// <summary>
        /// The values are not ordered: they fall from 1.0 to 0.0001, then rise from 2.0 to 100.0,
        /// so a lookup by value must scan rather than rely on order.
        /// </summary>
        private static readonly (string DisplayName, double Value)[] ScaleChoices =
        [
            (aho.aqe.@or(), 1.0),
            (aho.aqe.oS(), 0.5),
            (aho.aqe.os(), 0.2),
            (aho.aqe.oT(), 0.1),
            (aho.aqe.ot(), 0.05),
            (aho.aqe.oU(), 0.02),
            (aho.aqe.ou(), 0.01),
            (aho.aqe.oV(), 0.005),
            (aho.aqe.ov(), 0.002),
            (aho.aqe.oW(), 0.001),
            (aho.aqe.ow(), 0.0005),
            (aho.aqe.oX(), 0.0002),
            (aho.aqe.ox(), 0.0001),
            (aho.aqe.oY(), 2.0),
            (aho.aqe.oy(), 5.0),
            (aho.aqe.oZ(), 10.0),
            (aho.aqe.oz(), 100.0)
        ];
        /// <summary>
        /// Returns an angle equal to end modulo 2π that lies in (start, start + 2π]; for example,
        /// start = π and end = 0 gives 2π, and start = 0 and end = 7π gives π.
        /// </summary>
        internal static double AngleAfter(double start, double end)
        {
            // An end within 1e-12 of start counts as equal, so it becomes a full turn rather than
            // a zero sweep.
            while (end <= start + 1e-12)
            {
                end += 2.0 * Math.PI;
            }
            // The same tolerance keeps the result no more than one full turn past start.
            while (end > start + 2.0 * Math.PI + 1e-12)
            {
                end -= 2.0 * Math.PI;
            }
            return end;
        }
    }

}
