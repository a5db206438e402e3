using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace JalteTia.Licensing.Atualizacao;

/// <summary>
/// Resultado da verificação. <see cref="SituacaoAtualizacao.Indisponivel"/> não é erro grave: a busca é
/// silenciosa e, se não deu certo, somem-se os avisos até a próxima tentativa.
/// </summary>
public sealed record VerificacaoAtualizacao(
    SituacaoAtualizacao Situacao, VersaoDisponivel? Disponivel = null, string? Motivo = null);

/// <summary>
/// O setup já <b>conferido</b> e guardado. A trava no arquivo, aberta desde a conferência em
/// diante, impede que outra coisa o troque, então a versão lida é a que sobe. O consumidor aplica
/// e, terminado, libera o disco com <see cref="Dispose"/>.
/// </summary>
public sealed class SetupConferido : IDisposable
{
    /// <summary>
    /// The lock is held for this object's whole lifetime and released only by Dispose. The
    /// null-conditional call there lets Dispose run on an instance built with a null stream, and
    /// calling it more than once does no harm.
    /// </summary>
    private FileStream? _trava;

    /// <summary>Caminho do setup guardado.</summary>
    public string Caminho { get; }

    /// <summary>A versão do setup, conferida na hora (Detalhe.Version).</summary>
    public string Versao { get; }

    /// <summary>Abre o setup guardado e conferido, com a trava de que ninguém o troque.</summary>
    public SetupConferido(string caminho, string versao, FileStream trava)
    {
        // This instance takes ownership of the stream. The caller must not close it while the
        // setup may still run, because closing it ends the protection against the installer being
        // swapped.
        _trava = trava;
        // The path is stored as passed and is not checked against the stream, so it must name the
        // file the lock was opened on.
        Caminho = caminho;
        // This is the version read during verification, so it matches the locked file only while
        // the lock stays open.
        Versao = versao;
    }

    /// <summary>Libera o disco.</summary>
    public void Dispose() => _trava?.Dispose();
}

/// <summary>A verificação de assinatura de uma instalação buscada não passou.</summary>
public sealed class AtualizacaoRecusadaException : Exception
{
    /// <summary>Recusa sem detalhe, para testes e casos que não pedem mais do que isso.</summary>
    public AtualizacaoRecusadaException() { }

    /// <summary>Recusa com o motivo.</summary>
    public AtualizacaoRecusadaException(string message) : base(message) { }

    /// <summary>Recusa com o motivo e o que causou.</summary>
    public AtualizacaoRecusadaException(string message, Exception innerException)
        : base(message, innerException) { }
}

/// <summary>
/// Como executar o setup: a pasta de instalação, se a instalação é por usuário e se, ao sair de
/// instalação silenciosa, reabre o aplicativo.
/// </summary>
public sealed record ExecucaoSetup(string Pasta, bool PorUsuario, bool Reabrir)
{
    /// <summary>
    /// Os argumentos do Setup: <c>/VERYSILENT</c>, a pasta em <c>/DIR</c>, o escopo e, no escopo
    /// de usuário, <c>PrivilegesRequired=lowest</c>, para que o Setup não trate a instalação por
    /// usuário como máquina, nem troque a chave de desinstalação antiga de HKLM por uma nova de
    /// HKCU. E o reabrir.
    /// </summary>
    public string Argumentos() =>
        "/VERYSILENT " + (Reabrir ? "/Reabrir " : "") + "/DIR=\"" + Pasta.TrimEnd('\\') + "\" "
        + (PorUsuario ? "/PrivilegesRequired=lowest" : "");
}
