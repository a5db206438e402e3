/*
 * Simulates rain-driven shallow-water flow over a height grid on the GPU, inside an offscreen
 * OpenGL ES context, and keeps per-cell state and running accounts in float textures. TryCreate
 * builds an instance under a static lock: it uploads the terrain and compiles three fragment
 * programs. Advance then runs steps of three full-screen passes that ping-pong between two
 * framebuffers, and it picks each step's dt from the deepest water found at the last readback. At
 * the end, Advance copies depth and maximum depth into the caller's arrays and refreshes a totals
 * snapshot that Totals returns without GPU work. All GL work holds the same static lock.
 */
using System.Diagnostics;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu.Gl;
using gl = JalteTia.Rendering.Gpu.Gl.GlConst;

namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>
/// A chuva do mapa d'água em shaders de fragmento. O estado guarda, por célula, a lâmina, as vazões nas arestas
/// oeste e sul e a maior lâmina já vista; as contas guardam a água infiltrada e a que saiu da grade.
/// <para>
/// Cada passo roda três passes: o primeiro soma a chuva, tira a infiltração e atualiza as vazões pela resistência
/// de Manning; o segundo escala as vazões que deixam uma célula para que ela não perca mais água do que tem; o
/// terceiro aplica a continuidade e conta a água que sai pelas bordas.
/// </para>
/// </summary>
public sealed class GpuRain : IRainAccelerator, IDisposable
{
    /// <summary>
    /// Draws one oversized triangle with no vertex attributes. gl_VertexID 0, 1 and 2 give p =
    /// (0,0), (2,0) and (0,2), which map to clip positions (-1,-1), (3,-1) and (-1,3), so the whole
    /// viewport is covered and each texel gets one fragment.
    /// </summary>
    private const string VertexSource =
        "#version 300 es\n" +
        "void main()\n" +
        "{\n" +
        "    // Um triângulo que cobre a tela, pelos três primeiros índices.\n" +
        "    vec2 p = vec2(float((gl_VertexID << 1) & 2), float(gl_VertexID & 2));\n" +
        "    gl_Position = vec4((p * 2.0) - 1.0, 0.0, 1.0);\n" +
        "}";
    /// <summary>
    /// Shared prelude for the three passes. uStep packs (dt, rain depth added this step,
    /// infiltration depth this step, Manning n squared) and uGrid packs (cell size, columns, rows,
    /// unused), as RunPass sets them. valid() is false outside the columns×rows area, which
    /// includes the extra texel row and column. It is also false for texels whose terrain green
    /// channel is unset, so NaN heights behave like the grid edge. DRY is the depth in metres below
    /// which a face carries no flow.
    /// </summary>
    private const string FragmentHeader =
        "#version 300 es\n" +
        "precision highp float;\n" +
        "precision highp int;\n" +
        "precision highp sampler2D;\n" +
        "uniform sampler2D uState;\n" +
        "uniform sampler2D uAcct;\n" +
        "uniform sampler2D uTerrain;\n" +
        "uniform vec4 uStep;\n" +
        "uniform vec4 uGrid;\n" +
        "layout(location = 0) out vec4 oState;\n" +
        "layout(location = 1) out vec4 oAcct;\n" +
        "const float G = 9.80665;\n" +
        "const float DRY = 1.0e-4;\n" +
        "bool valid(ivec2 p)\n" +
        "{\n" +
        "    return p.x >= 0 && p.y >= 0 && p.x < int(uGrid.y) && p.y < int(uGrid.z) && texelFetch(uTerrain, p, 0).g > 0.5;\n" +
        "}";
    /// <summary>
    /// First pass. A valid cell gets the rain depth and loses up to the infiltration depth, and the
    /// amount lost is added to the red account. Green and blue hold the flux per unit width across
    /// the west and south faces, positive toward +x or +y. Between valid cells the flux uses the
    /// depth above the higher bed and the surface slope, with Manning friction applied
    /// semi-implicitly; root^10 is h^(10/3). Example: h = 0.1 m, q = 0, slope 0.01 and dt 1 s give
    /// next ≈ -0.0098. At a border face, c^5·0.1/n is Manning flux at 1% slope. Fluxes are clamped
    /// to h·sqrt(g·h).
    /// </summary>
    private const string MomentumSource =
        FragmentHeader +
        "float wet(ivec2 p)\n" +
        "{\n" +
        "    // A lâmina depois da chuva e da infiltração deste passo.\n" +
        "    float d = texelFetch(uState, p, 0).r + uStep.y;\n" +
        "    return d - min(uStep.z, d);\n" +
        "}\n" +
        "float face(ivec2 a, ivec2 b, float q)\n" +
        "{\n" +
        "    bool aIn = valid(a);\n" +
        "    bool bIn = valid(b);\n" +
        "    if (!aIn && !bIn)\n" +
        "    {\n" +
        "        return 0.0;\n" +
        "    }\n" +
        "    float dt = uStep.x;\n" +
        "    float n2 = uStep.w;\n" +
        "    if (!aIn || !bIn)\n" +
        "    {\n" +
        "        // Saída livre: escoamento uniforme com 1 % de declividade.\n" +
        "        float h = wet(aIn ? a : b);\n" +
        "        if (h <= DRY)\n" +
        "        {\n" +
        "            return 0.0;\n" +
        "        }\n" +
        "        float c = pow(h, 1.0 / 3.0);\n" +
        "        float free = c * c * c * c * c * 0.1 / sqrt(n2);\n" +
        "        return aIn ? free : -free;\n" +
        "    }\n" +
        "    float da = wet(a);\n" +
        "    float db = wet(b);\n" +
        "    if (da <= DRY && db <= DRY)\n" +
        "    {\n" +
        "        return 0.0;\n" +
        "    }\n" +
        "    // O desnível entre as duas células, sem somar a cota inteira à lâmina (a cota tem centenas de metros e a\n" +
        "    // lâmina, milímetros: somadas em 32 bits, a lâmina se perderia).\n" +
        "    float dz = texelFetch(uTerrain, b, 0).r - texelFetch(uTerrain, a, 0).r;\n" +
        "    float flow = dz >= 0.0 ? max(da - dz, db) : max(da, db + dz);\n" +
        "    if (flow <= DRY)\n" +
        "    {\n" +
        "        return 0.0;\n" +
        "    }\n" +
        "    float slope = (dz + (db - da)) / uGrid.x;\n" +
        "    float root = pow(flow, 1.0 / 3.0);\n" +
        "    float r2 = root * root;\n" +
        "    float r4 = r2 * r2;\n" +
        "    float power = r4 * r4 * r2;\n" +
        "    float next = (q - (G * flow * dt * slope)) / (1.0 + (G * flow * dt * n2 * abs(q) / power));\n" +
        "    float limit = flow * sqrt(G * flow);\n" +
        "    return clamp(next, -limit, limit);\n" +
        "}\n" +
        "void main()\n" +
        "{\n" +
        "    ivec2 p = ivec2(gl_FragCoord.xy);\n" +
        "    vec4 s = texelFetch(uState, p, 0);\n" +
        "    vec4 acct = texelFetch(uAcct, p, 0);\n" +
        "    bool cell = valid(p);\n" +
        "    float depth = 0.0;\n" +
        "    if (cell)\n" +
        "    {\n" +
        "        float d = s.r + uStep.y;\n" +
        "        float taken = min(uStep.z, d);\n" +
        "        depth = d - taken;\n" +
        "        acct.r += taken;\n" +
        "    }\n" +
        "    float qx = p.y < int(uGrid.z) ? face(p - ivec2(1, 0), p, s.g) : 0.0;\n" +
        "    float qy = p.x < int(uGrid.y) ? face(p - ivec2(0, 1), p, s.b) : 0.0;\n" +
        "    oState = vec4(depth, qx, qy, s.a);\n" +
        "    oAcct = acct;\n" +
        "}";
    /// <summary>
    /// Second pass. scaleOf adds up a cell's four outgoing fluxes times dt/cell, which gives metres
    /// of depth. It returns depth/leaving when that amount exceeds the depth, and 1 otherwise. Each
    /// face flux is multiplied by the factor of its upstream cell: the west or south neighbour when
    /// the flux is positive, the cell itself when it is negative. An invalid upstream cell gives 0.
    /// Example: a depth of 0.01 m against 0.02 m leaving gives 0.5, which halves every outgoing
    /// flux so the next pass cannot drain the cell below zero.
    /// </summary>
    private const string ScaleSource =
        FragmentHeader +
        "float scaleOf(ivec2 p)\n" +
        "{\n" +
        "    if (!valid(p))\n" +
        "    {\n" +
        "        return 0.0;\n" +
        "    }\n" +
        "    vec4 s = texelFetch(uState, p, 0);\n" +
        "    float qe = texelFetch(uState, p + ivec2(1, 0), 0).g;\n" +
        "    float qn = texelFetch(uState, p + ivec2(0, 1), 0).b;\n" +
        "    float leaving = (max(-s.g, 0.0) + max(qe, 0.0) + max(-s.b, 0.0) + max(qn, 0.0)) * uStep.x / uGrid.x;\n" +
        "    return (leaving > s.r && leaving > 0.0) ? s.r / leaving : 1.0;\n" +
        "}\n" +
        "void main()\n" +
        "{\n" +
        "    ivec2 p = ivec2(gl_FragCoord.xy);\n" +
        "    vec4 s = texelFetch(uState, p, 0);\n" +
        "    float qx = s.g == 0.0 ? 0.0 : s.g * scaleOf(s.g > 0.0 ? p - ivec2(1, 0) : p);\n" +
        "    float qy = s.b == 0.0 ? 0.0 : s.b * scaleOf(s.b > 0.0 ? p - ivec2(0, 1) : p);\n" +
        "    oState = vec4(s.r, qx, qy, s.a);\n" +
        "    oAcct = texelFetch(uAcct, p, 0);\n" +
        "}";
    /// <summary>
    /// Third pass. Depth changes by the net inflow (west minus east plus south minus north) times
    /// dt/cell and is floored at zero, and alpha keeps the running maximum. Flux that leaves
    /// through a face whose neighbour is invalid is added, as metres of depth, to the green
    /// account; ReadTotals later multiplies it by cell area. Invalid cells are written with zero
    /// depth and their earlier maximum.
    /// </summary>
    private const string ContinuitySource =
        FragmentHeader +
        "void main()\n" +
        "{\n" +
        "    ivec2 p = ivec2(gl_FragCoord.xy);\n" +
        "    vec4 s = texelFetch(uState, p, 0);\n" +
        "    vec4 acct = texelFetch(uAcct, p, 0);\n" +
        "    float depth = 0.0;\n" +
        "    float deepest = s.a;\n" +
        "    if (valid(p))\n" +
        "    {\n" +
        "        float w = s.g;\n" +
        "        float e = texelFetch(uState, p + ivec2(1, 0), 0).g;\n" +
        "        float so = s.b;\n" +
        "        float n = texelFetch(uState, p + ivec2(0, 1), 0).b;\n" +
        "        float k = uStep.x / uGrid.x;\n" +
        "        depth = max(s.r + ((w - e + so - n) * k), 0.0);\n" +
        "        deepest = max(deepest, depth);\n" +
        "        float outflow = 0.0;\n" +
        "        if (w < 0.0 && !valid(p - ivec2(1, 0))) { outflow -= w; }\n" +
        "        if (e > 0.0 && !valid(p + ivec2(1, 0))) { outflow += e; }\n" +
        "        if (so < 0.0 && !valid(p - ivec2(0, 1))) { outflow -= so; }\n" +
        "        if (n > 0.0 && !valid(p + ivec2(0, 1))) { outflow += n; }\n" +
        "        acct.g += outflow * k;\n" +
        "    }\n" +
        "    oState = vec4(depth, s.g, s.b, deepest);\n" +
        "    oAcct = acct;\n" +
        "}";

