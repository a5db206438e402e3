using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Leader lines that follow labels: from each point label or confront card to the
/// nearest part of what it labels, rebuilt whenever the mark or the label moves.
/// </summary>
public static class LabelLeaders
{
  public const string CardRecordName = "UMB_GEO_CARTAO_CHAMADA";

  /// <summary>Default clear gap in mm.</summary>
  public const double DefaultDistanceMm = 2;

  private const int MaxPreviewCount = 200;

  public static double DistanceMm { get; set; } = DefaultDistanceMm;

  /// <summary>
  /// A point label's clear gap, the labeling height times 0.4 plus half the distance.
  /// </summary>
  public static double PointThreshold(double height) => height * (0.4 + DistanceMm / 2);

  /// <summary>A card's clear gap, 4 plus the distance times the card reference scale.</summary>
  public static double CardThreshold(double scale) => Math.Abs(scale) * (4 + DistanceMm);

  /// <summary>
  /// The leader of a label on the box: from the edge of the pole, of the given
  /// radius, to the box point nearest the pole. Nothing is set when the label is
  /// already within the threshold of the pole.
  /// </summary>
  internal static (Vector3d pole, Vector3d label)? LeaderToLabelBox(Vector3d pole, double poleHeight, LabelBox sloped, double threshold)
  {
    var label = ClosestPointOnLabelBox(sloped, pole);
    var delta = label.X - pole.X;
    var deltaY = label.Y - pole.Y;
    var length = Math.Sqrt(delta * delta + deltaY * deltaY);
    // The leader starts on the pole's rim, so only the part beyond the radius counts against the
    // threshold; the 1e-12 guard keeps the direction division below from dividing by zero when the
    // pole sits on the box.
    if (length - poleHeight <= threshold || length < 1e-12)
      return null;
    return (new(pole.X + delta / length * poleHeight, pole.Y + deltaY / length * poleHeight, 0), label);
  }

  /// <summary>The nearest point on the box, or the point itself when it lies inside it.</summary>
  internal static Vector3d ClosestPointOnLabelBox(LabelBox sloped, Vector3d from)
  {
    var delta = new Vector3d(from.X - sloped.Center.X, from.Y - sloped.Center.Y, 0);
    // Projects the offset onto the box axes and clamps each to the half extents, so a point inside
    // the box maps to itself; this assumes U and V are unit length and perpendicular.
    var u = Math.Clamp(delta.X * sloped.U.X + delta.Y * sloped.U.Y, -sloped.HalfW, sloped.HalfW);
    var v = Math.Clamp(delta.X * sloped.V.X + delta.Y * sloped.V.Y, -sloped.HalfH, sloped.HalfH);
    return new(sloped.Center.X + sloped.U.X * u + sloped.V.X * v, sloped.Center.Y + sloped.U.Y * u + sloped.V.Y * v, 0);
  }

  /// <summary>A card's leader, against the stroke the card was read with rather than a fresh reading.</summary>
  public static (Vector3d pole, Vector3d labelPoint)? ForCard(EditorSession session, Insert card, GeoState? state = null)
  {
    var document = session.Document;
    var data = GeoConfrontanteCard.Read(card);
    GeoState? table = null;
    GeoConfrontanteGroup? group = null;
    if (data is not null)
    {
      table = state ?? GeoConfrontanteCard.StateOf(document, data);
      group = table is null ? null : GeoConfrontanteCard.GroupOf(table, data);
    }
    if (table is null || group is null || group.Stretches.Count == 0)
      return null;
    var extents = document.ComputeExtents(Enumerable.Repeat(card, 1), new(document, session.TextMeasurer));
    if (extents.IsEmpty)
      return null;
    var count = table.Vertices.Count;
    // the chosen part when the card was read, the longest otherwise, clamped to the group
    var stretch = Math.Clamp(data!.Stretch ?? GeoConfrontanteCard.LongestStretch(table, group), 0, group.Stretches.Count - 1);
    var (low, high) = (extents.Min, extents.Max);
    (Vector3d pole, Vector3d label)? best = null;
    var gap = double.MaxValue;
    foreach (var index in group.Stretches[stretch].Sides(count))
    {
      var (v1, v2) = (table.Vertices[index].Position, table.Vertices[(index + 1) % count].Position);
      // Each side starts again from the box centre, so one side's result does not seed the next.
      var center = new Vector3d((low.X + high.X) / 2, (low.Y + high.Y) / 2, 0);
      var pole = Nearest(center, v1, v2);
      // Alternates between clamping the segment point into the card extents and projecting back
      // onto the segment, four rounds, to approach the closest pair between box and side without
      // an exact solver.
      for (var i = 0; i < 4; i++)
      {
        center = new Vector3d(Math.Clamp(pole.X, low.X, high.X), Math.Clamp(pole.Y, low.Y, high.Y), 0);
        pole = Nearest(center, v1, v2);
      }
      var between = Math.Sqrt((center.X - pole.X) * (center.X - pole.X) + (center.Y - pole.Y) * (center.Y - pole.Y));
      if (between < gap)
      {
        gap = between;
        best = (pole, center);
      }
    }
    // Only the side with the smallest gap is kept, and no leader is returned when even that gap is
    // within the card's clear gap.
    return gap > CardThreshold(card.Scale.X) ? best : null;
  }

