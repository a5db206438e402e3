/*
 * Guesses an import profile for a text file of survey points and reports how sure it is. It trims
 * the text to a sample of non-blank, non-comment lines. It tries one known template first, then
 * picks a separator (falling back to fixed-width breaks), the decimal mark, the header lines and
 * per-column statistics, and `Assign` uses those to map columns to fields and choose a coordinate
 * system. The profile is an immutable record, so each step swaps in a copy made with `with`.
 * Confidence starts from how regular the split was and is scaled down by each fallback and by a
 * trial parse of the full text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Localization;

namespace JalteTia.Geo.Points;

public static partial class PointDetector
{
	/// <summary>
	/// The order of steps matters: the separator must be known before lines are split, the decimal
	/// mark before words are judged numeric, and the header count before column statistics are
	/// gathered.
	/// </summary>
	public static PointDetection Detect(string text)
	{
		var source = PointText.Lines(text);
		// The comment is built from every source line, including blank and comment lines, so it
		// can see marker lines that the data sample drops.
		PointProfile profile = new()
		{
			Name = "New point profile",
			Comment = Comment(source),
		};

		var messages = new List<string>();
		// Each kept line carries its original index, and only the first 300 non-blank, non-comment
		// lines are sampled; comment detection uses the default profile here.
		var lines = source
			.Select((line, number) => (line, number))
			.Where(entry => entry.line.Trim().Length > 0 && !profile.IsComment(entry.line.Trim()))
			.Take(300)
			.ToList();

		// Confidence 0 with a single message is returned when nothing but blanks and comments
		// remain.
		if (lines.Count == 0)
			return new PointDetection(profile, 0, new[] { "No data lines found" });

		// A non-null result from the known-format check replaces all of the generic detection that
		// follows.
		var builtIn = DetectKnown(text, lines.Select(l => l.line.Trim()).ToList());
		if (builtIn != null)
			return builtIn;

		// The returned share is the fraction of lines that split into the most common field count;
		// it seeds confidence later.
		var (separator, structured) = ChooseSeparator(lines.Select(l => l.line).ToList(), profile);
		profile = profile with { Separator = separator };

		// With space separation, a fixed-width layout is also scored, and it is taken only with at
		// least two breaks and a score more than 0.05 higher; for example 0.70 against 0.66 keeps
		// spaces, because 0.70 is not above 0.71.
		if (separator == PointSeparator.Spaces)
		{
			var breaks = PointDetector.SuggestBreaks(lines.Select(l => l.line).ToList());
			var fixedWidth = profile with { Separator = PointSeparator.FixedWidth, FixedBreaks = breaks };
			if (breaks.Count >= 2 && ScoreSeparation(lines.Select(l => l.line).ToList(), fixedWidth) > ScoreSeparation(lines.Select(l => l.line).ToList(), profile) + 0.05)
			{
				profile = fixedWidth;
				structured = 1.0;
				separator = PointSeparator.FixedWidth;
				messages.Add("Vaste kolommen gedetecteerd (geen scheidingstekens gebruikt)");
			}
		}

		// A low share only adds a warning; detection still continues with the chosen separator.
		if (structured < 0.8)
			messages.Add($"Structuur onbetrouwbaar: slechts {structured:P0} van de regels leverde even veel velden op");

		var parsedLines = lines.Select(l => (number: l.number, words: PointParser.Split(l.line, profile))).ToList();
		var decimal_ = DetectDecimal(parsedLines.SelectMany(line => line.words), separator);
		profile = profile with { Decimal = decimal_ };

		var headerCount = 0;
		// At most min(5, count − 1) leading lines can be headers, so at least one data line always
		// remains; each candidate is compared with up to 20 lines below it, and counting stops at
		// the first line that is not text.
		while (headerCount < Math.Min(5, parsedLines.Count - 1) && IsTextLine(parsedLines[headerCount].words, parsedLines.Skip(headerCount + 1).Take(20).Select(line => line.words).ToList(), decimal_))
			headerCount++;

		// Only the last header line supplies column titles.
		var header = headerCount > 0 ? parsedLines[headerCount - 1].words : null;
		var dataLines = parsedLines.Skip(headerCount).Select(line => line.words).ToList();
		// The column count is the most frequent field count, with ties going to the larger count;
		// counts 5, 5, 6, 6, 4 give 6.
		var width = dataLines.GroupBy(words => words.Count).OrderByDescending(group => group.Count()).ThenByDescending(group => group.Key).First().Key;
		var columns = Enumerable.Range(0, width).Select(column => Analyze(dataLines, column, decimal_)).ToList();
		var fields = new PointField[width];
		var known = new bool[width];

		// Titles claim fields first, and a field already taken by an earlier column is skipped, so
		// the leftmost title wins; `known` marks titled columns.
		if (header != null)
			for (var index = 0; index < width && index < header.Count; index++)
			{
				var field = CodeForHeader(header[index]);
				if (field == null || Array.IndexOf(fields, field.Value) >= 0)
					continue;

				fields[index] = field.Value;
				known[index] = true;
			}

		// Starting confidence is the structural share plus 0.05, capped at 1; `Assign` can lower
		// it through the `ref` argument.
		var confidence = Math.Min(1, structured + 0.05);
		// `Assign` fills the remaining slots of `fields` in place, so the profile below sees those
		// changes.
		var system = Assign(fields, columns, messages, ref confidence);
		profile = profile with { HeaderLines = headerCount, Columns = fields, System = system };

		if (known.Count(p => p) >= 2)
			messages.Add("Kolomtitels uit de eerste regels gebruikt");

		// Each filled column still unassigned multiplies confidence by 0.92, so two such columns
		// give 0.92² ≈ 0.846.
		var unassigned = Enumerable.Range(0, width).Where(index => fields[index] == PointField.Ignore && columns[index].Filled > 0).ToList();
		if (unassigned.Count > 0)
		{
			messages.Add($"Sigma-velden op positie {string.Join(", ", unassigned.Select(p => p + 1))} hebben geen ±-teken — worden als daling/week gelezen");
			confidence *= Math.Pow(0.92, unassigned.Count);
		}

		// When the profile itself has a problem, confidence is capped at 0.3 and the trial parse
		// is skipped.
		var parse = PointParser.ProfileProblem(profile);
		if (parse != null)
		{
			messages.Add(parse);
			confidence = Math.Min(confidence, 0.3);
		}
		else
		{
			// The trial parse turns the success rate into a factor from 0.4 to 1.0; 90 points and
			// 10 errors give 0.4 + 0.6 × 0.9 = 0.94.
			var parsed = PointParser.Parse(text, profile, StringTable.EL());
			var total = parsed.Points.Count + parsed.Errors.Count;
			if (total > 0)
			{
				var rate = (double)parsed.Points.Count / total;
				confidence *= .4 + .6 * rate;
				if (parsed.Errors.Count > 0)
					messages.Add($"{parsed.Errors.Count} regels worden niet als punt gelezen");
			}
		}

		// A template name is reused only for a template with no discard prefixes, the same
		// separator, system and column order, and a dot decimal mark; otherwise the name is built
		// from the field letters or the joined field keys.
		var template = PointProfile.Templates.FirstOrDefault(item =>
			item.DiscardPrefixes.Count == 0 &&
			item.Separator == profile.Separator &&
			item.System == profile.System &&
			item.Columns.SequenceEqual(profile.Columns) &&
			profile.Decimal == '.');
		var name = template == null
			? "Built-in: " + (PointFields.Letters(fields) ?? string.Join(StringTable.Fj(), fields.Select(field => PointFields.Key(field))))
			: "Built-in: " + template.Name;

		// Confidence is clamped to 0–1 before it is rounded to two decimals.
		return new PointDetection(profile with { Name = name }, Math.Round(Math.Clamp(confidence, 0, 1), 2), messages);

		// The first 50 source lines are checked, after leading whitespace, for each prefix in
		// turn, and each matching prefix appends its label, so both, one or neither label can
		// follow the base text.
		static string Comment(string[] source)
		{
			var comment = "introduced by ";
			foreach (var (prefix, label) in new[] { ("HGT ", "MHP converter "), ("<r ", "<r ") })
				if (source.Take(50).Any(line => line.TrimStart().StartsWith(prefix, StringComparison.Ordinal)))
					comment += label;

			return comment;
		}
	}

	/// <summary>
	/// Recognises one named template, triggered by a metadata line anywhere in the sample
	/// (case-insensitive) or, within the first 50 lines, a key-value part whose key is one of that
	/// template's sigma keys. The whole text is then parsed, and null is returned unless at least
	/// 80% of the parsed entries are points. Confidence is 0.95 × (0.4 + 0.6 × rate): a clean parse
	/// gives 0.95, and an 80% parse gives 0.836, rounded to 0.84.
	/// </summary>
	private static PointDetection DetectKnown(string text, List<string> lines)
	{
		var profile = PointProfile.Templates.First(item => item.Name == StringTable.nd());
		var metadata = lines.Any(line => line.StartsWith(StringTable.ne(), StringComparison.OrdinalIgnoreCase));
		var block = lines.Take(50).Any(line => PointParser.Split(line, profile).Any(part => PointParser.KeyValue(part) is { } pair && profile.SigmaKeys.ContainsKey(pair.Item1)));
		if (!metadata && !block)
			return null;

		var parsed = PointParser.Parse(text, profile, StringTable.EL());
		var total = parsed.Points.Count + parsed.Errors.Count;
		// Returning null hands the text back to the generic detection in `Detect`.
		if (total == 0 || parsed.Points.Count < total * .8)
			return null;

		var found = new List<string>
		{
			"Bekend formaat herkend" + (metadata ? " (metadata-koppen)" : string.Empty) + (block ? " (HGT-blokformaat)" : StringTable.GetString99())
		};
		if (parsed.Errors.Count > 0)
			found.Add($"{parsed.Errors.Count} regels worden niet als punt gelezen");

		return new PointDetection(profile with { Name = "Built-in: " + profile.Name, BuiltIn = false }, Math.Round(.95 * (.4 + .6 * parsed.Points.Count / total), 2), found);
	}

	/// <summary>
	/// Tries five separators in a fixed order, with '|' as the alternative character. A candidate
	/// is skipped when its most common field count is below 3. Its score is support × (0.5 + 0.5 ×
	/// numeric share of tokens in the first 50 lines), and a later candidate must beat the best by
	/// more than 0.02, so near-ties go to the earlier separator: Tab at 0.90 stays ahead of Spaces
	/// at 0.91. With no candidate, spaces are returned with zero support.
	/// </summary>
	private static (PointSeparator Separator, double Structured) ChooseSeparator(List<string> lines, PointProfile profile)
	{
		(PointSeparator Separator, double Support, double Score)? best = null;
		foreach (var separator in new[] { PointSeparator.Tab, PointSeparator.Semicolon, PointSeparator.Other, PointSeparator.Comma, PointSeparator.Spaces })
		{
			var candidate = profile with { Separator = separator, OtherSeparator = '|' };
			var counts = lines.Select(line => PointParser.Split(line, candidate).Count).ToList();
			var group = counts.GroupBy(count => count).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First();
			if (group.Key < 3)
				continue;

			var support = (double)group.Count() / counts.Count;
			var numeric = (double)lines.Take(50).SelectMany(line => PointParser.Split(line, candidate)).Count(IsNumberToken) / Math.Max(1, lines.Take(50).Sum(line => PointParser.Split(line, candidate).Count));
			var score = support * (.5 + .5 * numeric);
			if (best == null || score > best.Value.Score + .02)
				best = (separator, support, score);
		}

		return best == null ? (PointSeparator.Spaces, 0) : (best.Value.Separator, best.Value.Support);
	}

	/// <summary>
	/// A column counts as a break when at least 80% of the sampled lines reach it and every such
	/// line has either a space followed by a non-space there, or a digit followed by a letter. For
	/// "P1  100" and "P22 200", column 4 qualifies because both lines have a space at 3 and a digit
	/// at 4. Column 0 is never tested, and an empty sample gives no breaks.
	/// </summary>
	public static List<int> SuggestBreaks(IReadOnlyList<string> lines)
	{
		var sample = lines.Where(line => line.Trim().Length > 0).Take(200).ToList();
		if (sample.Count == 0)
			return new List<int>();

		var width = sample.Max(line => line.Length);
		var breaks = new List<int>();
		for (var column = 1; column < width; column++)
		{
			var chars = sample.Where(line => line.Length > column).ToList();
			if (chars.Count < sample.Count * .8)
				continue;

			var anchor = chars.All(line => (line[column - 1] == ' ' && line[column] != ' ') || (char.IsDigit(line[column - 1]) && char.IsLetter(line[column])));
			if (anchor)
				breaks.Add(column);
		}

		return breaks;
	}

	/// <summary>
	/// Returns the share of tokens from the first 50 lines that look coordinate-like, or 0 when
	/// splitting gives no tokens.
	/// </summary>
	private static double ScoreSeparation(IEnumerable<string> lines, PointProfile profile)
	{
		var sample = lines.Take(50).SelectMany(line => PointParser.Split(line, profile)).ToList();
		return sample.Count == 0 ? 0 : (double)sample.Count(IsCoordinateLike) / sample.Count;
	}

	/// <summary>
	/// Accepts numeric text, tokens with no digits, non-blank tokens with digits but no letters,
	/// and letter-then-digit identifiers such as "P12" or "AB-7"; a token like "12A" is rejected.
	/// </summary>
	private static bool IsCoordinateLike(string token)
	{
		if (CoordinateText().IsMatch(token.Trim()) || !token.Any(char.IsDigit))
			return true;

		if (!token.Any(char.IsLetter) && token.Trim().Length > 0)
			return true;

		return PrefixedIdentifier().IsMatch(token.Trim());
	}

	/// <summary>
	/// Empty and numeric tokens count; any other token counts unless it holds both a digit and one
	/// of tab, comma, semicolon or '|', so "1;2x" does not.
	/// </summary>
	private static bool IsNumberToken(string token)
	{
		var trimmed = token.Trim();
		if (trimmed.Length == 0 || CoordinateText().IsMatch(trimmed))
			return true;

		return !trimmed.Any(character => character is '\t' or ',' or ';' or '|') || !trimmed.Any(char.IsDigit);
	}

	/// <summary>
	/// Under space separation the mark is always '.'; otherwise the first 2000 words are tallied,
	/// and ',' wins only with a strictly higher count, so a 3–3 tie gives '.'.
	/// </summary>
	private static char DetectDecimal(IEnumerable<string> words, PointSeparator separator)
	{
		if (separator == PointSeparator.Spaces)
			return '.';

		var comma = 0;
		var dot = 0;
		foreach (var word in words.Take(2000))
		{
			var trimmed = word.Trim();
			if (CommaDecimal().IsMatch(trimmed))
				comma++;
			else if (DotDecimal().IsMatch(trimmed))
				dot++;
		}

		return comma > dot ? ',' : '.';
	}

	private static bool IsTextLine(IReadOnlyList<string> words, List<IReadOnlyList<string>> below, char decimal_)
	{
		if (below.Count == 0)
			return false;

		// Example: a title line with no numbers above lines averaging 3 numbers is text, while a
		// line with 2 numbers above that same average is data, since 2 + 1 < 3 is false.
		var numericHere = words.Count(word => IsNumber(word, decimal_));
		var numeric = below.Average(line => line.Count(word => IsNumber(word, decimal_)));
		// A line is text when it has at least two fewer numeric words than the average line below
		// it, or when it has no numeric words and the lines below average at least two
		// numbers. The last line, with nothing below it, is never a header.
		return numericHere + 1 < numeric || numericHere == 0 && numeric >= 2;
	}

	/// <summary>
	/// The title is folded and normalised through substring replacements, a regular expression and
	/// a trim. Then `HeaderMap` is searched in order, first for an exact name and then for a name
	/// of at least four characters that the title starts with. An earlier entry therefore wins on
	/// either pass, and null means no field matched.
	/// </summary>
	private static PointField? CodeForHeader(string text)
	{
		var header = JalteTia.Geo.Projections.CoordinateSystems.Fold(text)
			.Replace(StringTable.GetString168(), StringTable.GetString327())
			.Replace(StringTable.GetString99(), StringTable.GetString327())
			.Replace(StringTable.Lu(), StringTable.GetString327())
			.Replace(StringTable.GetString77(), StringTable.GetString327())
			.Replace(StringTable.LV(), string.Empty)
			.Replace(StringTable.Lv(), string.Empty)
			.Trim();
		header = Regex.Replace(header, StringTable.GetString30(), StringTable.GetString327());

		foreach (var (field, names) in HeaderMap)
			if (names.Any(name => header == name))
				return field;
		foreach (var (field, names) in HeaderMap)
			if (names.Where(name => name.Length >= 4).Any(name => header.StartsWith(name, StringComparison.Ordinal)))
				return field;

		return null;
	}

	/// <summary>
	/// Statistics come only from rows long enough to have this column, with cells trimmed and empty
	/// cells dropped. Latitude and longitude counts take only non-numeric cells in
	/// degree-minute-second form whose angle falls in range and that carry a hemisphere letter.
	/// `AllIntegers` also fails when any filled cell contains '.' or ','. `Increasing` needs at
	/// least three non-decreasing numbers. The median is the upper middle value, so four numbers
	/// use the third smallest.
	/// </summary>
	private static ColumnStats Analyze(List<IReadOnlyList<string>> rows, int index, char decimal_)
	{
		var filled = rows.Where(row => index < row.Count)
			.Select(row => row[index].Trim())
			.Where(word => word.Length > 0)
			.ToList();
		var numbers = filled.Select(word => PointParser.Number(word, decimal_)).Where(value => value.HasValue).Select(value => value.Value).ToList();
		var lat = filled.Count(word =>
		{
			if (PointParser.Number(word, decimal_) != null || !DmsText().IsMatch(word))
				return false;

			var angle = PointParser.Angle(word, true, decimal_);
			// The upper-cased cell must hold the letter on its own, not inside a longer word: a
			// trailing " S" matches, but "SOUTH" does not.
			return angle is > -35 and < 7 && NorthSign().IsMatch(word.ToUpperInvariant());
		});
		var lon = filled.Count(word =>
		{
			if (PointParser.Number(word, decimal_) != null || !DmsText().IsMatch(word))
				return false;

			var angle = PointParser.Angle(word, false, decimal_);
			return angle is > -75 and < -28 && EastSign().IsMatch(word.ToUpperInvariant());
		});
		var dms = filled.Count(word => PointParser.Number(word, decimal_) == null && DmsText().IsMatch(word));
		var increasing = numbers.Count >= 3 && numbers.Zip(numbers.Skip(1)).All(pair => pair.Item2 >= pair.Item1);
		var allIntegers = numbers.Count > 0 &&
		                  numbers.All(value => Math.Abs(value - Math.Round(value)) < 1e-9) &&
		                  filled.All(word => !word.Contains('.') && !word.Contains(','));

		return new ColumnStats(
			filled.Count,
			numbers.Count,
			numbers.Count > 0 ? numbers.Min() : 0,
			numbers.Count > 0 ? numbers.Max() : 0,
			allIntegers,
			increasing,
			lat,
			lon,
			dms,
			filled.Count(word => DateText().IsMatch(word)),
			filled.Count(word => TimeText().IsMatch(word)),
			filled.Count(word => PointCodes.ClassifySolution(word) != SolutionKind.Unknown && !char.IsDigit(word[0])),
			filled.Count(word => PointParser.Number(word, decimal_) == null),
			numbers.Count > 0 ? numbers.OrderBy(value => value).ElementAt(numbers.Count / 2) : 0);
	}

	/// <summary>
	/// Fills the unassigned slots of `fields` in place, in a fixed order of passes:
	/// date/time/solution, a latitude/longitude pair, a degree-minute-second pair, north/east,
	/// name, elevation, description, sigma columns, and finally the system kind. Every pass takes
	/// only free columns and skips fields already present, so header titles always win. The local
	/// predicates read `fields` live, so each pass sees what earlier passes assigned.
	/// </summary>
	private static PointSystemKind Assign(PointField[] fields, List<ColumnStats> columns, List<string> messages, ref double confidence)
	{
		var width = fields.Length;
		var sigmaFields = new[] { PointField.SigmaY, PointField.SigmaX, PointField.SigmaZ };

		for (var index = 0; index < width; index++)
		{
			if (fields[index] != PointField.Ignore)
				continue;

			var stats = columns[index];
			// A column takes at most one of these kinds, and each kind goes to only the first
			// column where at least 80% of filled cells match.
			if (!fields.Contains(PointField.Date) && Enough(stats.Dates, index))
				fields[index] = PointField.Date;
			else if (!fields.Contains(PointField.Time) && Enough(stats.Times, index))
				fields[index] = PointField.Time;
			else if (!fields.Contains(PointField.Solution) && Enough(stats.Solutions, index))
				fields[index] = PointField.Solution;
		}

		for (var index = 0; index < width; index++)
		{
			if (fields[index] != PointField.Ignore || fields.Contains(PointField.Latitude))
				continue;

			// Latitude is set only together with the first other free column that can be
			// longitude; a numeric latitude column must be non-integer, lie within (−35, 7) and
			// span less than 5 degrees.
			if (Enough(columns[index].Lat, index) || (Real(index) && !columns[index].AllIntegers && columns[index].Min > -35 && columns[index].Max < 7 && columns[index].Max - columns[index].Min < 5))
			{
				var other = Enumerable.Range(0, width).FirstOrDefault(item => item != index && CanLon(item), -1);
				if (other >= 0)
				{
					fields[index] = PointField.Latitude;
					fields[other] = PointField.Longitude;
				}
			}
		}

		// This fallback runs only when neither latitude nor longitude was found; the longitude
		// must lie to the right, and each pairing costs a factor of 0.85.
		if (!fields.Contains(PointField.Latitude) && !fields.Contains(PointField.Longitude))
			for (var index = 0; index < width; index++)
			{
				if (fields[index] != PointField.Ignore || fields.Contains(PointField.Latitude) || !Enough(columns[index].Dms, index))
					continue;

				var lon = Enumerable.Range(index + 1, Math.Max(0, width - index - 1)).FirstOrDefault(item => DmsColumn(item), -1);
				if (lon >= 0)
				{
					fields[index] = PointField.Latitude;
					fields[lon] = PointField.Longitude;
					confidence *= .85;
				}
			}

		var geographic = fields.Contains(PointField.Latitude) && fields.Contains(PointField.Longitude);
		if (!geographic)
		{
		// North/east values are used first when exactly one column fits each range, north in [6e6,
		// 1e7] and east in [160000, 840000]. Otherwise the first two numeric columns become north
		// and east, at a factor of 0.6; a column at index 0 that is all integers and increasing is
		// excluded from that choice.
		if (!fields.Contains(PointField.North) || !fields.Contains(PointField.East))
		{
			var north = Enumerable.Range(0, width).Where(index => fields[index] == PointField.Ignore && CanNorth(index)).ToList();
			var east = Enumerable.Range(0, width).Where(index => fields[index] == PointField.Ignore && CanEast(index)).ToList();
			if (!fields.Contains(PointField.North) && !fields.Contains(PointField.East) && north.Count == 1 && east.Count == 1)
			{
				fields[north[0]] = PointField.North;
				fields[east[0]] = PointField.East;
				messages.Add("X/Y herkend als Noord/Oost");
			}
			else
			{
				var project = Enumerable.Range(0, width).Where(index => fields[index] == PointField.Ignore && CanProject(index)).ToList();
				if (!fields.Contains(PointField.North) && !fields.Contains(PointField.East) && project.Count >= 2)
				{
					fields[project[0]] = PointField.North;
					fields[project[1]] = PointField.East;
					messages.Add("Projectiecoördinaten gekozen op kolomreeks");
					confidence *= .6;
				}
			}
		}
		}

		// `anchor` is the first coordinate column, or `width` when there is none; the name column
		// is the first free, non-empty column left of it, and without one confidence drops by
		// 0.85.
		var anchor = Enumerable.Range(0, width).FirstOrDefault(index => IsCoordinate(index), width);
		if (!fields.Contains(PointField.Name))
		{
			var index = Enumerable.Range(0, anchor).FirstOrDefault(item => NameText(item), -1);
			if (index >= 0)
				fields[index] = PointField.Name;
			else
			{
				messages.Add("Geen namenkolom herkend rechts van de coördinaten");
				confidence *= .85;
			}
		}

		if (!fields.Contains(PointField.Elevation))
		{
			// Elevation is the first free numeric column right of the anchor within (−500, 9000);
			// a column lying wholly in [0, 5] with non-integer values is left for the sigma pass,
			// so 0.01–0.03 is skipped while whole numbers 2–5 are accepted.
			var index = Enumerable.Range(0, width).FirstOrDefault(item => CanHeight(item), -1);
			if (index >= 0)
				fields[index] = PointField.Elevation;
		}

		if (!fields.Contains(PointField.Description))
		{
			var index = Enumerable.Range(0, width).FirstOrDefault(item => DescriptionText(item), -1);
			if (index >= 0)
				fields[index] = PointField.Description;
		}

		// At least two small fractional columns right of the anchor are needed, and all three
		// sigma fields must be unset; up to three are assigned in Y, X, Z order, so with two
		// columns Z stays unset.
		var small = Enumerable.Range(0, width).Where(index => fields[index] == PointField.Ignore && ScaledClass(index)).ToList();
		var sigma = sigmaFields.Where(field => !fields.Contains(field)).ToList();
		if (small.Count >= 2 && sigma.Count == 3)
		{
			for (var index = 0; index < Math.Min(3, small.Count); index++)
				fields[small[index]] = sigma[index];

			messages.Add("Kleine waarden na de hoogte gelezen als standaard/stetchting");
			confidence *= .9;
		}

		// Geographic detection returns before any of the projected range checks below.
		if (geographic)
		{
			messages.Add("Kolommen Breedtegraad/Lengtegraad herkend");
			return PointSystemKind.Geographic;
		}

		var x = Array.IndexOf(fields, PointField.North);
		var y = Array.IndexOf(fields, PointField.East);
		// Local is chosen when the medians fall outside north 0–1e7 or east 100000–900000; an east
		// median of 5000, for example, gives Local.
		if (x >= 0 && y >= 0 && columns[x].Numeric > 0 && columns[y].Numeric > 0)
		{
			if (!(columns[x].Median >= 0 && columns[x].Median <= 10000000 && columns[y].Median >= 100000 && columns[y].Median <= 900000))
			{
				messages.Add("X/Y ziet eruit als lokale coördinaten");
				return PointSystemKind.Local;
			}
		}

		// Otherwise the result is projected, with a warning when any minimum or maximum falls
		// outside those same ranges even though the medians lie inside them.
		if (x >= 0 && y >= 0 && (columns[y].Min < 100000 || columns[y].Max > 900000 || columns[x].Min < 0 || columns[x].Max > 10000000))
			messages.Add("X/Y zien er niet uit als RD-coördinaten");

		return PointSystemKind.Projected;

		// A column with no filled cells never qualifies; 10 filled cells need at least 8 matches.
		bool Enough(int count, int index) => columns[index].Filled > 0 && count >= columns[index].Filled * 0.8;

		bool Real(int index) => Enough(columns[index].Numeric, index);

		bool Free(int index) => fields[index] == PointField.Ignore;

		bool CanLon(int index) =>
			Free(index) && (Enough(columns[index].Lon, index) || Real(index) && columns[index].Min > -75 && columns[index].Max < -28);

		bool DmsColumn(int index) => Free(index) && Enough(columns[index].Dms, index);

		bool CanNorth(int index) => Free(index) && Real(index) && columns[index].Min >= 6e6 && columns[index].Max <= 1e7;

		bool CanEast(int index) => Free(index) && Real(index) && columns[index].Min >= 160000 && columns[index].Max <= 840000;

		bool CanProject(int index) =>
			Free(index) && Real(index) && (!columns[index].AllIntegers || !columns[index].Increasing || index != 0);

		bool IsCoordinate(int index) =>
			fields[index] is PointField.North or PointField.East or PointField.Latitude or PointField.Longitude;

		bool NameText(int index) => Free(index) && columns[index].Filled > 0;

		bool CanHeight(int index) =>
			index > anchor && Free(index) && Real(index) && columns[index].Min > -500 && columns[index].Max < 9000 &&
			(!(columns[index].Max <= 5) || columns[index].AllIntegers || !(columns[index].Min >= 0));

		bool DescriptionText(int index) => index > anchor && Free(index) && Enough(columns[index].Texts, index);

		bool ScaledClass(int index) =>
			index > anchor && Free(index) && Real(index) && columns[index].Min >= 0 && columns[index].Max <= 5 && !columns[index].AllIntegers;
	}

	/// <summary>
	/// Optional sign (including the Unicode minus), digits, an optional fraction with either mark,
	/// and an optional exponent; "1e5" matches, but ".5" does not.
	/// </summary>
	[GeneratedRegex("^[+\\-−]?\\d+([.,]\\d+)?([eE][+\\-]?\\d+)?$")]
	private static partial Regex CoordinateText();

	[GeneratedRegex("^[A-Za-z]+[\\-_]?\\d+$")]
	private static partial Regex PrefixedIdentifier();

	[GeneratedRegex("^[+\\-−]?\\d+,\\d+$")]
	private static partial Regex CommaDecimal();

	[GeneratedRegex("^[+\\-−]?\\d+\\.\\d+$")]
	private static partial Regex DotDecimal();

	/// <summary>
	/// Unanchored, with three digit groups separated by degree and minute marks, colons or
	/// whitespace, so "52 10 30" matches as well.
	/// </summary>
	[GeneratedRegex("\\d+\\s*[°ºd:\\s]\\s*\\d+\\s*['′m:\\s]\\s*\\d+([.,]\\d+)?\\s*(\"|″|''|s)?")]
	private static partial Regex DmsText();

	[GeneratedRegex("(?<![A-Z])[NS](?![A-Z])")]
	private static partial Regex NorthSign();

	[GeneratedRegex("(?<![A-Z])[WOEL](?![A-Z])")]
	private static partial Regex EastSign();

	[GeneratedRegex("^\\d{1,4}[/\\-.]\\d{1,2}[/\\-.]\\d{1,4}$")]
	private static partial Regex DateText();

	[GeneratedRegex("^\\d{1,2}:\\d{2}(:\\d{2}([.,]\\d+)?)?$")]
	private static partial Regex TimeText();

	/// <summary>
	/// Entry order sets priority in both lookup passes of `CodeForHeader`.
	/// </summary>
	private static readonly (PointField Field, string[] Names)[] HeaderMap =
	[
		(PointField.Name, [StringTable.dY(), StringTable.dy(), StringTable.Lz(), StringTable.lA(), StringTable.GetString169(), StringTable.GetString167(), StringTable.la(), StringTable.lB(), StringTable.GetString363()]),
		(PointField.North, [StringTable.GetString353(), StringTable.GetString352(), StringTable.GetString351(), StringTable.Ef(), StringTable.EH(), StringTable.lb()]),
		(PointField.East, [StringTable.GetString347(), StringTable.GetString348(), StringTable.GetString346(), StringTable.GetString345(), StringTable.EB(), StringTable.Ec(), StringTable.lC()]),
		(PointField.Elevation, [StringTable.dB(), StringTable.GetString356(), StringTable.GetString355(), StringTable.GetString354(), StringTable.lc(), StringTable.lD(), StringTable.ld(), StringTable.lE()]),
		(PointField.Description, [StringTable.le(), StringTable.lF(), StringTable.dX(), StringTable.dx(), StringTable.lf(), StringTable.lG(), StringTable.lg(), StringTable.EY()]),
		(PointField.Latitude, [StringTable.GetString350(), StringTable.GetString349(), StringTable.lH()]),
		(PointField.Longitude, [StringTable.GetString344(), StringTable.GetString342(), StringTable.GetString343(), StringTable.GetString357(), StringTable.lh()]),
		(PointField.EllipsoidalHeight, [StringTable.db(), StringTable.lI(), StringTable.li(), StringTable.lJ(), StringTable.lj(), StringTable.lK(), StringTable.lk()]),
		(PointField.Date, [StringTable.lL(), StringTable.ll(), StringTable.lM()]),
		(PointField.Time, [StringTable.lm(), StringTable.lN(), StringTable.ln()]),
		(PointField.SigmaY, [StringTable.lO(), StringTable.lo(), StringTable.lP(), StringTable.lp(), StringTable.lQ(), StringTable.lq(), StringTable.lR(), StringTable.lr(), StringTable.lS(), StringTable.ls(), StringTable.lT(), StringTable.lt(), StringTable.lU()]),
		(PointField.SigmaX, [StringTable.lu(), StringTable.lV(), StringTable.lv(), StringTable.lW(), StringTable.lw(), StringTable.lX(), StringTable.lx(), StringTable.lY(), StringTable.ly(), StringTable.lZ(), StringTable.lz(), StringTable.MA(), StringTable.Ma()]),
		(PointField.SigmaZ, [StringTable.MB(), StringTable.Mb(), StringTable.MC(), StringTable.Mc(), StringTable.MD(), StringTable.Md(), StringTable.ME(), StringTable.Me(), StringTable.MF(), StringTable.Mf(), StringTable.MG(), StringTable.Mg(), StringTable.MH(), StringTable.Mh()]),
		(PointField.SigmaH, [StringTable.MI(), StringTable.Mi(), StringTable.MJ(), StringTable.Mj(), StringTable.MK(), StringTable.Mk(), StringTable.ML(), StringTable.Ml(), StringTable.MM()]),
		(PointField.Solution, [StringTable.kF(), StringTable.Mm(), StringTable.fa(), StringTable.MN(), StringTable.Mn(), StringTable.MO(), StringTable.Mo()]),
		(PointField.Pdop, [StringTable.MP()]),
		(PointField.Satellites, [StringTable.Mp(), StringTable.MQ(), StringTable.Mq(), StringTable.MR(), StringTable.Mr(), StringTable.MS(), StringTable.Ms(), StringTable.MT()]),
		(PointField.AntennaHeight, [StringTable.Mt(), StringTable.MU(), StringTable.Mu(), StringTable.MV(), StringTable.Mv(), StringTable.MW(), StringTable.Mw()]),
	];

	/// <summary>
	/// Counts are taken over filled cells; `Min`, `Max` and `Median` are 0 when a column has no
	/// numeric cells.
	/// </summary>
	private sealed record ColumnStats(int Filled, int Numeric, double Min, double Max, bool AllIntegers, bool Increasing, int Lat, int Lon, int Dms, int Dates, int Times, int Solutions, int Texts, double Median);
}
