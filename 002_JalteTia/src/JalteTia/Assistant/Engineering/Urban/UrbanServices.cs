using System.Collections.Generic;
using System.Linq;
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>The disciplines this family delivers — each with its own minute.</summary>
public static class UrbanServices
{
    /// <summary>
    /// These keys are stored on the model and compared by exact value; renaming one cuts off data
    /// saved under the old key.
    /// </summary>
    public const string Usucapiao = "usucapiao";
    public const string Retificacao = "retificacao";
    public const string Desmembramento = "desmembramento";
    /// <summary>The default service of a new record: the REURB adjudication, the fallback the data command also takes.</summary>
    public const string Regularization = UrbanDocs.ServiceAdjudicacaoReurb;

    /// <summary>
    /// The REURB adjudication key lives in UrbanDocs, so Known accepts it along with these;
    /// Retificacao is not in the list, so Apply won't take it from the form.
    /// </summary>
    public static IReadOnlyList<ReurbOption> All => all;
    private static readonly IReadOnlyList<ReurbOption> all = new[]
    {
        new ReurbOption(UrbanDocs.ServiceAdjudicacaoReurb, Strings.SvcAdjudicacaoReurb),
        new ReurbOption(Usucapiao, Strings.SvcUsucapiao),
        new ReurbOption(Desmembramento, Strings.SvcDesmembramento),
    };

    /// <summary>The catalog's own label for <paramref name="key"/>.</summary>
    public static string Label(string key) => ReurbLists.Label(All, key ?? string.Empty);

    /// <summary>How the applicant's role reads for <paramref name="service"/>.</summary>
    public static string ApplicantRole(string service) => service == UrbanDocs.ServiceAdjudicacaoReurb ? Strings.ApplicantRoleREURB : Strings.ApplicantRoleUrban;

    /// <summary>Whether <paramref name="key"/> is a service the catalog knows.</summary>
    public static bool Known(string key) => All.Any(o => o.Key == key);
}

/// <summary>Who consents to lay the planta down, where the folder is bound: the drawing signed over there
/// (<c>planta</c>), the letters sent alongside it (<c>cartas</c>), or both.</summary>
public static class UrbanConsent
{
    /// <summary>
    /// These keys are what gets saved; the labels below are only for display.
    /// </summary>
    public const string OnPlan = "planta";
    public const string Letters = "cartas";
    public const string Both = "ambas";
    /// <summary>The default mode of a new record, the one a blank value reads as.</summary>
    public const string HandlePerPolygon = OnPlan;

    public static IReadOnlyList<ReurbOption> All => all;
    private static readonly IReadOnlyList<ReurbOption> all = new[]
    {
        new ReurbOption(OnPlan, Strings.ConsentOnPlan),
        new ReurbOption(Letters, Strings.ConsentLetters),
        new ReurbOption(Both, Strings.ConsentBoth),
    };

    /// <summary>Blank reads as the default — decisions saved before this field (or one never asked) carry none.</summary>
    public static string Label(string key) => ReurbLists.Label(All, string.IsNullOrWhiteSpace(key) ? OnPlan : key);
}

/// <summary>How one linked site file counts in the folder's documents: its id, and its consent, which reads as
/// declined until someone sets it.</summary>
public sealed class UrbanSideLink
{
    /// <summary>
    /// The JSON names are the saved format and must stay as they are, or stored links lose their
    /// ids on load.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// A link read without a consent value, or made new, counts as declined.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("anuencia")]
    public string Consent { get; set; } = UtilityForms.KeyDeclined;
}
