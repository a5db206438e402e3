/*
 * Turns a DEM raster into a triangulated surface: each grid node is a vertex, and each cell splits
 * along its (col,row)–(col+1,row+1) diagonal into two triangles. Heights are read from the source
 * on demand through Node. Node also hides nodata, indices outside the grid and nodes outside an
 * optional world-space clip polygon, whose per-row spans are cached on first use. World
 * coordinates reach fractional grid coordinates through Solve, the inverse of the node transform's
 * linear part. Sampling, slope, profiles, lowest points and triangle enumeration all go through
 * that mapping and Node. Statistics are computed once over parallel row chunks, and that pass also
 * fills the triangle count.
 */
using JalteTia.Core.Raster;
using JalteTia.Core.Work;

namespace JalteTia.Core.Terrain;

/// <summary>
/// 격자 지형 모델. DEM 의 격자점을 그대로 정점으로 쓰고, 격자점 사이의 셀은
/// 대각선으로 나눠 두 삼각형이 된다. 높이는 필요할 때마다 DEM 에서 읽는다.
/// </summary>
public sealed class GridModel : ISurfaceModel, ITriangleMesh, IDisposable
{
    /// <summary>
    /// The model owns this source: Dispose disposes it.
    /// </summary>
    private readonly IDemSource _source;
    private readonly GeoTransform _transform;
    /// <summary>좌표계 → 격자 좌표 역변환의 선형 부분.</summary>
    private readonly (double A, double B, double C, double D) _inverse;
    /// <summary>
    /// Set only when at least three vertices were given. Otherwise it stays null and no clipping
    /// happens.
    /// </summary>
    private readonly IReadOnlyList<(double X, double Y)>? _clip;
    /// <summary>행마다 구간 경계를 오름차순으로 담는다. [a0, b0, a1, b1…].</summary>
    private readonly double[][]? _clipSpans;
    private SurfaceStatistics? _statistics;
    /// <summary>
    /// Stays -1 until ComputeStatistics runs. TriangleCount forces that run before reading it.
    /// </summary>
    private long _triangleCount = -1;
    private readonly DemKind _kind;

    // 셀마다 삼각형 두 개: 2i 는 (a, b, d), 2i+1 은 (a, d, c). 셀 번호 i 는 행 우선.
    long ITriangleMesh.TriangleSlots => 2L * Math.Max(0, _source.Width - 1) * Math.Max(0, _source.Height - 1);

    /// <summary>
    /// Vertex v is node (v % Width, v / Width), so for a width of 5, vertex 7 is column 2, row 1.
    /// </summary>
    long ITriangleMesh.VertexSlots => (long)_source.Width * _source.Height;

    /// <summary>
    /// Decodes slot t into its cell and corners and reports whether all three corners have heights.
    /// Neighbor uses the result to turn empty slots into -1.
    /// </summary>
    bool ITriangleMesh.Triangle(long t, out long p, out long q, out long r)
    {
        // 변환이 뒤집혀 있으면 꼭짓점 순서를 바꿔 ForEachTriangle 과 같은 방향을 유지한다.
        var half = t >> 1;
        var cols = _source.Width - 1;
        // Example with Width 5 (cols 4): t = 13 gives half 6, so j = 2 and i = 1, and the slot is
        // the odd triangle of that cell.
        var j = half % cols;
        var i = (int)(half / cols);

        long width = _source.Width;
        // The cell's corners are a (top left), b (top right), c (bottom left) and d (bottom
        // right), as vertex indices.
        var a = i * width + j;
        var b = a + 1;
        var c = a + width;
        var d = c + 1;

        // A negative determinant means the grid-to-world map flips handedness, so a triangle that
        // is counter-clockwise in grid order would be clockwise in world space.
        var mirrored = _transform.Determinant < 0;
        long v0, v1, v2;
        if ((t & 1) == 0)
        {
            if (!mirrored)
            {
                v0 = a; v1 = b; v2 = d;
                p = v0; q = v1; r = v2;
            }
            else
            {
                // Mirrored even triangle comes out as (a, d, b), the reverse of (a, b, d).
                v2 = a; v1 = d; v0 = b;
                p = v2; q = v1; r = v0;
            }
        }
        else
        {
            if (!mirrored)
            {
                v0 = a; v1 = d; v2 = c;
                p = v0; q = v1; r = v2;
            }
            else
            {
                // Mirrored odd triangle comes out as (a, c, d), the reverse of (a, d, c).
                v2 = a; v1 = c; v0 = d;
                p = v2; q = v1; r = v0;
            }
        }

        // 꼭짓점 중 하나라도 NaN 이면 빈 슬롯이다.
        return !double.IsNaN(ClipZ(p)) && !double.IsNaN(ClipZ(q)) && !double.IsNaN(ClipZ(r));
    }

