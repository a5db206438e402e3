/*
 * Provides the helpers the hatch commands share: command-line prompts for pattern, gradient,
 * colour, layer, transparency, style, origin and draw order, conversion between a
 * HatchPatternSettings record and the hatch dialog's state, and placement of a hatch in the
 * current space's sort-key order. The prompts return null when the user cancels, and most treat a
 * bare press as keeping the value passed in. Some prompts write into session.Defaults (origin
 * corner, stored origin, gradient), so later calls to CreateDialogState and ApplyDialogState see
 * those choices. Draw-order changes go through a Transaction with undo and redo closures, and
 * every scan of the space skips the hatch itself by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Shared by the <c>HATCH</c>/<c>GRADHATCH</c>/<c>HATCHEDIT</c> family:
/// the session-sticky hatch defaults, the hatch dialog state, the pattern
/// prompts, and the draw-order edit that positions a hatch relative to the
/// entities it was derived from.
/// </summary>
internal static class HatchCommandSupport
{
	public const string NoBoundaryMessage = "Não foi encontrado nenhum limite de hachura válido.";

	public const string UnknownPatternMessage = "Nome de padrão desconhecido.";

	public const string UnsupportedOptionMessage = "Opção ainda não suportada.";

	/// <summary>The human-readable label of a hatch style.</summary>
	public static string StyleLabel(JalteTia.Core.Hatching.HatchStyle style) => style switch
	{
		JalteTia.Core.Hatching.HatchStyle.Normal => aho.aqe.bI(),
		JalteTia.Core.Hatching.HatchStyle.Outer => aho.aqe.bh(),
		_ => aho.aqe.bH()
	};

	/// <summary>Whether the drawing uses metric measurement.</summary>
	public static bool IsMetric(EditorSession session)
		=> session.Document.Settings.Measurement == (int)JalteTia.Core.Model.Measurement.Metric;

	/// <summary>Moves a new hatch to the session default layer, colour,
	/// transparency and background colour.</summary>
	public static void ApplyDefaults(EditorSession session, JalteTia.Core.Entities.Hatch created)
	{
		// Each default applies only when it differs from the aho.aqe.ao() value and also resolves
		// or parses; otherwise the hatch keeps whatever it already had.
		CommandDefaults d = session.Defaults;
		// A named layer that is missing or frozen is ignored rather than reported.
		if (d.HatchLayer != aho.aqe.ao() &&
			session.Document.Layers[d.HatchLayer] is { IsFrozen: false } layer)
			created.Layer = layer;
		if (d.HatchColor != aho.aqe.ao() &&
			PropertyEdits.TryParseColor(d.HatchColor, out var color))
			created.Color = color;
		CadTransparency transparency = default;
		if (d.HatchTransparency != aho.aqe.ao() &&
			CadTransparency.TryParse(d.HatchTransparency, out transparency))
			created.Transparency = transparency;
		// The background colour is set whatever HatchBackground holds, so it always replaces the
		// hatch's existing background.
		created.BackgroundColor = JalteTia.Editor.Commands.HatchEditing.BackgroundOf(d.HatchBackground);
	}

	/// <summary>
	/// The transparency prompt: <c>ByLayer</c>/<c>ByBlock</c> or a transparency
	/// value; a bare press keeps the current one.
	/// </summary>
	public static async Task<string?> PromptTransparencyAsync(
		EditorSession session, string current)
	{
		// When the current value equals aho.aqe.ao(), the prompt shows aho.aqe.ta() instead, but a
		// bare press still returns the unchanged current value.
		string answer = current == aho.aqe.ao() ? aho.aqe.ta() : current;
		while (true)
		{
			PromptResult r = await session.GetStringAsync(
				aho.aqe.tp() + answer + aho.aqe.pi(), false);
			if (r.IsCancel) return null;
			string text = (r.Text ?? string.Empty).Trim();
			// Text is trimmed first, so a reply of only spaces counts as a bare press.
			if (text.Length == 0) return current;
			// Keywords from this list are reduced to one of three stored forms: aho.aqe.Bo(),
			// aho.aqe.BR(), or aho.aqe.ao() for any other keyword in the list.
			string? match = ByLayerKeywords.Match(text);
			if (match is not null)
				return match == aho.aqe.Bo() ? aho.aqe.Bo()
					: match == aho.aqe.BR() ? aho.aqe.BR() : aho.aqe.ao();
			// Any other text must pass PropertyEdits.TryTransparency, whose stored form is
			// returned; a failure prints an error and asks again.
			if (JalteTia.Editor.PropertyEdits.TryTransparency(text, out string stored))
				return stored;
			session.WriteLine(aho.aqe.tQ());
		}
	}

	/// <summary>
	/// The colour prompt: <c>ByLayer</c>/<c>ByBlock</c>, a colour index or a
	/// true colour; a bare press keeps the current one.
	/// </summary>
	public static async Task<string?> PromptColorAsync(
		EditorSession session, string current)
	{
		string answer = current == aho.aqe.ao() ? aho.aqe.ta() : current;
		while (true)
		{
			PromptResult r = await session.GetStringAsync(
				aho.aqe.tB() + answer + aho.aqe.pi(), false);
			if (r.IsCancel) return null;
			string text = (r.Text ?? string.Empty).Trim();
			if (text.Length == 0) return current;
			string? match = ByLayerKeywords.Match(text);
			if (match is not null)
				return match == aho.aqe.Bo() ? aho.aqe.Bo()
					: match == aho.aqe.BR() ? aho.aqe.BR() : aho.aqe.ao();
			// A parsed colour is returned as text: the Rgb value's ToString() for a true colour,
			// otherwise the index formatted with the invariant culture so it reads the same under
			// any locale.
			if (PropertyEdits.TryParseColor(text, out var color))
				return color.Method == ColorMethod.TrueColor ? color.Rgb.ToString()
					: color.Index.ToString(
						System.Globalization.CultureInfo.InvariantCulture);
			session.WriteLine(aho.aqe.tb());
		}
	}

	/// <summary>The draw-order prompt, the current order as the default.</summary>
	public static async Task<JalteTia.Editor.Input.HatchDrawOrder?> PromptDrawOrderAsync(
		EditorSession session, JalteTia.Editor.Input.HatchDrawOrder current)
	{
		// The enum value indexes both HatchDrawOrderNames.All and DrawOrderKeywords.Items, so both
		// lists must stay in HatchDrawOrder's declaration order.
		var r = await session.GetKeywordAsync(new KeywordPrompt
		{
			Message = aho.aqe.tC() + JalteTia.Editor.Input.HatchDrawOrderNames.All[(int)current] + aho.aqe.pi(),
			Keywords = DrawOrderKeywords,
			Default = DrawOrderKeywords.Items[(int)current].Global
		});
		if (r.IsCancel) return null;
		// The reply may match either a keyword's global or local name; its position in the list is
		// cast back to HatchDrawOrder, and no match keeps current.
		int index = DrawOrderKeywords.Items.ToList().FindIndex(k => k.Global == r.Keyword || k.Local == r.Keyword);
		return (JalteTia.Editor.Input.HatchDrawOrder)(index < 0 ? (int)current : index);
	}

	/// <summary>
	/// The layer prompt: an existing layer name, or the keyword for the
	/// current layer; a bare press keeps the current choice.
	/// </summary>
	public static async Task<string?> PromptLayerAsync(
		EditorSession session, string current)
	{
		string shown = current == aho.aqe.ao() ? aho.aqe.ta() : current;
		while (true)
		{
			var result = await session.GetStringAsync(aho.aqe.tG() + shown + aho.aqe.pi(), false);
			if (result.IsCancel) return null;
			string answer = (result.Text ?? string.Empty).Trim();
			if (answer.Length == 0) return current;
			// Typing the aho.aqe.ao() value itself or any LayerKeywords keyword selects the
			// aho.aqe.ao() marker rather than a named layer.
			if (answer == aho.aqe.ao() || LayerKeywords.Match(answer) is not null)
				return aho.aqe.ao();
			// A found layer returns the name as the layer stores it; an unknown name prints an
			// error and asks again.
			if (session.Document.Layers[answer] is { } layer) return layer.Name;
			session.WriteLine(aho.aqe.JU() + answer + aho.aqe.Ju());
		}
	}

	/// <summary>Fills the hatch dialog from a pattern definition and the
	/// session defaults.</summary>
	public static HatchDialogState CreateDialogState(
		EditorSession session, HatchPatternSettings pattern, JalteTia.Core.Hatching.HatchStyle style,
		bool associative, bool islandDetection, bool separate, bool isEdit, int areaCount)
	{
		// Kind is chosen in priority order: a gradient wins over Solid, Solid over a user-defined
		// type, and anything left is a library pattern.
		HatchDialogKind kind = pattern.Gradient is not null ? HatchDialogKind.Gradient
			: pattern.Solid ? HatchDialogKind.Solid
			: pattern.Type == JalteTia.Core.Hatching.HatchPatternType.UserDefined ? HatchDialogKind.UserDefined
			: HatchDialogKind.Pattern;
		List<string> patternNames = session.HatchPatterns.All.Select(d => d.Name).ToList();
		// Only a library pattern uses its own name; other kinds fall back to the session's default
		// name if the library knows it, then to the library's first name, then to aho.aqe.an()
		// when the library is empty.
		string patternName = kind == HatchDialogKind.Pattern
			? pattern.Name.ToUpperInvariant()
			: session.HatchPatterns.Find(session.Defaults.HatchName) is null
				? patternNames.FirstOrDefault() ?? aho.aqe.an()
				: session.Defaults.HatchName.ToUpperInvariant();
		// Without a gradient on the pattern, the gradient fields come from the session default,
		// which PromptGradientAsync updates.
		HatchGradient gradient = pattern.Gradient ?? session.Defaults.HatchGradient;
		CommandDefaults defaults = session.Defaults;
		// AngleDegrees takes the gradient's angle when there is a gradient, else the pattern's,
		// converted from radians; π/4 becomes 45.
		return new HatchDialogState
		{
			GradientSingleColor = gradient.SingleColor,
			GradientColor1 = gradient.Color1,
			GradientColor2 = gradient.Color2,
			GradientTint = gradient.Tint,
			Color = defaults.HatchColor,
			Layer = defaults.HatchLayer,
			Transparency = defaults.HatchTransparency,
			LayerNames = [.. session.Document.Layers.Select(layer => layer.Name)],
			DrawOrder = defaults.HatchDrawOrder,
			OriginCorner = defaults.HatchOriginCorner,
			StoreOrigin = defaults.HatchStoreOrigin,
			RetainBoundary = defaults.HatchRetainBoundary,
			GapTolerance = defaults.HatchGapTolerance,
			InheritSourceOrigin = defaults.HatchInheritSourceOrigin,
			Kind = kind,
			PatternName = patternName,
			Scale = pattern.Scale,
			Spacing = pattern.Spacing,
			AngleDegrees = (pattern.Gradient?.Angle ?? pattern.Angle) * 180 / Math.PI,
			Double = pattern.Double,
			GradientName = gradient.Name,
			GradientCentered = gradient.Centered,
			Style = style,
			Associative = associative,
			IslandDetection = islandDetection,
			Separate = separate,
			IsEdit = isEdit,
			AreaCount = areaCount,
			PatternNames = patternNames
		};
	}

	/// <summary>Builds the pattern definition the hatch dialog describes, the
	/// angle normalised to one turn.</summary>
	public static HatchPatternSettings ApplyDialogState(
		HatchDialogState state, HatchPatternSettings pattern, CommandDefaults defaults)
	{
		// Floor-based wrapping keeps the result in [0, 2π) even for negative input: -90° is -π/2,
		// Floor(-0.25) is -1, so 2π is added giving 3π/2; 450° wraps to π/2.
		double angle = state.AngleDegrees * Math.PI / 180;
		angle -= Math.Floor(angle / (Math.PI * 2)) * 2 * Math.PI;
		// Each kind clears the fields that belong to other kinds, except the gradient branch,
		// which keeps the pattern's name, type, scale and spacing and only replaces Gradient,
		// starting from the pattern's own gradient or the session default.
		return state.Kind switch
		{
			HatchDialogKind.UserDefined => pattern with
			{
				Name = aho.aqe.iy(),
				Type = JalteTia.Core.Hatching.HatchPatternType.UserDefined,
				Solid = false,
				Spacing = state.Spacing,
				Angle = angle,
				Double = state.Double,
				Gradient = null
			},
			HatchDialogKind.Solid => pattern with
			{
				Name = aho.aqe.iZ(),
				Type = JalteTia.Core.Hatching.HatchPatternType.Predefined,
				Solid = true,
				Gradient = null
			},
			HatchDialogKind.Gradient => pattern with
			{
				Gradient = (pattern.Gradient ?? defaults.HatchGradient) with
				{
					Name = state.GradientName.ToUpperInvariant(),
					Angle = angle,
					Centered = state.GradientCentered,
					SingleColor = state.GradientSingleColor,
					Color1 = state.GradientColor1,
					Color2 = state.GradientColor2,
					Tint = state.GradientTint
				}
			},
			_ => pattern with
			{
				Name = state.PatternName.ToUpperInvariant(),
				Type = JalteTia.Core.Hatching.HatchPatternType.Predefined,
				Solid = false,
				Scale = state.Scale,
				Angle = angle,
				Double = state.Double,
				Gradient = null
			}
		};
	}

	/// <summary>
	/// The pattern-name prompt with its keywords for listing, solid fill,
	/// user-defined and gradient patterns, followed by scale and angle for a
	/// library pattern.
	/// </summary>
	public static async Task<HatchPatternSettings?> PromptPatternAsync(
		EditorSession session, HatchPatternSettings pattern)
	{
		var library = session.HatchPatterns;
		while (true)
		{
			// A pattern whose name matches aho.aqe.Jv() is shown in the prompt as aho.aqe.tK().
			string shown = pattern.Name.Equals(aho.aqe.Jv(), StringComparison.OrdinalIgnoreCase)
				? aho.aqe.tK() : pattern.Name;
			var result = await session.GetStringAsync(string.Concat(
				aho.aqe.tk(), shown, aho.aqe.pi()), false);
			if (result.IsCancel) return null;
			string name = result.Text ?? string.Empty;
			// Keywords are looked up only for typed text, so a bare press never enters a keyword
			// branch.
			string? keyword = name.Length == 0 ? null : PatternKeywords.Match(name);
			// A bare press reuses the current name; a solid or user-defined pattern is returned at
			// once with its gradient cleared, while a library pattern falls through to be looked
			// up again and to the scale and angle prompts.
			if (name.Length == 0)
			{
				name = pattern.Name;
				if (pattern.Solid ||
					pattern.Type == JalteTia.Core.Hatching.HatchPatternType.UserDefined)
					return pattern with { Gradient = null };
			}
			if (keyword == aho.aqe.CP())
			{
				// After the listing, the unchanged pattern is returned instead of asking again.
				await ListPatternsAsync(session, library);
				return pattern;
			}
			if (keyword == aho.aqe.tL())
			{
				return pattern with
				{
					Name = aho.aqe.Jv(),
					Solid = true,
					Type = JalteTia.Core.Hatching.HatchPatternType.Predefined,
					Gradient = null
				};
			}
			if (keyword == aho.aqe.tl())
			{
				return await PromptUserDefinedAsync(session, pattern);
			}
			if (keyword == aho.aqe.tM())
			{
				return await PromptGradientAsync(session, pattern);
			}
			// Typing the aho.aqe.iZ() name gives a solid fill under that name, whereas the solid
			// keyword uses the aho.aqe.Jv() name.
			if (name.Equals(aho.aqe.iZ(), StringComparison.OrdinalIgnoreCase))
			{
				return pattern with
				{
					Name = aho.aqe.iZ(),
					Solid = true,
					Type = JalteTia.Core.Hatching.HatchPatternType.Predefined,
					Gradient = null
				};
			}
			// Only names the library finds reach the scale prompt; anything else prints an error
			// and loops.
			if (library.Find(name) is null)
			{
				session.WriteLine(aho.aqe.tm());
				continue;
			}
			// Scale must be positive; a bare press leaves scaleResult not OK, which keeps
			// pattern.Scale below.
			var scaleResult = await session.GetDistanceAsync(new DistancePrompt
			{
				Message = aho.aqe.tN() + session.FormatLinear(pattern.Scale) + aho.aqe.pi(),
				AllowNone = true,
				RequirePositive = true
			});
			if (scaleResult.IsCancel) return null;
			// Cancelling at the angle step discards the whole answer, including a scale already
			// entered.
			double? angle = await PromptAngleAsync(session, aho.aqe.tn(), pattern.Angle);
			if (angle is null) return null;
			return pattern with
			{
				Name = name.ToUpperInvariant(),
				Type = JalteTia.Core.Hatching.HatchPatternType.Predefined,
				Solid = false,
				Scale = scaleResult.IsOk ? scaleResult.Value : pattern.Scale,
				Angle = angle.Value,
				Gradient = null
			};
		}
	}

	/// <summary>A world angle as the session displays it relative to the
	/// current frame, in the range 0–360°.</summary>
	internal static string FormatAngle(EditorSession session, double worldAngle)
	{
		// WorldToRelative's result is reduced with % and shifted when negative, so -30 becomes
		// 330; values within 1e-9 of 360 print as 0.
		double relative = session.Angles.WorldToRelative(worldAngle) % 360;
		if (relative < 0) relative += 360;
		return session.FormatDegrees(relative >= 359.999999999 ? 0 : relative);
	}

	/// <summary>An angle prompt normalised to one turn, falling back to
	/// <paramref name="fallback"/> on a bare press.</summary>
	private static async Task<double?> PromptAngleAsync(
		EditorSession session, string message, double fallback)
	{
		var r = await session.GetAngleAsync(new AnglePrompt
		{
			Message = message + aho.aqe.pl() + FormatAngle(session, fallback) + aho.aqe.pi(),
			AllowNone = true
		});
		if (r.IsCancel) return null;
		// A bare press returns the fallback as passed, without wrapping.
		if (!r.IsOk) return fallback;
		// The % operator keeps the sign, so a negative remainder is shifted up a turn: -π/2
		// becomes 3π/2.
		double angle = r.Value % (Math.PI * 2);
		return angle < 0 ? angle + Math.PI * 2 : angle;
	}

	/// <summary>
	/// The user-defined pattern: angle, then spacing, then whether the lines
	/// are doubled; each previous value stays the default.
	/// </summary>
	private static async Task<HatchPatternSettings?> PromptUserDefinedAsync(
		EditorSession session, HatchPatternSettings definition)
	{
		double? angle = await PromptAngleAsync(session,
			aho.aqe.tq(), definition.Angle);
		if (angle is null) return null;
		double fallback = definition.Spacing;
		var spacing = await session.GetDistanceAsync(new DistancePrompt
			{
				Message = aho.aqe.tR() + session.FormatLinear(fallback) + aho.aqe.pi(),
				AllowNone = true,
				RequirePositive = true
			});
		// A cancel at any of the three steps returns null, so the definition is rebuilt only after
		// all three answers are in.
		if (spacing.IsCancel) return null;
		var doubling = await session.GetKeywordAsync(new KeywordPrompt
			{
				Message = aho.aqe.tr() +
					(definition.Double ? aho.aqe.Pm() : aho.aqe.CV()) + aho.aqe.pi(),
				Keywords = YesNoKeywords,
				Default = definition.Double ? aho.aqe.pg() : aho.aqe.pG()
			});
		if (doubling.IsCancel) return null;
		// Double is set only when the chosen keyword equals aho.aqe.pg(); a bare press at spacing
		// keeps the previous spacing.
		return definition with
		{
			Name = aho.aqe.iy(),
			Type = JalteTia.Core.Hatching.HatchPatternType.UserDefined,
			Solid = false,
			Spacing = spacing.IsOk ? spacing.Value : fallback,
			Angle = angle.Value,
			Double = doubling.Keyword == aho.aqe.pg(),
			Gradient = null
		};
	}

	/// <summary>
	/// The gradient: its name (with a listing keyword), angle and whether it is
	/// centred; the result also becomes the session's default gradient.
	/// </summary>
	private static async Task<HatchPatternSettings?> PromptGradientAsync(
		EditorSession session, HatchPatternSettings definition)
	{
		// Starts from the definition's own gradient, or the session default when it has none; this
		// value supplies each prompt's shown default.
		var gradient = definition.Gradient ?? session.Defaults.HatchGradient;
		while (true)
		{
			var name = await session.GetStringAsync(string.Concat(aho.aqe.tc(),
				gradient.Name, aho.aqe.pi()), false);
			if (name.IsCancel) return null;
			string answer = name.Text ?? string.Empty;
			string? keyword = answer.Length == 0 ? null : GradientKeywords.Match(answer);
			// The listing prints each known gradient name after the aho.aqe.JW() prefix and asks
			// again.
			if (keyword == aho.aqe.CP())
			{
				foreach (string n in HatchGradient.Names)
					session.WriteLine(aho.aqe.JW() + n);
				continue;
			}
			// These two keywords only print a message and ask again.
			if (keyword == aho.aqe.tD() || keyword == aho.aqe.td())
			{
				session.WriteLine(aho.aqe.tE());
				continue;
			}
			// A bare press keeps the current name; typed text counts only if it starts with
			// aho.aqe.JW(), and then everything after its first three characters, upper-cased, is
			// the name; other text becomes empty and fails the Names check below.
			string chosen = answer.Length == 0 ? gradient.Name
				: answer.StartsWith(
					aho.aqe.JW(), StringComparison.OrdinalIgnoreCase)
					? answer.Substring(3).ToUpperInvariant()
					: string.Empty;
			if (!HatchGradient.Names.Contains(chosen))
			{
				session.WriteLine(aho.aqe.te());
				continue;
			}
			// A bare press keeps gradient.Angle; a typed angle is stored as returned by the
			// prompt, without the wrapping PromptAngleAsync applies.
			var angle = await session.GetAngleAsync(new AnglePrompt
			{
				Message = aho.aqe.tF() + FormatAngle(session, gradient.Angle) + aho.aqe.pi(),
				AllowNone = true
			});
			if (angle.IsCancel) return null;
			var centered = await session.GetKeywordAsync(new KeywordPrompt
			{
				Message = aho.aqe.tf() +
					(gradient.Centered ? aho.aqe.Bx() : aho.aqe.BX()) + aho.aqe.pi(),
				Keywords = YesNoKeywords,
				Default = gradient.Centered ? aho.aqe.pg() : aho.aqe.pG()
			});
			if (centered.IsCancel) return null;
			gradient = gradient with
			{
				Name = chosen,
				Angle = angle.IsOk ? angle.Value : gradient.Angle,
				Centered = centered.Keyword == aho.aqe.pg()
			};
			// Writing the result into session.Defaults makes it the fallback for later gradient
			// prompts and for CreateDialogState.
			session.Defaults.HatchGradient = gradient;
			return definition with { Gradient = gradient };
		}
	}

	/// <summary>Reports every library pattern whose name matches the typed
	/// wildcard, with its description.</summary>
	private static async Task ListPatternsAsync(
		EditorSession session, HatchPatternLibrary library)
	{
		var filter = await session.GetStringAsync(aho.aqe.tS(), false);
		if (filter.IsCancel) return;
		// An empty filter falls back to aho.aqe.RR(); each match prints its name padded to 16
		// characters, a separator, then its description.
		string pattern = string.IsNullOrEmpty(filter.Text) ? aho.aqe.RR() : filter.Text;
		foreach (var definition in library.All.Where(
			d => WildcardPattern.IsMatch(d.Name, pattern)))
			session.WriteLine(string.Concat(definition.Name.PadRight(16), aho.aqe.ts(),
				definition.Description));
	}

	/// <summary>The hatch style prompt, the current style as the default.</summary>
	public static async Task<JalteTia.Core.Hatching.HatchStyle?> PromptStyleAsync(
		EditorSession session, JalteTia.Core.Hatching.HatchStyle current)
	{
		// The default keyword is picked from the current style by the same three-way test
		// StyleLabel uses.
		var r = await session.GetKeywordAsync(new KeywordPrompt
		{
			Message = aho.aqe.tO() + StyleLabel(current) + aho.aqe.pi(),
			Keywords = StyleKeywords,
			Default = current == JalteTia.Core.Hatching.HatchStyle.Normal ? aho.aqe.bI()
				: current == JalteTia.Core.Hatching.HatchStyle.Outer ? aho.aqe.to()
				: aho.aqe.tP()
		});
		if (r.IsCancel) return null;
		// Only aho.aqe.to() and aho.aqe.bI() map to Outer and Normal; every other keyword gives
		// Ignore.
		return r.Keyword == aho.aqe.to()
			? JalteTia.Core.Hatching.HatchStyle.Outer
			: r.Keyword == aho.aqe.bI() ? JalteTia.Core.Hatching.HatchStyle.Normal
			: JalteTia.Core.Hatching.HatchStyle.Ignore;
	}

	/// <summary>The hatch origin prompt: a picked point, a corner of the
	/// boundaries' extents, or the current origin; a chosen point may be
	/// stored as the default origin.</summary>
	public static async Task<Vector3d?> PromptOriginAsync(
		EditorSession session, Vector3d defaultOrigin, BoundingBox3d extents)
	{
		var d = session.Defaults;
		// Only the pick and corner branches reach the store question; any other keyword, including
		// the default one, returns defaultOrigin unchanged.
		var result = await session.GetKeywordAsync(new KeywordPrompt
		{
			Message = aho.aqe.tg(),
			Keywords = OriginKeywords,
			Default = aho.aqe.tH()
		});
		if (result.IsCancel) return null;
		Vector3d point;
		if (result.Keyword == aho.aqe.th())
		{
			var p = await session.GetPointAsync(new PointPrompt { Message = aho.aqe.ti() });
			// A pick that is not OK, cancelled or otherwise, ends the whole prompt with null.
			if (!p.IsOk) return null;
			point = p.Point;
		}
		else if (result.Keyword == aho.aqe.tI())
		{
			var corner = await session.GetKeywordAsync(new KeywordPrompt
				{
					Message = aho.aqe.tJ() + CornerLabel(d.HatchOriginCorner) + aho.aqe.pi(),
					Keywords = CornerKeywords,
					Default = d.HatchOriginCorner
				});
			if (corner.IsCancel) return null;
			// The chosen corner is saved into the session defaults at once, whatever the later
			// store answer.
			d.HatchOriginCorner = corner.Keyword!;
			// Empty extents, as BoundsOf gives for no regions, fall back to defaultOrigin; for
			// extents (0,0)-(10,4) CornerPoint gives (10,0), (10,4), (0,4), the centre (5,2), or
			// (0,0) for any other keyword.
			point = extents.IsEmpty ? defaultOrigin : CornerPoint(extents, d.HatchOriginCorner);
		}
		else return defaultOrigin;

		var stored = await session.GetKeywordAsync(new KeywordPrompt
		{
			Message = aho.aqe.tj(),
			Keywords = YesNoKeywords,
			Default = aho.aqe.pG()
		});
		if (stored.IsCancel) return null;
		// Both the stored and the returned origin drop Z to 0, keeping origins in the XY plane.
		if (stored.Keyword == aho.aqe.pg()) d.HatchOrigin = new Vector3d(point.X, point.Y, 0);
		return new Vector3d(point.X, point.Y, 0);
	}

	/// <summary>The display label of a corner keyword.</summary>
	private static string CornerLabel(string corner)
	{
		// Four recognised corner keywords each get their own label; any other string gets
		// aho.aqe.Jf().
		if (corner == aho.aqe.JC()) return aho.aqe.JE();
		if (corner == aho.aqe.Jc()) return aho.aqe.Je();
		if (corner == aho.aqe.JD()) return aho.aqe.JF();
		if (corner == aho.aqe.Jd()) return aho.aqe.BT();
		return aho.aqe.Jf();
	}

	/// <summary>The corner keywords mapped to the extents' corners and
	/// centre.</summary>
	public static JalteTia.Core.Geometry.Vector3d CornerPoint(
		JalteTia.Core.Geometry.BoundingBox3d extents, string corner) => corner switch
	{
		var c when c == aho.aqe.JC() =>
			new JalteTia.Core.Geometry.Vector3d(extents.Max.X, extents.Min.Y, 0),
		var c when c == aho.aqe.Jc() =>
			new JalteTia.Core.Geometry.Vector3d(extents.Max.X, extents.Max.Y, 0),
		var c when c == aho.aqe.JD() =>
			new JalteTia.Core.Geometry.Vector3d(extents.Min.X, extents.Max.Y, 0),
		var c when c == aho.aqe.Jd() => new JalteTia.Core.Geometry.Vector3d(
			(extents.Min.X + extents.Max.X) / 2,
			(extents.Min.Y + extents.Max.Y) / 2, 0),
		_ => new JalteTia.Core.Geometry.Vector3d(extents.Min.X, extents.Min.Y, 0),
	};

	/// <summary>The joined boundaries' single box: the union of every region's
	/// extents.</summary>
	public static JalteTia.Core.Geometry.BoundingBox3d BoundsOf(
		IEnumerable<JalteTia.Core.Geometry.CurvePath> regions)
	{
		// Starting from BoundingBox3d.Empty means no regions give an empty box, which
		// PromptOriginAsync tests with IsEmpty.
		var box = JalteTia.Core.Geometry.BoundingBox3d.Empty;
		foreach (var region in regions) box = box.Union(region.GetExtents());
		return box;
	}

	/// <summary>Places the newly appended hatch by the requested draw order:
	/// behind its source entities, behind everything in the space, or directly
	/// above the topmost source entity; <c>Front</c> leaves it where it
	/// is.</summary>
	public static void ApplyDrawOrder(
		Transaction transaction, Document document, JalteTia.Core.Entities.Hatch hatch,
		IReadOnlyCollection<JalteTia.Core.Entities.Entity> sources,
		HatchDrawOrder drawOrder)
	{
		// Front, and any value not listed, passes through the switch without touching the hatch's
		// sort key.
		switch (drawOrder)
		{
			case HatchDrawOrder.BehindBoundary:
				PlaceBehindSources(transaction, document, hatch, sources);
				break;
			case HatchDrawOrder.Back:
				// Back finds the lowest key among every other entity in the current space and
				// gives the hatch one less: keys 5, 8 and 12 give 4.
				var space = document.CurrentSpace;
				ulong? belowAll = null;
				foreach (var e in space.Entities)
					if (!ReferenceEquals(e, hatch))
					{
						ulong key = space.SortKeyOf(e);
						belowAll = belowAll.HasValue ? Math.Min(belowAll.Value, key) : key;
					}
				// When the lowest key is already 0, or the hatch is alone, no smaller unsigned key
				// exists, so nothing changes.
				if (belowAll is > 0)
					SetSortKey(transaction, space, hatch, belowAll.Value - 1);
				break;
			case HatchDrawOrder.InFrontOfBoundary:
				// With no sources there is nothing to place against, so the hatch keeps its key.
				if (sources.Count > 0)
				{
					// Reference equality makes membership depend on object identity, not on any
					// Equals override of Entity.
					var sourceSet = new HashSet<JalteTia.Core.Entities.Entity>(
						sources, ReferenceEqualityComparer.Instance);
					space = document.CurrentSpace;
					ulong? above = null;
					foreach (var e in space.Entities)
						if (!ReferenceEquals(e, hatch) && sourceSet.Contains(e))
						{
							ulong key = space.SortKeyOf(e);
							above = above.HasValue ? Math.Max(above.Value, key) : key;
						}
					// The hatch takes the same key as the highest-keyed source: sources at 3 and 9
					// give the hatch 9.
					if (above is { } aboveKey)
						SetSortKey(transaction, space, hatch, aboveKey);
				}
				break;
		}
	}

	private static void SetSortKey(
		Transaction transaction, BlockDefinition space,
		JalteTia.Core.Entities.Hatch hatch, ulong key)
	{
		// The previous key, or its absence, is captured before the change so undo can restore that
		// exact state.
		bool existed = space.SortKeys.TryGetValue(hatch, out var old);
		// An unchanged key returns early, so no modification or undo step is recorded.
		if (existed && old == key) return;
		// transaction.Modify(hatch) is called before the map changes; the recorded pair undoes by
		// restoring the old key or removing the entry, and redoes by writing the new key.
		transaction.Modify(hatch);
		space.SortKeys[hatch] = key;
		transaction.Record(
			() =>
			{
				if (existed) space.SortKeys[hatch] = old;
				else space.SortKeys.Remove(hatch);
			},
			() => space.SortKeys[hatch] = key);
	}

	/// <summary>Positions a hatch directly below the bottommost of the
	/// entities it was derived from, undoably.</summary>
	public static void PlaceBehindSources(
		Transaction transaction, Document document,
		JalteTia.Core.Entities.Hatch hatch,
		IReadOnlyCollection<JalteTia.Core.Entities.Entity> sources)
	{
		// Same scan as the InFrontOfBoundary case but taking the minimum, followed by the same
		// undo recording as SetSortKey.
		if (sources.Count == 0) return;
		var sourceSet = new HashSet<JalteTia.Core.Entities.Entity>(
			sources, ReferenceEqualityComparer.Instance);
		var space = document.CurrentSpace;
		ulong? lowest = null;
		foreach (var e in space.Entities)
			if (!ReferenceEquals(e, hatch) && sourceSet.Contains(e))
			{
				ulong key = space.SortKeyOf(e);
				lowest = lowest.HasValue ? Math.Min(lowest.Value, key) : key;
			}
		// Key 0 has no unsigned key beneath it, and sources absent from the space give no key at
		// all; both leave the hatch alone. Sources at 7 and 4 give target 3.
		if (lowest is not { } key2 || key2 == 0) return; // nothing below
		ulong target = key2 - 1;
		bool existed = space.SortKeys.TryGetValue(hatch, out var old);
		if (existed && old == target) return;
		transaction.Modify(hatch);
		space.SortKeys[hatch] = target;
		transaction.Record(
			() =>
			{
				if (existed) space.SortKeys[hatch] = old;
				else space.SortKeys.Remove(hatch);
			},
			() => space.SortKeys[hatch] = target);
	}

	/// <summary>Converts every region's outline to a closed light polyline on
	/// the given layer; regions with fewer than two vertices are
	/// skipped.</summary>
	public static System.Collections.Generic.List<JalteTia.Core.Entities.Polyline> ToPolylines(
		Layer layer, IEnumerable<JalteTia.Core.Geometry.CurvePath> regions)
	{
		var polylines = new System.Collections.Generic.List<JalteTia.Core.Entities.Polyline>();
		foreach (var region in regions)
		{
			// Each polyline is closed and takes the region's start Z as its elevation, while its
			// vertices are written with Z 0.
			var polyline = new JalteTia.Core.Entities.Polyline(
				layer, JalteTia.Core.Entities.PolylineKind.Lightweight)
			{
				Kind = JalteTia.Core.Entities.PolylineKind.Lightweight,
				IsClosed = true,
				Elevation = region.Start.Z
			};
			foreach (var s in HatchBoundary.ToSegs(region))
			{
				// A bulge covers at most half a circle, so full circles are split.
				var halves = s is ArcSeg a && a.IsFull
					? new Seg[] { s.Sub(0, 0.5), s.Sub(0.5, 1) }
					: new[] { s };
				// Only each segment's start point becomes a vertex; closing the polyline supplies
				// the last segment's end.
				foreach (var h in halves)
				{
					// Bulge is tan(sweep/4): a quarter arc of π/2 gives about 0.414, a half circle
					// gives 1, a negative sweep gives a negative bulge, and line segments get 0.
					double bulge = h is ArcSeg arc ? Math.Tan(arc.Sweep / 4) : 0;
					polyline.Vertices.Add(new JalteTia.Core.Entities.PolylineVertex(
						new JalteTia.Core.Geometry.Vector3d(h.Start.X, h.Start.Y, 0), bulge, 0, 0));
				}
			}
			// A full circle split into halves yields two vertices and is kept; a region yielding
			// fewer is dropped.
			if (polyline.Vertices.Count >= 2) polylines.Add(polyline);
		}
		return polylines;
	}

	/// <summary>
	/// Each keyword list is parsed once from a pair of strings; the prompts match replies against
	/// it, and DrawOrderKeywords is also read by item position and by Global and Local names.
	/// </summary>
	public static readonly KeywordList PatternKeywords =
		KeywordList.Parse(aho.aqe.JG(), aho.aqe.Jg());

	public static readonly KeywordList GradientKeywords =
		KeywordList.Parse(aho.aqe.JH(), aho.aqe.Jh());

	public static readonly KeywordList StyleKeywords =
		KeywordList.Parse(aho.aqe.JI(), aho.aqe.Ji());

	public static readonly KeywordList YesNoKeywords =
		KeywordList.Parse(aho.aqe.IF(), aho.aqe.If());

	public static readonly KeywordList OriginKeywords =
		KeywordList.Parse(aho.aqe.JJ(), aho.aqe.Jj());

	public static readonly KeywordList CornerKeywords =
		KeywordList.Parse(aho.aqe.JK(), aho.aqe.Jk());

	private static readonly KeywordList DrawOrderKeywords =
		KeywordList.Parse(aho.aqe.JL(), aho.aqe.Jl());

	private static readonly KeywordList ByLayerKeywords =
		KeywordList.Parse(aho.aqe.JM(), aho.aqe.Jm());

	private static readonly KeywordList LayerKeywords =
		KeywordList.Parse(aho.aqe.JN(), aho.aqe.Jn());
}
