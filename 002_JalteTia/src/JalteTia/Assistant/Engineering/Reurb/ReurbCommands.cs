/*
 * Registers the REURB command set once and hooks its commit handlers, lot-label occupant lookup
 * and text property edits into the editor. It also provides the lot-picking helpers those commands
 * share. The pick filter keeps its state in closures: a lot-boundary scene rebuilt per document
 * revision, the lots already found, and one background lookup at a time. Other helpers prompt for
 * a drawn outline, resolve a lot at a clicked point or from the pre-selection, and tell the
 * nucleus perimeter apart from real lots.
 */
using System.Runtime.InteropServices;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Properties;
namespace JalteTia.Assistant.Engineering.Reurb;
public static class ReurbCommands
{
    /// <summary>
    /// Set to 1 through Interlocked.Exchange, so only the first caller of EnsureRegistered sees 0
    /// and registers, even when calls race.
    /// </summary>
    private static int registered;

    internal const string OutsideAreaMessage = "O ponto não está dentro de uma área fechada: em volta dele só há o perímetro do núcleo. Clique dentro da área ou desenhe o contorno dela.";

    /// <summary>
    /// Serves two purposes: it caps how long a pick waits on a lookup, and a measured lookup longer
    /// than this marks later lookups as slow.
    /// </summary>
    private const int SlowLookupMilliseconds = 8;

    public static IReadOnlyList<JalteTia.Editor.Commands.EditorCommand> All => commands;

    public static void EnsureRegistered()
    {
        // Exchange returns the previous value, so a second call does nothing.
        if (System.Threading.Interlocked.Exchange(ref registered, 1) == 0)
        {
            EditorCommands.Register(All);
            // The three commit handlers are subscribed in this order: street generation, then lot
            // operations, then the missing-items check.
            EditorSession.Committing += delegate (Transaction tx, EditorSession s)
            {
                ReurbStreetGenerator.Follow(tx, s);
            };
            EditorSession.Committing += delegate (Transaction tx, EditorSession s)
            {
                ReurbOps.Follow(tx, s);
            };
            EditorSession.Committing += delegate (Transaction tx, EditorSession s)
            {
                ReurbMissing.Follow(tx, s);
            };
            // Occupant names are looked up only for records whose style has Occupant set; every
            // other record gets null.
            LotLabeling.OccupantOf = (doc, source, record) => (record.Style is { Occupant: true } ? ReurbOps.OccupantName(doc, source) : null);
            PropertyEdits.Register(delegate (EditorSession s, Entity e)
            {
                // Text entities get lot nomenclature properties; any other entity contributes an
                // empty list.
                return e is Text text ? LotNomenclature.Properties(s, text) : [];
            });
        }
    }

    /// <summary>
    /// Nota: Define se um contorno é o perímetro da área urbana (núcleo), não um lote.
    ///       O perímetro fica em volta de tudo, então pode conter um lote de fato.
    /// Resultado: <c>true</c> quando o contorno é o do núcleo.
    /// </summary>
    internal static bool IsNucleusOutline(Document document, LotBoundaryResult boundary)
    {
        var tuple = ReurbStore.Nucleus(document);
        if (!tuple.HasValue)
        {
            return false;
        }

        var (nucleus, _) = tuple.Value;
        // A boundary traced from the stored nucleus polyline itself is the nucleus with no
        // geometric test.
        if (boundary.Source == nucleus)
        {
            return true;
        }

        // Otherwise the two shapes are compared. Areas must agree within 0.5% of the nucleus area,
        // and centroids within 0.05 on each axis. For a nucleus of 10000, the area tolerance is
        // 50.
        var outline = LotOutline.FromPolyline(nucleus, 0.01);
        if (outline == null)
        {
            return false;
        }

        var centroid = outline.Centroid;
        var click = boundary.Outline.Centroid;
        return System.Math.Abs(outline.Area - boundary.Outline.Area) <= (outline.Area * 0.005)
            && System.Math.Abs(centroid.X - click.X) <= 0.05
            && System.Math.Abs(centroid.Y - click.Y) <= 0.05;
    }

    /// <summary>
    /// With includeBetween every result is accepted; otherwise gaps between regions and the nucleus
    /// perimeter are rejected.
    /// </summary>
    private static bool AcceptsLot(Document document, LotBoundaryResult boundary, bool includeBetween) => includeBetween
        || (!boundary.IsBetweenRegions && !IsNucleusOutline(document, boundary));

