/*
 * Reads .pat text one line at a time, strips comments, and collects numeric definition lines under
 * the most recent header. Flush turns the pending name and lines into a definition whenever a new
 * header appears and once more at the end.
 */
using System.Globalization;

namespace JalteTia.Core.Hatching;

/// <summary>
/// Parses the text of a <c>.pat</c> file into pattern definitions: <c>*NAME, description</c>
/// headers followed by comma-separated definition lines; <c>;</c> starts a comment.
/// </summary>
public static class PatFile {
    public static List<HatchPatternDefinition> Parse(string text) {
        var definitions = new List<HatchPatternDefinition>();
        string? name = null;
        string description = string.Empty;
        var lines = new List<HatchPatternDefinition.DefinitionLine>();

        // The lines are copied to an array before the list is cleared, so stored definitions never
        // share the reused list. A header with no valid lines produces no definition.
        static void Flush(ref string? name, ref string description,
            List<HatchPatternDefinition.DefinitionLine> lines, List<HatchPatternDefinition> definitions) {
            if (name is not null && lines.Count > 0) {
                definitions.Add(new HatchPatternDefinition(name, description, lines.ToArray()));
            }
            lines.Clear();
            name = null;
        }

        // Splitting on '\n' leaves any trailing '\r', which the Trim below removes.
        foreach (string raw in text.Split('\n')) {
            string line = raw;
            int comment = line.IndexOf(';', StringComparison.Ordinal);
            if (comment >= 0) {
                line = line[..comment];
            }

            line = line.Trim();
            if (line.Length == 0) {
                continue;
            }

            if (line[0] == '*') {
                Flush(ref name, ref description, lines, definitions);
                int comma = line.IndexOf(',', StringComparison.Ordinal);
                // For example, "*brick, red tile" yields name "BRICK" and description "red tile".
                name = (comma < 0 ? line[1..] : line[1..comma]).Trim().ToUpperInvariant();
                description = comma < 0 ? string.Empty : line[(comma + 1)..].Trim();
                if (name.Length == 0) {
                    name = null;
                }

                continue;
            }

            // Data lines before any header, or after a header with an empty name, are ignored.
            if (name is null) {
                continue;
            }

            // angle, X, Y, dx, dy[, dash...]
            string[] tokens = line.Split(',');
            double[] values = new double[tokens.Length];
            // Lines with fewer than five fields, or any non-numeric field, are dropped silently.
            bool allNumeric = tokens.Length >= 5;
            for (int index = 0; index < tokens.Length && allNumeric; index++) {
                allNumeric = double.TryParse(tokens[index].Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out values[index]);
            }
            if (allNumeric) {
                // The angle is converted from degrees to radians, and fields from index 5 onward
                // become dashes, so "45,0,0,0,3.175" gives a continuous line.
                lines.Add(new HatchPatternDefinition.DefinitionLine(
                    values[0] * Math.PI / 180.0, values[1], values[2], values[3], values[4], values[5..]));
            }
        }

        // Emits the last pattern, which has no following header to trigger it.
        Flush(ref name, ref description, lines, definitions);
        return definitions;
    }
}
