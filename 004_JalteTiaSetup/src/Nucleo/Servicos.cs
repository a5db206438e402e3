using System;
using System.IO;

namespace JalteTia.Setup.Nucleo;

/// <summary>Para quem se instala: todos os usuários (Arquivos de Programas) ou só este usuário.</summary>
public enum Escopo
{
    Usuario,
    Maquina,
}

/// <summary>Etapas do andamento, na ordem em que acontecem; as anteriores a Atalhos podem ser canceladas.</summary>
public enum Etapa
{
    Preparando,
    Copiando,
    Verificando,
    Atalhos,
    Concluindo,
    Removendo,
}

/// <summary>A entrada de "Aplicativos instalados" do Windows, com as escolhas da instalação.</summary>
public interface IRegistroDesinstalacao
{
    /// <summary>A instalação registrada neste escopo, ou nulo quando não há nenhuma.</summary>
    InstalacaoExistente? Ler();
    void Gravar(string pasta, string versao, long tamanhoKb, Escolhas escolhas);
    void Apagar();
}

/// <summary>Atalhos do menu Iniciar e da área de trabalho.</summary>
public interface IAtalhos
{
    void Criar(string exe, bool areaTrabalho);
    void Remover();
}

/// <summary>Associação dos arquivos .dwg e .dxf ao programa.</summary>
public interface IAssociacoes
{
    void Aplicar(string pasta, bool dwg, bool dxf);
    void Remover();
}

/// <summary>O runtime WebView2 da Microsoft, que o mapa usa.</summary>
public interface IWebView2
{
    bool Presente();

    /// <summary>Instala o WebView2 com o instalador que vem no pacote; falso quando não conseguiu.</summary>
    bool Instalar(Func<Stream> abrirZip, Log log);
}