    // Maior número de passos por envio quando há orçamento.
    private const int MaxBatch = 96;
    // Milissegundos que um envio deve levar quando há orçamento.
    private const double BatchMilliseconds = 3;
    // Passos por envio quando nenhum orçamento o prende.
    private const int UnbudgetedBatch = 24;

    /// <summary>
    /// Static lock shared by every instance. Creation, stepping and disposal all take it, so only
    /// one thread at a time makes a context current and issues GL calls.
    /// </summary>
    private static readonly object Device = new();
    private readonly EglOffscreen _context;
    private readonly GlApi _gl;
    private readonly RainSettings _settings;
    private readonly int _columns;
    private readonly int _rows;
    /// <summary>
    /// Textures are one texel wider than the column count and one taller than the row count, so the
    /// east face of the last column and the north face of the last row each have a texel that holds
    /// their flux.
    /// </summary>
    private readonly int _width;
    private readonly int _height;
    private readonly double _cell;
    private readonly double _cellArea;
    /// <summary>
    /// Counts cells with a non-NaN height. The rain volume of a step is the added depth times this
    /// count times the cell area.
    /// </summary>
    private readonly long _cellCount;
    private readonly uint _terrain;
    private readonly uint _vertexArray;
    private readonly ShaderProgram _momentum;
    private readonly ShaderProgram _scale;
    private readonly ShaderProgram _continuity;
    /// <summary>
    /// Readback buffer shared by ReadMaxDepth and ReadTotals; each call overwrites it.
    /// </summary>
    private readonly float[] _pixels;

