using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JalteTia.Core.Geometry;

/// <summary>Grille spatiale regroupée par buckets pour filtrer les éléments de dessin avant les tests 3D détaillés.</summary>
public sealed class SpatialGrid<T> where T : class
{
    /// <summary>
    /// Items whose cell range exceeds this many cells go into the huge list instead of the grid, so
    /// one large item never fills thousands of cells.
    /// </summary>
    public const int MaxCellsPerItem = 64;

    /// <summary>
    /// Nombre de buckets = parallélisme maximal de <see cref="InsertMany"/> :
    /// une tâche par bucket, chacune écrivant dans son propre dictionnaire, donc sans verrou.
    /// </summary>
    const int BucketCount = 16;

    static Dictionary<(long, long), List<int>>[] CreateBuckets()
    {
        var d = new Dictionary<(long, long), List<int>>[BucketCount];
        for (int i = 0; i < BucketCount; i++)
            d[i] = new Dictionary<(long, long), List<int>>();
        return d;
    }

    /// <summary>
    /// The mask works only because BucketCount is a power of two; the result is always in 0..15,
    /// including for negative cell coordinates.
    /// </summary>
    static int BucketOf(long cx, long cy)
        => (int)((cx * 73856093L ^ cy * 19349663L) & (BucketCount - 1));

    Dictionary<(long, long), List<int>> BucketFor(long cx, long cy)
        => _buckets[BucketOf(cx, cy)];
    readonly Dictionary<(long, long), List<int>>[] _buckets = CreateBuckets();
    /// <summary>
    /// Dictionnaire d'attribution stockée pour chaque élément de l'index.
    /// </summary>
    readonly Dictionary<T, int> _itemIds = new(ReferenceEqualityComparer.Instance);
    readonly double _cellSize;
    T[] _items = new T[BucketCount];
    Rect2d[] _bounds = new Rect2d[BucketCount];
    bool[] _unbounded = new bool[BucketCount];
    /// <summary> Éléments dont l'étendue nécessiterait trop de cellules. </summary>
    readonly List<int> _hugeItems = new();
    int _nextId;
    readonly Stack<int> _freeIds = new();

    /// <summary>
    /// Calcule une taille de cellule raisonnable à partir de l'aire moyenne du modèle, pour
    /// rester autour de deux éléments par cellule.
    /// </summary>
    public static double SuggestCellSize(Rect2d extents, int count)
    {
        // Each side is floored at 1e-9 so empty or degenerate extents still give a positive area.
        double area = Math.Max(extents.Width, 1e-9) * Math.Max(extents.Height, 1e-9);
        // Four times the mean area per item. For example, extents of 100 by 50 with 200 items give
        // 100 per cell, so the cell size is 10.
        double cellArea = Math.Max(area / Math.Max(count, 1) * 4, 1e-12);
        // The cell size never drops below 1/4096 of the larger side, which bounds the number of
        // cells across the model.
        double minCell = Math.Max(extents.Width, extents.Height) / 4096;
        return Math.Max(Math.Sqrt(cellArea), minCell);
    }

    public SpatialGrid(double cellSize)
        => _cellSize = cellSize is > 0 and var c && double.IsFinite(c) ? c : 1;

    public int Count => _itemIds.Count;

    public bool TryGetBounds(T item, out Rect2d bounds)
    {
        if (_itemIds.TryGetValue(item, out int id)) { bounds = _bounds[id]; return true; }
        bounds = default;
        return false;
    }

    /// <summary>
    /// Réserve la capacité pour <paramref name="count"/> éléments afin d'éviter les redimensionnements
    /// pendant <see cref="InsertMany"/> et les insertions successives.
    /// </summary>
    public void EnsureCapacity(int count)
    {
        if (count <= _items.Length) return;
        _itemIds.EnsureCapacity(count);
        Array.Resize(ref _items, count);
        Array.Resize(ref _bounds, count);
        Array.Resize(ref _unbounded, count);
    }

