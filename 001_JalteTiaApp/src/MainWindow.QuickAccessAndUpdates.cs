/*
 * Builds the main window's quick-access pieces: undo and redo buttons, their history menus and the
 * checklist that shows or hides toolbar items. It also runs the command-line title search, opens
 * manual windows and starts the background update service. Search state lives in _searchResults
 * and _searchSelection: Suggest fills them, SeedSuggestions draws them, and SearchKey and
 * RunSuggestion read them. Every help path shares LastManualWindow and closes the previous window
 * before showing a new one. ActivateUpdates arms _updateService once, hooks UpdateTrava to its
 * Changed event and runs it until the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Win32;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Licensing;
using JalteTia.Licensing.Atualizacao;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Builds the undo button when aco is true and the redo button otherwise. Clicking it sends "u"
    /// or the redo command through RunCommand.
    /// </summary>
    Button Bar(bool aco)
    {
        var botao = new Button
        {
            Name = aco ? "QaUndo" : "QaRedo",
            Classes = { cpk.iqh.PC(), cpk.iqh.BUT() },
            Content = new Icon { Kind = cpk.iqh.aLe(), Width = 10, Height = 10 },
            [ToolTip.TipProperty] = aco ? cpk.iqh.BUU() : cpk.iqh.BUt(),
        };
        botao.Click += (_, _) => this.RunCommand(aco ? "u" : cpk.iqh.aXs());
        return botao;
    }

    /// <summary>
    /// Lists at most 20 entries from the undo or redo history. Entry i runs the multi-step command
    /// with count i+1, so the third entry passes 3.
    /// </summary>
    internal ContextMenu UndoHistoryMenu(bool aco)
    {
        var menu = new ContextMenu { Name = aco ? cpk.iqh.BUV() : cpk.iqh.BUu() };
        // A missing document or undo stack gives an empty list, which leads to the disabled
        // placeholder below.
        IReadOnlyList<string> nomes = _document?.Undo is { } desfazer ? aco ? desfazer.UndoNames : desfazer.RedoNames : [];
        string prefixo = aco ? cpk.iqh.BUW() : cpk.iqh.BUv();
        for (int i = 0; i < Math.Min(nomes.Count, 20); i++)
        {
            // Copied per iteration because the lambda would otherwise capture the shared loop
            // variable and see its final value on every click.
            int ate = i + 1;
            var item = new MenuItem
            {
                Name = prefixo + i, Header = nomes[i],
                [ToolTip.TipProperty] = (aco ? cpk.iqh.BUx() : cpk.iqh.BUw()) + ate + cpk.iqh.BUX(),
            };
            item.Click += (_, _) => this.RunCommand((aco ? cpk.iqh.BVg() : "mredo ") + ate);
            menu.Items.Add(item);
        }
        // With no history, a single disabled item keeps the menu from opening empty.
        if (menu.Items.Count == 0)
            menu.Items.Add(new MenuItem { Header = aco ? cpk.iqh.BUy() : cpk.iqh.BUY(), IsEnabled = false });
        return menu;
    }

    void OpenQuickAccessMenu(object? sender, RoutedEventArgs e) => QuickAccessMenu().Open(quickAccessCustomizeButton);

    /// <summary>
    /// Starts with a disabled header item, then adds one checkbox per quick-access item. A box is
    /// checked unless its key is in QuickAccessHidden, compared without regard to case.
    /// </summary>
    internal ContextMenu QuickAccessMenu()
    {
        var menu = new ContextMenu { Name = cpk.iqh.BUZ() };
        menu.Items.Add(new MenuItem { Header = cpk.iqh.BUz(), IsEnabled = false });
        var ocultos = new System.Collections.Generic.HashSet<string>(_options.QuickAccessHidden, StringComparer.OrdinalIgnoreCase);
        foreach (QuickAccessItem item in QuickAccessItems)
        {
            string chave = item.Key;
            var linha = new MenuItem { Name = cpk.iqh.BuA() + item.Key, Header = item.Label, ToggleType = MenuItemToggleType.CheckBox, IsChecked = !ocultos.Contains(chave) };
            // The item's IsChecked is read when the click happens, not when the menu is built.
            linha.Click += (_, _) => SetQuickAccessVisible(chave, linha.IsChecked);
            menu.Items.Add(linha);
        }
        return menu;
    }

    internal void SetQuickAccessVisible(string chave, bool visivel)
    {
        // Every case-insensitive match is removed first, so hiding twice still leaves one entry
        // and showing removes all of them.
        _options.QuickAccessHidden.RemoveAll(ident => string.Equals(ident, chave, StringComparison.OrdinalIgnoreCase));
        if (!visivel) _options.QuickAccessHidden.Add(chave);
        // The bar is rebuilt after the options change so it reflects the new hidden list.
        UpdateLayout(); RebuildQuickAccessBar();
    }

    internal IReadOnlyList<SearchResult> SearchResults => _searchResults;

    //  a barra de busca da linha de comando
    void Suggest()
    {
        // A null text is searched as an empty string.
        string texto = fzs.Text ?? "";
        _searchResults = TitleSearch.Search(texto, Commands.All, Variables.All, TitleSearch.ManualTopics);
        // The first result is preselected; -1 marks no selection so Enter is ignored.
        _searchSelection = _searchResults.Count > 0 ? 0 : -1;
        SeedSuggestions();
        // The popup opens only when the text has non-blank characters and the box still has focus.
        fzT.IsOpen = texto.Trim().Length > 0 && fzs.IsFocused;
    }

    /// <summary>
    /// Rebuilds the whole suggestion panel on each call, including every arrow-key move. A group
    /// header is added whenever Kind differs from the previous result, so results of one kind must
    /// be adjacent or headers repeat.
    /// </summary>
    void SeedSuggestions()
    {
        fzt.Children.Clear();
        if (_searchResults.Count == 0)
        {
            fzt.Children.Add(new TextBlock { Name = "SuggestEmpty", Classes = { "suggest-empty" }, Text = "Nothing found." });
            return;
        }
        SearchResultKind? grupo = null;
        for (int i = 0; i < _searchResults.Count; i++)
        {
            SearchResult resultado = _searchResults[i];
            if (resultado.Kind != grupo)
            {
                grupo = resultado.Kind;
                fzt.Children.Add(new TextBlock
                {
                    Classes = { cpk.iqh.BuC() },
                    Text = resultado.Kind switch
                    {
                        SearchResultKind.Command => "Commands",
                        SearchResultKind.Variable => cpk.iqh.BAY(),
                        _ => cpk.iqh.BuD(),
                    },
                });
            }
            int indice = i;
            var linha = new Button { Name = "Suggest" + indice, Classes = { cpk.iqh.BDa() } };
            linha.Content = new StackPanel
            {
                Children =
                {
                    (Control)new TextBlock { Classes = { "suggest-text" }, Text = resultado.Title },
                    new TextBlock { Classes = { "suggest-detail" }, Text = resultado.Detail, TextTrimming = TextTrimming.CharacterEllipsis },
                },
            };
            // Only the row at _searchSelection gets the highlight class.
            linha.Classes.Set(cpk.iqh.aEs(), i == _searchSelection);
            linha.Click += (_, _) => RunSuggestion(resultado);
            fzt.Children.Add(linha);
        }
    }

    void SearchKey(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down or Key.Up when _searchResults.Count > 0:
                // Adding Count-1 modulo Count steps back by one with wrap-around. With 5 results,
                // Up from 0 gives (0+4)%5 = 4, and Down from 4 gives 5%5 = 0. The guard keeps
                // Count from being zero.
                _searchSelection = (_searchSelection + (e.Key == Key.Down ? 1 : _searchResults.Count - 1)) % _searchResults.Count;
                SeedSuggestions();
                e.Handled = true;
                break;
            // Enter with no selection (-1) is left unhandled.
            case Key.Enter when _searchSelection >= 0:
                RunSuggestion(_searchResults[_searchSelection]);
                e.Handled = true;
                break;
            case Key.Escape:
                fzs.Text = "";
                fzT.IsOpen = false;
                GBO.Focus();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Closes and clears the search box, then dispatches by kind. Commands run by key, variables go
    /// to the command processor, and anything else opens a manual subsection.
    /// </summary>
    internal void RunSuggestion(SearchResult resultado)
    {
        fzT.IsOpen = false;
        fzs.Text = "";
        switch (resultado.Kind)
        {
            case SearchResultKind.Command:
                this.RunCommand(cpk.iqh.Hq() + resultado.Key);
                break;
            case SearchResultKind.Variable:
                //  variavel de sistema: envia o nome a linha de comando
                if (_processor.IsCommandActive) _processor.Cancel();
                _processor.Submit(resultado.Key);
                GBO.Focus();
                break;
            default:
                OpenWindowsHelp(resultado.Key);
                break;
        }
    }

    //  abre o manual no topico do comando; sem comando, na pagina geral
    internal void OpenCommandHelp(string palavraChave)
    {
        // An empty or unresolved keyword opens the general manual page.
        if (string.IsNullOrEmpty(palavraChave) || !Commands.TryResolve(palavraChave, out CadCommand comando))
        {
            OpenWindowsHelp(null);
            return;
        }
        OpenWindowsHelp(TitleSearch.ManualTopicFor(TitleSearch.ManualTopics, comando.Name, comando.LocalName));
    }

    //  abre o manual no topico pedido; sem topico correspondente, na ajuda do comando da janela
    internal void OpenCommandOrGeneralHelp(UmbrellaWindow janela, string comando)
    {
        // Falls back to the window's HelpCommand only when no manual topic matches and the window
        // has one. Otherwise the manual opens on the given name even if nothing matches.
        if (!TitleSearch.ManualTopics.Any(topico => TitleSearch.ManualTopicMatches(topico, comando)) &&
            janela.HelpCommand is { } ajuda) OpenCommandHelp(janela, ajuda);
        else { LastManualWindow?.Close(); LastManualWindow = new ManualTopicWindow(TitleSearch.ManualTopics, comando); LastManualWindow.Show(janela); }
    }

    //  abre ajuda especifica do comando, ou ajuda geral se nao houver topico
    internal void OpenCommandHelp(UmbrellaWindow janela, string comandoOuPalavraChave)
    {
        // An unresolved name yields a null topic, which opens the general page.
        string? assunto = Commands.TryResolve(comandoOuPalavraChave, out CadCommand comando)
            ? TitleSearch.ManualTopicFor(TitleSearch.ManualTopics, comando.Name, comando.LocalName) : null;
        LastManualWindow?.Close();
        LastManualWindow = new ManualTopicWindow(TitleSearch.ManualTopics, assunto);
        LastManualWindow.Show(janela);
    }

    //  abre o manual de ajuda na subsecao procurada, ou na pagina geral
    void OpenWindowsHelp(string? subsecao)
    {
        // The main window is the owner here, whereas the overloads above use the calling window.
        LastManualWindow?.Close();
        LastManualWindow = new ManualTopicWindow(TitleSearch.ManualTopics, subsecao);
        LastManualWindow.Show(this);
    }

    //  o servico de atualizacoes, quando ativo
    internal ServicoAtualizacao? Updates => _updateService;

    /// <summary>
    /// Only an exact match with the configured value selects Manual; any other value, including
    /// empty, means automatic.
    /// </summary>
    private ModoAtualizacao UpdateMode =>
        _options.UpdateMode == cpk.iqh.BuF() ? ModoAtualizacao.Manual : ModoAtualizacao.Automatico;

    //  se o assistente ou o desenho ao vivo estao trabalhando
    bool AssistantWorking => _assistantChat?.IsBusy == true || _liveDrawing?.IsWorking == true;

    //  ativa as atualizacoes; fonte/pasta/instalacao so em teste
    internal void ActivateUpdates(IFonteAtualizacao? fonte = null, string? pasta = null, (string Versao, bool Admin)? installed = default)
    {
        // No injected source means a real run: the source is built from configuration and the
        // installation is read from the registry.
        bool auto = fonte is null;
        fonte ??= VeiculoAtualizacao();
        // A second call, or a call with no source, returns here, so only one service is ever armed
        // and _pendingUpdate keeps its first value.
        if (fonte is null || _updateService is not null) return;    // sem fonte ou ja ativas
        // Holds the registry result on a real run and the injected value in tests.
        _pendingUpdate = auto ? InstalledVersion() : installed;     // instalacao real; nos testes, a informada
        _updateService = new ServicoAtualizacao(fonte,
            Path.Combine(pasta ?? ConfiguracaoAtualizacao.PastaPadrao, cpk.iqh.Buf()),
            () => UpdateMode, null, AppLog.Warn);
        _updateService.Changed += UpdateTrava;
        string instalacao = _pendingUpdate is { } inst
            ? $"{cpk.iqh.BuI()}{(inst.Item2 ? cpk.iqh.BuJ() : cpk.iqh.Bui())}{cpk.iqh.Mv()}{inst.Item1}{cpk.iqh.eR()}"
            : cpk.iqh.Buh();
        AppLog.Info($"{cpk.iqh.BuG()}{fonte.Canal}{cpk.iqh.Bug()}{fonte.VersaoAtual}{cpk.iqh.BuH()}{UpdateMode}{cpk.iqh.Bj()}" + instalacao);
        if (_updateService.Atualizado is { } aplicada) AppLog.Info(cpk.iqh.Buj() + aplicada.Item1 + cpk.iqh.eR());
        // Cancelled from Closed so the update loop stops with the window.
        var cancelamento = new CancellationTokenSource();
        Closed += (_, _) => cancelamento.Cancel();
        BackgroundWork.Run("Update", () => _updateService.RunAsync(cancelamento.Token));
        AtualizarBarra();
    }

    //  o veiculo das atualizacoes desta build, conforme a configuracao
    static IFonteAtualizacao? VeiculoAtualizacao()
    {
        // The updater gets a user agent built from the app version, the trusted keys, the default
        // folder, an install check and a logger for errors.
        string base_ = ConfiguracaoAtualizacao.Base, canal = ConfiguracaoAtualizacao.Canal;
        //  o Atualizador confere a instalacao por um Func
        return new Atualizador(Atualizador.ClientePadrao("JalteTia-Updater/" + LicenseTexts.Version),
            base_, canal, LicenseTexts.Version, ChavesAtualizacao.Confiaveis, ConfiguracaoAtualizacao.PastaPadrao, InstallIntegrity.CheckSetup, message => AppLog.Error(message), ConfiguracaoAtualizacao.PermitirLocal);
    }

    //  a pasta desta instalacao e a origem do registro; null fora do Windows
    internal static (string Versao, bool Admin)? InstalledVersion(string? baseDir = null)
    {
        // Returns null off Windows before touching the registry.
        if (!OperatingSystem.IsWindows()) return null;
        // Trailing backslashes are trimmed so "C:\App\" and "C:\App" compare equal.
        string pasta = Path.GetFullPath(baseDir ?? AppContext.BaseDirectory).TrimEnd('\\');
        // CurrentUser is tried before LocalMachine, and the flag paired with the hive is returned.
        // The try is the loop body, so an access error on one hive still lets the next one be
        // checked.
        foreach ((RegistryHive hive, bool admin) in new[] { (RegistryHive.CurrentUser, true), (RegistryHive.LocalMachine, false) })
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            foreach (string caminho in new[] { cpk.iqh.BuL(), cpk.iqh.Bul() })
            {
                using var chave = root.OpenSubKey(caminho);
                // The match returns the normalized folder together with the hive's flag.
                if (chave?.GetValue("InstallLocation") is string local && local.Length > 0 &&
                    string.Equals(Path.GetFullPath(local).TrimEnd('\\'), pasta, StringComparison.OrdinalIgnoreCase))
                    return (pasta, admin);
            }
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        return null;
    }

    /// <summary>
    /// Publishes the minimum required version while an update is mandatory, or null otherwise. An
    /// unchanged value returns early, so the license cache is cleared and a log line is written
    /// only on a change.
    /// </summary>
    static void Atualizacao(ServicoAtualizacao updates)
    {
        // A mandatory update is assumed to have Disponivel set.
        string? minima = updates.Obrigatoria ? updates.Disponivel!.VersaoMinima : null;
        if (LicenseGate.RequiredUpdate == minima) return;
        LicenseGate.RequiredUpdate = minima; LicenseGate.Forget();
        // While a minimum is set, the processor gate returns it for every command.
        CommandProcessor.Gate = minima is null ? null : _ => minima;
        AppLog.Warn(minima is null ? "Atualizacao: nenhuma atualizacao obrigatoria." : $"Atualizacao: alteracoes bloqueadas ate instalar a {minima}.");
    }

    /// <summary>
    /// Upper-cases the name so the test ignores case. Any name containing LICEN or starting with
    /// ATUAL matches, so "atualizar" becomes "ATUALIZAR" and returns true; a fixed set of exact
    /// names matches as well.
    /// </summary>
    internal static bool LockedDuringRequiredUpdate(string comando)
    {
        string nome = comando.ToUpperInvariant();
        return nome.Contains("LICEN", StringComparison.Ordinal) || nome.StartsWith("ATUAL", StringComparison.Ordinal) ||
               nome == cpk.iqh.aXS() || nome == cpk.iqh.aTo() ||
               nome == cpk.iqh.BVa() || nome == cpk.iqh.aTU() || nome == cpk.iqh.aXs() || nome == cpk.iqh.BVA() || nome == cpk.iqh.aTO() ||
               nome == cpk.iqh.BVb() || nome == cpk.iqh.awn() || nome == cpk.iqh.IE() || nome == cpk.iqh.BVB() || nome == cpk.iqh.awO() ||
               nome == cpk.iqh.aTx() || nome == cpk.iqh.BVD() || nome == cpk.iqh.BVC() || nome == cpk.iqh.BVc();
    }

    /// <summary>
    /// Without a service, only the build version is shown. With one, the text holds the current
    /// version and the last check, then either the status or the available version with a suffix
    /// chosen by whether the phase is Pronta.
    /// </summary>
    string AtualizacaoTexto()
    {
        ServicoAtualizacao? updates = _updateService;
        if (updates is null) return cpk.iqh.BVd() + LicenseTexts.Version + cpk.iqh.BVE();
        string linha = $"{cpk.iqh.BVd()}{updates.VersaoAtual}{cpk.iqh.BVe()}{updates.UltimaVerificacaoTexto()}{cpk.iqh.eR()}";
        VersaoDisponivel? disponivel = updates.Disponivel;
        if (disponivel is null) return linha + cpk.iqh.BM() + updates.Situacao;
        return linha + cpk.iqh.BVF() + disponivel.Versao + cpk.iqh.BM() + (updates.Fase == FaseAtualizacao.Pronta
            ? cpk.iqh.BVG() : cpk.iqh.BVf()) + cpk.iqh.BVg();
    }
}
