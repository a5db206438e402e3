using System;
using System.Linq;
using System.Collections.Generic;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Resultado de um caminhamento (poligonal) calculado e/ou ajustado em coordenadas UTM.
/// </summary>
/// <param name="Legs">Lados do caminhamento (na ordem em que foram percorridos).</param>
/// <param name="Raw">Vértices calculados (sem ajuste), já somados ao ponto inicial.</param>
/// <param name="Adjusted">Vértices ajustados (iguais a <paramref name="Raw"/> se não houve ajuste).</param>
/// <param name="ErrorE">Erro de fechamento em Leste (m).</param>
/// <param name="ErrorN">Erro de fechamento em Norte (m).</param>
/// <param name="Perimeter">Perímetro do caminhamento (m).</param>
/// <param name="AngularError">Erro angular de fechamento, quando informado.</param>
/// <param name="Adjustment">Método de ajuste aplicado.</param>
/// <param name="Suspects">Lados sob suspeita de leitura errada (ver <see cref="TraverseSuspect"/>).</param>
public sealed record TraverseResult(
    IReadOnlyList<TraverseLegResult> Legs,
    IReadOnlyList<(double E, double N)> Raw,
    IReadOnlyList<(double E, double N)> Adjusted,
    double ErrorE,
    double ErrorN,
    double Perimeter,
    double? AngularError,
    TraverseAdjustment Adjustment,
    IReadOnlyList<TraverseSuspect> Suspects)
{
    /// <summary>Erro linear absoluto de fechamento (m).</summary>
    public double LinearError => Math.Sqrt(ErrorE * ErrorE + ErrorN * ErrorN);

    /// <summary>
    /// Precisão como perímetro / erro linear.
    /// <see cref="double.PositiveInfinity"/> quando o erro é nulo.
    /// </summary>
    public double Precision => LinearError < 1e-9 ? double.PositiveInfinity : Perimeter / LinearError;

    /// <summary>Área da gleba calculada pela fórmula da área (m²), em valor absoluto (vértices ajustados; brutos sem ajuste).</summary>
    public double Area => Math.Abs(Shoelace(Adjustment == TraverseAdjustment.None ? Raw : Adjusted));

    /// <summary>Área da gleba com os vértices brutos (sem ajuste), em valor absoluto.</summary>
    public double RawArea => Math.Abs(Shoelace(Raw));

    /// <summary>Área da gleba (fórmula da área) pela lista de vértices.</summary>
    public static double Shoelace(IReadOnlyList<(double E, double N)> pts)
    {
        double s = 0;
        for (int i = 0; i < pts.Count; i++)
        {
            var (e1, n1) = pts[i];
            // The modulo joins the last vertex back to the first, so the start must not be
            // repeated in the list. An empty or one-point list gives 0.
            var (e2, n2) = pts[(i + 1) % pts.Count];
            s += e1 * n2 - e2 * n1;
        }
        // The sign depends on vertex order: positive for counter-clockwise, negative for
        // clockwise. This is why the area properties take the absolute value.
        return s / 2.0;
    }
}

/// <summary>
/// Cálculo de caminhamentos (poligonais) — sistema de projeção UTM.
/// <para>Convenções:</para>
/// <list type="bullet">
///   <item>Azimute medido a partir de NORTE no sentido horário: 0°–360°.</item>
///   <item>Ângulos internos, medidos a partir de um azimute inicial, no sentido informado (normalmente horário).</item>
/// </list>
/// </summary>
public static class Traverse
{
    /// <summary>
    /// Deriva a sequência de azimutes a partir dos ângulos internos medidos
    /// entre dois lados consecutivos, partindo de um azimute inicial.
    /// </summary>
    /// <param name="firstAzimuth">Azimute de referência (a partir de Norte, sentido horário).</param>
    /// <param name="interiorAngles">Ângulos horizontais internos, na ordem do caminhamento.</param>
    /// <param name="clockwise">Se os ângulos internos são medidos no sentido horário (padrão).</param>
    /// <param name="distributeAngular">Distribui o erro angular (soma dos ângulos − (n−2)·180) entre os ângulos.</param>
    public static (List<double> Azimuths, double AngularErrorSeconds) AzimuthsFromInteriorAngles(
        double firstAzimuth, IReadOnlyList<double> interiorAngles, bool clockwise, bool distributeAngular)
    {
        int n = interiorAngles.Count;
        if (n < 3) throw new ArgumentException("Necessário ao menos 3 ângulos internos.");

        // The error is in degrees, despite the name of the returned field. For example, 4 angles
        // summing to 360.0125 give 0.0125°, and with distribution each angle is corrected by
        // −0.003125°.
        double angularError = interiorAngles.Sum() - (n - 2) * 180.0;   // erro de fechamento angular em graus
        double correction = distributeAngular ? -angularError / n : 0.0; // por ângulo interno
        var azimuths = new List<double> { SurveyAngles.Azimuth(firstAzimuth) };
        // The loop starts at 1, so interiorAngles[0] only enters the closure sum and never turns
        // an azimuth. The first azimuth is firstAzimuth itself.
        for (int i = 1; i < n; i++)
        {
            double adj = interiorAngles[i] + correction;
            // For example, with the previous azimuth 90° and a clockwise angle of 90°, the next
            // azimuth is 90 + 180 − 90 = 180°.
            double next = clockwise
                ? azimuths[i - 1] + 180.0 - adj      // sentido horário: vem girando à direita
                : azimuths[i - 1] + adj - 180.0;     // sentido anti-horário
            azimuths.Add(SurveyAngles.Azimuth(next));
        }
        return (azimuths, angularError);
    }