    /// <summary>
    /// Treats its argument as a vertex index and returns that node's masked height.
    /// </summary>
    private double ClipZ(long t)
        => Node((int)(t % _source.Width), (int)(t / _source.Width));

    /// <summary>
    /// k picks the edge from the k-th to the (k+1)-th vertex that Triangle returns for t. The
    /// letter string maps each edge to the side of the cell it lies on, and mirroring reverses that
    /// edge order. The result is -1 when the edge is on the grid border or the triangle across it
    /// is an empty slot.
    /// </summary>
    public long Neighbor(long t, int k)
    {
        // 변: d 는 같은 셀의 짝, b 는 위 행 셀, r 은 오른쪽 셀, t 는 아래 행 셀, l 은 왼쪽 셀.
        var cols = _source.Width - 1L;
        var i = t >> 1;
        var j = i % cols;
        var r = i / cols;
        var cellRows = _source.Height - 1;

        var mirrored = _transform.Determinant < 0;
        // Even triangle (a,b,d) has edges a–b (top), b–d (right) and d–a (diagonal). Odd (a,d,c)
        // has edges a–d (diagonal), d–c (bottom) and c–a (left).
        var e = (t & 1) == 0
            ? (mirrored ? "drb" : "brd")[k]
            : (mirrored ? "ldt" : "dtl")[k];

        long? n = e switch
        {
            // 셀 안의 짝.
            'd' => (t & 1) == 0 ? t + 1 : t - 1,

            // 위 행 셀의 홀수 삼각형.
            'b' => r > 0 ? ((r - 1) * cols + j) * 2 + 1 : null,
            // 오른쪽 셀의 홀수 삼각형.
            'r' => j + 1 < cols ? (r * cols + j + 1) * 2 + 1 : null,
            't' => r + 1 < cellRows ? ((r + 1) * cols + j) * 2 : null,
            _ => j > 0 ? (r * cols + j - 1) * 2 : null,
        };

        return n is { } d && ((ITriangleMesh)this).Triangle(d, out _, out _, out _) ? d : -1;
    }

    /// <summary>
    /// Returns the node's world position, with its masked height as Z.
    /// </summary>
    SurfacePoint ITriangleMesh.VertexAt(long v)
    {
        var width = _source.Width;
        var col = (int)(v % width);
        var row = (int)(v / width);
        var (x, y) = _transform.Apply(col, row);
        return new(x, y, Node(col, row));
    }

    (double Gx, double Gy) ITriangleMesh.VertexGradient(long v)
    {
        // 노드의 격자 차분을 좌표계 기울기로 돌린다.
        var width = _source.Width;
        var col = (int)(v % width);
        var row = (int)(v / width);
        var z = Node(col, row);
        // px and py are height changes per one column and per one row.
        var px = CentralZ(1, 0);
        var py = CentralZ(0, 1);
        // Applies the transposed inverse to turn grid differences into a world x/y gradient.
        return (px * _inverse.A + py * _inverse.C, px * _inverse.B + py * _inverse.D);

        // 가장자리에서는 한쪽 차분, 둘 다 비면 평평.
        double CentralZ(int dc, int dr)
        {
            var a = Node(col + dc, row + dr);
            var b = Node(col - dc, row - dr);
            if (double.IsNaN(a) || double.IsNaN(b))
                return double.IsNaN(a) ? (double.IsNaN(b) ? 0d : z - b) : a - z;
            return (a - b) / 2;
        }
    }

