/*
 * Builds a side panel with a next-action card, a fixed list of loteamento steps and a
 * configuration card, and turns button clicks into command strings passed to the Run callback. The
 * constructor makes one row per entry in Steps and keeps each row's state icon, note text, badge
 * and button in parallel arrays that share its index. Refresh reads the current document through
 * the supplied delegate and asks LoteamentoScene.Guide for per-step status and the next action. It
 * then repaints those arrays and both cards. Nothing repaints on its own, so Refresh must be
 * called again for the panel to show document changes.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using JalteTia.Assistant.Engineering.Loteamento;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Model;

namespace JalteTia.App.Controls;

public sealed class LoteamentoPanel : DockPanel
{
    /// <summary>
    /// Step labels, in row order; a label's position also gives the 1-based number shown on its
    /// row. Icons and Cmds are read with the same index, so all three arrays must keep the same
    /// length and order.
    /// </summary>
    private static readonly string[] Steps =
    {
        C.Loteamento.s0001,C.Loteamento.s0002,C.Loteamento.s0003,C.Loteamento.s0004,
        C.Loteamento.s0005,C.Loteamento.s0006,C.Loteamento.s0007,C.Loteamento.s0008,
    };
    private static readonly string[] Icons =
    {
        "Magnify",
        "RulerSquareCompass",
        "FileCode", "RulerSquareCompass",
        "RoadVariant", "ChartBar",
        "Bullseye", "CheckDecagram",
    };
    /// <summary>
    /// Command sent through Run when a step row is clicked: row 1 sends the first entry, row 2 the
    /// second, and so on.
    /// </summary>
    private static readonly string[] Cmds =
    {
        C.Loteamento.sVazio,C.Loteamento.s0001b,C.Loteamento.s0002b,C.Loteamento.s0003b,
        C.Loteamento.s0004b,C.Loteamento.s0005b,C.Loteamento.s0006b,C.Loteamento.s0007b,
    };
    private readonly TextBlock configHint = new TextBlock {Name = C.Id.s440f, TextWrapping = TextWrapping.Wrap,
        Text = C.Loteamento.s0009};
    /// <summary>
    /// Supplies the current document on demand. It is invoked on every Refresh, including the one
    /// at the end of the constructor, so it must already work when the panel is built.
    /// </summary>
    private readonly System.Func<Document> document;
    private readonly TextBlock configSummary = new TextBlock {Name = C.Id.s4410, TextWrapping = TextWrapping.Wrap,
        Classes = {C.Theme.s5e31}};
    private readonly Button configEdit = new Button {Name = C.Id.s449c, Content = C.Loteamento.s000a,
        Margin = new Thickness(0, 4, 6, 0)};
    private readonly Button configGenerate = new Button {Name = C.Id.s499b, Content = C.Mcp.s002f,
        Margin = new Thickness(0, 4, 0, 0)};
    private readonly TextBlock nextText = new TextBlock {Name = C.Id.s4491, TextWrapping = TextWrapping.Wrap};
    private readonly Button nextButton = new Button {Name = C.Id.s49ad, Content = C.Mcp.sDF,
        Margin = new Thickness(0, 6, 0, 0), Classes = {C.Theme.s5e34}};
    private readonly Icon[] stateIcons;
    private readonly TextBlock[] noteTexts;
    private readonly Border[] noteBadges;
    private readonly Button[] stepButtons;
    /// <summary>
    /// Command held by the next card. It is replaced on each Refresh, and the click handler sends
    /// it only when its length is above zero.
    /// </summary>
    private string nextCommand = C.Loteamento.sVazio;

    public LoteamentoPanel(System.Func<Document> document)
    {
        stateIcons = new Icon[Steps.Length];
        noteTexts = new TextBlock[Steps.Length];
        noteBadges = new Border[Steps.Length];
        stepButtons = new Button[Steps.Length];
        this.document = document;
        Name = C.Id.s440b;
        nextButton.Click += (_, _) => { if (nextCommand.Length > 0) Run?.Invoke(nextCommand); };

        var step = new StackPanel {Name = C.Id.s49be, Margin = new Thickness(4)};
        for (var i = 0; i < Steps.Length; i++)
        {
            // Per-iteration copy, because the click lambda below would otherwise capture the
            // shared loop variable and read its final value, Steps.Length, which is past the end
            // of Cmds.
            var iIndex = i;
            stateIcons[i] = new Icon {Kind = C.Theme.s4e82, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center};
            var glyph = new Icon {Kind = Icons[i], Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0)};
            var number = new TextBlock {Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                Classes = {C.Theme.s5e36}, Width = 14,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)};
            var text = new TextBlock {Text = Steps[i], VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0, 6, 0)};
            noteTexts[i] = new TextBlock {Classes = {C.Theme.s5e31}, VerticalAlignment = VerticalAlignment.Center};
            noteBadges[i] = new Border {VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(7, 1), CornerRadius = new CornerRadius(8), Child = noteTexts[i],
                IsVisible = false};
            // Binding to the resource observable keeps the badge background following theme
            // resource changes, where a one-time lookup would not.
            noteBadges[i].Bind(Border.BackgroundProperty, noteBadges[i].GetResourceObservable(C.Theme.s4e51));
            var rowInner = new Grid {ColumnDefinitions = new ColumnDefinitions(C.av.sB366)};
            rowInner.Children.Add(stateIcons[i]);
            rowInner.Children.Add(number);
            rowInner.Children.Add(glyph);
            rowInner.Children.Add(text);
            rowInner.Children.Add(noteBadges[i]);
            // The state icon stays in column 0 by default, and the other parts take columns 1 to
            // 4.
            Grid.SetColumn(number, 1); Grid.SetColumn(glyph, 2); Grid.SetColumn(text, 3);
            Grid.SetColumn(noteBadges[i], 4);
            // Each name gets the 1-based row number as a suffix, so the third row's button name
            // ends in 3.
            stepButtons[i] = new Button {Name = C.Id.s440d + (i + 1), Classes = {C.av.sB106}, Content = rowInner,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(4, 1)};
            stepButtons[i].Click += (_, _) => Run?.Invoke(Cmds[iIndex]);
            step.Children.Add(stepButtons[i]);
        }

        var next = new Border {Margin = new Thickness(8, 4, 8, 2), Padding = new Thickness(10, 8),
            CornerRadius = new CornerRadius(4),
            Child = new StackPanel {Spacing = 3, Children =
            {
                new TextBlock {Text = C.Loteamento.s000b, Classes = {C.Theme.s5e36, C.Theme.s5e31},
                    FontWeight = FontWeight.SemiBold},
                nextText, nextButton,
            }}};
        next.Bind(Border.BackgroundProperty, next.GetResourceObservable(C.Theme.s5523));
        configEdit.Click += (_, _) => Run?.Invoke(C.Loteamento.s440f);
        configGenerate.Click += (_, _) => Run?.Invoke(C.Loteamento.s46f4);
        var config = new Border {Name = C.Id.s44f2, Margin = new Thickness(8, 6, 8, 2),
            Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(4),
            Child = new StackPanel {Spacing = 3, Children =
            {
                new TextBlock {Text = C.Loteamento.s000e, Classes = {C.Theme.s5e36, C.Theme.s5e31},
                    FontWeight = FontWeight.SemiBold},
                configHint, configSummary,
                new StackPanel {Orientation = Orientation.Horizontal, Children = {configEdit, configGenerate}},
            }}};
        config.Bind(Border.BackgroundProperty, config.GetResourceObservable(C.Theme.s5523));

        // Top-to-bottom order is the next card, then the step list, then the configuration card.
        var host = new StackPanel();
        host.Children.Add(next);
        host.Children.Add(step);
        host.Children.Add(config);
        DockPanel.SetDock(host, Dock.Top);
        Children.Add(host);
        // First paint, so the rows show real status before any external Refresh.
        Refresh();
    }

    /// <summary>
    /// Receives every command string from the buttons. While it is unset, clicks do nothing,
    /// because each handler calls it through ?.Invoke.
    /// </summary>
    public System.Action<string>? Run { get; set; }

    /// <summary>Texto da etapa pelo seu número (1-based).</summary>
    public string StepText(int index)
        => index >= 1 && index <= Steps.Length ? Steps[index - 1] : string.Empty;

    /// <summary>Repinta o guia a partir do documento atual.</summary>
    public void Refresh()
    {
        // Guide receives the delegate's result as is, without the null check applied further down.
        var g = LoteamentoScene.Guide(this.document());
        // Rows are matched to guide steps by position, so the guide is expected to report no more
        // steps than Steps holds. Rows past g.Steps.Count keep whatever they showed before.
        for (var i = 0; i < g.Steps.Count; i++)
        {
            var live = g.Steps[i];
            // Done takes precedence over Warning, so a step that is both shows the done icon. A
            // step that is neither gets the same icon set at construction.
            stateIcons[i].Kind = live.Done ? C.Theme.s4e83 : live.Warning ? C.Theme.s4e95 : C.Theme.s4e82;
            noteTexts[i].Text = live.Note;
            // An empty note hides the badge instead of showing an empty pill.
            noteBadges[i].IsVisible = live.Note.Length > 0;
        }
        nextText.Text = g.NextText;
        // When the guide gives no button label, a fixed fallback label is used, so the button
        // never appears blank.
        nextButton.Content = g.NextButton.Length > 0 ? g.NextButton : C.Loteamento.sE3c8;
        // With no command the button is hidden, and the Length check in its click handler also
        // keeps it inert.
        nextButton.IsVisible = g.NextCommand.Length > 0;
        nextCommand = g.NextCommand;

        var document = this.document();
        // A null document counts as having no labeled lots, so both configuration buttons hide
        // until at least one labeled lot exists.
        var hasLots = document is not null && LoteamentoStore.LabeledLots(document) > 0;
        configEdit.IsVisible = hasLots;
        // With no document the summary falls back to
        // `LoteamentoStyle.Default`.
        var config = document is null ? null : LoteamentoActions.CurrentStyle(document);
        configSummary.Text = C.Loteamento.s000d + (config ?? LoteamentoStyle.Default).Summary();
        configGenerate.IsVisible = hasLots;
    }
}
