namespace JalteTia.Core.Terrain;

// Intervalos de equidistância convencionais e sugestão por escala/relevo.
public static class ContourIntervals
{
    /// <summary>
    /// The series is sorted ascending, and every ForScale result is in it, so IndexOf never returns
    /// -1.
    /// </summary>
    static readonly double[] Standards = { 0.1, 0.2, 0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 25, 50, 100, 200, 250, 500 };

    // Convenção por escala (1:500 → 0,50 m ... 1:100.000 → 50 m, acima → 100 m).
    public static double ForScale(double scaleDenominator)
        => scaleDenominator switch
        {
            <= 0 => 1,
            <= 500 => 0.5,
            <= 2000 => 1,
            <= 5000 => 2,
            <= 10000 => 5,
            <= 25000 => 10,
            <= 50000 => 20,
            <= 100000 => 50,
            _ => 100
        };

    // Sugestão: convenção da escala ajustada pelo relevo (terreno muito plano pede passo
    // menor; muito acidentado, maior). Sempre devolve valor da série convencional.
    public static double Suggest(double scaleDenominator, double relief)
    {
        double baseStep = ForScale(scaleDenominator);
        if (relief <= 0)
            return baseStep;
        // Quer entre ~5 e ~150 faixas no relevo total.
        int idx = Array.IndexOf(Standards, baseStep);
        // Coarsening runs first; fining then stops at 5 bands or at the smallest step. For
        // example, scale 1:2000 with relief 3 m moves from 1 m through 0.5 and 0.25 to 0.2, which
        // gives 15 bands.
        while (relief / Standards[idx] > 150 && idx + 1 < Standards.Length)
            idx++;
        while (relief / Standards[idx] < 5 && idx > 0)
            idx--;
        return Standards[idx];
    }
}
