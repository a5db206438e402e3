/*
 * Drives the main window's account button, account menu and account card from the license session,
 * and reads sign-in state from the cached `_licenseStatus` first, then from the session's last
 * validation. It also starts the optional voice recognizer setup in the background, builds the
 * context-menu actions for a selected analytic table family, and can bring a table's gleba back as
 * the active work. `RefreshAccountButton`, `BuildAccountMenu` and `BuildAccountCard` read the same
 * session, status and clock, so the button, menu and card show the same name and warning. Table
 * actions use the metadata that `GeoAnalyticTable.Read` finds on `Insert` entities, and only
 * entities that carry it count as tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Areas;
using JalteTia.Licensing;
using JalteTia.Rendering;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Icon = JalteTia.App.Controls.Icon;

namespace JalteTia.App;

/// <summary>The main window: command line, canvas and log.</summary>
public partial class MainWindow : Window, ICadHost
{
    // Clock for the account expiry wording; replaceable for tests.
    internal static Func<DateTimeOffset> AccountClock
    {
        get => _accountClock;
        set => _accountClock = value;
    }

    /// <summary>
    /// True only when a session exists with a non-null `Account` and the status in use is not of
    /// kind `Missing`; a null status still counts as signed in.
    /// </summary>
    internal bool IsSignedIn
    {
        get
        {
            var session = LicenseSession;

            var valid = session is { Account: not null };
            if (!valid)
            {
                return false;
            }
            // `session` is known to be non-null here because `valid` required it, and the cached
            // `_licenseStatus` takes priority over the session's own last result.
            var last = _licenseStatus ?? session!.Last;
            return last is not { Kind: ValidationKind.Missing };
        }
    }

    /// <summary>
    /// Uses the account's `Nome` when it is non-empty, then the license's `Nome`, then an empty
    /// string, so callers never get null.
    /// </summary>
    private string AccountDisplayName()
    {
        var last = _licenseStatus ?? LicenseSession?.Last;
        var info = last?.License;
        var name = LicenseSession?.Account?.Nome;
        return name is { Length: > 0 } ? name : info?.Nome ?? string.Empty;
    }

    internal string? AccountWarning
    {
        get
        {
            // The warning is only worked out for a signed-in account, from the same status
            // `IsSignedIn` used and the replaceable `AccountClock`, so a fixed clock gives fixed
            // wording in tests.
            return IsSignedIn ? AccountTexts.AvisoStatus((_licenseStatus ?? LicenseSession?.Last), AccountClock()) : null;
        }
    }

    internal void RefreshAccountButton()
    {
        // Does nothing until _accountButton exists.
        if (_accountButton is null)
        {
            return;
        }
        // Read once so every visibility toggle and both branches below agree on one sign-in state.
        var signedIn = IsSignedIn;
        fzu.IsVisible = !signedIn;
        fzV.IsVisible = signedIn;
        fzW.IsVisible = signedIn;
        // The signed-out branch clears the photo and warning so nothing from a previous account
        // stays visible after sign-out.
        if (!signedIn)
        {
            fzV.Photo = null;
            fzV.Warning = false;
            fzv.Text = "Entrar";
            ToolTip.SetTip(_accountButton, "Entrar no JalteTia");
            return;
        }
        var name = AccountDisplayName();
        var warning = AccountWarning;
        fzV.Photo = LicenseSession?.Photo;
        fzV.Initials = AccountTexts.Iniciais(name);
        fzV.Warning = warning is not null;
        fzv.Text = AccountTexts.PrimeiroNome(name);
        // The tooltip adds the warning after the name only when there is one.
        ToolTip.SetTip(_accountButton, warning is null ? "Entrar no JalteTia: " + name : "Entrar no JalteTia: " + name + " — " + warning);
    }

    // A menu for a signed-in account, sign-in otherwise
    private void OnAccountButtonClick(object? sender, RoutedEventArgs e)
    {
        if (IsSignedIn)
        {
            BuildAccountMenu().Open(_accountButton);
        }
        else
        {
            // The sign-in task is started and discarded, so the click handler returns at once.
            _ = AccountAsync();
        }
    }

    /// <summary>Builds the signed-in account menu.</summary>
    internal ContextMenu BuildAccountMenu()
    {
        var menu = new ContextMenu { Name = "DoCadMenu" };
        menu.Items.Add(new MenuItem
        {
            Name = "DoCadAccount",
            Header = BuildAccountCard(),
            IsHitTestVisible = false,
            Focusable = false
        });
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("DoCadSignOut", "Sair da conta", SignOut, Icons.SignOut));
        // The stop wording needs both the wanted flag and a running bridge; if either is false the
        // item offers to start.
        var gallebexHeader = GallebexBrowserWanted && _remoteBridge is { IsRunning: true } ? "Parar Gallebex no Navegador" : "Iniciar Gallebex no Navegador";
        menu.Items.Add(MenuAction("DoCadGallebex", gallebexHeader, OpenGallebexBrowser, Icons.Gallebex));
        // These three entries have empty actions, so clicking them does nothing.
        menu.Items.Add(MenuAction("DoCadEditAccount", "Editar conta (em breve)", static () => { }));
        menu.Items.Add(MenuAction("DoCadCheck", "Checar licenca (em breve)", static () => { }));
        menu.Items.Add(MenuAction("DoCadArchive", "Arquivar licenca (em breve)", static () => { }));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuAction("DoCadSettings", "Abrir configuracoes", OpenOptions, Icons.Settings));
        return menu;
    }

    /// <summary>
    /// Builds a named menu item whose click runs the action; the icon is set only when a kind is
    /// given.
    /// </summary>
    private static MenuItem MenuAction(string name, string header, Action action, string? icon = null)
    {
        var item = new MenuItem { Name = name, Header = header };
        if (icon is not null)
        {
            item.Icon = new Icon { Kind = icon };
        }
        item.Click += (_, e) =>
        {
            // The event is marked handled before the action runs, so the click does not travel on
            // to parent items.
            e.Handled = true;
            action();
        };
        return item;
    }

    /// <summary>Name, email and what the licensa covers.</summary>
    private Control BuildAccountCard()
    {
        var last = _licenseStatus ?? LicenseSession?.Last;
        var name = AccountDisplayName();
        var contactEmail = LicenseSession?.Account?.Email;
        // The email uses the same fallback order as the name, account first and then license, and
        // the line is left out when both are empty.
        var email = contactEmail is { Length: > 0 } ? contactEmail : last?.License?.Email ?? string.Empty;
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Name = "DoCadAccountName", Text = name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (email.Length > 0)
        {
            text.Children.Add(AccountCardLine("DoCadAccountEmail", email, Icons.Mail));
        }
        text.Children.Add(AccountCardLine("DoCadAccountPlan", AccountTexts.Plano(last), Icons.Mail));
        var warning = AccountWarning;
        if (warning is not null)
        {
            var alert = AccountCardLine("DoCadAccountWarning", warning, Icons.Alert);
            // The warning line wraps instead of trimming; the row's `MaxWidth` of 340 sets where
            // the wrap happens.
            alert.TextWrapping = TextWrapping.Wrap;
            alert.Margin = new Thickness(0, 3, 0, 0);
            text.Children.Add(alert);
        }
        var avatar = new AccountAvatar
        {
            Name = "DoCadAccountPhoto",
            Width = 40,
            Height = 40,
            Photo = LicenseSession?.Photo,
            Initials = AccountTexts.Iniciais(name),
            VerticalAlignment = VerticalAlignment.Top
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 4, 8, 4), MaxWidth = 340 };
        row.Children.Add(avatar);
        row.Children.Add(text);
        return row;
    }

    /// <summary>Starts the optional Gnome Voz (Whisper) setup, showing a live progress line.</summary>
    internal void StartVoiceSetup(bool reinstall = false)
    {
        // Nothing to install while signed out
        var session = LicenseSession;
        // Setup needs the session, which is captured before the background work starts.
        if (session is null)
        {
            return;
        }
        _ = BackgroundWork.Run("Configurando Gnome Voz", async () =>
        {
            WriteLine("Baixando o mecanismo de reconhecimento de voz (dezenas de MB, em segundo plano)...");

            // Progress fractions become percentages capped at 100, e.g. 0.42 gives 42 and 1.2
            // gives 100; a null fraction is passed on as null.
            var setup = new VoiceRecognizerSetup(session, new Progress<double?>(fraction => App.ShowInstallProgress(fraction.HasValue ? Math.Min(100, fraction.Value * 100d) : null)));
            var voice = await setup.RunAsync(GmODir.Voz, reinstall);
            // Clears the install progress display once the setup run has finished.
            App.ShowInstallProgress(null);
            var now = DateTimeOffset.UtcNow;

            // There are three outcomes: a managed install reports success; a fallback that cannot
            // work at the current UTC time reports the access-loss text; anything else reports use
            // of the default folder.
            var text = voice.Managed ? "Gnome de voz configurado" : voice.Fallback is not null && !voice.Fallback.CanWork(now) ? FromAccessLoss.Ln(voice.Fallback) : "Gnome de voz na pasta padrao";
            WriteLine(text);
        });
    }

    /// <summary>
    /// A replaceable hook for showing the analytic table window and returning a yes/no result.
    /// </summary>
    public Func<AnalyticTableWindow, Task<bool>>? AnalyticTableDialog
    {
        get => _analyticTableDialog;
        set => _analyticTableDialog = value;
    }

    /// <summary>
    /// An entity counts as a table only if it is an `Insert` and table metadata can be read from
    /// it.
    /// </summary>
    private static bool IsAnalyticTable(Entity? entity) =>
        entity is Insert && GeoAnalyticTable.Read(entity) is not null;

    private static string? DescribeTable(Insert table)
    {
        var data = GeoAnalyticTable.Read(table);
        // Returns null when the insert has no table data; the gleba part is left out when the
        // gleba name is empty.
        return data is null
            ? null
            : "Tabela analítica" + (data.Gleba.Length > 0 ? " da gleba " + data.Gleba : string.Empty) + " (modelo " + data.Model.Name;
    }

    private void SelectTable(Insert table, string source)
    {
        // Keeps the table as the pending one for later table actions.
        _pendingGeoTable = table;
        WriteLine("Tabela selecionada: " + source);
    }

    // Brings the table's gleba back as the active work, with the gleba list refreshed
    private void ActivateGleba(Insert table)
    {
        // Without an open document there is no gleba to activate.
        var document = _document;
        if (document is null)
        {
            return;
        }
        var data = GeoAnalyticTable.Read(table);
        if (data is null)
        {
            return;
        }
        // The table's gleba is looked up among all glebas in the document; a table whose gleba was
        // deleted only logs a message.
        var gleba = GeoAnalyticTable.GlebaOf(GeoGlebas.All(document), data);
        if (gleba is null)
        {
            WriteLine("A gleba desta tabela nao foi encontrada no desenho.");
            return;
        }
        // An open layout is closed first, so the activation and highlight happen in model space.
        if (document.ActiveLayout is not null)
        {
            ShowLayout(null);
        }
        GeoGlebas.SetActive(document, gleba.Polyline);
        GaW.SetSelection([gleba.Polyline]);
        HighlightAssistantEntities(new Entity[] { gleba.Polyline });
        // The geo panel reloads so its gleba list shows the new active one.
        _geoPanel?.Reload();
        WriteLine("Gleba " + gleba.Name + " ativa.");
    }

    // One sample table per gleba, stacked downwards below the previous one
    private static List<(Layer, BlockDefinition, Vector3d)> StackSamples(IReadOnlyList<GeoGleba> glebas, GeoTableModel model)
    {
        // Each sample insert gets a translation of (0, offset, 0), and the first one sits at 0.
        var placed = new List<(Layer, BlockDefinition, Vector3d)>();
        double offset = 0;
        foreach (var gleba in glebas)
        {
            var sample = GeoAnalyticTable.Sample(model, gleba, 6);
            foreach (var insert in sample.ModelSpace.Entities.OfType<Insert>())
            {
                placed.Add((insert.Layer, insert.Block, new Vector3d(0, offset, 0)));
                var extents = sample.ComputeExtents([insert], null);
                // Moves down by the table's depth below its origin plus a gap of 6 plus twice the
                // title height, e.g. Min.Y −40 and TitleHeight 2.5 move the offset down by 51;
                // empty extents move it only by the gap and title part.
                offset -= (extents.IsEmpty ? 0 : -extents.Min.Y) + 6 + model.TitleHeight * 2;
            }
        }
        return placed;
    }

    /// <summary>Renders each table model of the gleba to a bitmap.</summary>
    internal Func<GeoTableModel, Bitmap?> ModelPreview(GeoGleba gleba) => model => TablePreview(model, gleba);

    internal byte[] RenderDocument(Document document, int width, int height, bool white = true)
    {
        // The display list is disposed when the method returns, after the bytes have been
        // produced.
        using var list = DisplayListBuilderFor(false).Build(document, null);
        // With `white` the render uses a white background and plot settings; otherwise no options
        // are passed.
        return RenderThumbnailBytes(list, width, height, white ? new JalteTia.Rendering.RenderOptions { Background = new RgbColor(255, 255, 255), Plotting = true, PlotTransparency = true } : null, null, 0.06);
    }

    private void SaveEditedModels(AnalyticTableWindow window)
    {
        // Nothing is written when the window neither edited nor restored any model.
        if (window.Edited.Count == 0 && window.Restored.Count == 0)
        {
            return;
        }
        // Edits are merged into the user models, made current, copied into the settings and saved
        // to disk, in that order.
        var all = MergeEditedModels(GeoTableModels.User, window);
        GeoTableModels.User = all;
        _options.GeoTableModels = GeoTableModels.ToSettings(all);
        SaveOptions();
    }

    /// <summary>Adds the context-menu actions for a selected analytic table family.</summary>
    private void AddTableMenuItems(ItemCollection items)
    {
        // Only selected entities that carry table metadata are kept.
        var selected = GaW.Selection.Where(IsAnalyticTable).Cast<Insert>().ToList();
        var document = _document;
        // The menu is added only when every selected table belongs to one family, i.e. has one
        // shared `Id`; the `!` holds because the filter above kept only readable tables.
        if (document is null || selected.Count == 0 || selected.Select(t => GeoAnalyticTable.Read(t)!.Id).Distinct().Count() != 1)
        {
            return;
        }
        var table = selected[0];
        var family = GeoAnalyticTable.Read(table)!.Id;
        // Checks whether more than one table of this family is placed anywhere in the document,
        // not just in the selection.
        var family2Placed = GeoAnalyticTable.Tables(document).Count(t => GeoAnalyticTable.Read(t.Insert)?.Id == family) > 1;
        items.Add(MenuAction("DoTableEdit", "Editar tabela", () => _ = AnalyticTableAsync("edit"), Icons.Edit));
        items.Add(MenuAction("DoTableSelect", "Selecionar tabela (trabalho da gleba)", () => ActivateGleba(table), Icons.Gleba));
        items.Add(MenuAction("DoCopyView", "Copiar polida (pronta para imprimir)", () => CopyTable(table, "visão", true), Icons.Print));
        items.Add(MenuAction("DoCopyRender", "Copiar polida (tabela em si)", () => CopyTable(table, "render", false), Icons.Image));
        items.Add(MenuAction("DoCopyDxf", "Copiar do DXF", () => CopyTable(table, "dxf", false), Icons.Dxf));
        items.Add(MenuAction("DoSaveAsDxf", "Salvar em DXF", () => CopyTable(table, "dxf", false), Icons.Save));
        // Several placed tables of the family give a "save all to DXF" action; a single one gives
        // "copy all of the gleba".
        items.Add(family2Placed ? MenuAction("DoSaveAllGleba", "Salvar todas da gleba em DXF", () => CopyTable(table, "dxf-all", false), Icons.Table) : MenuAction("DoCopyAllGleba", "Copiar todas da gleba", () => CopyTable(table, "toda", false), Icons.Table));
        items.Add(MenuAction("DoCheckMargins", "Checar margens de cada gleba", () => CheckGlebaMargins(document), Icons.Ruler));
        // The open-sheet copy is offered only when at least one sheet page is open.
        if (GeoSheet.Pages(document).Any(IsOpenSheet))
        {
            items.Add(MenuAction("DoCopyOpenSheet", "Copiar folha aberta (CAD limpo)", () => CopyTable(table, "folha", false), Icons.Gleba));
        }
        // A closing separator divides these table actions from whatever items come after them.
        items.Add(new Separator());
    }

    internal AreasWindow? AreasWindow => fVI;

    /// <summary>
    /// Lets callers supply the area client to use in place of the default one.
    /// </summary>
    internal AreaClient? AreasClientOverride
    {
        get => _areasClientOverride;
        set => _areasClientOverride = value;
    }

    public static bool AreasWebMap
    {
        get => _areasWebMap;
        set => _areasWebMap = value;
    }

    /// <summary>
    /// Always asks `ToggleAreas` to show the areas window, never to hide it.
    /// </summary>
    public void ShowAreasWindow() => ToggleAreas(true);
}
