using Avalonia.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Geo;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Fornecedores de estado/Aplicar das páginas da caixa Opções (as páginas vivem em
/// <see cref="MainWindow"/>; o host em <see cref="OptionsWindow"/>).
/// </summary>
public sealed class OptionsHost
{
    /// <summary>Desenho atual (título da página Desenho).</summary>
    public string? CurrentDrawing { init; get; }

    /// <summary>Aplica o estado confirmado.</summary>
    public Func<OptionsState, Task>? Apply { init; get; }

    /// <summary>Estado vigente.</summary>
    public Func<OptionsState>? Current { init; get; }

    /// <summary>Guarda de perfis (CRUD).</summary>
    public ProfileStore? Profiles { init; get; }

    /// <summary>Troca o perfil vigente (aplica de imediato, sem o botão Aplicar).</summary>
    public Func<string, Task<string?>>? SetCurrentProfile { init; get; }

    /// <summary>Abre a configuração de gráficos (invocado sob demanda pela
    /// página Gráficos). Null em hosts sem windowing.</summary>
    public Func<Task>? GraphicsConfig { init; get; }

    /// <summary>Abre a página da empresa. Null sem windowing.</summary>
    public Func<Task>? CompanyBrand { init; get; }

    /// <summary>Restaura o layout da interface ao padrão. Null em hosts sem windowing.</summary>
    public Action? RestoreInterfaceLayout { init; get; }
    /// <summary>Sessão SIGEF atual (página Geo-referenciamento) — null em
    /// hosts sem o serviço.</summary>
    public Func<string>? SigefSession { get; init; }
    /// <summary>Limpa a sessão SIGEF gravada.</summary>
    public Func<Task<string?>>? SigefSessionClear { get; init; }

    /// <summary>Status do módulo de atualizações (página Geral).</summary>
    public Func<string>? UpdateStatus { init; get; }

    /// <summary>Verificar agora a partir de Opções.</summary>
    public Func<Task<string?>>? CheckUpdates { init; get; }

    /// <summary>Status da Assistant (página Geral).</summary>
    public Func<Task<string?>>? AssistantStatus { init; get; }

    /// <summary>Reconecta o serviço da assistente.</summary>
    public Func<Task<string?>>? AssistantReconnect { init; get; }

    /// <summary>Encerra o serviço da assistente desta sessão.</summary>
    public Func<Task<string?>>? AssistantDisconnect { init; get; }
    /// <summary>Resumo da página Gráficos.</summary>
    public string? GraphicsSummary { init; get; }

    /// <summary>Associa/desassocia o tipo de desenho ao programa.</summary>
    public Func<string, string>? FileAssociation { init; get; }

    /// <summary>Abre a ajuda.</summary>
    public System.Action? Help { init; get; }

    /// <summary>Seleciona arquivo.</summary>
    public Func<string, string, Task<string?>>? PickPath { init; get; }

    /// <summary>Escolhe pasta de exportação.</summary>
    public Func<string, Task<string?>>? PickExportPath { init; get; }

    /// <summary>Seleciona arquivo local para importação.</summary>
    public Func<Task<string?>>? PickImportPath { init; get; }

    /// <summary>Preferências do banco. Devolve texto de status para o
    /// rodapé da página. Null em hosts sem windowing.</summary>
    public Func<string, Avalonia.Controls.Window, Task<string?>>? Database { init; get; }

    /// <summary>Janela de cores da interface: recebe o esquema vigente e devolve o
    /// confirmado, ou null se cancelado. Null em hosts sem windowing.</summary>
    public Func<WindowColorScheme, Task<WindowColorScheme?>>? ColorsDialog { init; get; }

    // Acesso a mapas.
    /// <summary>Últimos caracteres da chave gravada (nunca a chave).</summary>
    public System.Func<string>? MapsKeyTail { get; init; }
    /// <summary>true se existe chave do Maps gravada.</summary>
    public Func<bool>? UmbrellaMapsKeyAvailable { get; init; }
    /// <summary>Grava a chave do Maps.</summary>
    public System.Func<string, string>? SaveMapsKey { get; init; }
    /// <summary>Chamada de teste da chave.</summary>
    public System.Func<string, Task<MapsKeyTest>>? TestMapsKey { get; init; }

    /// <summary>Editor dos estilos de cartão: recebe o nome e os estilos atuais,
    /// devolve o confirmado ou null no Cancelar.</summary>
    public Func<string, IReadOnlyList<GeoCardStyle>, Window, Task<(string Current, IReadOnlyList<GeoCardStyle> Styles)?>>? CardStyles { get; init; }
    /// <summary>Editor de tabelas: recebe nome atual e
    /// modelos, devolve o confirmado ou null no Cancelar.</summary>
    public Func<string, IReadOnlyList<GeoTableModel>, Window, Task<(string Current, IReadOnlyList<GeoTableModel> Tables)?>>? TableModels { get; init; }
    /// <summary>Editor do carimbo: recebe nome atual e modelos; devolve o
    /// confirmado ou null no Cancelar.</summary>
    public Func<string, IReadOnlyList<GeoStampModel>, Window, Task<(string Current, IReadOnlyList<GeoStampModel> Stamps)?>>? StampModels { get; init; }
}