    /// <summary>
    /// As duas frentes de ping-pong, por posição (dois slots cada). Cada passe lê um slot e escreve no outro.
    /// </summary>
    private readonly uint[] _state = new uint[2];
    private readonly uint[] _acct = new uint[2];
    /// <summary>
    /// Framebuffer s attaches _state[s] as colour attachment 0 and _acct[s] as attachment 1, so
    /// each pass writes both textures of the slot it targets.
    /// </summary>
    private readonly uint[] _framebuffers = new uint[2];

    /// <summary>
    /// Steps per readback when a budget is given. It starts at 4 and is retuned after each batch so
    /// that a batch takes about BatchMilliseconds.
    /// </summary>
    private int _batch = 4;

    // O slot que guarda o estado atual.
    private int _current;

    /// <summary>
    /// Deepest depth from the last readback. It sets the next dt and is reported in RainProgress.
    /// </summary>
    private double _maxDepth;

    /// <summary>
    /// Os totais que o último avanço leu da textura de contas; recolhê-los não toca a GPU.
    /// </summary>
    private volatile TotalsSnapshot _totals = new((0, 0));

    private bool _disposed;
    /// <summary>
    /// Holds the message of the last failed TryCreate. It is shared across instances and cleared by
    /// a successful creation.
    /// </summary>
    private static string? s_lastError;
    private readonly string _name;
    public static string? LastError
    {
        get => s_lastError;
        private set => s_lastError = value;
    }
    public string Name => _name;

