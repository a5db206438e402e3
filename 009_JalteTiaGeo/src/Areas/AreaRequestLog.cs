namespace JalteTia.Geo.Areas;

/// <summary>One request that went to the network: the layer, the state, how long it took, how
/// many items came back and whether it succeeded.</summary>
public sealed record AreaRequestLog(string layer, string Uf, TimeSpan Elapsed, int Items, bool Ok);