    /// <param name="clip">격자 경계. 시계 또는 반시계로 이어진 월드 좌표 꼭짓점.</param>
    public GridModel(IDemSource source, IReadOnlyList<(double X, double Y)>? clip = null, DemKind kind = DemKind.Unknown)
    {
        _source = source;
        _transform = source.NodeTransform;

        var detNT = _transform.Determinant;
        // The inverse is (E, -B, -D, A) / det. A zero determinant makes every entry infinite or
        // NaN.
        _inverse = (_transform.E / detNT, -_transform.B / detNT, -_transform.D / detNT, _transform.A / detNT);

        if (clip is { Count: >= 3 })
        {
            _clip = clip;
            // One slot per row, filled lazily by Inside.
            _clipSpans = new double[source.Height][];
        }

        _kind = kind;
    }

    public IDemSource Source => _source;

    /// <summary>
    /// stride 칸마다 한 점을 취해 더 작은 격자를 만든다. 필요한 행만 읽는다.
    /// </summary>
    public GridModel Coarsen(int stride)
    {
        stride = Math.Max(1, stride);
        // Example: 10 columns with stride 3 keeps columns 0, 3, 6 and 9, so cols is 4. The last
        // kept index never exceeds Columns - 1.
        var cols = (Columns - 1) / stride + 1;
        var rows = (Rows - 1) / stride + 1;

        var data = new float[(long)cols * rows];
        var row = new float[Columns];
        for (var r = 0; r < rows; r++)
        {
            // Reads whole source rows unmasked. The world-space clip is handed to the new model,
            // which applies it again on the coarse grid.
            _source.ReadRow(r * stride, 0, row);
            for (var c = 0; c < cols; c++)
                data[(long)r * cols + c] = row[c * stride];
        }

        // Keeps the origin and scales both grid axes by stride, so coarse node (c, r) sits at the
        // world position of fine node (c·stride, r·stride).
        var t = new GeoTransform(
            _transform.C, _transform.A * stride, _transform.B * stride,
            _transform.F, _transform.D * stride, _transform.E * stride);
        return new(new ArrayDemSource(cols, rows, t, data), _clip, Kind);
    }

    /// <summary>이 DEM 측정값의 종류.</summary>
    public DemKind Kind => _kind;

    public int Columns => _source.Width;
    public int Rows => _source.Height;

    /// <summary>노드 한 칸의 면적에 해당하는 한 변 길이.</summary>
    public double CellSize => Math.Sqrt(Math.Abs(_transform.Determinant));

    /// <summary>노드를 격자 좌표에서 좌표계로.</summary>
    public (double X, double Y) NodePosition(int col, int row) => _transform.Apply(col, row);

    /// <summary>좌표계를 격자 좌표로(실수).</summary>
    public (double Col, double Row) NodeCoordinates(double x, double y) => Solve(x, y);

    private (double Col, double Row) Solve(double x, double y)
    {
        var px = x - _transform.C;
        var py = y - _transform.F;
        return (_inverse.A * px + _inverse.B * py, _inverse.C * px + _inverse.D * py);
    }

    /// <summary>
    /// nodata, 경계 밖 또는 범위 밖이면 NaN.
    /// </summary>
    public double Node(int col, int row)
    {
        // The unsigned cast also turns negative indices into huge values, so one comparison per
        // axis rejects both ends of the range.
        if ((uint)col >= (uint)_source.Width || (uint)row >= (uint)_source.Height)
            return double.NaN;

        var z = _source.Value(col, row);
        return !float.IsNaN(z) && Inside(col, row) ? z : double.NaN;
    }

