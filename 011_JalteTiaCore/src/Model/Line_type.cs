/*
 * Declares line-type rotation, embed and plot-area choices, defaulting to Relative, None and
 * Display.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace JalteTia.Core.Model;

#region Line Type
	public enum LineTypeRotation { Relative, Absolute, Upright }
	public enum LineTypeEmbedKind { None, Text, Shape }
	public enum PlotArea { Display, Extents, Limits, View, Window, Layout }
#endregion
