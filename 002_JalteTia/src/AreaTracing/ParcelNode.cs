/*
 * Immutable, recursive parcel tree node carrying JSON parameters, a lock flag, named Vector3d
 * lists and child nodes.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using JalteTia.Core.Geometry;

namespace AreaTracing;

internal sealed record ParcelNode
(
    string Parcel,
    JsonObject Params,
    bool Locked,
    IReadOnlyList<(string, List<Vector3d>)> Pieces,
    IReadOnlyList<ParcelNode> Children
);
