/*
 * Immutable records for lot labeling: an input of oriented outline, number, quadra and optional
 * occupant, and a plan holding placed texts, leaders, fit, omissions and reasons.
 */
using System;
using System.Collections.Generic;
using JalteTia.Core.Geometry;
using JalteTia.Fonts;
using JalteTia.Rendering;

namespace JalteTia.Editor.Lots;

public sealed record LotLabelInput(
    LotOutline Oriented,
    string Number,
    string Quadra,
    string? Occupant = null);

public sealed record LotLabelPlan(
    IReadOnlyList<LotPlacedText> Texts,
    (Vector3d From, Vector3d To)? Leader,
    CenterFit Fit,
    bool MinimumHeight,
    bool AreaShown,
    IReadOnlyList<LotOmission> Omitted,
    int SharedSkipped,
    LotClass Class,
    IReadOnlyList<string> Reasons,
    string? Suggestion)
{
	/// <summary>
	/// Starts empty, so SideLeaders is an empty list rather than null when no initializer sets it.
	/// </summary>
	private readonly IReadOnlyList<(int Side, Vector3d From, Vector3d To)> sideLeaders = Array.Empty<(int, Vector3d, Vector3d)>();

	/// <summary>
	/// Init-only: it can be set only in an object initializer or a with-expression.
	/// </summary>
	public IReadOnlyList<(int Side, Vector3d From, Vector3d To)> SideLeaders
	{
		get
		{
			return sideLeaders;
		}
		init
		{
			sideLeaders = value;
		}
	}
}
