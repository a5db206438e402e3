using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Licensing;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Sobre (about): logo, produto, versão e a validade da licença do
/// usuário. Avisos e termos de uso abrem em janelas próprias, como em
/// qualquer aplicativo de desktop.
/// </summary>
public sealed class AboutWindow : UmbrellaWindow
{
    /// <summary>Recurso embutido com os documentos de terceiros (AVISOS.md).</summary>
    public const string NoticesResource = "JalteTia.Avisos.md";

    public AboutWindow(ValidationResult? status)
    {
        Name = "AboutWindow";
        Title = "Sobre o JalteTia";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        HelpSection = "Limitations.md";

        var produto = new TextBlock
        {
            Text = "JalteTia",
            FontWeight = FontWeight.SemiBold,
            FontSize = 22,
        };
        var versao = new TextBlock
        {
            Name = "VersionLabel",
            Text = "Versão " + LicenseTexts.Version,
        };
        var direitos = new TextBlock
        {
            Text = LicenseTexts.Copyright + " Todos os direitos reservados.",
            TextWrapping = TextWrapping.Wrap,
        };
        var uso = new TextBlock
        {
            Name = "PersonalUseLabel",
            Text = "Este software é para uso pessoal. Vellora Sistemas "
                   + "proíbe o uso comercial sem "
                   + "autorização.",
            TextWrapping = TextWrapping.Wrap,
        };
        // Binding the foreground to the theme resource observable, rather than setting a fixed
        // brush, lets the version and personal-use lines update when the secondary text colour
        // resource changes.
        foreach (var subtitulo in new[] { versao, uso })
            subtitulo.Bind(
                TextBlock.ForegroundProperty,
                subtitulo.GetResourceObservable(ThemeTokens.TextSecondaryKey));

        var textos = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { produto, versao },
        };
        var cabecalho = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children =
            {
                new BrandIcon { Name = "ProductMark", Width = 64, Height = 64 },
                textos,
            },
        };

        var conteudo = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 12,
            Children = { cabecalho, direitos },
        };
        // The property pattern needs a non-null status whose `IsReleased` is true and whose
        // `License` is non-null, and it binds that license. A released status with a null
        // `License` therefore adds no line, and neither does a null status.
        if (status is { IsReleased: true, License: { } license })
            conteudo.Children.Add(new TextBlock
            {
                Name = "LicenseStatus",
                Text = LicenseTexts.About(license),
                TextWrapping = TextWrapping.Wrap,
            });
        // Added after the optional license line, so the personal-use notice is always the last
        // text above the footer.
        conteudo.Children.Add(uso);

        var avisos = new Button
        {
            Name = "NoticesButton",
            Content = "Avisos",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        avisos.Click += (_, _) => ShowNotices(this);
        var termos = new Button
        {
            Name = "TermsButton",
            Content = "Termos de uso",
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        termos.Click += (_, _) => ShowTerms(this);
        var ok = new Button
        {
            Name = "OkButton",
            Content = "Fechar",
            MinWidth = 80,
            IsDefault = true,
            IsCancel = true,
            Classes = { ClassNames.Primary },
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        ok.Click += (_, _) => Close();
        var botoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { avisos, termos },
        };
        var direita = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Children = { ok },
        };
        // The left-docked group takes the left edge. The last child, `direita`, fills the
        // remaining width, and its right alignment puts Close at the far right.
        DockPanel.SetDock(botoes, Dock.Left);
        var rodape = new DockPanel
        {
            Children = { botoes, direita },
        };
        conteudo.Children.Add(rodape);
        Content = conteudo;
        // Gives keyboard focus to Close when the window opens. `IsDefault` and `IsCancel` already
        // map Enter and Escape to it.
        Opened += (_, _) => ok.Focus();
    }

    /// <summary>
    /// Tópicos dos avisos que o produto distribui, como já vêm para a
    /// janela de manual.
    /// </summary>
    public static IReadOnlyList<ManualTopic> NoticeTopics()
    {
        // `using` disposes the stream when the method returns. A missing resource yields null, not
        // an exception.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(NoticesResource);
        // Without the resource the result is an empty list, so `ShowNotices` opens a window with
        // no topics and no selected title.
        if (stream is null) return [];
        using var reader = new System.IO.StreamReader(stream,
            System.Text.Encoding.UTF8);
        // Só os avisos de licenciamento: os documentos do produto não
        // aparecem aqui.
        var avisos = new List<ManualTopic>();
        // Drops a topic when either its title or its body contains one of the product-document
        // phrases. A licence notice whose body merely mentions "Termos de uso" is therefore
        // removed as well.
        avisos.AddRange(TitleSearch.ParseManual(reader.ReadToEnd())
            .Where(topico => !IsProductDocument(topico.Title)
                && !IsProductDocument(topico.Body)));
        // The list is wrapped so callers receive it through a read-only view.
        return new System.Collections.ObjectModel.ReadOnlyCollection<
            ManualTopic>(avisos);
    }

    /// <summary>Documento do produto (página "Leis e Direitos do usuário").</summary>
    private static bool IsProductDocument(string text) =>
        text.Contains("usuário em serviço", StringComparison.OrdinalIgnoreCase)
        || text.Contains("Termos de uso", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Avisos: as licenças de componentes numa janela própria, com aba e
    /// detalhe.
    /// </summary>
    public static ManualTopicWindow ShowNotices(Window owner)
    {
        var topics = NoticeTopics();
        // Passes the first topic's title when there is at least one topic, and null when there are
        // none.
        var window = new ManualTopicWindow(
            topics,
            topics.Count > 0 ? topics[0].Title : null)
        {
            Name = "NoticesWindow",
            Title = "Avisos",
        };
        // `Show` with an owner is modeless and returns at once. Each click opens another window,
        // and the caller gets the instance back.
        window.Show(owner);
        return window;
    }

    /// <summary>Leis e direitos (termos de uso) do usuário, como do manual.</summary>
    public static IReadOnlyList<ManualTopic> TermsTopics()
    {
        return TermsOfUse.ToTopics(TermsOfUse.Load());
    }

    /// <summary>Termos de uso do produto, na mesma janela de conteúdo.</summary>
    public static ManualTopicWindow ShowTerms(Window owner)
    {
        var topics = TermsTopics();
        // Unlike the notices window, no title is passed, and the topic column width is set
        // explicitly to 330.
        var window = new ManualTopicWindow(topics, null)
        {
            Name = "TermsWindow",
            Title = "Termos de uso do JalteTia",
            TopicsWidth = 330,
        };
        window.Show(owner);
        return window;
    }
}
