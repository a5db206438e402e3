using JalteTia.Core.Terrain;

namespace JalteTia.Assistant.Engineering.Terrain
{
    /// <summary>
    /// Self-contained drainage-routing payload: the solved profile AND the inputs to reproduce it,
    /// so a saved route is fully reconstructable on edit, without guessing or losing anything.
    /// Serialization: enums as strings, non-finite floats as named literals.
    /// </summary>
    public sealed record DrainageRouteData
    {
        /// <summary>
        /// Enums are written by name, so reordering enum members does not change what a saved
        /// payload reads back as; NaN inputs need the named-literal setting or serialization
        /// throws.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions s_jsonOptions = new()
        {
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        /// <summary>Name of the model surface drained.</summary>
        public required string Surface { get; init; }

        public int Number { get; init; }

        // --- Inputs (what to re-solve with). NaN = not supplied. ---
        public double X { get; init; } = double.NaN;
        /// <summary>
        /// X and Y stay NaN when deserialized from JSON that omits them, which marks them as not
        /// supplied.
        /// </summary>
        public double Y { get; init; } = double.NaN;
        public DrainageTarget Target { get; init; } = DrainageTarget.Auto;
        /// <summary>
        /// A new default options object is created per record, so instances never share one Ditch.
        /// </summary>
        public DitchOptions Ditch { get; init; } = new();
        public bool Drawn { get; init; }

        // --- Outputs (the solved result — authoritative for reconstruction). ---
        public double StartBottom { get; init; } = double.NaN;
        /// <summary>
        /// These solved values are read back as stored and are not recomputed from the inputs on
        /// reconstruction.
        /// </summary>
        public double Length { get; init; }
        public double MinSlope { get; init; }
        public double MaxDepth { get; init; }
        public double Excavation { get; init; }
        public double Drained { get; init; }
        public string Destination { get; init; } = string.Empty;

        public int Accumulation { get; init; }

        /// <summary>Area (m²) of the accumulation the route drains; 0 when it drains none.</summary>
        public double Area { get; init; }

        /// <summary>Volume (m³) the drained accumulation holds.</summary>
        public double Volume { get; init; }

        /// <summary>True when the route empties into another accumulation marked to be drained.</summary>
        public bool Diverts { get; init; }

        /// <summary>Id of the accumulation whose culvert the route starts at; 0 for none.</summary>
        public int Culvert { get; init; }

        /// <summary>Flat <c>[x0,y0,x1,y1,…]</c> horizontal plan.</summary>
        public double[] Plan { get; init; }

        public int Joins { get; init; }
        public string Outlet { get; init; } = string.Empty;
        public DrainageFlowStatus Flow { get; init; }
        public string FlowReason { get; init; } = string.Empty;

        /// <summary>Compact encoding of the per-vertex drainage states.</summary>
        public double[] States { get; init; }

        /// <summary>Cross-section shape short name.</summary>
        public string Shape { get; init; } = string.Empty;

        /// <summary>Serializes to JSON.</summary>
        public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, s_jsonOptions);

        /// <summary>Deserializes a stored payload, or null when blank or unreadable.</summary>
        public static DrainageRouteData FromJson(string json)
        {
            // Empty or whitespace text is treated like a missing payload rather than a parse
            // error.
            if (string.IsNullOrWhiteSpace(json))
                return null;
            // Only malformed JSON is mapped to null; other exceptions from deserialization still
            // propagate to the caller.
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<DrainageRouteData>(json, s_jsonOptions);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }
}
