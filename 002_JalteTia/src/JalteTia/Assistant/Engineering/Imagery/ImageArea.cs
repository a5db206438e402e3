using System.Collections.Generic;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// An area to be rendered as an image: its name, layer, size in hectares,
/// whether it is a single area, the entities it holds and its options.
/// Options is a JsonObject because the set of parameters is open-ended.
/// </summary>
public sealed record ImageArea(
    string Name,
    string Layer,
    double Hectares,
    bool IsSingle,
    IReadOnlyList<Entity> Entities,
    JsonObject Options);