    private GpuRain(EglOffscreen context, WaterGrid grid, RainSettings settings)
    {
        _context = context;
        _gl = context.Gl;
        _settings = settings;
        _columns = grid.Columns;
        _rows = grid.Rows;
        _cell = grid.Cell;
        _cellArea = grid.CellArea;
        _width = _columns + 1;
        _height = _rows + 1;
        _pixels = new float[_width * _height * 4];
        GlApi a = _gl;
        // Alignment 1 applies to the float uploads and to the readbacks in ReadPixelsFloat.
        a.PixelStore(gl.UnpackAlignment, 1);
        a.PixelStore(gl.PackAlignment, 1);
        float[] heights = grid.Z;
        // If every height is NaN, _cellCount stays 0 and no terrain texel uses floor.
        float floor = float.PositiveInfinity;
        foreach (float z in heights)
        {
            if (!float.IsNaN(z))
            {
                floor = Math.Min(floor, z);
                _cellCount++;
            }
        }
        // Terrain texture: red is the height above the lowest valid height and green = 1 marks a
        // valid cell. NaN cells stay all zero, which valid() reads as outside.
        float[] q = new float[_width * _height * 4];
        for (int row = 0; row < _rows; row++)
        {
            for (int column = 0; column < _columns; column++)
            {
                float height = heights[row * _columns + column];
                if (!float.IsNaN(height))
                {
                    // The index uses _width, not _columns, because every texture row has one extra
                    // texel.
                    int p = ((row * _width) + column) * 4;
                    // Example: valid heights 812.5 and 815.0 are stored as 0 and 2.5.
                    q[p] = height - floor;
                    q[p + 1] = 1;
                }
            }
        }
        _terrain = CreateTexture(q);
        // State and account texels start at zero, meaning dry cells, no fluxes, zero maximum and
        // empty accounts.
        float[] rgba = new float[_width * _height * 4];
        for (int s = 0; s < 2; s++)
        {
            _state[s] = CreateTexture(rgba);
            _acct[s] = CreateTexture(rgba);
            _framebuffers[s] = a.GenFramebuffer();
            a.BindFramebuffer(gl.Framebuffer, _framebuffers[s]);
            a.FramebufferColorTexture(0, _state[s]);
            a.FramebufferColorTexture(1, _acct[s]);
            a.DrawBuffers([gl.ColorAttachment0, gl.ColorAttachment1]);
            if (a.CheckFramebufferStatus(gl.Framebuffer) != gl.FramebufferComplete)
            {
                // TryCreate catches this exception, disposes the context and returns null.
                throw new GpuUnavailableException("O framebuffer da chuva está incompleto.");
            }
        }
        _vertexArray = a.GenVertexArray();
        _momentum = CreateProgram(MomentumSource);
        _scale = CreateProgram(ScaleSource);
        _continuity = CreateProgram(ContinuitySource);
        // Leaves no framebuffer bound once setup ends.
        a.BindFramebuffer(gl.Framebuffer, 0);
        _name = context.Renderer;
    }
    public static GpuRain? TryCreate(WaterGrid grid, RainSettings settings)
    {
        lock (Device)
        {
            EglOffscreen? glOffscreen = null;
            try
            {
                // Any of the listed exception types sets LastError and returns null, while other
                // exception types propagate. The context is released after construction, and
                // Advance makes it current again on each call.
                glOffscreen = EglOffscreen.Create(true);
                GpuRain gpurain = new(glOffscreen, grid, settings);
                glOffscreen.Release();
                LastError = null;
                return gpurain;
            }
            catch (Exception ex) when (ex is GpuUnavailableException or InvalidOperationException or EntryPointNotFoundException or DllNotFoundException)
            {
                LastError = ex.Message;
                try
                {
                    // A failure while disposing is ignored, so LastError keeps the message that
                    // caused the failure.
                    glOffscreen?.Dispose();
                }
                catch (GpuUnavailableException)
                {
                }
                return null;
            }
        }
    }
    /// <summary>
    /// Creates one RGBA32F texture with the padded grid size and nearest filtering. The shaders
    /// read it only through texelFetch with integer coordinates.
    /// </summary>
    private unsafe uint CreateTexture(float[] b)
    {
        GlApi api = _gl;
        uint texture = api.GenTexture();
        api.BindTexture(gl.Texture2D, texture);
        fixed (float* pixels = b)
        {
            api.TexImage2D(gl.Texture2D, 0, gl.Rgba32F, _width, _height, gl.Rgba, gl.Float, pixels);
        }
        api.TexParameter(gl.Texture2D, gl.TextureMinFilter, gl.Nearest);
        api.TexParameter(gl.Texture2D, gl.TextureMagFilter, gl.Nearest);
        api.TexParameter(gl.Texture2D, gl.TextureWrapS, gl.ClampToEdge);
        api.TexParameter(gl.Texture2D, gl.TextureWrapT, gl.ClampToEdge);
        return texture;
    }
    private ShaderProgram CreateProgram(string b)
    {
        uint program = _gl.LinkProgram(VertexSource, b, []);
        return new ShaderProgram(program, _gl.GetUniformLocation(program, "uState"), _gl.GetUniformLocation(program, "uAcct"), _gl.GetUniformLocation(program, "uTerrain"), _gl.GetUniformLocation(program, "uStep"), _gl.GetUniformLocation(program, "uGrid"));
    }
    /// <summary>
    /// Reads the textures of slot _current and draws into the other slot, then flips _current. With
    /// three passes per step, the slot flips three times per step, and readbacks use whichever slot
    /// is current at that point.
    /// </summary>
    private void RunPass(ShaderProgram program, float dt, float inflow, float infil)
    {
        GlApi api = _gl;
        int x = 1 - _current;
        api.BindFramebuffer(gl.Framebuffer, _framebuffers[x]);
        api.UseProgram(program.Program);
        api.ActiveTexture(gl.Texture0);
        api.BindTexture(gl.Texture2D, _state[_current]);
        api.Uniform1(program.State, 0);
        api.ActiveTexture(gl.Texture0 + 1);
        api.BindTexture(gl.Texture2D, _acct[_current]);
        api.Uniform1(program.Acct, 1);
        api.ActiveTexture(gl.Texture0 + 2);
        api.BindTexture(gl.Texture2D, _terrain);
        api.Uniform1(program.Terrain, 2);
        // Only the momentum pass uses inflow and infiltration, and Advance passes zeros for the
        // other two passes.
        api.Uniform4(program.Step, dt, inflow, infil, (float)(_settings.Manning * _settings.Manning));
        api.Uniform4(program.Grid, (float)_cell, _columns, _rows, 0);
        // The three vertices form the covering triangle from the vertex shader. The bound vertex
        // array has no attributes.
        api.DrawArrays(gl.Triangles, 0, 3);
        _current = x;
    }
    private void Bind()
    {
        // Has to run before any pass, because every Advance ends by releasing the context. The
        // viewport set below matches the texture size, so gl_FragCoord gives each texel's integer
        // coordinates.
        _context.MakeCurrent();
        GlApi a = _gl;
        a.Viewport(0, 0, _width, _height);
        a.Disable(gl.Blend);
        a.Disable(gl.DepthTest);
        a.Disable(gl.ScissorTest);
        a.Disable(gl.Dither);
        a.BindVertexArray(_vertexArray);
    }
    private double ReadMaxDepth()
    {
        GlApi api = _gl;
        // Reads the state texture of the current slot and fills _pixels with it.
        api.BindFramebuffer(gl.Framebuffer, _framebuffers[_current]);
        api.ReadBuffer(gl.ColorAttachment0);
        api.ReadPixelsFloat(0, 0, _width, _height, _pixels);
        double deepest = 0;
        // Scans only the columns×rows texels and skips the padding. It reads the red depth
        // channel, and the maximum starts at 0.
        for (int row = 0; row < _rows; row++)
        {
            int p = row * _width * 4;
            int column = 0;
            while (column < _columns)
            {
                if (_pixels[p] > deepest)
                {
                    deepest = _pixels[p];
                }
                column++;
                p += 4;
            }
        }
        return deepest;
    }
    public RainProgress Advance(double seconds, double time, TimeSpan? budget, CancellationToken cancel, double[] depth, float[] maxDepth)
    {
        lock (Device)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                Bind();
                long start = Stopwatch.GetTimestamp();
                long batchStart = start;
                double elapsed = 0;
                double rainVolume = 0;
                long steps = 0;
                int pending = 0;
                double durationSeconds = _settings.DurationSeconds;
                // The loop stops when elapsed reaches seconds within 1e-9, on cancellation, or
                // when the budget has run out at a batch boundary.
                while (elapsed < seconds - 1E-09 && !cancel.IsCancellationRequested)
                {
                    double now = time + elapsed;
                    bool raining = now < durationSeconds;
                    // dt keeps waves within 0.7 of a cell per step. Example: with cell 1 m and
                    // _maxDepth 0, the floor of 0.01 gives sqrt(0.0981) ≈ 0.313 and dt ≈ 2.24 s.
                    // With _maxDepth 0.5, sqrt(9.80665·0.6) ≈ 2.43 and dt ≈ 0.29 s.
                    double dt = Math.Min(0.7 * _cell / Math.Sqrt(9.80665 * Math.Max(_maxDepth * 1.2, 0.01)), seconds - elapsed);
                    if (raining)
                    {
                        // Ends a step exactly at the end of the rain, so the following step runs
                        // dry. The 1e-6 floor keeps dt positive.
                        dt = Math.Min(dt, Math.Max(durationSeconds - now, 1E-06));
                    }
                    // Example: 50 mm over 3600 s with dt 2 s adds 0.05/3600·2 ≈ 2.78e-5 m per
                    // cell.
                    double inflow = (raining && durationSeconds > 0) ? (_settings.RainMm / 1000 / durationSeconds) * dt : 0;
                    // Example: 36 mm/h with dt 2 s removes up to 0.036/3600·2 = 2e-5 m.
                    double infiltration = _settings.InfiltrationMmPerHour / 1000 / 3600 * dt;
                    RunPass(_momentum, (float)dt, (float)inflow, (float)infiltration);
                    RunPass(_scale, (float)dt, 0, 0);
                    RunPass(_continuity, (float)dt, 0, 0);
                    // Uses inflow cast to float, which is the same value the shader received.
                    rainVolume += (double)(float)inflow * _cellCount * _cellArea;
                    elapsed += dt;
                    steps++;
                    pending++;
                    // Without a budget, a readback happens every 24 steps; with one, every _batch
                    // steps.
                    if (pending >= ((!budget.HasValue) ? UnbudgetedBatch : _batch))
                    {
                        _maxDepth = ReadMaxDepth();
                        double totalMilliseconds = Stopwatch.GetElapsedTime(batchStart).TotalMilliseconds;
                        // Example: 24 steps that took 6 ms give round(24·3/6) = 12 steps for the
                        // next batch, kept between 2 and 96.
                        _batch = (int)Math.Clamp(Math.Round((pending * BatchMilliseconds) / Math.Max(totalMilliseconds, 0.05)), 2, MaxBatch);
                        pending = 0;
                        if (budget.HasValue)
                        {
                            TimeSpan value = budget.GetValueOrDefault();
                            // The budget is checked only at batch boundaries, so a call can
                            // overrun it by up to one batch.
                            if (Stopwatch.GetElapsedTime(start) > value)
                            {
                                break;
                            }
                        }
                        Thread.Yield();
                        batchStart = Stopwatch.GetTimestamp();
                    }
                }
                // This last readback must come before the copy loop below, which reads _pixels.
                // ReadTotals then overwrites _pixels.
                _maxDepth = ReadMaxDepth();
                for (int row = 0; row < _rows; row++)
                {
                    int p = row * _width * 4;
                    int index = row * _columns;
                    int column = 0;
                    while (column < _columns)
                    {
                        depth[index] = _pixels[p];
                        // Alpha holds the maximum depth the continuity pass has kept.
                        maxDepth[index] = _pixels[p + 3];
                        column++;
                        p += 4;
                        index++;
                    }
                }
                // Totals are re-read only when at least one step ran.
                if (steps > 0)
                {
                    ReadTotals();
                }
                return new RainProgress(elapsed, steps, rainVolume, _maxDepth);
            }
            catch (GpuUnavailableException ex)
            {
                // Only GpuUnavailableException is wrapped, and other exceptions propagate
                // unchanged. In every case the finally block unbinds the framebuffer and releases
                // the context.
                throw new RainAcceleratorException("A chuva por GPU falhou: " + ex.Message, ex);
            }
            finally
            {
                _gl.BindFramebuffer(gl.Framebuffer, 0);
                _context.Release();
            }
        }
    }
    /// <summary>
    /// Reads the volatile snapshot reference without the lock and without GL calls.
    /// </summary>
    public (double RainfallIn, double VolumeM3) Totals()
    {
        return _totals.Value;
    }
    /// <summary>
    /// Reads the account attachment of the current slot: red adds up infiltrated depth and green
    /// adds up escaped depth, each sum then multiplied by cell area. The snapshot stores the
    /// escaped volume first and the infiltrated volume second. Attachment 0 is selected again
    /// afterwards for the next state readback.
    /// </summary>
    private void ReadTotals()
    {
        GlApi api = _gl;
        api.BindFramebuffer(gl.Framebuffer, _framebuffers[_current]);
        api.ReadBuffer(gl.ColorAttachment1);
        api.ReadPixelsFloat(0, 0, _width, _height, _pixels);
        api.ReadBuffer(gl.ColorAttachment0);
        double infiltrated = 0;
        double escaped = 0;
        for (int row = 0; row < _rows; row++)
        {
            int p = (row * _width) * 4;
            int column = 0;
            while (column < _columns)
            {
                infiltrated += _pixels[p];
                escaped += _pixels[p + 1];
                column++;
                p += 4;
            }
        }
        _totals = new TotalsSnapshot((escaped * _cellArea, infiltrated * _cellArea));
    }
    /// <summary>
    /// Repeat calls return at once. The GL objects are deleted with the context current, a
    /// GpuUnavailableException raised during deletion is ignored, and the context is disposed in
    /// either case.
    /// </summary>
    public void Dispose()
    {
        lock (Device)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                _context.MakeCurrent();
                GlApi api = _gl;
                // Deletes both state textures, both account textures and the terrain texture.
                foreach (uint texture in _state.Concat(_acct).Append(_terrain))
                {
                    api.DeleteTexture(texture);
                }
                foreach (uint framebuffer in _framebuffers)
                {
                    api.DeleteFramebuffer(framebuffer);
                }
                api.DeleteVertexArray(_vertexArray);
                api.DeleteProgram(_momentum.Program);
                api.DeleteProgram(_scale.Program);
                api.DeleteProgram(_continuity.Program);
            }
            catch (GpuUnavailableException)
            {
            }
            _context.Dispose();
        }
    }
    /// <summary>
    /// Holds the program handle and the uniform locations that CreateProgram looks up once per
    /// program.
    /// </summary>
    private readonly record struct ShaderProgram(uint Program, int State, int Acct, int Terrain, int Step, int Grid);
    /// <summary>
    /// A class, so Advance replaces the pair as one reference and a reader never sees half of an
    /// update.
    /// </summary>
    private sealed record TotalsSnapshot((double, double) Value);
}