    private bool Inside(int col, int row)
    {
        if (_clipSpans is null)
            return true;

        // Spans come in pairs of start and end columns, and a node is inside when it lies within
        // any closed pair.
        var bounds = _clipSpans[row] ??= IntersectingColumns(row);
        for (var i = 0; i + 1 < bounds.Length; i += 2)
            if (col >= bounds[i] && col <= bounds[i + 1])
                return true;
        return false;
    }

    /// <summary>스캔선 row 가 경계와 만나는 열 좌표들, 오름차순.</summary>
    private double[] IntersectingColumns(int row)
    {
        var xs = new List<double>();
        for (var i = 0; i < _clip!.Count; i++)
        {
            var (ax, ay) = Solve(_clip![i].X, _clip![i].Y);
            var (bx, by) = Solve(_clip[(i + 1) % _clip.Count].X, _clip[(i + 1) % _clip.Count].Y);
            // Works in grid coordinates and counts an edge only when exactly one endpoint has row
            // ≤ the scan row, so a vertex lying on the line is counted once. Example: a clip
            // spanning columns 2 to 8 across row 5 gives [2, 8].
            if (ay <= row != by <= row)
                xs.Add(ax + (row - ay) / (by - ay) * (bx - ax));
        }

        // Sorted crossings pair up into inside spans by the even-odd rule.
        xs.Sort();
        return xs.ToArray();
    }

    /// <summary>
    /// 격자면 위의 높이. 점이 속한 삼각형 안에서 선형 보간한다. 범위 밖이면 NaN.
    /// </summary>
    public double ElevationAt(double x, double y)
    {
        var (col, row) = Solve(x, y);
        return SampleAt(col, row);
    }

    private double SampleAt(double col, double row)
    {
        // The small tolerance keeps points on the outer border from being rejected by rounding in
        // Solve.
        if (col < -1e-9 || row < -1e-9 || col > _source.Width - 1 + 1e-9 || row > _source.Height - 1 + 1e-9)
            return double.NaN;

        // Clamping to Width - 2 keeps c + 1 in range. At col = Width - 1, c is Width - 2 and tc is
        // 1.
        var c = Math.Clamp((int)Math.Floor(col), 0, Math.Max(0, _source.Width - 2));
        var r = Math.Clamp((int)Math.Floor(row), 0, Math.Max(0, _source.Height - 2));
        var tc = col - c;
        var tr = row - r;

        var z0 = Node(c, r);
        var z3 = Node(c + 1, r + 1);

        // 대각선의 어느 쪽 삼각형인지로 갈라진다.
        if (tc >= tr)
        {
            var z1 = Node(c + 1, r);
            // Example: tc = 0.5, tr = 0.25, z0 = 0, z1 = 4, z3 = 8 gives 0 + 2 + 1 = 3.
            return z0 + tc * (z1 - z0) + tr * (z3 - z1);
        }
        else
        {
            var z2 = Node(c, r + 1);
            return z0 + tr * (z2 - z0) + tc * (z3 - z2);
        }
    }