    public void Insert(T item, Rect2d bounds)
    {
        // The ref points into the map's own storage, so setting id here stores the new id for a
        // new key without a second lookup.
        ref int id = ref CollectionsMarshal.GetValueRefOrAddDefault(_itemIds, item, out bool exists);
        // When the item is re-inserted, its old cells are found from the old bounds, so _bounds
        // must not be overwritten before this call.
        if (exists) RemoveFromCells(id);
        else if (_freeIds.Count > 0) id = _freeIds.Pop();
        else
        {
            id = _nextId++;
            if (id == _items.Length)
            {
                // This doubling assumes a nonzero length. The arrays start at BucketCount and only
                // grow, so id is never 0 here.
                Array.Resize(ref _items, id * 2);
                Array.Resize(ref _bounds, id * 2);
                Array.Resize(ref _unbounded, id * 2);
            }
        }
        _items[id] = item;
        _bounds[id] = bounds;

        if (!RangeFor(bounds, out long xx0, out long yy0, out long xx1, out long yy1))
        {
            _unbounded[id] = true;
            _hugeItems.Add(id);
            return;
        }
        _unbounded[id] = false;

        // The loop variables are swapped, with x running over rows and y over columns, but the
        // keys are built as (y, x), so the cells are still (column, row) as elsewhere.
        for (long x = yy0; x <= yy1; x++)
            for (long y = xx0; y <= xx1; y++)
            {
                var bucket = BucketFor(y, x);
                if (!bucket.TryGetValue((y, x), out var list))
                    bucket[(y, x)] = list = new();
                list.Add(id);
            }
    }

    /// <summary>
    /// Retire l'élément. Les identifiants internes sont recyclés, ce qui évite de conserver
    /// tableaux et dictionnaires à la taille maximale atteinte pendant une longue session.
    /// </summary>
    public bool Remove(T item)
    {
        if (!_itemIds.Remove(item, out int id)) return false;
        // The slot is cleared so that Visit's full scan skips it and the item is no longer held.
        _items[id] = null!;
        _freeIds.Push(id);
        // This still reads _bounds[id], which is left in place so the cells can be found.
        RemoveFromCells(id);
        return true;
    }

    void RemoveFromCells(int id)
    {
        Rect2d b = _bounds[id];
        if (_unbounded[id])
        {
            _unbounded[id] = false;
            // List.Remove is linear in the number of huge items.
            _hugeItems.Remove(id);
            return;
        }

        RangeFor(b, out long xx0, out long yy0, out long xx1, out long yy1);
        for (long y = yy0; y <= yy1; y++)
            for (long x = xx0; x <= xx1; x++)
            {
                var bucket = BucketFor(x, y);
                if (bucket.TryGetValue((x, y), out var list))
                {
                    list.Remove(id);
                    if (list.Count == 0) bucket.Remove((x, y));
                }
            }
    }

    /// <summary>
    /// Vide l'index sans relâcher le dictionnaire et conserve une capacité adaptée au modèle courant.
    /// </summary>
    public void Clear()
    {
        foreach (var b in _buckets) b.Clear();
        _itemIds.Clear();
        _hugeItems.Clear();
        _freeIds.Clear();
        // Only _items is cleared; _bounds and _unbounded are rewritten on the next insert of each
        // id, since _nextId restarts at 0.
        Array.Clear(_items);
        _nextId = 0;
    }

