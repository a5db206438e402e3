/*
 * Attaches a map underlay to a document through a weak table, so an entry lives no longer than its
 * document. Set replaces any earlier entry, and an underlay with no tiles just clears it.
 */
using System.Runtime.CompilerServices;
using JalteTia.Core.Model;

namespace JalteTia.Rendering.Plotting;

public static class PlotMaps
{
  static readonly ConditionalWeakTable<Document, MapUnderlay> Maps = new();

  public static void Set(Document document, MapUnderlay map)
  {
    Maps.Remove(document);
    if (map is { Tiles: { Count: > 0 } })
    {
      Maps.Add(document, map);
    }
  }

  public static MapUnderlay Get(Document document)
    => Maps.TryGetValue(document, out var map) ? map : null;
}