    internal static PickFilter CreateLotPickFilter(EditorSession session, bool includeBetween = false)
    {
        var document = session.Document;
        // Starting at -1 makes the first Finder call prepare the scene.
        var revision = -1;
        LotBoundary.Scene scene = null;
        // Accepted lots found since the last revision change, searched before running a new
        // lookup.
        var candidates = new List<LotBoundaryResult>();
        // Keyed by reference, so each boundary object builds its hit list once and later hovers
        // reuse it.
        var hitCache = new Dictionary<LotBoundaryResult, IReadOnlyList<PickHit>>(ReferenceEqualityComparer.Instance);
        LotBoundaryResult lastResult = null;
        IReadOnlyList<PickHit> lastHits = Array.Empty<PickHit>();
        // Remembers the last point whose lookup found no acceptable lot, so nearby hovers skip
        // repeating it.
        var hasCursor = false;
        var cursor = default(Vector3d);
        var slowLookup = false;
        (Task<(LotBoundaryResult, double)>, Vector3d, int)? pendingLookup = null;
        // Declared before the filter is built so the Finder delegate can read filter.Refresh.
        PickFilter filter = null;
        void SetCurrent(LotBoundaryResult boundary)
        {
            // The hit list is swapped only when the current boundary changes; a null boundary
            // yields no hits.
            if (boundary != lastResult)
            {
                lastResult = boundary;
                if (boundary == null)
                {
                    lastHits = Array.Empty<PickHit>();
                }
                else if (!hitCache.TryGetValue(boundary, out lastHits))
                {
                    hitCache[boundary] = lastHits = new[]
                    {
                        new PickHit(boundary.Source != null ? "lote " + boundary.Source.Layer.Name : Localization.StringTable.CachedString16592())
                        {
                            Entity = boundary.Source,
                            Outline = new List<Vector3d>(boundary.Outline.Densify(0.01))
                        }
                    };
                }
            }
        }

        void OnLookupFound((LotBoundaryResult, double) lookup, Vector3d scenePoint)
        {
            // A lookup slower than the threshold makes later picks go straight to the background,
            // without waiting.
            slowLookup = lookup.Item2 > SlowLookupMilliseconds;
            var item = lookup.Item1;
            if (item != null && AcceptsLot(document, item, includeBetween))
            {
                candidates.Add(item);
                hasCursor = false;
                SetCurrent(item);
            }
            else
            {
                cursor = scenePoint;
                hasCursor = true;
                SetCurrent(null);
            }
        }

        filter = new PickFilter
        {
            Name = PickTarget.Region.ToString(),
            Target = PickTarget.Region | PickTarget.Vertex,
            Finder = delegate (Vector3d point, double tolerance)
            {
                var scenePoint = new Vector3d(point.X, point.Y, 0.0);
                // Any document edit invalidates every cached lot, hit and miss, and the scene is
                // rebuilt without the ignored layers.
                if (document.Revision != revision || scene == null)
                {
                    revision = document.Revision;
                    candidates.Clear();
                    hitCache.Clear();
                    hasCursor = false;
                    SetCurrent(null);
                    scene = LotBoundary.Prepare(document, ReurbStore.BoundaryIgnoredLayers);
                }

                if (pendingLookup.HasValue)
                {
                    var pending = pendingLookup.Value;
                    if (pending.Item1.IsCompleted)
                    {
                        pendingLookup = null;
                        // A finished lookup is used only if the document has not changed since it
                        // started and it did not fault or cancel; otherwise it is dropped.
                        if (pending.Item3 == revision && pending.Item1.IsCompletedSuccessfully)
                        {
                            OnLookupFound(pending.Item1.Result, pending.Item2);
                        }
                    }
                }

                if (lastResult != null && lastResult.IsAt(scenePoint))
                {
                    return lastHits;
                }

                // Nested outlines can both contain the point, so the smallest area wins. With a
                // lot of 300 inside a block of 5000, the lot is picked.
                var nearest = candidates.Where((LotBoundaryResult l) => l.IsAt(scenePoint)).MinBy((LotBoundaryResult l) => l.Outline.Area);
                if (nearest != null)
                {
                    SetCurrent(nearest);
                    return lastHits;
                }

                SetCurrent(null);
                // The point is within tolerance of the last miss, and lastHits is empty after
                // SetCurrent(null), so no hits are returned.
                if (hasCursor && System.Math.Abs(scenePoint.X - cursor.X) <= tolerance && System.Math.Abs(scenePoint.Y - cursor.Y) <= tolerance)
                {
                    return lastHits;
                }

                // Only one lookup runs at a time; hovers during it return no hits.
                if (pendingLookup.HasValue)
                {
                    return lastHits;
                }

                var refresh = filter?.Refresh;
                if (refresh == null)
                {
                    // Without a Refresh callback a late result could not be shown, so the lookup
                    // runs synchronously.
                    OnLookupFound(FindNearTimed(scene, scenePoint), scenePoint);
                    return lastHits;
                }

                // Copied so the task keeps the scene it started with, even if a later call
                // rebuilds the shared one.
                var lookupScene = scene;
                var task = Task.Run(() => FindNearTimed(lookupScene, scenePoint));
                if (!slowLookup && task.Wait(SlowLookupMilliseconds))
                {
                    OnLookupFound(task.Result, scenePoint);
                    return lastHits;
                }

                // The result is collected at the top of a later Finder call; Refresh runs when the
                // task ends, whatever its outcome.
                pendingLookup = (task, scenePoint, revision);
                task.ContinueWith(delegate
                {
                    refresh();
                }, TaskScheduler.Default);
                return lastHits;
            }
        };
        return filter;
    }