  /// <summary>The nearest point of a segment.</summary>
  private static Vector3d Nearest(Vector3d point, Vector3d v1, Vector3d v2)
  {
    var (dx, dy) = (v2.X - v1.X, v2.Y - v1.Y);
    var length = dx * dx + dy * dy;
    // A degenerate side of near zero length collapses to its first vertex rather than dividing by
    // zero.
    var t = length < 1e-24 ? 0 : Math.Clamp(((point.X - v1.X) * dx + (point.Y - v1.Y) * dy) / length, 0.0, 1.0);
    return new(v1.X + t * dx, v1.Y + t * dy, 0);
  }

  /// <summary>The leaders to draw along with a preview batch of points and cards.</summary>
  public static IReadOnlyList<Entity> Companions(EditorSession session, IReadOnlyList<Entity> preview)
  {
    // Empty or oversized previews draw no leaders, which bounds the work done on every drag frame.
    if (preview.Count == 0 || preview.Count > MaxPreviewCount)
      return Array.Empty<Entity>();
    List<Entity>? leaders = null;
    foreach (var entity in preview)
    {
      if (entity is not Insert card)
        continue;
      (Vector3d poleDraw, Vector3d labelDraw)? drawn;
      if (card.GetAppData(AppData.PointRecord) is not null)
        drawn = PointLabels.ManualLeader(session, card).Item2;
      else if (GeoConfrontanteCard.Read(card) is not null)
        drawn = ForCard(session, card);
      else
        continue;
      if (drawn is not { } leader)
        continue;
      // Leaders are drawn at the card's elevation so they stay in the label's plane.
      var height = card.InsertPoint.Z;
      (leaders ??= new()).Add(new Line(card.Layer, new(leader.poleDraw.X, leader.poleDraw.Y, height), new(leader.labelDraw.X, leader.labelDraw.Y, height))
      {
        Color = CadColor.FromIndex(7)
      });
    }
    // Returns a new empty list rather than the shared empty array when cards were seen but none
    // needed a leader.
    return leaders ?? new List<Entity>();
  }

  /// <summary>
  /// The move extension's part of the job: points that moved take their leaders
  /// along, and every touched or added card has its leader redrawn, or erased when
  /// the card itself is gone. Points just added are skipped.
  /// </summary>
  public static void Follow(Transaction tr, EditorSession session)
  {
    List<Insert>? moved = null, arrived = null;
    // Reference equality, because entities are tracked by identity here, not by value.
    var fresh = new HashSet<Entity>(tr.AddedEntities, ReferenceEqualityComparer.Instance);
    foreach (var entity in tr.TouchedEntities.Concat(tr.AddedEntities))
    {
      if (entity is not Insert i)
        continue;
      if (i.GetAppData(AppData.PointRecord) is not null)
      {
        // A just-added point has no earlier state to compare with, so it is skipped.
        if (fresh.Contains(i))
          continue;
        if (tr.Before(i) is Insert before && Relocated(before, i))
          (moved ??= new()).Add(i);
      }
      else if (i.GetAppData(AppData.CardRecord) is not null)
        (arrived ??= new()).Add(i);
    }
    if (moved is null && arrived is null)
      return;
    // Touched entities may have been erased in the same transaction; only those still in model
    // space are redrawn, and erased cards are passed on so their leaders go too.
    var alive = new HashSet<Entity>(session.Document.ModelSpace.Entities, ReferenceEqualityComparer.Instance);
    if (moved is not null)
      UpdatePoints(session, tr, moved.Where(alive.Contains).ToList());
    if (arrived is not null)
      UpdateCards(session, tr, arrived.Where(alive.Contains).ToList(), arrived.Where(i => !alive.Contains(i)).ToList());
  }

