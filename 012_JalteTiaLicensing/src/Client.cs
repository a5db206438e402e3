/*
 * Enumerations for licence checks: the kinds of problem a licence can have, and the statuses a
 * licence request can end in.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace JalteTia.Licensing;

public enum LicenseProblem
{
    None,
    Formato,
    KidDesconhecido,
    Assinatura,
    Versao,
    Aplicativo,
    OutroComputador,
    Vencida,
    EmitidaNoFuturo,
    // Os mesmos problemas com os nomes que LicenseToken usa.
    App = Aplicativo,
    Maquina = OutroComputador,
    Expirada = Vencida,
    EmissaoFutura = EmitidaNoFuturo,
}

public enum LicenseStatus
{
    Ok,
    SessionInvalid,
    SessionWrongClient,
    NoPlan,
    OtherComputer,
    SwapsExhausted,
    TrialOtherComputer,
    TrialRefused,
    Unavailable,
    NoConnection,
    ServerError,
}