    internal static async Task<LotOutline> PromptOutlineAsync(EditorSession session, string subject)
    {
        var vertices = new List<Vector3d>();
        // Preview lines use the named layer when it exists, otherwise the default layer.
        var layer = session.Document.Layers[Localization.StringTable.GetString17()] ?? session.Document.DefaultLayer;
        while (true)
        {
            // From three vertices on, Enter and the keywords are offered to finish the outline.
            var closed = vertices.Count >= 3;
            var result = await session.GetPointAsync(new PointPrompt
            {
                Message = ((vertices.Count == 0) ? ("Clique nos vértices do contorno do " + subject + ", nos vértices internos ou duplo-clique os lados de um quadro de coordenada. Digite um valor para anotar o quadro") : (closed ? "Próximo vértice. Enter fecha o contorno; informe um ângulo ou comprimento para desenhar coordenadas" : "Próximo vértice. Informe um ângulo ou comprimento para desenhar a partir do último ponto")),
                Keywords = (closed ? outlineKeywords : KeywordList.None),
                AllowNone = closed,
                BasePoint = ((vertices.Count <= 0) ? ((Vector3d?)null) : vertices[vertices.Count - 1]),
                Preview = delegate (Vector3d cursor)
                {
                    if (vertices.Count == 0)
                    {
                        return Array.Empty<Entity>();
                    }

                    var list = new List<Entity>();
                    // Pairs each point with the next one and closes back to the first. For
                    // vertices A and B, the edges are A-B, B-cursor and cursor-A.
                    list.AddRange(vertices.Append(cursor).Zip(vertices.Skip(1).Append(cursor).Append(vertices[0]), (a, b) => new Line(layer, a, b)));
                    return list;
                }
            });
            if (result.IsCancel)
            {
                return null;
            }

            switch (result.Status)
            {
                // Enter and either keyword all finish alike; an invalid outline yields null
                // instead of a lot.
                case PromptStatus.None:
                case PromptStatus.Keyword:
                    var lotOutline = new LotOutline(vertices);
                    return lotOutline.IsValid ? lotOutline : null;
                default:
                    // Vertices are flattened to Z = 0.
                    vertices.Add(new Vector3d(result.Point.X, result.Point.Y, 0.0));
                    break;
            }
        }
    }

    internal static LotBoundaryResult PickLotAt(EditorSession session, Vector3d point, bool acceptAny = false)
    {
        var lotBoundaryResult = LotBoundary.Find(session.Document, point, ReurbStore.BoundaryIgnoredLayers);
        if (lotBoundaryResult == null)
        {
            session.Ui.WriteLine("Não encontrei um lote fechado nesse ponto.");
        }
        else
        {
            // acceptAny skips both the between-regions check and the nucleus check.
            if (acceptAny)
            {
                return lotBoundaryResult;
            }

            if (lotBoundaryResult.IsBetweenRegions)
            {
                session.Ui.WriteLine(lotBoundaryResult.BetweenRegionsMessage);
                return null;
            }

            if (IsNucleusOutline(session.Document, lotBoundaryResult))
            {
                session.Ui.WriteLine("Clique dentro de uma quadra ou fora do núcleo; o perímetro urbano não é um lote.");
                return null;
            }
        }

        // Null here means no boundary was found, and the message has already been written.
        return lotBoundaryResult;
    }