  /// <summary>
  /// Whether a point moved: its position, its scale, or the position of its
  /// number label changed.
  /// </summary>
  private static bool Relocated(Insert before, Insert after) =>
    !before.InsertPoint.IsAlmostEqualTo(after.InsertPoint, 1e-9) || Math.Abs(before.Scale.X - after.Scale.X) > 1e-12 ||
      (before.Attributes.FirstOrDefault(a => a.Tag == "NUMERO") is { } numberBefore && after.Attributes.FirstOrDefault(a => a.Tag == "NUMERO") is { } numberAfter
        && !numberBefore.InsertPoint.IsAlmostEqualTo(numberAfter.InsertPoint, 1e-9));

  /// <summary>
  /// Moved points take their leaders along: for a point with a manual label, its
  /// old leaders are erased and a fresh one is drawn when the label still needs
  /// one. A leader already running between the same two points stays.
  /// </summary>
  private static void UpdatePoints(EditorSession session, Transaction tr, IReadOnlyList<Insert> points)
  {
    var document = session.Document;
    var existing = document.ModelSpace.Entities.OfType<Line>()
      .Where(l => GeoGlebaLayers.Is(l.Layer.Name, PointSurvey.LeaderLayer) && PointLabels.LeaderPoint(l) is not null)
      .ToLookup(l => PointLabels.LeaderPoint(l)!, StringComparer.OrdinalIgnoreCase);
    foreach (var insert in points)
    {
      if (PointSurvey.ParseRecord(insert.GetAppData(AppData.PointRecord)) is not { } p)
        continue;
      var (isManual, manual_) = PointLabels.ManualLeader(session, insert);
      if (!isManual)
        continue;
      var old = existing[p.Name].ToList();
      var height = insert.InsertPoint.Z;
      // a leader already drawn between the same two points stays untouched
      if (manual_ is { } manual && old.Count == 1 && Same(old[0], manual))
        continue;
      if (old.Count > 0)
        tr.Erase(old);
      if (manual_ is { } keep)
      {
        // Fixed vertices get no clearance; other types keep a gap equal to the number label's text
        // height. This expects a NUMERO attribute that is Text.
        var clear = p.VertexType == SigefVertexType.Monument ? 0.0 : ((Text)insert.Attributes.First(a => a.Tag == "NUMERO")).Height;
        tr.Add(PointLabels.A(PointSurvey.EnsureLayer(document, tr, PointSurvey.LeaderLayer, 7), p.Name, clear, keep, height), document.ModelSpace);
      }
    }
  }

  /// <summary>
  /// Cards take their leaders along, wherever they moved. The leaders of erased
  /// cards are erased, and each remaining card gets one leader to the nearest side
  /// of its stretch, or none when the card is close enough to its stretch.
  /// </summary>
  public static void UpdateCards(EditorSession session, Transaction tr,
      IReadOnlyList<Insert> cards, IReadOnlyList<Insert> erased)
  {
    if (cards.Count == 0 && erased.Count == 0)
      return;
    var document = session.Document;
    var leaders = document.ModelSpace.Entities.OfType<Line>()
      .Where(l => CardOf(l) is not null)
      .ToLookup(l => CardOf(l)!.Value);
    // With no stamped leaders anywhere and no live cards, nothing can need erasing or drawing.
    if (leaders.Count == 0 && cards.Count == 0)
      return;
    tr.Erase(erased.SelectMany(i => leaders[i.Handle]).Cast<Entity>().ToList());
    // One state per gleba name, so cards of the same gleba reuse a single reading.
    var states = new Dictionary<string, GeoState>(StringComparer.Ordinal);
    foreach (var card in cards)
    {
      if (GeoConfrontanteCard.Read(card) is not { } data)
        continue;
      if (!states.TryGetValue(data.Gleba, out var table))
        states[data.Gleba] = table = GeoConfrontanteCard.StateOf(document, data);
      if (ForCard(session, card, table) is not { } leader)
      {
        // a card close enough to its stretch, or with none at all, loses its leader
        var free = leaders[card.Handle].ToList();
        if (free.Count > 0)
          tr.Erase(free);
        continue;
      }
      // the drawn line already runs between the same two points
      var existing = leaders[card.Handle].ToList();
      if (existing.Count == 1 && Same(existing[0], leader))
        continue;
      if (existing.Count > 0)
        tr.Erase(existing);
      var height = card.InsertPoint.Z;
      var line = new Line(card.Layer, new(leader.pole.X, leader.pole.Y, height), new(leader.labelPoint.X, leader.labelPoint.Y, height));
      // The card's handle is stamped on the line; CardOf reads it back to tie leaders to their
      // card.
      line.SetAppData(AppData.CardLeaderRecord, new JsonObject { [AppData.CardLeaderHandleField] = card.Handle }.ToJsonString(AssistantJson.Options));
      tr.Add(line, document.ModelSpace);
    }
  }