    /// <summary>삼각형의 슬로프. nodata 또는 범위 밖이면 비워진다.</summary>
    public SlopeInfo? SlopeAt(double x, double y)
    {
        var (col, row) = Solve(x, y);

        // The call is used only to reject points off the grid or on a triangle with a missing
        // corner.
        if (double.IsNaN(SampleAt(col, row)))
            return null;

        var c = Math.Clamp((int)Math.Floor(col), 0, Math.Max(0, _source.Width - 2));
        var r = Math.Clamp((int)Math.Floor(row), 0, Math.Max(0, _source.Height - 2));
        var z0 = Node(c, r);
        var z3 = Node(c + 1, r + 1);
        // Uses the same diagonal split as SampleAt, so the slope belongs to the triangle whose
        // plane gives the sampled height.
        var upper = col - c >= row - r;
        var dz_di = upper
            ? Node(c + 1, r) - z0
            : z3 - Node(c, r + 1);
        var dz_dj = upper
            ? z3 - Node(c + 1, r)
            : Node(c, r + 1) - z0;
        var gx = dz_di * _inverse.A + dz_dj * _inverse.C;
        var gy = dz_di * _inverse.B + dz_dj * _inverse.D;

        // The first value is the gradient magnitude (height change per world unit). The second is
        // the angle from the +x axis, in radians, of the steepest downhill direction.
        return new(Math.Sqrt(gx * gx + gy * gy), Math.Atan2(-gy, -gx));
    }