    /// <summary>
    /// Reconstruit l'index en parallèle : chaque bucket est construit par une tâche distincte qui
    /// est la seule à y écrire, l'entrée se faisant sans verrou.
    /// </summary>
    public void InsertMany(IReadOnlyList<T> items, Func<T, Rect2d?> boundsOf)
    {
        // En dessous de quelques milliers d'éléments, le coût du partitionnement l'emporte.
        if (items.Count < 4096)
        {
            foreach (T item in items)
            {
                if (boundsOf(item) is Rect2d b) Insert(item, b);
            }
            return;
        }

        // Capacity is reserved ahead, because the parallel phase below must not resize the arrays
        // it reads.
        EnsureCapacity(_nextId + items.Count);
        int first = _nextId;

        // Remplissage séquentiel des tableaux : c'est la part bon marché de l'insertion.
        foreach (T item in items)
        {
            if (boundsOf(item) is not Rect2d bounds) continue;
            int id = _nextId++;
            // Add throws when an item is already indexed; this path does not handle re-insertion
            // the way Insert does.
            _itemIds.Add(item, id);
            _items[id] = item;
            _bounds[id] = bounds;
            bool huge = !RangeFor(bounds, out _, out _, out _, out _);
            _unbounded[id] = huge;
            if (huge) _hugeItems.Add(id);
        }
        int end = _nextId;

        // Chaque bucket est rempli par sa propre tâche : tâches disjointes, sans verrou.
        Parallel.For(0, BucketCount, bucket =>
        {
            var dict = _buckets[bucket];
            for (int id = first; id < end; id++)
            {
                // Huge items were already listed during the sequential pass.
                if (_unbounded[id]) continue;
                RangeFor(_bounds[id], out long xx0, out long yy0, out long xx1, out long yy1);
                for (long y = yy0; y <= yy1; y++)
                    for (long x = xx0; x <= xx1; x++)
                    {
                        if (BucketOf(x, y) != bucket) continue;
                        if (!dict.TryGetValue((x, y), out var list))
                            dict[(x, y)] = list = new();
                        list.Add(id);
                    }
            }
        });
    }

    public List<T> Query(Rect2d area)
    {
        var result = new List<T>();
        Visit(area, item =>
            {
                result.Add(item);
                return true;
            });
        return result;
    }

    /// <summary> Visite les éléments sans allocation; s'arrête si le visiteur retourne false. </summary>
    public bool Visit(Rect2d area, Func<T, bool> visitor)
    {
        foreach (int id in _hugeItems)
        {
            if (_bounds[id].Intersects(area) && !visitor(_items[id])) return false;
        }

        // The query's cell limit grows with the number of occupied cells, with a floor of 4096.
        if (!RangeFor(area, out long xx0, out long yy0, out long xx1, out long yy1, MaxQueryCells))
        {
            // Zone démesurée (par exemple pendant un zoom arrière complet) : il serait plus
            // coûteux de parcourir la grille que de tester directement les éléments. Ce chemin
            // évite un balayage quasi infini et une montée de mémoire sur des clics fortuits.
            for (int id = 0; id < _nextId; id++)
            {
                T item = _items[id];
                if (item is not null && !_unbounded[id] && _bounds[id].Intersects(area)
                    && !visitor(item))
                {
                    return false;
                }
            }
            return true;
        }

        for (long y = yy0; y <= yy1; y++)
            for (long x = xx0; x <= xx1; x++)
            {
                if (!BucketFor(x, y).TryGetValue((x, y), out var list)) continue;
                foreach (int id in list)
                {
                    Rect2d b = _bounds[id];
                    if (!b.Intersects(area)) continue;
                    // Chaque élément est rapporté une seule fois, depuis la première cellule couverte
                    // qui se trouve aussi dans la requête.
                    if (Math.Max(CellX(b.MinX), xx0) != x) continue;
                    if (Math.Max(CellX(b.MinY), yy0) != y) continue;
                    if (!visitor(_items[id])) return false;
                }
            }
        return true;
    }

    /// <summary>
    /// All four coordinates use CellX because the grid cells are square.
    /// </summary>
    bool RangeFor(Rect2d b, out long x0, out long y0, out long x1, out long y1, double maxCells = MaxCellsPerItem)
    {
        x0 = CellX(b.MinX);
        y0 = CellX(b.MinY);
        x1 = CellX(b.MaxX);
        y1 = CellX(b.MaxY);
        // The product is computed in double so wide ranges cannot overflow long before the
        // comparison.
        return (double)(x1 - x0 + 1) * (y1 - y0 + 1) <= maxCells;
    }

    double MaxQueryCells => Math.Max(4096, CellCount);
    int CellCount
    {
        get
        {
            int count = 0;
            foreach (var bucket in _buckets) count += bucket.Count;
            return count;
        }
    }

    /// <summary>
    /// The clamp keeps huge or infinite coordinates within long range. The cast of NaN is
    /// undefined, so NaN bounds give unreliable cells.
    /// </summary>
    long CellX(double v) => (long)Math.Floor(Math.Clamp(v / _cellSize, -4e15, 4e15));
}