  /// <summary>
  /// Every duplicated leader of the drawing, with the block that holds it: card
  /// leaders beyond the first of a card, all of them when the card is gone, point
  /// leaders repeated on the same layer and point beyond the first, and leaders
  /// and labels left in layouts.
  /// </summary>
  public static List<(Entity, BlockDefinition)> Repeated(Document d)
  {
    var r = new List<(Entity, BlockDefinition)>();
    var cards = GeoConfrontanteCard.Cards(d).Select(c => c.Item1.Handle).ToHashSet();
    foreach (var group in d.ModelSpace.Entities.OfType<Line>().Where(l => CardOf(l) is not null)
        .GroupBy(l => CardOf(l)!.Value))
    {
      var lines = group.ToList();
      // Keeps the last leader of a live card and reports the rest; every leader of a card that no
      // longer exists is reported.
      r.AddRange((cards.Contains(group.Key) ? lines.Take(lines.Count - 1) : lines).Select(e => ((Entity)e, d.ModelSpace)));
    }
    foreach (var pair in d.ModelSpace.Entities.OfType<Line>()
        .Where(l => PointLabels.LeaderPoint(l) is not null)
        .GroupBy(l => (l.Layer.Name.ToUpperInvariant(), PointLabels.LeaderPoint(l)!.ToUpperInvariant())))
    {
      var lines = pair.ToList();
      r.AddRange(lines.Take(lines.Count - 1).Select(e => ((Entity)e, d.ModelSpace)));
    }
    foreach (var layout in d.Layouts)
      r.AddRange(layout.Block.Entities.Where(e => CardOf(e) is not null || PointLabels.LeaderPoint(e) is not null
          || e.GetAppData(AppData.PointRecord) is not null || e.GetAppData(AppData.CardRecord) is not null)
        .Select(e => (e, layout.Block)));
    return r;
  }

  /// <summary>Erases <see cref="Repeated"/> as one tracked statement.</summary>
  public static int CleanRepeated(Transaction tr, Document d)
  {
    var list = Repeated(d);
    // Erasures are batched per owning block, since each erase call takes the block to remove from.
    foreach (var group in list.GroupBy(x => x.Item2))
      tr.Erase(group.Select(x => x.Item1).ToList(), group.Key);
    // The count is of entities erased, across model space and layouts.
    return list.Count;
  }

  /// <summary>The one-line answer of the cleaning statements.</summary>
  public static string CleanedText(int count) => count == 1 ? "There is 1 duplicate label here." : $"{count} duplicated labels here.";

  /// <summary>The card a leader belongs to, from the handle it was stamped with.</summary>
  public static ulong? CardOf(Entity e) =>
    e.GetAppData(AppData.CardLeaderRecord) is { } data && JsonNode.Parse(data) is JsonObject o
      && o[AppData.CardLeaderHandleField] is { } handle ? handle.GetValue<ulong>() : null;

  /// <summary>Same pole and label point, within the usual geometry tolerance.</summary>
  private static bool Same(Line line, (Vector3d pole, Vector3d label) l) =>
    Math.Abs(line.Start.X - l.pole.X) + Math.Abs(line.Start.Y - l.pole.Y)
      + Math.Abs(line.End.X - l.label.X) + Math.Abs(line.End.Y - l.label.Y) < 1e-9;
}
