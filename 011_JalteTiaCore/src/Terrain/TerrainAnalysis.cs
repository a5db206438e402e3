namespace JalteTia.Core.Terrain;

/// Análise cromática opcional da malha: cada classe carrega uma cor
/// (mapa de solos, elevação, sombreamento...).
public sealed record TerrainAnalysis
{
    /// Modo de análise.
    public TerrainAnalysisKind Kind { get; init; }

    /// Classes da análise (valor mínimo, máximo exclusivo, rótulo).
    /// Vazio = classes automáticas de elevação para mapeamento de elevação.
    public IReadOnlyList<RegionClass> Classes { get; init; } = [];

    /// Cor por classe, na mesma ordem de <see cref="Classes"/> (vazio = paleta
    /// qualitativa). Para shaded relief, vazio = hipsométrica contínua.
    public IReadOnlyList<string> Colors { get; init; } = [];

    /// Declividade em graus (true) ou porcentagem (false).
    public bool Degrees { get; init; }

    /// Legenda das classes na página de representação.
    public bool Legend { get; init; } = true;

    /// Setas de declividade em toda a malha.
    public bool Arrows { get; init; }

    /// Espaçamento da grade de setas (mm no papel).
    public double ArrowSpacingMm { get; init; } = 10.0;

    /// Paleta qualitativa EMBRAPA/SiBCS (alfabética: Argissolo..Planossolo).
    public static IReadOnlyList<RegionClass> EmbrapaClasses { get; } =
    [
        new RegionClass(0, 0.03, "Argissolo"),
        new RegionClass(0.03, 0.08, "Cambissolo"),
        new RegionClass(0.08, 0.20, "Gleissolo"),
        new RegionClass(0.20, 0.45, "Latossolo"),
        new RegionClass(0.45, 0.75, "Neossolo"),
        new RegionClass(0.75, double.PositiveInfinity, "Planossolo"),
    ];

    /// <summary>
    /// The order must match EmbrapaClasses, since colours pair with classes by index.
    /// </summary>
    public static IReadOnlyList<string> EmbrapaColors { get; } =
    [
        "#beac09", // Argissolo — ocre
        "#a44000", // Cambissolo — terracota
        "#00a9e6", // Gleissolo — azul
        "#a38400", // Latossolo — ocre escuro
        "#e60000", // Neossolo — vermelho
        "#004de6", // Planossolo — azul profundo
    ];

    /// Classes automáticas de elevação (passo "bonito" ≈ (máx-mín) / count).
    public static IReadOnlyList<RegionClass> ElevationClasses(double min, double max, int count = 8)
    {
        // The count is held between 2 and 15, matching the 15-class cap in the loop below.
        count = Math.Clamp(count, 2, 15);
        double[] steps = [0.1, 0.2, 0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000];
        double desired = (max - min) / count;
        // Picks the smallest round step that covers the desired width. For min 0, max 100 and
        // count 8, the desired width is 12.5, so the step is 20 and five classes result (0–20 …
        // 80–100). Above 1000 the raw unrounded width is used.
        double step = steps.FirstOrDefault(s => s >= desired, desired);
        // Snapping the start down to a multiple of the step makes the band edges round numbers.
        // The first band may therefore begin below min.
        double start = Math.Floor(min / step) * step;
        List<RegionClass> classes = [];
        // The small tolerance stops floating-point drift in lo from adding an empty band at the
        // top. The count check caps the result at 15 classes.
        for (double lo = start; lo < max - 0.000000001 && classes.Count < 15; lo += step)
        {
            double hi = lo + step;
            classes.Add(new RegionClass(
                lo,
                hi,
                $"{lo.ToString(System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}–{hi.ToString(System.Globalization.CultureInfo.GetCultureInfo("pt-BR"))}"));
        }
        return classes;
    }

    /// Hipsométrica contínua (verde→amarelo→marrom→bege; Brewer RdYlGn invertida).
    public static IReadOnlyList<string> HypsometricColors(int count)
    {
        (double T, int R, int G, int B)[] stops =
        [
            (0.00, 26, 150, 65),
            (0.35, 166, 217, 106),
            (0.55, 255, 255, 191),
            (0.80, 166, 97, 26),
            (1.00, 242, 242, 242),
        ];
        List<string> colors = [];
        for (int i = 0; i < count; i++)
        {
            // A single colour takes the first stop, which avoids dividing by zero. A count of zero
            // or less yields an empty list.
            double t = count == 1 ? 0d : (double)i / (count - 1);
            // Clamped so that j + 1 always exists: at t = 1 all five stops pass and j is capped at
            // 3. With count 5, t = 0.5 gives j = 1 and u = 0.75.
            int j = Math.Min(stops.Length - 2, stops.TakeWhile(s => s.T <= t).Count() - 1);
            j = Math.Max(0, j);
            (double t0, int r0, int g0, int b0) = stops[j];
            var (t1, r1, g1, b1) = stops[j + 1];
            // u is the fraction of the way between the two bracketing stops, from 0 to 1.
            double u = (t - t0) / (t1 - t0);
            colors.Add($"#{(int)Math.Round(r0 + ((r1 - r0) * u)):X2}{(int)Math.Round(g0 + ((g1 - g0) * u)):X2}{(int)Math.Round(b0 + ((b1 - b0) * u)):X2}");
        }

        return colors;
    }
}
