using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace JalteTia.Geo.Areas
{
    /// <summary>
    /// The Brazilian states and the boxes that cover each one, as
    /// <c>[west, south, east, north]</c> in degrees.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    public static class BrazilStates
    {
        /// <summary>How far past the real limit a state still counts as touched.</summary>
        public const double Margin = 0.05;

        /// <summary>
        /// Each state's boxes, parsed on first use and kept until the app exits. Several per state.
        /// </summary>
        public static IReadOnlyDictionary<string, IReadOnlyList<GeoBox>> Rectangles => LazyRectangles.Value;

        /// <summary>
        /// Built lazily on first read, so the bundled resource is parsed once per process; a parse
        /// failure surfaces at that first access.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyList<GeoBox>>> LazyRectangles =
            new Lazy<IReadOnlyDictionary<string, IReadOnlyList<GeoBox>>>(Load);

        /// <summary>
        /// The state codes whose shape is within <see cref="Margin"/> of the view.
        /// </summary>
        public static IReadOnlyList<string> Touched(GeoBox view) =>
            [.. LazyRectangles.Value
                .Where(b => b.Value.Any(r => r.Grow(Margin).Intersects(view)))
                .Select(b => b.Key)
                .Order(StringComparer.Ordinal)];

        /// <summary>
        /// The state a CAR code opens with, or <c>null</c>.
        /// </summary>
        public static string FromCarCode(string code)
        {
            // Null reads as empty, so a null code gives null rather than throwing.
            string value = (code ?? string.Empty).Trim();
            // The prefix counts only when a dash follows it at index 2 and it names a loaded
            // state, so "XX-..." for an unknown state still gives null.
            return value.Length >= 3 && value[2] == '-' &&
                LazyRectangles.Value.ContainsKey(value[..2].ToUpperInvariant())
                    ? value[..2].ToUpperInvariant()
                    : null;
        }

        /// <summary>
        /// Parses the bundled boxes.
        /// </summary>
        private static IReadOnlyDictionary<string, IReadOnlyList<GeoBox>> Load()
        {
            using JsonDocument doc = JsonDocument.Parse(AreaCatalog.ReadManifestResource("BrazilStates.json"));
            // Ordinal ordering keeps the state order the same whatever the culture.
            var result = new SortedDictionary<string, IReadOnlyList<GeoBox>>(StringComparer.Ordinal);
            // A state named twice in the file keeps its last list of boxes.
            foreach (JsonProperty state in doc.RootElement.GetProperty("states").EnumerateObject())
                result[state.Name] = [.. state.Value.EnumerateArray().Select(r => new GeoBox(
                    r[0].GetDouble(), r[1].GetDouble(), r[2].GetDouble(), r[3].GetDouble()))];
            return result;
        }
    }
}