    internal static (LotBoundaryResult Result, double ElapsedMilliseconds) FindNearTimed(LotBoundary.Scene scene, Vector3d point)
    {
        // Stopwatch timestamps give the elapsed lookup time used for the slow-lookup decision.
        var timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        var item = LotBoundary.FindNear(scene, point);
        return (item, System.Diagnostics.Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds);
    }

    internal static List<Polyline> PolylinesOf(IEnumerable<Entity> entities)
    {
        // Keeps only polylines that form a lot outline at the 0.01 tolerance.
        return entities.OfType<Polyline>().Where((Polyline p) => LotOutline.FromPolyline(p, 0.01) != null).ToList();
    }

    internal static string FormatArea(ReurbContext context, double area)
    {
        // The area is converted through the context before being formatted as square meters.
        return LotGeometry.SquareMeters(context.SquareMeters(area));
    }

    internal static async Task<ReurbLot> PickLotAsync(EditorSession session, string message)
    {
        // A pre-selected polyline that maps to a lot is used without prompting.
        ReurbLot selected = session.Ui.TakePickFirstSelection().OfType<Polyline>().Select(ReurbStore.LotOf).FirstOrDefault(delegate (ReurbLot l)
        {
            return l != null;
        });
        if (selected != null)
        {
            return selected;
        }

        while (true)
        {
            var point = await session.GetPointAsync(new PointPrompt
            {
                Message = message,
                AllowNone = true,
                Pick = PickFilters.Regions("quadras, lotes, vias ou áreas públicas", (Entity entity) => entity is Polyline polyline && LotRecord.Of(polyline) != null, (Entity entity) => Localization.StringTable.CachedString16590())
            });
            // The keyword and none statuses end the pick as cancel does, returning null.
            if (point.IsCancel || point.Status == PromptStatus.Keyword || point.Status == PromptStatus.None)
            {
                return null;
            }

            // A picked polyline is tried first; if it is not a lot, the clicked point is resolved
            // by location.
            if (point.Hit?.Entity is Polyline pick)
            {
                var picked = ReurbStore.LotOf(pick);
                if (picked != null)
                {
                    return picked;
                }
            }

            var located = ReurbStore.LotAt(session.Document, point.Point);
            if (located != null)
            {
                return located;
            }

            // The prompt repeats until a lot is found or the user leaves.
            session.Ui.WriteLine("Esse ponto está em uma via ou área pública. A divisa não pertence a nenhum lote.");
        }
    }

    /// <summary>
    /// Thirty-one commands, exposed through All and registered by EnsureRegistered.
    /// </summary>
    private static readonly IReadOnlyList<JalteTia.Editor.Commands.EditorCommand> commands = new JalteTia.Editor.Commands.EditorCommand[]
    {
        new ReurbNucleusCommand(), new ReurbCheckCommand(), new ReurbLotCommand(), new ReurbLotDataCommand(), new ReurbLabelStyleCommand(), new ReurbFrontCommand(), new ReurbBuildingCommand(), new ReurbRenumberCommand(), new ReurbAreaCommand(), new ReurbAreaTableCommand(),
        new ReurbOrganizeStreetsCommand(), new ReurbCrossingOwnerCommand(), new ReurbViaCommand(), new ReurbAxisCommand(), new ReurbGenerateStreetsCommand(), new ReurbCurbCommand(), new ReurbSidewalkTableCommand(), new ReurbRegistrationCommand(), new ReurbEquipmentCommand(), new ReurbOccupantsCommand(),
        new ReurbSheetExportCommand(), new ReurbSheetImportCommand(), new ReurbSocialImportCommand(), new ReurbDocumentsCommand(), new ReurbLotDwgCommand(), new ReurbDocModelCommand(), new ReurbConfrontantsCommand(), new ReurbMissingCommand(), new ReurbContourCommand(), new ReurbNoticesCommand(),
        new ReurbOnrCommand()
    };

    /// <summary>
    /// Accepts any polyline that forms an outline, so the nucleus, lots, streets and public areas
    /// can all be picked.
    /// </summary>
    internal static readonly PickFilter RegionFilter = PickFilters.Regions("o perímetro do núcleo, um lote, uma via ou uma área pública", (Entity entity) => entity is Polyline polyline && LotOutline.FromPolyline(polyline, 0.01) != null, (Entity entity) => "lote " + entity.Layer.Name);

    private static readonly JalteTia.Editor.Input.KeywordList outlineKeywords = JalteTia.Editor.Input.KeywordList.Parse("CONFIRMAR:C;INCLUIR:I");
}