    /// <summary>
    /// Calcula E/N de cada vértice a partir de <paramref name="startE"/>/<paramref name="startN"/>,
    /// encerra o fechamento vetorial e aplica o ajuste escolhido.
    /// <para>Sem <paramref name="closeAt"/>, o caminhamento fecha no ponto inicial e o último vértice
    /// (retorno ao início) não é repetido na lista; com ele, fecha no ponto conhecido e todos os vértices são listados.</para>
    /// </summary>
    public static TraverseResult Compute(double startE, double startN,
        IReadOnlyList<TraverseLeg> legs, TraverseAdjustment adjustment,
        double? angularError = null, (double E, double N)? closeAt = null)
    {
        if (legs.Count < 2) throw new ArgumentException("Necessário ao menos 2 lados (3 vértices).");
        // NaN is rejected explicitly because NaN <= 0 is false.
        if (legs.Any(l => l.Distance <= 0 || double.IsNaN(l.Distance))) throw new ArgumentException("Todos os lados devem ter distância > 0.");

        // Δ cartesianos por lado: ΔE = D·sen(w), ΔN = D·cos(w) — azimutes a partir de Norte
        var deltas = legs.Select(l =>
        {
            // Azimuths are in degrees and are converted to radians for Sin and Cos.
            double a = l.Azimuth * Math.PI / 180.0;
            return (DeltaE: l.Distance * Math.Sin(a), DeltaN: l.Distance * Math.Cos(a));
        }).ToList();

        // Fechamento do caminhamento
        (double E, double N) target = closeAt ?? (startE, startN);
        // The error is where the summed legs end minus where they should end. For a closed loop
        // whose deltas sum to (0.03, −0.04), it is 0.03 E and −0.04 N, a linear error of 0.05 m.
        double errorE = startE + deltas.Sum(d => d.DeltaE) - target.E;
        double errorN = startN + deltas.Sum(d => d.DeltaN) - target.N;
        double perimeter = legs.Sum(l => l.Distance);

        // Correções por lado (pesos): bowditch = proporcional à distância; transit = proporcional ao |Δ| do eixo
        double sumDeltaE = deltas.Sum(d => Math.Abs(d.DeltaE));
        double sumDeltaN = deltas.Sum(d => Math.Abs(d.DeltaN));

        var legResults = new List<TraverseLegResult>();
        for (int i = 0; i < legs.Count; i++)
        {
            (double E, double N) corr = adjustment switch
            {
                TraverseAdjustment.Bowditch => (-errorE * legs[i].Distance / perimeter, -errorN * legs[i].Distance / perimeter),
                TraverseAdjustment.Transit => (
                    sumDeltaE > 0 ? -errorE * Math.Abs(deltas[i].DeltaE) / sumDeltaE : 0.0,
                    sumDeltaN > 0 ? -errorN * Math.Abs(deltas[i].DeltaN) / sumDeltaN : 0.0),
                _ => (0.0, 0.0),
            };
            legResults.Add(new TraverseLegResult(
                i, legs[i].Azimuth, legs[i].Distance,
                deltas[i].DeltaE, deltas[i].DeltaN,
                corr.E, corr.N));
        }

        // Vértices: bruto = soma das Δ; ajustado = soma das Δ corrigidas
        var raw = new List<(double E, double N)> { (startE, startN) };
        var adjusted = new List<(double E, double N)> { (startE, startN) };
        double rE = startE, rN = startN, aE = startE, aN = startN;
        // Without closeAt, the last leg returns to the start, so its end vertex is left out.
        // Shoelace wraps back to the first vertex on its own, so the area is unaffected.
        int limit = closeAt.HasValue ? legResults.Count : legResults.Count - 1;
        for (int i = 0; i < limit; i++)
        {
            rE += legResults[i].DeltaE;
            rN += legResults[i].DeltaN;
            aE += legResults[i].AdjustedE;
            aN += legResults[i].AdjustedN;
            raw.Add((rE, rN));
            adjusted.Add((aE, aN));
        }

        return new TraverseResult(legResults, raw, adjusted, errorE, errorN, perimeter, angularError, adjustment,
            DetectSuspects(legs, deltas, errorE, errorN));
    }

