/*
 * Builds the account dialog in code. It shows the signed-in account and the license state as
 * label/value rows in a two-column grid, with a header of avatar and title and a footer of
 * buttons. Each value falls back in order: account data, then license data, then a dash. Rows that
 * only make sense for a released license show a dash otherwise. A null session turns the window
 * into an anonymous view: Sign out is disabled and a muted note is added. The caller learns that
 * the user chose to sign out through `SignOutRequested` after the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Licensing;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Conta do licenciamento: mesmo padrão dos diálogos do produto –
/// <see cref="UmbrellaWindow"/>, ambiente visual compartilhado,
/// ícones em vez de caixas-do-sistema.
/// </summary>
public sealed class AccountWindow : UmbrellaWindow
{
    public AccountWindow(
        ILicenseSession? session,
        ValidationResult? status,
        LicensingEnvironment environment)
    {
        // `environment` is only used later, when the site button is clicked. Checking it here
        // makes a missing value fail at construction instead of on that click.
        ArgumentNullException.ThrowIfNull(environment);
        Name = "AccountWindow";
        Title = "Conta";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        HelpSection = "License.md";

        var license = status?.License;
        var account = session?.Account;

        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"),
            RowSpacing = 6,
            ColumnSpacing = 14,
        };
        // Row counter shared with the local `Linha` function. The order of the `Linha` calls below
        // is the order of the rows in the grid.
        var linha = 0;
        var produtoLicenciado = status is { IsReleased: true };
        // An empty or null account name falls through to the license name, then to "—". For
        // example, an account with an empty `Nome` and a license with a non-empty `Nome` shows the
        // license's `Nome`.
        var nome = !string.IsNullOrEmpty(account?.Nome)
            ? account.Nome
            : !string.IsNullOrEmpty(license?.Nome) ? license.Nome : "—";
        var email = !string.IsNullOrEmpty(account?.Email)
            ? account.Email
            : !string.IsNullOrEmpty(license?.Email) ? license.Email : "—";
        Linha("Nome", "NomeValue", nome);
        Linha("E-mail", "EmailValue", email);
        Linha("Plano", "PlanValue", license?.Plano ?? "—");
        // Shows a value only for a released status with a license. A null `PlanoAte` then reads
        // "Sem vencimento" instead of a date.
        Linha(
            "Assinatura",
            "ValidadeValue",
            produtoLicenciado && license is not null
                ? license.PlanoAte is { } ate
                    ? LicenseTexts.FormatDate(ate)
                    : "Sem vencimento"
                : "—");
        // Always yields a name: the license's computer name, then the session's, then the local
        // machine name.
        Linha("Computador", "ComputadorValue",
            license?.ComputerName ?? session?.ComputerName
                ?? Environment.MachineName);
        // The `!` is sound here, because `produtoLicenciado` is only true when `status` is
        // non-null. The status's `SwapsLeft` wins over the license's when it is non-null.
        Linha("Baixas do dia", "BaixasValue",
            !produtoLicenciado || license is null
                ? "—"
                : LicenseTexts.SwapsLeftText(status!.SwapsLeft ?? license.SwapsLeft));
        Linha("Licença válida até", "LicenseUntilValue",
            AccountTexts.VencimentoCache(status) is { } validade
                ? LicenseTexts.FormatDate(validade)
                : "—");
        // A null session always reads "Produto licenciado", whatever the status is. Otherwise a
        // null status falls to "Licença pendente". The offline case must come before the plain
        // released case; in the other order it would never match.
        Linha("Estado da licença", "StatusValue",
            session is null
                ? "Produto licenciado"
                : status switch
                {
                    { IsReleased: true, Offline: true } =>
                        "Licença liberada – aguardando a internet para verificar",
                    { IsReleased: true } => "Licença liberada",
                    _ => "Licença pendente",
                });

        var titulo = new TextBlock
        {
            Name = "AccountUserName",
            Text = "Usuário",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titulo.Bind(
            TextBlock.FontSizeProperty,
            titulo.GetResourceObservable(ThemeTokens.FontBodySizeKey));
        // `Initials` receives null rather than the "—" placeholder when no name was found.
        var avatar = new AccountAvatar
        {
            Name = "AccountPhoto",
            Width = 40,
            Height = 40,
            Photo = session?.Photo,
            Initials = AccountTexts.Iniciais(nome == "—"
                ? null : nome),
        };
        var cabecalho = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { avatar, titulo },
        };

        var conteudo = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children = { cabecalho, grid },
        };
        // Only the anonymous view, with no session, gets this extra muted line under the grid.
        if (session is null)
        {
            var anonymous = new TextBlock
            {
                Name = "AnonymousStatus",
                Text = "Produto licenciado.",
                TextWrapping = TextWrapping.Wrap,
            };
            anonymous.Bind(
                TextBlock.ForegroundProperty,
                anonymous.GetResourceObservable(ThemeTokens.TextMutedKey));
            conteudo.Children.Add(anonymous);
        }

        var site = new Button
        {
            Name = "OpenSiteButton",
            Content = "Abrir pelo site",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        site.Click += (_, _) =>
            LicenseLinks.Open(environment.Link("account/"));
        // Sign out needs a session, so the button is disabled in the anonymous view.
        var sair = new Button
        {
            Name = "SignOutButton",
            Content = "Sair desta conta",
            IsEnabled = session is not null,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        sair.Click += (_, _) =>
        {
            // The flag is set before `Close()`, so it is already true by the time the window
            // closes and the owner reads it.
            SignOutRequested = true;
            Close();
        };
        var fechar = new Button
        {
            Name = "CloseAccountButton",
            Content = "Fechar",
            MinWidth = 80,
            IsDefault = true,
            IsCancel = true,
            Classes = { ClassNames.Primary },
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        fechar.Click += (_, _) => Close();
        var botoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { site, sair },
        };
        var direita = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { fechar },
        };
        // As in the footer layout of the About dialog, `direita` fills the rest of the row and
        // keeps Close at the right edge.
        DockPanel.SetDock(botoes, Dock.Left);
        var rodape = new DockPanel
        {
            Children = { botoes, direita },
        };
        conteudo.Children.Add(rodape);
        Content = conteudo;
        Opened += (_, _) => fechar.Focus();

        // Appends one auto-height row: the label in column 0 with the secondary colour, and the
        // named, wrapping value in column 1. The row index comes from `linha`.
        void Linha(string rotulo, string nomeValor, string valor)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var cabeca = new TextBlock { Text = rotulo };
            cabeca.Bind(
                TextBlock.ForegroundProperty,
                cabeca.GetResourceObservable(ThemeTokens.TextSecondaryKey));
            var item = new TextBlock
            {
                Name = nomeValor,
                Text = valor,
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetRow(cabeca, linha);
            Grid.SetRow(item, linha);
            Grid.SetColumn(item, 1);
            grid.Children.Add(cabeca);
            grid.Children.Add(item);
            // Advancing the counter after adding both cells keeps each label and its value on the
            // same row.
            linha++;
        }
    }

    /// <summary>true quando o usuário pediu para sair da conta.</summary>
    public bool SignOutRequested { get; private set; }
}