    /// <summary>
    /// 선을 따라가는 단면. 각 선분은 격자선과 대각선을 지나는 지점마다 나눠
    /// 삼각형 경계의 꺾임을 놓치지 않는다.
    /// </summary>
    public IReadOnlyList<ProfileSample> Profile(IReadOnlyList<(double X, double Y)> line)
    {
        var samples = new List<ProfileSample>();
        var distance = 0.0;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var (ax, ay) = line[i];
            var (bx, by) = line[i + 1];
            var length = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));

            var (ac, ar) = Solve(ax, ay);
            var (bc, br) = Solve(bx, by);

            // Positions along the segment run from 0 (start) to 1 (end). The three Break calls add
            // crossings of integer columns, integer rows and diagonals where col - row is an
            // integer.
            var js = new List<double> { 0d, 1d };
            Break(ac, bc, js);
            Break(ar, br, js);
            Break(ac - ar, bc - br, js);
            js.Sort();

            var previous = double.NegativeInfinity;
            foreach (var j in js)
            {
                // Collapses crossings that coincide, for example where a grid line meets a
                // diagonal at a node.
                if (j - previous < 1e-12)
                    continue;
                // 이전 선분의 끝점을 이미 추가했으니 여기서는 건너뛴다.
                if (i > 0 && j == 0)
                    continue;
                previous = j;

                var x = ax + (bx - ax) * j;
                var y = ay + (by - ay) * j;
                samples.Add(new(distance + length * j, x, y, ElevationAt(x, y)));
            }

            // distance accumulates along the whole polyline, so samples from later segments
            // continue the running distance.
            distance += length;
        }

        return samples;

        static void Break(double a, double b, List<double> js)
        {
            if (Math.Abs(b - a) < 1e-15)
                return;
            // Example: a = 0.5, b = 2.5 adds integers 1 and 2 at positions 0.25 and 0.75.
            var from = (int)Math.Ceiling(Math.Min(a, b));
            var to = (int)Math.Floor(Math.Max(a, b));
            for (var b2 = from; b2 <= to; b2++)
                js.Add((b2 - a) / (b - a));
        }
    }

    /// <summary>
    /// 메시에서 이웃한 여섯 노드보다 모두 낮은 노드들, 낮은 순으로 최대 max 개.
    /// 행 세 줄만 들고 격자를 한 번 훑는다.
    /// </summary>
    public IReadOnlyList<SurfacePoint> LowestPoints(int max = 100)
    {
        // Results are limited to interior nodes, because the first and last rows and columns are
        // never tested.
        var found = new List<SurfacePoint>();
        var width = _source.Width;

        // 행 띠에 필요한 3줄.
        var rows = new double[3][];
        for (var i = 0; i < 3; i++)
            rows[i] = new double[width];

        // Fewer than three rows or columns leaves no interior node.
        if (_source.Height < 3 || width < 3)
            return Array.Empty<SurfacePoint>();

        ReadNodes(rows[0], 0);
        ReadNodes(rows[1], 1);

        for (var row = 1; row + 1 < _source.Height; row++)
        {
            ReadNodes(rows[2], row + 1);

            var north = rows[0];
            var center = rows[1];
            var south = rows[2];

            for (var col = 1; col + 1 < width; col++)
            {
                var z = center[col];
                if (double.IsNaN(z))
                    continue;

                // These are the six mesh neighbours under the (c,r)–(c+1,r+1) diagonal: left,
                // right, up, down, down-right and up-left. The node is kept only if every
                // neighbour has a height strictly greater than its own, so plateaus and nodes next
                // to gaps are left out.
                if (new[] { center[col - 1], center[col + 1], north[col], south[col], south[col + 1], north[col - 1] }
                    .All(n => !double.IsNaN(n) && n > z))
                {
                    var (x, y) = _transform.Apply(col, row);
                    found.Add(new(x, y, z));
                }
            }

            (rows[0], rows[1], rows[2]) = (rows[1], rows[2], rows[0]);
        }

        // A max of zero or less returns an empty list.
        var ranked = found
            .OrderBy(n => n.Z)
            .Take(max)
            .ToList();
        return ranked.AsReadOnly();

        void ReadNodes(double[] into, int row)
        {
            for (var col = 0; col < width; col++)
                into[col] = Node(col, row);
        }
    }

    /// <summary>격자 통계. 처음 물을 때 한 번 계산해 둔다.</summary>
    public SurfaceStatistics Statistics
        => _statistics ??= ComputeStatistics();

    /// <summary>Statistics 를 계산하며 함께 센 삼각형 수.</summary>
    public long TriangleCount
    {
        get
        {
            // Reading Statistics runs ComputeStatistics on first use, which sets _triangleCount.
            _ = Statistics;
            return _triangleCount;
        }
    }

    /// <summary>
    /// 행 row 를 읽어 nodata 와 경계 밖은 NaN 으로 채운다.
    /// </summary>
    private void ReadInto(int row, double[] into, float[] line)
    {
        _source.ReadRow(row, 0, line);
        for (var col = 0; col < into.Length; col++)
            into[col] = float.IsNaN(line[col]) || !Inside(col, row) ? double.NaN : line[col];
    }

    private SurfaceStatistics ComputeStatistics()
    {
        var width = _source.Width;
        var area = Math.Abs(_transform.Determinant);

        var totals = new ScanTotals();
        var sync = new object();

        // 행을 묶음으로 나눠 병렬로 훑고, 묶음이 끝날 때마다 진행을 보고한다.
        const int ChunkRows = 64;
        // Example: 130 rows make 3 chunks, covering rows 0–63, 64–127 and 128–129.
        var chunkCount = (_source.Height + ChunkRows - 1) / ChunkRows;
        var work = LongWork.Current;
        work?.Step(string.Create(System.Globalization.CultureInfo.GetCultureInfo("en-US"), $"{_source.Width}×{_source.Height}"), 0);

        var done = 0;
        // If the token is cancelled, Parallel.For throws, so _statistics stays unset and a later
        // read starts again.
        Parallel.For(0, chunkCount, new ParallelOptions { CancellationToken = LongWork.Token }, c =>
        {
            // Each chunk also reads the row after its range, so each cell belongs to exactly the
            // chunk holding its top row.
            var chunk = ScanRows(c * ChunkRows, Math.Min(_source.Height, (c + 1) * ChunkRows), width);

            lock (sync)
                totals.Absorb(chunk);

            // Reports the number of finished chunks. Chunks finish in any order.
            work?.Report(Interlocked.Increment(ref done), chunkCount);
        });

        // Set before the empty check, so a grid with no valid nodes reports 0 triangles.
        _triangleCount = totals.Triangles;

        if (totals.Cells == 0)
            return new(0, 0, double.NaN, double.NaN, double.NaN, 0, 0, double.NaN, double.NaN, double.NaN, double.NaN);

        // The four corners of the valid nodes' index box are mapped separately because the
        // transform can rotate or flip, so any of them may be the world extreme.
        var corners = new[] { _transform.Apply(totals.MinCol, totals.MinRow), _transform.Apply(totals.MaxCol, totals.MinRow), _transform.Apply(totals.MinCol, totals.MaxRow), _transform.Apply(totals.MaxCol, totals.MaxRow) };

        // Counts are capped at int.MaxValue. The planar area is half a cell per triangle.
        return new((int)Math.Min(totals.Cells, int.MaxValue), (int)Math.Min(totals.Triangles, int.MaxValue),
            totals.MinElevation, totals.MaxElevation, totals.ElevationSum / totals.Cells, totals.Triangles * area / 2, totals.SurfaceArea,
            corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
    }

    /// <summary>
    /// Node statistics cover rows in [fromRow, toRow). Triangles cover the cells whose top row is
    /// in that range.
    /// </summary>
    private ScanTotals ScanRows(int fromRow, int toRow, int width)
    {
        var into = new ScanTotals();
        var line = new float[width];
        var current = new double[width];
        var next = new double[width];

        ReadInto(fromRow, current, line);
        for (var row = fromRow; row < toRow; row++)
        {
            // On the grid's last row there is no row below, so only node statistics are gathered
            // there.
            if (row + 1 < _source.Height)
                ReadInto(row + 1, next, line);

            for (var col = 0; col < width; col++)
            {
                var z = current[col];
                if (!double.IsNaN(z))
                {
                    into.Cells++;
                    into.MinElevation = Math.Min(into.MinElevation, z);
                    into.MaxElevation = Math.Max(into.MaxElevation, z);
                    into.ElevationSum += z;
                    into.MinCol = Math.Min(into.MinCol, col);
                    into.MaxCol = Math.Max(into.MaxCol, col);
                    into.MinRow = Math.Min(into.MinRow, row);
                    into.MaxRow = Math.Max(into.MaxRow, row);
                }

                if (row + 1 < _source.Height && col + 1 < width)
                {
                    var a = current[col];
                    var b = current[col + 1];
                    var c = next[col];
                    var d = next[col + 1];

                    // Here c is the node below and d the node below-right, so these tests match
                    // the mesh's even (a,b,d) and odd (a,d,c) triangles.
                    if (!double.IsNaN(a) && !double.IsNaN(b) && !double.IsNaN(d))
                    {
                        into.Triangles++;
                        into.SurfaceArea += TriangleArea(0, 0, a, 1, 0, b, 1, 1, d);
                    }

                    if (!double.IsNaN(a) && !double.IsNaN(d) && !double.IsNaN(c))
                    {
                        into.Triangles++;
                        into.SurfaceArea += TriangleArea(0, 0, a, 1, 1, d, 0, 1, c);
                    }
                }
            }

            (current, next) = (next, current);
        }

        return into;
    }

    /// <summary>격자 좌표로 주어진 세 꼭짓점의 3D 삼각형 면적(좌표계 단위).</summary>
    private double TriangleArea(double ax, double ay, double az, double bx, double by, double bz, double cx_,
        double cy_, double cz)
    {
        // Edge vectors are mapped by the transform's linear part, and heights are used as they
        // are. Half the norm of the cross product is the area. Example: identity transform, flat
        // heights, (0,0)-(1,0)-(1,1) gives 0.5.
        var ux = _transform.A * (bx - ax) + _transform.B * (by - ay);
        var uy = _transform.D * (bx - ax) + _transform.E * (by - ay);
        var uz = bz - az;
        var vx = _transform.A * (cx_ - ax) + _transform.B * (cy_ - ay);
        var vy = _transform.D * (cx_ - ax) + _transform.E * (cy_ - ay);
        var vz = cz - az;

        var nx = uy * vz - uz * vy;
        var ny = uz * vx - ux * vz;
        var nz = ux * vy - uy * vx;

        return Math.Sqrt(nx * nx + ny * ny + nz * nz) / 2;
    }

    /// <summary>
    /// 유효한 삼각형마다 visit 를 부른다. area 가 있으면 그 범위에 걸친 셀만 훑는다.
    /// </summary>
    public void ForEachTriangle(Action<SurfacePoint, SurfacePoint, SurfacePoint> visit,
        (double MinX, double MinY, double MaxX, double MaxY)? area = null)
    {
        // Covers every cell by default. A grid narrower than two nodes leaves to < from, so
        // nothing is visited.
        var fromCol = 0;
        var fromRow = 0;
        var toCol = _source.Width - 2;
        var toRow = _source.Height - 2;

        if (area is (var minX, var minY, var maxX, var maxY))
        {
            // Cells touched by the world rectangle are found from the grid-space box around its
            // four mapped corners and then clamped to the grid. A rectangle off the grid gives an
            // empty range.
            var corners = new[] { Solve(minX, minY), Solve(maxX, minY), Solve(minX, maxY), Solve(maxX, maxY) };
            fromCol = Math.Max(fromCol, (int)Math.Floor(corners.Min(c => c.Col)));
            toCol = Math.Min(toCol, (int)Math.Floor(corners.Max(c => c.Col)));
            fromRow = Math.Max(fromRow, (int)Math.Floor(corners.Min(c => c.Row)));
            toRow = Math.Min(toRow, (int)Math.Floor(corners.Max(c => c.Row)));
        }

        // 변환이 뒤집혀 있으면 꼭짓점 순서를 바꾼다.
        var mirrored = _transform.Determinant < 0;

        for (var row = fromRow; row <= toRow; row++)
        {
            for (var col = fromCol; col <= toCol; col++)
            {
                // Here c is the bottom-right corner, so (a,b,c) and (a,c,d) are the mesh's even
                // and odd triangles.
                var a = At(col, row);
                var b = At(col + 1, row);
                var c = At(col + 1, row + 1);
                var d = At(col, row + 1);

                if (!double.IsNaN(a.Z) && !double.IsNaN(b.Z) && !double.IsNaN(c.Z))
                {
                    if (mirrored)
                        visit(a, c, b);
                    else
                        visit(a, b, c);
                }

                if (!double.IsNaN(a.Z) && !double.IsNaN(c.Z) && !double.IsNaN(d.Z))
                {
                    if (mirrored)
                        visit(a, d, c);
                    else
                        visit(a, c, d);
                }
            }
        }

        SurfacePoint At(int col, int row)
        {
            var (x, y) = _transform.Apply(col, row);
            return new(x, y, Node(col, row));
        }
    }

    public void Dispose() => _source.Dispose();

    /// <summary>
    /// Sums for one chunk or for the whole grid. The min/max start values let the first node
    /// replace them and let an empty chunk merge with no effect.
    /// </summary>
    private sealed class ScanTotals
    {
        public long Cells;
        public long Triangles;
        public double ElevationSum;
        public double SurfaceArea;
        public double MinElevation = double.PositiveInfinity;
        public double MaxElevation = double.NegativeInfinity;
        public int MinCol = int.MaxValue;
        public int MaxCol = -1;
        public int MinRow = int.MaxValue;
        public int MaxRow = -1;

        public void Absorb(ScanTotals other)
        {
            Cells += other.Cells;
            Triangles += other.Triangles;
            MinElevation = Math.Min(MinElevation, other.MinElevation);
            MaxElevation = Math.Max(MaxElevation, other.MaxElevation);
            ElevationSum += other.ElevationSum;
            SurfaceArea += other.SurfaceArea;
            MinCol = Math.Min(MinCol, other.MinCol);
            MaxCol = Math.Max(MaxCol, other.MaxCol);
            MinRow = Math.Min(MinRow, other.MinRow);
            MaxRow = Math.Max(MaxRow, other.MaxRow);
        }
    }
}
