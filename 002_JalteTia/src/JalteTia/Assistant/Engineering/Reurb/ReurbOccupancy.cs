using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Who occupies each lot, and which CPFs more than one lot claims.</summary>
public static class ReurbOccupancy
{
    /// <summary>Every lot's occupants, keyed by lot key; lots that share a key are merged.
    /// Null when the occupants of any lot cannot be read.</summary>
    public static Dictionary<string, List<ReurbOccupant>>? All(
        JalteTia.Core.Model.Document d, ReurbNucleus n)
    {
        // Ordinal comparison, so lot keys that differ only in case or culture stay separate lots.
        var result = new Dictionary<string, List<ReurbOccupant>>(StringComparer.Ordinal);
        foreach (var lot in ReurbStore.Lots(d))
        {
            var occ = ReurbStore.Occupants(n, lot.Polyline);
            if (occ is null)
            {
                // One unreadable lot voids the whole map rather than returning a partial one, so
                // callers never see some lots silently missing.
                return null;
            }
            if (result.TryGetValue(lot.Key, out var have))
            {
                // A later lot with the same key appends its occupants to the first list, which
                // came from ReurbStore.Occupants, so that list now holds both lots' occupants.
                have.AddRange(occ);
            }
            else
            {
                result[lot.Key] = occ;
            }
        }
        return result;
    }

    /// <summary>Each CPF that two or more lots claim, together with those lots. A spouse's CPF
    /// counts for its lot, and repeats within one lot are ignored. Empty when the occupants
    /// cannot be read.</summary>
    public static List<ReurbCpfRepeat> RepeatedCpf(
        JalteTia.Core.Model.Document d, ReurbNucleus n)
    {
        // lot key -> title name, so a repeated CPF can be reported against the lots' names.
        var titleOf = ReurbStore.Lots(d).GroupBy(l => l.Key)
            .ToDictionary(g => g.Key, g => g.First().Title, StringComparer.Ordinal);

        var all = All(d, n);
        if (all is null)
        {
            // Unreadable occupants yield the same empty list as "no repeats", so callers cannot
            // tell the two apart from this result.
            return new List<ReurbCpfRepeat>();
        }

        // (lot, cpf) for every CPF on every lot; the same CPF twice on one lot counts as one lot.
        var pairs = all
            .SelectMany(kv => kv.Value.SelectMany(CpfDigitsOf).Select(cpf => (lot: kv.Key, cpf)));
        return GroupRepeatedCpfs(pairs, titleOf);
    }

    /// <summary>The titulado's and, when there is one, the spouse's CPF, in that order; only
    /// those with all 11 digits.</summary>
    internal static IEnumerable<string> CpfDigitsOf(ReurbOccupant o)
    {
        // CPFs of any other length, including empty ones, are skipped rather than compared, so
        // partial entries never match each other.
        if (o.CpfDigits.Length == 11)
        {
            yield return o.CpfDigits;
        }
        var sp = o.Spouse?.CpfDigits;
        if (sp is not null && sp.Length == 11)
        {
            yield return sp;
        }
    }

    internal static List<ReurbCpfRepeat> GroupRepeatedCpfs(
        IEnumerable<(string lot, string cpf)> pairs, IReadOnlyDictionary<string, string> titleOf)
    {
        return pairs
            .GroupBy(p => p.cpf)
            .Select(g => (cpf: g.Key, lots: g.Select(p => p.lot).Distinct().ToList()))
            .Where(x => x.lots.Count > 1)
            .Select(x => new ReurbCpfRepeat(x.cpf, x.lots,
                [.. x.lots.Select(k => titleOf.GetValueOrDefault(k) ?? k)]))
            .ToList();
    }
}

/// <summary>One CPF claimed by two or more lots.</summary>
public sealed record ReurbCpfRepeat
{
    /// <param name="Lots">Keys of the claiming lots, without repeats.</param>
    /// <param name="Titles">The title name of each claiming lot, in the same order; the lot key
    /// where the lot has none.</param>
    public ReurbCpfRepeat(string Cpf, IReadOnlyList<string> Lots, IReadOnlyList<string> Titles)
    {
        this.Cpf = Cpf;
        this.Lots = Lots;
        this.Titles = Titles;
    }

    public string Cpf { get; init; }

    public IReadOnlyList<string> Lots { get; init; }

    public IReadOnlyList<string> Titles { get; init; }

    public void Deconstruct(out string Cpf, out System.Collections.Generic.IReadOnlyList<string> Lots, out System.Collections.Generic.IReadOnlyList<string> Titles)
    {
        Cpf = this.Cpf;
        Lots = this.Lots;
        Titles = this.Titles;
    }
}
