/*
 * Builds an Avalonia panel for the REURB/urban processes of whatever document the supplied
 * function returns. A fixed top area shows the active process, a context box with one suggested
 * action, and five stage rows. A scrollable area below holds the process list and a one-line
 * summary. Refresh reads UrbanStore, fills the list and calls UpdateProcessWorkspace, which
 * computes the readiness flags once and uses them to set every stage row and the context button.
 * Stage and context buttons only hand command strings to the Run callback. Picking a list row
 * makes that process active in a transaction, refreshes, then reports its id through Chosen. The
 * _refreshing flag, shared with OnProcessSelected, keeps the refresh's own selection change from
 * being treated as a user choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.App.Controls;

/// <summary>
/// Painel de trabalho do <b>REURB-P / Urbano</b>: lista os processos do projeto aberto,
/// mostra o processo ativo, a esteira de etapas e o resumo do memorial.
///
/// <para>O <see cref="Refresh"/> é guardado contra re-entrância: chamado de novo durante uma
/// atualização, ele se reagenda no despacho da UI.</para>
/// </summary>
public sealed class UrbanPanel : DockPanel
{
    /// <summary>
    /// List item pairing a process id with its display text; ToString returns Text so the ListBox
    /// shows it without a template, while the Id is what selection passes to UrbanStore.
    /// </summary>
    private sealed record UrbanRow(string Id, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>Sentinela de <see cref="Run"/> para “trocar de processo” (o shell entrega o pedido).</summary>
    public const string NewCommand = "@urbano:novo";

    /// <summary>Sentinela de <see cref="Run"/> para abrir a lista completa de processos.</summary>
    public const string DocumentsCommand = "@urbano:documentos";

    /// <summary>
    /// Stage commands are never executed here; they are only passed to Run, so the host must
    /// recognise these strings.
    /// </summary>
    private const string PolygonCommand = "@urbano:poligonal";
    private const string MeasuresCommand = "@urbano:medidas";
    private const string LotsCommand = "@urbano:lotes";
    private const string IssueCommand = "@urbano:emitir";
    private const string PartsCommand = "@urbano:partes";
    /// <summary>
    /// Service ids are compared with plain == against Data.Service: ParcelamentoService turns on
    /// the lot/part checks, and DominialService changes the applicant wording in MissingRequired.
    /// </summary>
    private const string ParcelamentoService = "parcelamento";
    private const string DominialService = "dominial";

    // Título e ícone de cada etapa da esteira, na ordem dos botões.
    private static readonly string[] StageTitles = { "Cadastro", "Poligonal", "Medidas", "Memorial e lotes", "Emitir documentos" };
    /// <summary>
    /// Must stay the same length as StageTitles, because the constructor indexes both arrays by the
    /// same stage index and every per-stage array is sized from StageTitles.Length.
    /// </summary>
    private static readonly string[] StageIcons = { "CardAccountDetailsOutline", "PostOutline",
        "MapSearchOutline", "FileDocumentMultipleOutline", "StampOutline" };

    /// <summary>
    /// Called on every refresh and selection rather than stored, so the panel follows whichever
    /// document is current; null means no project is open.
    /// </summary>
    private readonly Func<Document?> _document;
    private readonly ListBox _processes = new()
    {
        Name = "urbanProcesses",
        MaxHeight = 150
    };
    private readonly TextBlock _title = new()
    {
        Name = "urbanTitle",
        FontWeight = FontWeight.SemiBold,
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly TextBlock _meta = new()
    {
        Name = "urbanMeta",
        Classes = { "caption", "win" },
        TextTrimming = TextTrimming.CharacterEllipsis
    };
    private readonly TextBlock _contextHeader = new()
    {
        Name = "urbanContextHeader",
        TextWrapping = TextWrapping.Wrap
    };
    private readonly Button _contextAction = new()
    {
        Name = "urbanContextAction",
        Content = "Continuar",
        Margin = new(0, 6, 0, 0),
        Classes = { "accent" },
        HorizontalAlignment = HorizontalAlignment.Left
    };
    private readonly TextBlock _summary = new()
    {
        Name = "urbanSummary",
        TextWrapping = TextWrapping.Wrap,
        Margin = new(8, 4, 8, 8)
    };
    /// <summary>
    /// Parallel per-stage arrays indexed by slot 0 to 4; ApplyStage rewrites all of them for one
    /// slot.
    /// </summary>
    private readonly Icon[] _stageIcons = new Icon[StageTitles.Length];
    private readonly TextBlock[] _stageStatus = new TextBlock[StageTitles.Length];
    private readonly Border[] _stageBadges = new Border[StageTitles.Length];
    private readonly Button[] _stageButtons = new Button[StageTitles.Length];
    /// <summary>
    /// An empty entry makes clicking that stage do nothing; entries start empty and stay so while
    /// there is no document.
    /// </summary>
    private readonly string[] _stageCommands = new string[StageTitles.Length];
    private Action<string>? _run;
    private Action<string>? _chosen;
    /// <summary>
    /// Command sent by the context button; an empty value makes the click a no-op even if the
    /// button were visible.
    /// </summary>
    private string _contextCommand = PolygonCommand;
    /// <summary>
    /// True only while Refresh runs; _refreshQueued limits deferred refreshes to one pending post
    /// at a time.
    /// </summary>
    private bool _refreshing;
    private bool _refreshQueued;

    public UrbanPanel(Func<Document?> document)
    {
        _document = document;
        Name = "urbanPanel";

        _contextAction.Click += OnContextClick;

        StackPanel header = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        (string Name, string Kind, string Tip, string Command)[] actions =
        {
            ("urbanNew", "PostOutline", "Abrir ou criar um processo (curso REURB)", NewCommand),
            ("urbanDocuments", "CardAccountDetailsOutline", "Dados do processo", DocumentsCommand),
            ("urbanRefresh", "Sync", "Recalcular o memorial e o cadastro", string.Empty)
        };
        // An empty command marks the refresh button, which calls Refresh locally instead of going
        // through Run.
        foreach ((string name, string kind, string tip, string command) in actions)
        {
            Button button = new()
            {
                Name = name,
                Classes = { "win", "tiny" },
                Content = new Icon { Kind = kind, Width = 16, Height = 16 }
            };
            ToolTip.SetTip(button, tip);
            button.Click += (_, _) =>
            {
                if (command.Length == 0)
                {
                    Refresh();
                    return;
                }
                // Run is read at click time, so a callback assigned after construction still
                // works; while it is null the click does nothing.
                Run?.Invoke(command);
            };
            header.Children.Add(button);
        }

        StackPanel documentInfo = new()
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _title,
                _meta
            }
        };
        Grid activeInfo = new()
        {
            Name = "urbanActiveInfo",
            ColumnDefinitions = new("2*,1*"),
            Margin = new(8, 6, 6, 2),
            Children =
            {
                documentInfo,
                header
            }
        };
        // The header buttons sit in the 1* column, leaving two thirds of the width to the title
        // and meta text.
        Grid.SetColumn(header, 1);

        // Aba de resumo do processo selecionado; o hover dos botões das etapas não sobrescreve o contexto.
        Border contextBox = new()
        {
            Name = "urbanContext",
            Margin = new(8, 4, 8, 2),
            Padding = new(10, 8),
            CornerRadius = new(4),
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new TextBlock { Text = "Aba do processo", Classes = { "win", "caption" }, FontWeight = FontWeight.SemiBold },
                    _contextHeader,
                    _contextAction
                }
            }
        };
        // Bound to the resource observable rather than assigned once, so the background follows
        // theme resource changes.
        contextBox.Bind(Border.BackgroundProperty, contextBox.GetResourceObservable("WindowContainer"));

        StackPanel layout = new()
        {
            Name = "urbanPanelLayout",
            Margin = new(4)
        };

        for (int index = 0; index < StageTitles.Length; index++)
        {
            // A per-iteration copy: the for variable is shared by all iterations, so click lambdas
            // capturing index would all see the final value 5.
            int slot = index;
            _stageCommands[slot] = string.Empty;
            // Status icon starts as EyeOutline; ApplyStage switches it to
            // CheckboxMarkedCircleOutline when the stage counts as done.
            _stageIcons[slot] = new Icon
            {
                Name = "urbanStageIcon" + (index + 1),
                Kind = "EyeOutline",
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            Icon headerIcon = new()
            {
                Kind = StageIcons[index],
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(6, 0, 0, 0)
            };
            TextBlock order = new()
            {
                Text = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                Classes = { "caption" },
                Width = 14,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(4, 0, 0, 0)
            };
            TextBlock title = new()
            {
                Text = StageTitles[index],
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new(4, 0, 6, 0)
            };
            _stageStatus[slot] = new()
            {
                Name = "urbanStageStatus" + (index + 1),
                Classes = { "win" },
                VerticalAlignment = VerticalAlignment.Center
            };
            // The badge stays hidden until ApplyStage receives a non-empty label.
            _stageBadges[slot] = new()
            {
                Padding = new(7, 1),
                CornerRadius = new(8),
                VerticalAlignment = VerticalAlignment.Center,
                Child = _stageStatus[slot],
                IsVisible = false
            };
            _stageBadges[slot].Bind(Border.BackgroundProperty, _stageBadges[slot].GetResourceObservable("Attention"));
            // Columns are status icon (20), order number (Auto), stage icon (20), title (*), badge
            // (Auto); the status icon keeps the default column 0.
            Grid content = new()
            {
                ColumnDefinitions = new("20,Auto,20,*,Auto"),
                Children =
                {
                    _stageIcons[slot],
                    order,
                    headerIcon,
                    title,
                    _stageBadges[slot]
                }
            };
            Grid.SetColumn(order, 1);
            Grid.SetColumn(headerIcon, 2);
            Grid.SetColumn(title, 3);
            Grid.SetColumn(_stageBadges[slot], 4);
            _stageButtons[slot] = new Button
            {
                Name = "urbanStage" + (index + 1),
                Classes = { "stage" },
                Content = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new(4, 1),
                Cursor = new(Avalonia.Input.StandardCursorType.Hand)
            };
            // Stage buttons are never disabled; a click is ignored only when the slot's command is
            // empty.
            _stageButtons[slot].Click += (_, _) =>
            {
                if (_stageCommands[slot].Length > 0) Run?.Invoke(_stageCommands[slot]);
            };
            layout.Children.Add(_stageButtons[slot]);
        }

        TextBlock listTitle = new()
        {
            Text = "Pasta REURB do processo",
            Classes = { "win", "caption" },
            FontWeight = FontWeight.SemiBold,
            Margin = new(8, 6, 8, 2)
        };
        Avalonia.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(_processes, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        _processes.SelectionChanged += OnProcessSelected;
        StackPanel fixedActions = new()
        {
            Children =
            {
                activeInfo,
                contextBox,
                layout
            }
        };
        // Only the list and summary scroll; the fixed area is docked on top, and LastChildFill
        // gives this viewer the remaining height.
        ScrollViewer scrollable = new()
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Children =
                {
                    listTitle,
                    _processes,
                    _summary
                }
            }
        };
        Children.Add(fixedActions);
        Children.Add(scrollable);
        Avalonia.Controls.DockPanel.SetDock(fixedActions, Dock.Top);
        LastChildFill = true;

        // The first refresh runs in the constructor, so the panel shows either the active process
        // or the empty state as soon as it is built.
        Refresh();
    }

    /// <summary>
    /// Recebe os comandos das etapas.
    /// </summary>
    public Action<string>? Run
    {
        get => _run;
        set => _run = value;
    }

    /// <summary>
    /// Quando o usuário troca de processo dentro do painel.
    /// </summary>
    public Action<string>? Chosen
    {
        get => _chosen;
        set => _chosen = value;
    }

    public void Refresh()
    {
        // Guarda de re-entrância: chamado de novo durante uma atualização, o pedido é adiado.
        if (_refreshing) { Schedule(); return; }
        Document? document = _document();
        _refreshing = true;
        try
        {
            // Empty state: clear the list, hide the context button and reset every stage to not
            // done, no badge and no command; the return still passes through finally.
            if (document is null)
            {
                _processes.ItemsSource = Array.Empty<UrbanRow>();
                _title.Text = "Sem processo";
                _meta.Text = "O caderno e o dossiê precisam de um projeto (DWG).";
                _contextHeader.Text = "Nada se perde: o processo continua aberto e o caderno é refeito quando você abrir ou criar um projeto.";
                _contextCommand = string.Empty;
                _contextAction.IsVisible = false;
                _summary.Text = string.Empty;
                for (int slot = 0; slot < StageTitles.Length; slot++)
                    ApplyStage(slot, false, null, string.Empty);
                return;
            }

            UrbanItem? active = UrbanStore.Active(document);
            // Sorted by title with a current-culture, case-insensitive comparison; the active
            // process is matched afterwards by Id, not by position.
            List<UrbanItem> documents = UrbanStore.All(document)
                .OrderBy(
                    static row => row.Data.Title,
                    StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            List<UrbanRow> rows = documents.Select(row => new UrbanRow(
                row.Data.Id,
                $"{row.Data.Title} · {UrbanServices.Label(row.Data.Service)} · {ProgressText(document, row)}")).ToList();
            _processes.ItemsSource = rows;
            // Setting SelectedItem raises SelectionChanged, which OnProcessSelected ignores
            // because _refreshing is still true; an active id missing from the rows clears the
            // selection.
            _processes.SelectedItem = active is null ? null : rows.FirstOrDefault(row => row.Id == active.Data.Id);

            _title.Text = active?.Data.Title ?? "Sem processo";
            _meta.Text = active is null
                ? "Abra ou crie um processo REURB para começar"
                : $"{UrbanServices.Label(active.Data.Service)}" +
                  (active.Data.Place.Length > 0 ? $" · {active.Data.Place}" : string.Empty);
            UpdateProcessWorkspace(document, active);
            _summary.Text = Summary(active);
        }
        finally
        {
            // Reset in finally so an exception during the update cannot leave every later Refresh
            // deferring forever.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Refresh postergado para o próximo despacho da UI. Um único pedido pendente basta.
    /// </summary>
    private void Schedule()
    {
        // Further requests while one post is pending are absorbed, because that single refresh
        // reads the latest document anyway.
        if (_refreshQueued) return;
        _refreshQueued = true;
        // The posted action runs after the current dispatcher work, when the refresh that
        // triggered the deferral has finished and cleared _refreshing.
        Dispatcher.UIThread.Post(() =>
        {
            _refreshQueued = false;
            Refresh();
        });
    }

    private void OnContextClick(object? sender, RoutedEventArgs e)
    {
        if (_contextCommand.Length > 0) Run?.Invoke(_contextCommand);
    }

    private void OnProcessSelected(object? sender, SelectionChangedEventArgs e)
    {
        // Also ignores deselection, since a null SelectedItem is not an UrbanRow.
        if (_refreshing || _processes.SelectedItem is not UrbanRow row) return;
        // Postado (não chamado direto): trocar de processo recarrega a lista, e fazê-lo dentro
        // do próprio SelectionChanged reentraria no mesmo handler.
        string id = row.Id;
        Dispatcher.UIThread.Post(() =>
        {
            Document? document = _document();
            if (document is null) return;
            // The id is checked again because the process may be gone by the time the posted
            // action runs.
            if (UrbanStore.ById(document, id) is null) return; // processo sumiu do desenho
            // A transaction is opened only when the active process actually changes; Refresh and
            // Chosen still run when it does not.
            if (UrbanStore.Active(document)?.Data.Id != id)
            {
                using Transaction tr = document.StartTransaction("Escolher processo REURB");
                UrbanStore.SetActive(document, tr, id);
                tr.Commit();
            }
            Refresh();
            Chosen?.Invoke(id);
        });
    }

    /// <summary>
    /// Checks run in order and the first failure wins: no outline, then missing measures (1 gives
    /// "1 medida a conferir", 3 gives "3 medidas a conferir"), then a parcelamento without parts;
    /// closure and required data are not checked here.
    /// </summary>
    private static string ProgressText(Document document, UrbanItem item)
    {
        if (item.Outline is null) return "Poligonal não desenhada";
        int missing = UrbanBook.Missing(UrbanBook.Sides(document, item));
        if (missing > 0) return missing != 1 ? $"{missing} medidas a conferir" : "1 medida a conferir";
        if (item.Data.Service == ParcelamentoService && item.Data.Parts.Count == 0)
            return "Defina lotes / partes comerciais";
        return "Pronto para emitir";
    }

    /// <summary>
    /// Dados obrigatórios do processo que ainda faltam, cada um precedido do seu artigo.
    /// </summary>
    private static List<string> MissingRequired(UrbanProperty property)
    {
        List<string> missing = new();
        // Trim makes whitespace-only fields count as missing. Each entry starts with a
        // two-character article such as "o " or "a ", which UpdateProcessWorkspace strips with
        // Substring(2).
        if (property.Address.Trim().Length == 0) missing.Add("o endereço");
        if (property.Municipality.Trim().Length == 0) missing.Add("o município");
        // The applicant is not required when PeopleLocked is set.
        if (!property.PeopleLocked && property.Applicant.Name.Trim().Length == 0)
            missing.Add(property.Service == DominialService ? "a conta da matrícula" : "o titular");
        return missing;
    }

    /// <summary>
    /// Joins with "; " and puts " e " before the last item: ["o endereço","o município","o
    /// titular"] gives "o endereço; o município e o titular"; one item is returned as is, none
    /// gives "".
    /// </summary>
    private static string Join(IReadOnlyList<string> values) => values.Count switch
    {
        0 => string.Empty,
        1 => values[0],
        _ => string.Join("; ", values.Take(values.Count - 1)) + " e " + values[^1]
    };

    /// <summary>
    /// enabled only changes the icon, never Button.IsEnabled; a null or empty label hides the
    /// badge, and a null toolTip clears the tip.
    /// </summary>
    private void ApplyStage(int slot, bool enabled, string? label, string command, string? toolTip = null)
    {
        _stageIcons[slot].Kind = enabled ? "CheckboxMarkedCircleOutline" : "EyeOutline";
        _stageStatus[slot].Text = label ?? string.Empty;
        _stageBadges[slot].IsVisible = label is { Length: > 0 };
        _stageCommands[slot] = command;
        // Enabled=false mataria o hover e o ToolTip: então a dica mora na linha inteira.
        ToolTip.SetTip(_stageButtons[slot], toolTip);
    }

    /// <summary>
    /// Every call makes the context button visible again; only the null-document branch of Refresh
    /// hides it.
    /// </summary>
    private void UpdateActionContext(string header, string body, string command)
    {
        _contextHeader.Text = header;
        _contextAction.Content = body;
        _contextAction.IsVisible = true;
        _contextCommand = command;
    }

    private void UpdateProcessWorkspace(Document document, UrbanItem? active)
    {
        // Uma única validação por atualização.
        bool hasPolygon = active?.Outline is not null;
        var missingData = active is null ? new List<string>() : MissingRequired(active.Data);
        bool dataReady = active is not null && missingData.Count == 0;
        // active! is safe here and below because hasPolygon and isParcelamento are true only when
        // active is not null.
        int missing = hasPolygon ? UrbanBook.Missing(UrbanBook.Sides(document, active!)) : 0;
        ReurbMemorialData? memorial = hasPolygon ? UrbanBook.Memorial(document, active!) : null;
        // The memorial counts as closed only when ReurbMemorial.Closure returns at most 0.02; a
        // missing memorial also fails.
        bool lotsReady = memorial is not null && ReurbMemorial.Closure(memorial) <= 0.02;
        bool isParcelamento = active is not null && active.Data.Service == ParcelamentoService;
        // Services other than parcelamento count as having lot dimensions, so the lot and split
        // checks pass for them.
        bool hasLotDimensions = !isParcelamento || active!.Data.Parts.Count > 0;
        // The split check runs only for a parcelamento that already has parts; otherwise there are
        // no differences.
        IReadOnlyList<string> splitDifferences = isParcelamento && hasLotDimensions
            ? UrbanSplit.Check(document, active!).Notes
            : Array.Empty<string>();
        bool partyReady = !isParcelamento || (hasLotDimensions && splitDifferences.Count == 0);
        bool documentsReady = hasPolygon && lotsReady && missing == 0 && partyReady;
        // True only when at least one split note exists and every note contains "dobra" (ordinal,
        // case-sensitive); such differences are offered for review instead of blocking.
        bool foldReviewable = splitDifferences.Count > 0
            && splitDifferences.All(static note => note.Contains("dobra", StringComparison.Ordinal));
        string partsLabel = foldReviewable ? "Revisar partes" : "Corrigir divergências";
        // Unlike documentsReady, this accepts fold-only differences, so issuing can open with
        // "Revisar partes" still shown on stage 3.
        bool documentsWorkEnabled = hasPolygon && lotsReady && missing == 0 && hasLotDimensions && (partyReady || foldReviewable);

        // Stage 0 badge: "Pendente" without a process, none when ready, otherwise "Falta: endereço
        // e município" with articles stripped; the tooltip keeps the articles.
        ApplyStage(0, dataReady,
            active is null ? "Pendente"
            : dataReady ? null
            : "Falta: " + Join([.. missingData.Select(static item => item.Substring(2))]),
            DocumentsCommand,
            dataReady || active is null
                ? "Conferir os dados do processo."
                : "Falta informar " + Join(missingData) + " — clique para conferir.");
        ApplyStage(1, hasPolygon, hasPolygon ? null : "Pendente", PolygonCommand,
            "Desenhar ou conferir a poligonal do processo no DWG.");
        // Done only with a polygon and no missing measures; with 3 missing the badge reads "3
        // medidas pendentes".
        ApplyStage(2, hasPolygon && missing == 0,
            !hasPolygon || missing <= 0 ? null
            : missing != 1 ? $"{missing} medidas pendentes"
            : "1 medida pendente",
            MeasuresCommand,
            "Conferir as medidas e os azimutes da poligonal.");
        // The stage 3 badge comes from the first failing check (closure, then lots, then parts);
        // the tooltip lists all split notes joined by " · " when there are any.
        ApplyStage(3, documentsReady,
            !hasPolygon ? null
            : !lotsReady ? "Fechamento pendente"
            : !hasLotDimensions ? "Defina lotes / partes comerciais"
            : !partyReady ? partsLabel
            : null,
            LotsCommand,
            splitDifferences.Count > 0 ? string.Join(" · ", splitDifferences) : "Memorial, lotes e conferência com a escritura.");
        // Done only when document work and data are both ready; "Dados pendentes" appears only
        // when the work is enabled but data are missing.
        ApplyStage(4, documentsWorkEnabled && dataReady,
            !documentsWorkEnabled ? null : dataReady ? null : "Dados pendentes",
            IssueCommand,
            documentsWorkEnabled && !dataReady
                ? "Antes de emitir, informe " + Join(missingData) + "."
                : "Emitir o caderno e os documentos do processo.");

        // First match wins: no process, no polygon, missing data, measures, missing lots, fold
        // review, other blockers, then ready. Data are checked before measures here, unlike the
        // stage order.
        if (active is null)
        {
            UpdateActionContext("Nenhum processo informado",
                "Desenhar poligonal",
                PolygonCommand);
            return;
        }
        if (!hasPolygon)
        {
            UpdateActionContext("Nenhuma poligonal ainda",
                "Desenhar poligonal",
                PolygonCommand);
            return;
        }
        if (!dataReady)
        {
            UpdateActionContext("Falta o que a prancha do Sapot estampa: " + Join(missingData) + ".",
                "Dados do processo",
                DocumentsCommand);
            return;
        }
        if (missing > 0)
        {
            UpdateActionContext(missing != 1 ? $"{missing} medidas a conferir." : "1 medida a conferir.",
                "Medidas",
                MeasuresCommand);
            return;
        }
        if (!hasLotDimensions)
        {
            UpdateActionContext("Falta definir lotes (Parcelamento).",
                "Definir lotes",
                PartsCommand);
            return;
        }
        // The fold-review case points straight to issuing even though documentsReady is false.
        if (!documentsReady && foldReviewable && documentsWorkEnabled)
        {
            UpdateActionContext("Parcelamento por fração: confira a dobra contra o lote mínimo de "
                    + ReurbMemorial.Meters(active.Data.MinArea) + " e a testada mínima de "
                    + ReurbMemorial.Meters(active.Data.MinFrontage) + ".",
                "Emitir documentos",
                IssueCommand);
            return;
        }
        // Reached for the remaining blockers: closure above 0.02, or split differences that are
        // not all fold notes.
        if (!documentsReady)
        {
            UpdateActionContext("Documentos bloqueados. Complete as pendências de poligonal, medidas e lote acima.",
                "Memorial e lotes",
                LotsCommand);
            return;
        }
        UpdateActionContext("Processo pronto para emitir.",
            "Emitir documentos",
            IssueCommand);
    }

    private string Summary(UrbanItem? active)
    {
        if (active is null) return "Abra ou crie um processo REURB para começar.";
        // An empty person line falls back to the service's applicant role followed by " a
        // definir".
        string person = active.Data.PeopleLocked
            ? "envolvidos preservados" : UrbanPrivacy.PersonLine(active.Data.Applicant, false);
        string owner = person.Length > 0
            ? person : UrbanServices.ApplicantRole(active.Data.Service) + " a definir";
        // The document is read again here; if it is null the summary is reported as having no
        // polygon.
        if (active.Outline is null || _document() is not { } document)
            return "Poligonal não desenhada · " + owner;

        ReurbMemorialData? memorial = UrbanBook.Memorial(document, active);
        if (memorial is null) return "Poligonal incompleta · " + owner;

        int missing = UrbanBook.Missing(UrbanBook.Sides(document, active));
        string measurement = missing > 0 ? $"{missing} medidas a conferir" : "poligonal completa";
        string lots = active.Data.Service == ParcelamentoService && active.Data.Parts.Count > 0
            ? " · " + SplitSummary(document, active)
            : string.Empty;
        // Produces "area · perimeter · measurement · owner", plus " · " and the parts summary for
        // a parcelamento that has parts.
        return $"{ReurbMemorial.Meters(memorial.Area)} · {ReurbMemorial.Meters(memorial.Perimeter)} · {measurement}" +
               $" · {owner}{lots}";
    }

    /// <summary>Resumo de uma linha sobre as partes — a diferença é o que responde à escritura.</summary>
    private static string SplitSummary(Document document, UrbanItem item)
    {
        // Only the first split note is shown; the difference value is printed whether or not notes
        // exist.
        UrbanSplitReport report = UrbanSplit.Check(document, item);
        string difference = ReurbMemorial.Meters(report.Difference);
        return report.Notes.Count > 0
            ? $"{item.Data.Parts.Count} partes (diferença de {difference}) — {report.Notes[0]}"
            : $"{item.Data.Parts.Count} partes (diferença de {difference} da escritura)";
    }
}