    private static List<TraverseSuspect> DetectSuspects(
        IReadOnlyList<TraverseLeg> legs, List<(double DeltaE, double DeltaN)> deltas, double errorE, double errorN)
    {
        double errorMag = Math.Sqrt(errorE * errorE + errorN * errorN);
        var list = new List<TraverseSuspect>();
        // Below 1e-6 m of closure there is nothing to attribute to any leg.
        if (errorMag < 1e-6) return list; // caminhamento fechado

        for (int i = 0; i < legs.Count; i++)
        {
            var (dE, dN) = deltas[i];
            double dist = legs[i].Distance;
            // The distance is always greater than 0 here, because Compute rejected the legs
            // otherwise.
            double uE = dE / dist, uN = dN / dist; // unidade na direção do lado

            // 1) Distância: compara a projeção do resíduo na direção do lado com a distância.
            double projected = errorE * uE + errorN * uN;
            // This is the 2D cross product of the residual with the unit vector. It gives the
            // residual component across the leg.
            double uncertainty = Math.Abs(errorE * uN - errorN * uE); // |componente perpendicular do resíduo|
            // The distance is flagged when the residual projected on the leg is shorter than the
            // leg itself.
            if (dist - projected > 0.0) // projeção do resíduo menor que o lado
                list.Add(new TraverseSuspect(i, "DistanceExceedsResidual", dist, dist - projected, uncertainty));

            // 2) Azimute: o lado descontado do resíduo aponta para outra direção que a digitada
            //    (|diferença angular| > 1"); o resíduo é a diferença entre o comprimento corrigido e a distância
            double diffE = dE - errorE;
            double diffN = dN - errorN;
            double corrected = Math.Sqrt(diffE * diffE + diffN * diffN);
            double lengthDiff = Math.Abs(corrected - dist);
            // Atan2 takes E first and N second, so the angle is measured from North, clockwise,
            // matching the azimuth convention.
            double observedAz = SurveyAngles.Azimuth(Math.Atan2(diffE, diffN) * 180.0 / Math.PI);
            // The 1.0 / 3600.0 threshold is one arc second expressed in degrees.
            if (Math.Abs(AngleDiff(observedAz, legs[i].Azimuth)) > 1.0 / 3600.0) // maior que 1 segundo de arco
                list.Add(new TraverseSuspect(i, "AzimuthOutsideTolerance", legs[i].Azimuth, observedAz, lengthDiff));
        }

        // Mantém os lados cujo resíduo fica dentro da tolerância (2 cm ou 10% do erro); os 5 menores resíduos
        double minResidual = Math.Max(0.02, errorMag * 0.10);
        return list
            .Where(s => s.Residual <= minResidual)
            .OrderBy(s => s.Residual)
            .Take(5)
            .ToList();
    }

    /// <summary>Diferença de azimute assinada no intervalo (−180, 180].</summary>
    public static double AngleDiff(double a, double b) => (a - b + 540.0) % 360.0 - 180.0;
}

/// <summary>
/// Opções da renumeração de vértices SIGEF.
/// </summary>
public sealed record VertexRenumberOptions
{
    /// <summary>Vértice-base: credencial + separador + sequência ⇒ <c>cre-V0001</c>, <c>cre-P0001</c>, <c>cre-M0001</c>, <c>cre-MC0001</c>.</summary>
    public string Credential { get; init; } = string.Empty;
    /// <summary>Separador; padrão = separador do modelo SIGEF padrão (<c>Vertex.SepField</c>).</summary>
    public string Separator { get; init; } = JalteTia.Geo.Sigef.SigefModel.Default.Vertex.SepField;
    /// <summary>Dígitos da sequência: Ex. 1 → <c>cre-V1</c> / 4 → <c>cre-V0001</c>.</summary>
    public int Digits { get; init; } = 4;
    /// <summary>Sequência inicial por tipo; só vale com <see cref="ContinueFromMax"/> desligado.</summary>
    public IReadOnlyDictionary<SigefVertexType, int> Start { get; init; } = SigefCatalog.PresetStarts;
    /// <summary>Retoma após o MAIOR número existente do MESMO tipo + 1 (evita colidir nomes).</summary>
    public bool ContinueFromMax { get; init; }
    /// <summary>Renumerar só a gleba ativa.</summary>
    public bool ActiveGlebaOnly { get; init; }
}
