/*
 * Builds and drives a docked checklist panel for the document that the injected delegate returns.
 * The panel shows a status bar with tool buttons, a next-step box, seven step rows with badges, a
 * tree of lots, public areas and issues, and a summary grid. Refresh is the only entry that
 * rebuilds content. It builds a ReurbContext, runs Check once, fills the tree through Item, and
 * then feeds the same issue list to BuildSummary, ShowSummary and ShowSteps. The panel does no
 * editing itself. Every command leaves through the Run or Act delegate that the host sets, and
 * these are read at click time, so they may be assigned before or after the first Refresh.
 */
namespace JalteTia.App.Controls;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

/// <summary>Passo e checagem REURB.</summary>
public sealed partial class ReurbPanel : DockPanel
{
    /// <summary>Quantos objetos cada grupo lista.</summary>
    public const int IssuesPerGroup = 100;

    public const string ShowSide = "@reurb:lado";
    public const string OpenSide = "@reurb:abrir-lado";
    public const string QuadraBacks = "@reurb:fundos";

    /// <summary>
    /// Seven titles. Their Length sizes every per-step array and the checklist loop, StepKindIcons
    /// is indexed with the same step numbers, and ShowSteps writes indices 0 to 6, so all three
    /// must keep the same count.
    /// </summary>
    private static readonly string[] StepTitles = [cpk.iqh.anh(), cpk.iqh.aiQ(), cpk.iqh.aLy(),
        cpk.iqh.UU(), cpk.iqh.anX(), cpk.iqh.sk(), cpk.iqh.uW()];
    private static readonly string[] StepKindIcons = [cpk.iqh.aLz(), cpk.iqh.alA(), cpk.iqh.alB(),
        cpk.iqh.alC(), cpk.iqh.aol(), cpk.iqh.amt(), cpk.iqh.alc()];

    /// <summary>
    /// Attached only to the public-areas node by Refresh: StreetFixGroup is used when the lFix
    /// condition holds, StreetGroup when there is more than one public street, and otherwise no
    /// group link is shown. Both groups share their first three arguments and end with false.
    /// </summary>
    private static readonly ReurbIssueGroup StreetGroup = new(cpk.iqh.aoM(), cpk.iqh.aNf(), cpk.iqh.aoM(),
        cpk.iqh.aom(), cpk.iqh.aNv(), cpk.iqh.aNW(), false);

    private static readonly ReurbIssueGroup StreetFixGroup = new(cpk.iqh.aoM(), cpk.iqh.aNf(), cpk.iqh.aoM(),
        cpk.iqh.aoN(), cpk.iqh.aNw(), cpk.iqh.aNX(), false);

    /// <summary>
    /// Called on every Refresh. A null result puts the panel into its empty placeholder state.
    /// </summary>
    private readonly Func<Document?> document;
    private readonly TreeView tree;
    private readonly TextBlock headerText;
    private readonly TextBlock modalityText;
    private readonly TextBlock nextText;
    private readonly Grid summaryGrid;
    private readonly Icon[] stepIcons;
    private readonly TextBlock[] stepBadgeTexts;
    private readonly Border[] stepBadges;
    /// <summary>
    /// Copy of each badge's text, kept so StepText and StepBadge can answer without reading
    /// controls. An empty string means the badge is hidden.
    /// </summary>
    private readonly string[] stepBadgeValues;
    /// <summary>
    /// Click actions indexed by step, replaced on each ShowSteps through SetStep. A null entry
    /// makes that step button do nothing.
    /// </summary>
    private readonly Action?[] stepActions;
    private readonly Button nextButton;
    private readonly Button[] stepButtons;
    /// <summary>
    /// Replaced wholesale by ShowSummary and read back through Summary and Details.
    /// </summary>
    private List<ReurbSummaryRow> summaryRows;
    /// <summary>
    /// Command run by the next-step button. ShowSteps sets it, and an empty value disables the
    /// button.
    /// </summary>
    private string nextCommand;
    /// <summary>
    /// True only while Refresh reselects the previously selected node, so OnTreeSelectionChanged
    /// does not send an Act for a selection the user did not make.
    /// </summary>
    private bool restoring;

    /// <summary>Executa um comando declarado.</summary>
    private Action<string>? run;

    /// <summary>
    /// Receives a tree node together with a command string, for actions that target one object
    /// rather than the whole drawing.
    /// </summary>
    private Action<ReurbNode, string>? act;

    /// <param name="document">Desenho em edição.</param>
    public ReurbPanel(Func<Document?> document)
    {
        this.tree = new TreeView
        {
            Name = cpk.iqh.amn(),
        };

        this.headerText = new TextBlock
        {
            Name = cpk.iqh.amO(),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        this.modalityText = new TextBlock
        {
            Name = cpk.iqh.amo(),
            Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        this.nextText = new TextBlock
        {
            Name = cpk.iqh.amP(),
            TextWrapping = TextWrapping.Wrap,
        };

        this.nextButton = new Button
        {
            Name = cpk.iqh.amp(),
            Content = cpk.iqh.Sj(),
            Margin = new Thickness(0, 6, 0, 0),
            Classes = { cpk.iqh.qd() },
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        this.summaryGrid = new Grid
        {
            Name = cpk.iqh.amQ(),
            ColumnDefinitions = new(cpk.iqh.alZ()),
            Margin = new Thickness(8, 6, 8, 8),
        };

        this.stepIcons = new Icon[StepTitles.Length];
        this.stepBadgeTexts = new TextBlock[StepTitles.Length];
        this.stepBadges = new Border[StepTitles.Length];
        this.stepButtons = new Button[StepTitles.Length];
        this.stepBadgeValues = new string[StepTitles.Length];
        this.stepActions = new Action?[StepTitles.Length];
        this.summaryRows = [];
        this.nextCommand = cpk.iqh.amq();
        this.document = document;
        this.Name = cpk.iqh.amR();

        this.nextButton.Click += this.OnNextClick;

        StackPanel lTools = new StackPanel()
        {
            Name = cpk.iqh.amr(),
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Each tuple is (control name, icon, tooltip, command) for one toolbar button, laid out
        // left to right in this order.
        foreach ((string title, string icon, string tip, string command) in new[]
        {
            (cpk.iqh.amS(), cpk.iqh.aLz(), cpk.iqh.ams(), cpk.iqh.amq()),
            (cpk.iqh.amT(), cpk.iqh.amt(), cpk.iqh.amU(), cpk.iqh.amu()),
            (cpk.iqh.amV(), cpk.iqh.amv(), cpk.iqh.amW(), cpk.iqh.amw()),
            (cpk.iqh.amX(), cpk.iqh.alC(), cpk.iqh.amx(), cpk.iqh.amY()),
            (cpk.iqh.amy(), cpk.iqh.tO(), cpk.iqh.to(), cpk.iqh.amZ()),
        })
        {
            Button button = new Button
            {
                Name = title,
                Classes = { cpk.iqh.PC(), cpk.iqh.Pc() },
                Content = new Icon { Kind = icon, Width = 16, Height = 16 },
            };
            ToolTip.SetTip(button, tip);
            // The lambda captures this iteration's command. The button whose command equals
            // cpk.iqh.amZ() refreshes the panel directly, and every other button forwards its
            // command to Run, which is read when the click happens.
            button.Click += (_, _) =>
            {
                if (command == cpk.iqh.amZ())
                {
                    this.Refresh();
                }
                else
                {
                    this.Run?.Invoke(command);
                }
            };

            lTools.Children.Add(button);
        }
        StackPanel lStatus = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                this.headerText,
                this.modalityText,
            },
        };
        // Two-column bar: the header and modality texts sit in column 0, and the tools are moved
        // to column 1 by the SetColumn call below.
        Grid lFourBar = new Grid
        {
            Name = cpk.iqh.amz(),
            ColumnDefinitions = new(cpk.iqh.RS()),
            Margin = new Thickness(8, 6, 6, 2),
            Children =
            {
                lStatus,
                lTools,
            },
        };
        Grid.SetColumn(lTools, 1);

        TextBlock lStepTitle = new TextBlock
        {
            Text = cpk.iqh.tt(),
            Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
            FontWeight = FontWeight.SemiBold,
        };
        Border lFourSeal = new Border
        {
            Name = cpk.iqh.aNA(),
            Margin = new Thickness(8, 4, 8, 2),
            Padding = new Thickness(10, 8),
            CornerRadius = new CornerRadius(4),
            Child = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    lStepTitle,
                    this.nextText,
                    this.nextButton,
                },
            },
        };
        // Binding to a resource observable, rather than assigning a brush once, keeps the box
        // background in step with resource or theme changes.
        lFourSeal.Bind(Border.BackgroundProperty, lFourSeal.GetResourceObservable(cpk.iqh.rT()));

        StackPanel lStepChecklist = new StackPanel
        {
            Name = cpk.iqh.aNa(),
            Margin = new Thickness(4),
        };
        // Builds one clickable row per step. Each row's status icon, badge text and badge border
        // are kept in the arrays so SetStep can update them later without rebuilding.
        for (int lfourIndex = 0; lfourIndex < StepTitles.Length; lfourIndex++)
        {
            // Per-iteration copy. The click lambda below must capture this value: capturing
            // lfourIndex would see its final value of 7 at click time and index past the end of
            // stepActions.
            int step = lfourIndex;
            // Starts empty so StepText and StepBadge work before the first ShowSteps call.
            this.stepBadgeValues[step] = string.Empty;

            // Status icon whose Kind SetStep swaps between two icons. Element names get the
            // 1-based step number appended, so step index 0 is named with suffix 1.
            this.stepIcons[step] = new Icon
            {
                Name = cpk.iqh.aNB() + (step + 1),
                Kind = cpk.iqh.tv(),
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Icon lThreeBar = new Icon
            {
                Kind = StepKindIcons[step],
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };
            // Visible 1-based step number, for example "3" for index 2.
            TextBlock lRowsSection = new TextBlock
            {
                Text = (step + 1).ToString(CultureInfo.InvariantCulture),
                Classes = { cpk.iqh.Qq() },
                Width = 14,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
            };
            TextBlock lStepLabel = new TextBlock
            {
                Name = cpk.iqh.aNb() + (step + 1),
                Text = StepTitles[step],
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(4, 0, 6, 0),
            };

            this.stepBadgeTexts[step] = new TextBlock
            {
                Name = cpk.iqh.aNC() + (step + 1),
                Classes = { cpk.iqh.Pc() },
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Starts hidden. SetStep shows it only when it receives non-empty badge text.
            this.stepBadges[step] = new Border
            {
                Padding = new Thickness(7, 1),
                CornerRadius = new CornerRadius(8),
                VerticalAlignment = VerticalAlignment.Center,
                Child = this.stepBadgeTexts[step],
                IsVisible = false,
            };
            this.stepBadges[step].Bind(Border.BackgroundProperty, this.stepBadges[step].GetResourceObservable(cpk.iqh.tX()));

            // Column 0 holds the status icon by default, and the remaining four children are
            // placed in columns 1 to 4 just below.
            Grid lBadgeGrid = new Grid
            {
                ColumnDefinitions = new(cpk.iqh.aLt()),
                Children =
                {
                    this.stepIcons[step],
                    lRowsSection,
                    lThreeBar,
                    lStepLabel,
                    this.stepBadges[step],
                },
            };
            Grid.SetColumn(lRowsSection, 1);
            Grid.SetColumn(lThreeBar, 2);
            Grid.SetColumn(lStepLabel, 3);
            Grid.SetColumn(this.stepBadges[step], 4);

            this.stepButtons[step] = new Button
            {
                Name = cpk.iqh.aNc() + (step + 1),
                Classes = { cpk.iqh.rb() },
                Content = lBadgeGrid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(4, 1),
                Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
            };
            // stepActions is looked up at click time, so a later SetStep can replace the action
            // without rewiring the handler.
            this.stepButtons[step].Click += (_, _) => this.stepActions[step]?.Invoke();

            lStepChecklist.Children.Add(this.stepButtons[step]);
        }

        StackPanel lFourStack = new StackPanel
        {
            Children =
            {
                lFourBar,
                lFourSeal,
                lStepChecklist,
                ReurbPanel.Separator(),
            },
        };
        DockPanel.SetDock(lFourStack, Dock.Top);

        // The summary is capped at 220 pixels high and scrolls vertically only.
        StackPanel lSelectPanel = new StackPanel
        {
            Children =
            {
                ReurbPanel.Separator(),
                new ScrollViewer
                {
                    MaxHeight = 220,
                    Content = this.summaryGrid,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                },
            },
        };
        DockPanel.SetDock(lSelectPanel, Dock.Bottom);

        // With horizontal scrolling off, long tree labels are trimmed with an ellipsis instead of
        // widening the view.
        ScrollViewer.SetHorizontalScrollBarVisibility(this.tree, ScrollBarVisibility.Disabled);
        this.tree.DoubleTapped += this.OnTreeDoubleTapped;
        this.tree.SelectionChanged += this.OnTreeSelectionChanged;

        // Order matters: the top and bottom stacks are docked first and the tree is added last, so
        // under DockPanel's default last-child fill the tree takes the remaining space.
        this.Children.Add(lFourStack);
        this.Children.Add(lSelectPanel);
        this.Children.Add(this.tree);
    }

    /// <summary>Executa um comando declarado.</summary>
    public Action<string>? Run
    {
        get => this.run;
        set => this.run = value;
    }

    public Action<ReurbNode, string>? Act
    {
        get => this.act;
        set => this.act = value;
    }

    /// <summary>
    /// Null when nothing is selected or when the selected item carries no ReurbNode tag, such as
    /// the overflow row added under a large issue group.
    /// </summary>
    public ReurbNode? SelectedNode => (this.tree.SelectedItem as TreeViewItem)?.Tag as ReurbNode;

    /// <summary>
    /// Depth-first, pre-order list of every node tag in the tree. Untagged rows are skipped, and
    /// the result is a fresh array, not a live view.
    /// </summary>
    public IReadOnlyList<ReurbNode> Nodes
    {
        get
        {
            List<ReurbNode> lList = [];
            lList.AddRange(
                ReurbPanel.Walk(this.tree.Items)
                    .Select(i => i.Tag)
                    .OfType<ReurbNode>()
            );

            return [.. lList];
        }
    }

    /// <summary>
    /// Labels of every tree row in pre-order, including untagged overflow rows, as TextOf reads
    /// them.
    /// </summary>
    public IReadOnlyList<string> NodeTexts
    {
        get
        {
            List<string> lList = [];
            lList.AddRange(
                ReurbPanel.Walk(this.tree.Items)
                    .Select(ReurbPanel.TextOf)
            );

            return [.. lList];
        }
    }

    public IReadOnlyList<ReurbSummaryRow> Summary => this.summaryRows;

    /// <summary>
    /// First line is the header. Then comes one line per summary row, formed as label, cpk.iqh.aG()
    /// and value, with the percent wrapped between cpk.iqh.fe() and cpk.iqh.lH() only when the row
    /// has a percent.
    /// </summary>
    public string Details
    {
        get
        {
            return string.Join(
                Environment.NewLine,
                new[] { this.Header }
                    .Concat(this.summaryRows.Select(i => i.Label + cpk.iqh.aG() + i.Value + (i.Percent.Length > 0 ? cpk.iqh.fe() + i.Percent + cpk.iqh.lH() : string.Empty)))
            );
        }
    }

    public string Header => this.headerText.Text ?? string.Empty;

    public string Next => this.nextText.Text ?? string.Empty;

    public string NextCommand => this.nextCommand;

    /// <summary>
    /// step is 1-based: StepText(1) reads StepTitles[0] and stepBadgeValues[0], and 0 or 8 throws.
    /// The badge is appended after cpk.iqh.ah() only when it is non-empty.
    /// </summary>
    public string StepText(int step)
    {
        return $"{step}{cpk.iqh.lS()}{StepTitles[step - 1]}{(this.stepBadgeValues[step - 1].Length == 0 ? string.Empty : cpk.iqh.ah() + this.stepBadgeValues[step - 1])}";
    }

    public string StepBadge(int step) => this.stepBadgeValues[step - 1];

    /// <summary>
    /// Same effect as clicking the step row, with a 1-based index. Does nothing while that step has
    /// no action.
    /// </summary>
    public void ClickStep(int step) => this.stepActions[step - 1]?.Invoke();

    /// <summary>
    /// Builds the context menu for a node from its Kind, Text, IssueKind and IsMissingSide only.
    /// Kinds are tested in order and the first match returns. Each pair is (menu header, command),
    /// and an empty list makes Item attach no menu.
    /// </summary>
    public static IReadOnlyList<(string Header, string Command)> MenuOf(ReurbNode node)
    {
        string? lKind = node.Kind;

        if (lKind == cpk.iqh.aND())
        {
            return
            [
                (cpk.iqh.aNg(), cpk.iqh.amq()),
                (cpk.iqh.aNH(), cpk.iqh.aNh()),
                (cpk.iqh.aNI(), cpk.iqh.aNi()),
                (cpk.iqh.sk(), cpk.iqh.amu()),
                (cpk.iqh.aNJ(), cpk.iqh.aNj()),
            ];
        }

        if (lKind == cpk.iqh.aNd())
        {
            return
            [
                (cpk.iqh.aNK(), cpk.iqh.aNk()),
                (cpk.iqh.aNL(), cpk.iqh.aNl()),
                (cpk.iqh.aNM(), cpk.iqh.aNj()),
            ];
        }

        if (lKind == cpk.iqh.aNE())
        {
            // A group node whose Text equals cpk.iqh.bN() gets a fixed menu. Any other group node
            // is matched by Key against ReurbIssueGroups.All, and gets the group's Action,
            // suffixed with cpk.iqh.anc(), as its first entry only when that Action is non-empty.
            if (node.Text == cpk.iqh.bN())
            {
                return
                [
                    (cpk.iqh.acH(), cpk.iqh.aNm()),
                    (cpk.iqh.aNI(), cpk.iqh.aNi()),
                    (cpk.iqh.aNN(), cpk.iqh.aNj()),
                ];
            }

            ReurbIssueGroup? lGroup1 = ReurbIssueGroups.All.FirstOrDefault(b => b.Key == node.Text);
            if (lGroup1 is not null && !string.IsNullOrEmpty(lGroup1.Action))
            {
                return
                [
                    (lGroup1.Action + cpk.iqh.anc(), lGroup1.Command),
                    (cpk.iqh.anD(), cpk.iqh.aNj()),
                ];
            }

            return [(cpk.iqh.anD(), cpk.iqh.aNj())];
        }

        if (lKind == cpk.iqh.amg())
        {
            // A missing-side issue gets its own two-entry menu before its issue kind is looked at.
            if (node.IsMissingSide)
            {
                return
                [
                    (cpk.iqh.aNn(), cpk.iqh.aNO()),
                    (cpk.iqh.acH(), cpk.iqh.aNo()),
                ];
            }

            // These two issue kinds share one menu, and the same pair is counted as doubtful in
            // ShowSteps and handled first on double-tap.
            if (node.IssueKind == cpk.iqh.@and() || node.IssueKind == cpk.iqh.anE())
            {
                return
                [
                    (cpk.iqh.aNr(), cpk.iqh.aNS()),
                    (cpk.iqh.ane(), cpk.iqh.aNj()),
                ];
            }

            // Other issue nodes look up their group by issue kind. Without a group Action, only
            // the last single-entry menu remains.
            ReurbIssueGroup? lGroup2 = ReurbIssueGroups.Of(node.IssueKind);
            if (lGroup2 is not null && !string.IsNullOrEmpty(lGroup2.Action))
            {
                return
                [
                    (lGroup2.Action + cpk.iqh.anc(), lGroup2.Command),
                    (cpk.iqh.ane(), cpk.iqh.aNj()),
                ];
            }

            return [(cpk.iqh.ane(), cpk.iqh.aNj())];
        }

        if (lKind == cpk.iqh.aNF())
        {
            return
            [
                (cpk.iqh.aNP(), cpk.iqh.aNp()),
                (cpk.iqh.aNQ(), cpk.iqh.aNh()),
                (cpk.iqh.aNq(), cpk.iqh.aNR()),
                (cpk.iqh.aNr(), cpk.iqh.aNS()),
                (cpk.iqh.aNs(), cpk.iqh.aNT()),
                (cpk.iqh.aNt(), cpk.iqh.aNU()),
                (cpk.iqh.aNJ(), cpk.iqh.aNj()),
            ];
        }

        if (lKind == cpk.iqh.aNf() || lKind == cpk.iqh.rt())
        {
            // The outer test admits two kinds. Street nodes always get the long menu here, while
            // area nodes get it only when their IssueKind is cpk.iqh.aNf(); that value is the
            // fifth ReurbNode argument that Refresh passes for street segments and street areas.
            // Every other area gets one entry.
            if (node.Kind == cpk.iqh.aNf() || node.IssueKind == cpk.iqh.aNf())
            {
                return
                [
                    (cpk.iqh.aNu(), cpk.iqh.aNV()),
                    (cpk.iqh.aNv(), cpk.iqh.aNW()),
                    (cpk.iqh.aNw(), cpk.iqh.aNX()),
                    (cpk.iqh.aNJ(), cpk.iqh.aNj()),
                ];
            }

            return [(cpk.iqh.aNJ(), cpk.iqh.aNj())];
        }

        if (lKind == cpk.iqh.aNe())
        {
            return
            [
                (cpk.iqh.aNw(), cpk.iqh.aNX()),
                (cpk.iqh.aNx(), cpk.iqh.aNY()),
                (cpk.iqh.aNv(), cpk.iqh.aNW()),
                (cpk.iqh.aNy(), cpk.iqh.aNZ()),
                (cpk.iqh.aNz(), cpk.iqh.anA()),
                (cpk.iqh.ana(), cpk.iqh.anB()),
            ];
        }

        if (lKind == cpk.iqh.aNG())
        {
            return
            [
                (cpk.iqh.anb(), cpk.iqh.anC()),
                (cpk.iqh.aNv(), cpk.iqh.aNW()),
                (cpk.iqh.aNJ(), cpk.iqh.aNj()),
            ];
        }

        return [];
    }

    /// <summary>
    /// Rebuilds the whole tree from the current document. It remembers the selection and the
    /// expanded container nodes before clearing, then rebuilds the tree, reselects the matching
    /// node, and finally updates the summary and steps from the same check result.
    /// </summary>
    public void Refresh()
    {
        ReurbNode? lKeep = this.SelectedNode;
        // Only four container kinds have their expansion remembered, keyed by KeyOf. The three
        // root nodes are instead reopened from fixed arguments further down.
        HashSet<string> lExpanded = ReurbPanel.Walk(this.tree.Items)
            .Where(static i => i.IsExpanded && i.Tag is ReurbNode node
                && (node.Kind == cpk.iqh.aNd() || node.Kind == cpk.iqh.aNE()
                    || node.Kind == cpk.iqh.aNf() || node.Kind == cpk.iqh.anP()))
            .Select(static i => ReurbPanel.KeyOf((ReurbNode)i.Tag!))
            .ToHashSet(StringComparer.Ordinal);
        this.tree.Items.Clear();
        Document? lDoc = this.document();
        // With no document, the header and modality get placeholder texts and the summary is
        // emptied. ShowSteps(null) resets every step, and the tree is left empty.
        if (lDoc is null)
        {
            this.headerText.Text = cpk.iqh.anF();
            this.modalityText.Text = cpk.iqh.Ui();
            this.ShowSummary([]);
            this.ShowSteps(null, []);

            return;
        }

        ReurbContext lContext = ReurbContext.Of(lDoc);
        List<ReurbIssue> lIssues = lContext.Check();

        // Issues with Handle 0 are not tied to a polyline and are left out of this per-lot lookup,
        // although they still appear in the issue groups below.
        Dictionary<ulong, List<ReurbIssue>> lByLot = lIssues.Where(i => i.Handle != 0)
            .GroupBy(i => i.Handle)
            .ToDictionary(g => g.Key, g => g.ToList());

        ReurbNucleus? lNucleus = lContext.Nucleus;
        // Municipality and state are both trimmed. The state is appended after cpk.iqh.nt() only
        // when both are non-empty: " A " with "B" gives "A", the separator, then "B", while an
        // empty municipality with "B" gives an empty string.
        string lPlace = lNucleus is null ? string.Empty
            : lNucleus.Municipality.Trim() + (lNucleus.Municipality.Trim().Length > 0 && lNucleus.State.Trim().Length > 0
                ? cpk.iqh.nt() + lNucleus.State.Trim() : string.Empty);
        this.headerText.Text = lNucleus is null
            ? cpk.iqh.anG()
            : ReurbText.Join(cpk.iqh.ah(),
                lNucleus.Name.Trim().Length > 0 ? lNucleus.Name : cpk.iqh.anf(),
                lPlace);
        this.modalityText.Text = lNucleus is null
            ? cpk.iqh.ang()
            : ReurbLists.Label(ReurbLists.Modalities, lNucleus.Modality);
        // The texts trim with an ellipsis, so the tooltips repeat them in full.
        ToolTip.SetTip(this.headerText, this.headerText.Text);
        ToolTip.SetTip(this.modalityText, this.modalityText.Text);

        List<ReurbQuadraInfo> lQuadras = ReurbQuadras.List(lContext.Lots);
        // The root node uses the nucleus polyline handle, or 0 when there is none, and is always
        // created expanded.
        TreeViewItem lModelNode = this.Item(
            new ReurbNode(cpk.iqh.aND(), lContext.NucleusPolyline?.Handle ?? 0, cpk.iqh.Md()),
            cpk.iqh.anH(),
            lNucleus is null ? cpk.iqh.anI() : lNucleus.Name.Trim().Length > 0 ? lNucleus.Name.Trim() : cpk.iqh.anh(),
            lNucleus is null ? cpk.iqh.ani() : this.headerText.Text + cpk.iqh.ah() + this.modalityText.Text,
            true);
        foreach (ReurbQuadraInfo lRow in lQuadras)
        {
            // Lots are matched to the quadra with ReurbQuadras.Same, then ordered by number with
            // NaturalComparer. The quadra label includes the sum of LotArea over these lots.
            List<ReurbLot> lQuadraLot = lContext.Lots.Where(i => ReurbQuadras.Same(i.Quadra, lRow.Name))
                .OrderBy(static i => i.Number, NaturalComparer.Instance).ToList();
            ReurbNode lQuadraNode = new(cpk.iqh.aNd(), 0, lRow.Name);
            TreeViewItem lItem = this.Item(lQuadraNode, cpk.iqh.anJ(),
                lRow.Label + cpk.iqh.ah() + ReurbText.SquareMeters(lQuadraLot.Sum(i => lContext.LotArea(i))),
                expanded: lExpanded.Contains(ReurbPanel.KeyOf(lQuadraNode)));
            foreach (ReurbLot lLot in lQuadraLot)
            {
                // A lot without issues gets an empty list. Its icon is cpk.iqh.uV() if any issue
                // is an error, cpk.iqh.tv() if it has only non-error issues, and cpk.iqh.anj() if
                // it has none.
                List<ReurbIssue> lLots = lByLot.GetValueOrDefault(lLot.Polyline.Handle) ?? [];
                bool lError1 = lLots.Any(static i => i.Error);
                string lBadge = lError1 ? cpk.iqh.uV()
                    : lLots.Count > 0 ? cpk.iqh.tv()
                    : cpk.iqh.anj();
                string lComputed = lLot.Data.Occupants > 0
                    ? ReurbText.Occupants(lLot.Data.Occupants)
                    : cpk.iqh.anK();
                string lValue1 = ReurbText.SquareMeters(lContext.LotArea(lLot));
                // The tooltip lists at most the first six issues of the lot, one per line.
                lItem.Items.Add(this.Item(
                    new ReurbNode(cpk.iqh.aNF(), lLot.Polyline.Handle, lLot.Title),
                    lBadge,
                    cpk.iqh.ank() + lLot.Number + cpk.iqh.ah() + lValue1 + cpk.iqh.ah() + lComputed,
                    lLot.Title + cpk.iqh.ah() + lValue1 + cpk.iqh.ah() + ReurbLists.Label(ReurbLists.Uses, lLot.Data.Use)
                        + cpk.iqh.ah() + ReurbLists.Label(ReurbLists.LotModalities, lLot.Data.Modality) + cpk.iqh.ah() + lComputed
                        + (lLots.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, lLots.Take(6).Select(static i => cpk.iqh.adQ() + i.Text)) : string.Empty)));
            }

            lModelNode.Items.Add(lItem);
        }

        this.tree.Items.Add(lModelNode);

        // Crossings are not counted as public streets. lFix needs at least one lot and then either
        // no public street, any axis, or any generated area. For example, 3 lots, 2 streets, no
        // axes and nothing generated give false, and since 2 > 1 the StreetGroup link is used.
        int lPublicStreets = lContext.Areas.Count(static i => i.IsStreet && !i.IsCrossing);
        bool lFix = lContext.Lots.Count > 0 && (lPublicStreets == 0
            || lContext.Axes.Count > 0 || lContext.Areas.Any(static i => i.Data.Generated));
        ReurbNode lPublicBadge = new(cpk.iqh.aNe(), 0, cpk.iqh.Md());
        TreeViewItem lPublicNode = this.Item(lPublicBadge, cpk.iqh.anL(), cpk.iqh.anl() + ReurbText.Number(lContext.Areas.Count),
            expanded: true,
            group: lFix ? ReurbPanel.StreetFixGroup : lPublicStreets > 1 ? ReurbPanel.StreetGroup : null);

        ReurbStreetMap lStreets = ReurbStreets.Map(lContext);
        // Only vias with two or more segments are grouped. Their segment handles are collected
        // here so the loop over remaining areas does not list them a second time, while a
        // single-segment via's area is listed there as a plain area.
        HashSet<ulong> lReachable = lStreets.Vias
            .Where(static i => i.Segments.Count > 1).SelectMany(static i => i.Segments).Select(static i => i.Polyline.Handle).ToHashSet();
        foreach (ReurbVia lVia in lStreets.Vias.Where(static v => v.Segments.Count > 1))
        {
            ReurbArea lHead = lVia.Segments[0];
            string lValue1 = ReurbText.SquareMeters(lVia.Area);
            // The via node takes the first segment's handle and the centroid of its outline, or
            // the default point when that segment has no outline.
            ReurbNode lViaNode = new(cpk.iqh.aNf(), lHead.Polyline.Handle, lVia.Name,
                lContext.Outline(lHead)?.Centroid ?? default);
            TreeViewItem lViaItem = this.Item(lViaNode, cpk.iqh.anM(), lVia.Name + cpk.iqh.ah() + ReurbText.Number(lVia.Segments.Count) + cpk.iqh.anm() + lValue1,
                lVia.Name + cpk.iqh.ah() + lVia.KindLabel + cpk.iqh.anN() + (lVia.WidthMeasured ? cpk.iqh.anO() : cpk.iqh.ann()) + cpk.iqh.ak() + LotGeometry.Meters(lVia.Width) + cpk.iqh.UY() + ReurbText.Number(lVia.Segments.Count) + cpk.iqh.anm() + lValue1,
                lExpanded.Contains(ReurbPanel.KeyOf(lViaNode)));

            foreach (ReurbArea lSegment in lVia.Segments)
            {
                LotOutline? lShape = lContext.Outline(lSegment);
                // A segment without an outline shows cpk.iqh.ano() instead of an area. A segment
                // without a Segment name falls back to cpk.iqh.FS(), and only its first letter is
                // capitalized.
                string lArea = lShape is null ? cpk.iqh.ano() : ReurbText.SquareMeters(lContext.SquareMeters(lShape.Area));
                string lName = lSegment.Segment?.Name ?? cpk.iqh.FS();
                lViaItem.Items.Add(this.Item(
                    new ReurbNode(cpk.iqh.rt(), lSegment.Polyline.Handle, lSegment.Title, lShape?.Centroid ?? default, cpk.iqh.aNf()),
                    cpk.iqh.anM(),
                    ReurbPanel.Capitalize(lName) + cpk.iqh.ah() + lArea,
                    lSegment.Title + cpk.iqh.ah() + lArea));
            }

            lPublicNode.Items.Add(lViaItem);
        }

        // Remaining areas are those outside the grouped vias, with crossings excluded because they
        // are listed under their own node. They are sorted ordinally by kind, then by title with
        // NaturalComparer.
        foreach (ReurbArea lRow1 in lContext.Areas.Where(i => !lReachable.Contains(i.Polyline.Handle) && !i.IsCrossing).OrderBy(static i => i.Data.Kind, StringComparer.Ordinal).ThenBy(static i => i.Title, NaturalComparer.Instance))
        {
            LotOutline? lShape = lContext.Outline(lRow1);
            string lArea = lShape is null ? cpk.iqh.ano() : ReurbText.SquareMeters(lContext.SquareMeters(lShape.Area));
            ReurbNode lAreaNode = new(cpk.iqh.rt(), lRow1.Polyline.Handle, lRow1.Title, lShape?.Centroid ?? default, lRow1.IsStreet ? cpk.iqh.aNf() : string.Empty);
            lPublicNode.Items.Add(this.Item(lAreaNode, ReurbPanel.AreaIcon(lRow1.Data.Kind), lRow1.Title + cpk.iqh.ah() + lArea,
                lRow1.Title + cpk.iqh.ah() + ReurbLists.Label(ReurbLists.AreaKinds, lRow1.Data.Kind) + cpk.iqh.ah() + lArea));
        }

        // The crossings node is added only when the street map reports at least one crossing.
        if (lStreets.Crossings.Count > 0)
        {
            ReurbNode lCrossingBadge = new(cpk.iqh.anP(), 0, cpk.iqh.Md());
            TreeViewItem lCrossingNode = this.Item(lCrossingBadge, cpk.iqh.anL(), cpk.iqh.anp() + ReurbText.Number(lStreets.Crossings.Count), cpk.iqh.anQ(),
                lExpanded.Contains(ReurbPanel.KeyOf(lCrossingBadge)));
            foreach (ReurbCrossing lCrossing in lStreets.Crossings)
            {
                string lValue1 = ReurbText.SquareMeters(lCrossing.Area);
                // Crossing state text: cpk.iqh.anr() when the crossing is its own, otherwise an
                // owner phrase built with WithArticle when OwnerName is set, else cpk.iqh.anq().
                string lState = lCrossing.Own ? cpk.iqh.anr()
                    : lCrossing.OwnerName.Length > 0 ? cpk.iqh.anR() + ReurbStreetKinds.WithArticle(lCrossing.OwnerName)
                    : cpk.iqh.anq();
                // The label pairs OwnerName with OtherName only when both NameA and NameB are
                // non-empty. Otherwise it falls back to cpk.iqh.anS().
                string lEntry = lCrossing.NameA.Length > 0 && lCrossing.NameB.Length > 0
                    ? lCrossing.OwnerName + cpk.iqh.ans() + ReurbStreetKinds.WithArticle(lCrossing.OtherName)
                    : cpk.iqh.anS();
                lCrossingNode.Items.Add(this.Item(new ReurbNode(cpk.iqh.aNG(), lCrossing.Polyline.Handle, lCrossing.Title, lCrossing.At),
                    cpk.iqh.anM(),
                    lEntry + cpk.iqh.ah() + lState + cpk.iqh.ah() + lValue1,
                    lCrossing.Title + cpk.iqh.ah() + lState
                        + (lCrossing.Own || lCrossing.Data.Reason.Length == 0 ? string.Empty : cpk.iqh.fe() + (lCrossing.Data.Manual ? cpk.iqh.anT() : lCrossing.Data.Reason) + cpk.iqh.lH())
                        + cpk.iqh.ah() + lValue1));
            }

            lPublicNode.Items.Add(lCrossingNode);
        }

        this.tree.Items.Add(lPublicNode);

        // Non-error issues are counted as the remainder: 5 issues with 2 errors give
        // ReurbText.Issues(2, 3). With no issues, the node uses other icon and label texts and
        // starts collapsed.
        int lError = lIssues.Count(static i => i.Error);
        TreeViewItem lIssueNode = this.Item(
            new ReurbNode(cpk.iqh.ant(), 0, cpk.iqh.Md()),
            lIssues.Count == 0 ? cpk.iqh.uC() : cpk.iqh.anU(),
            lIssues.Count == 0 ? cpk.iqh.ZR() : cpk.iqh.anu() + ReurbText.Issues(lError, lIssues.Count - lError),
            expanded: lIssues.Count > 0);
        // Split yields each group with its issues. The first issue supplies the group node's
        // handle, position and kind, so RunGroup and Act applied to the group node aim at that
        // first issue. Each list must therefore be non-empty.
        foreach ((ReurbIssueGroup tGroup, List<ReurbIssue> tIssues) in ReurbIssueGroups.Split(lIssues))
        {
            ReurbIssue lIssue = tIssues[0];
            ReurbNode lGroupNode = new(cpk.iqh.aNE(), lIssue.Handle, tGroup.Key, lIssue.At, lIssue.Kind);
            TreeViewItem lGroup = this.Item(lGroupNode,
                tIssues.Any(static i => i.Error) ? cpk.iqh.uV() : cpk.iqh.tv(),
                tGroup.Title(tIssues.Count), tGroup.Hint,
                expanded: lExpanded.Contains(ReurbPanel.KeyOf(lGroupNode)),
                group: tGroup);
            // At most IssuesPerGroup items are built per group to keep the tree small.
            foreach (ReurbIssue lRow in tIssues.Take(ReurbPanel.IssuesPerGroup))
            {
                // Issues of kind cpk.iqh.amh() or cpk.iqh.amH() get an extra tooltip suffix, and
                // other issues show just their text.
                string lTip = lRow.Kind == cpk.iqh.amh() ? lRow.Text + cpk.iqh.anV()
                    : lRow.Kind == cpk.iqh.amH() ? lRow.Text + cpk.iqh.anv()
                    : lRow.Text;

                TreeViewItem lIssueItemNode = this.Item(
                    new ReurbNode(cpk.iqh.amg(), lRow.Handle, lRow.Text, lRow.At, lRow.Kind, lRow.Side, lRow.From, lRow.To),
                    lRow.Error
                        ? cpk.iqh.uV()
                        : cpk.iqh.tv(),
                    lRow.Text, lTip
                );
                lGroup.Items.Add(lIssueItemNode);
            }

            if (tIssues.Count > ReurbPanel.IssuesPerGroup)
            {
                // Overflow row: 130 issues give 100 items plus this untagged row carrying
                // Number(30). It has no node, so it has no menu and no selection actions.
                lGroup.Items.Add(new TreeViewItem { Header = new TextBlock { Text = cpk.iqh.anW() + ReurbText.Number(tIssues.Count - ReurbPanel.IssuesPerGroup), Classes = { cpk.iqh.Qq() } } });
            }

            lIssueNode.Items.Add(lGroup);
        }

        this.tree.Items.Add(lIssueNode);

        // Reselection matches on kind, handle and text; if nothing matches, the selection becomes
        // null. The finally block clears restoring even if the assignment throws, because
        // otherwise selection events would stay suppressed.
        if (lKeep is not null)
        {
            this.restoring = true;
            try
            {
                this.tree.SelectedItem = ReurbPanel.Walk(this.tree.Items).FirstOrDefault(t => t.Tag is ReurbNode node
                    && node.Kind == lKeep.Kind && node.Handle == lKeep.Handle && node.Text == lKeep.Text);
            }
            finally
            {
                this.restoring = false;
            }
        }

        this.ShowSummary(ReurbPanel.BuildSummary(lContext, lQuadras.Count, lIssues));
        this.ShowSteps(lContext, lIssues);
    }

    /// <summary>
    /// Builds the summary rows: three fixed count rows, then area-table rows looked up by label,
    /// then a balance row when there is a nucleus, then an extra row for the cpk.iqh.CZp() group.
    /// </summary>
    private static List<ReurbSummaryRow> BuildSummary(ReurbContext context, int quadras, IReadOnlyList<ReurbIssue> issues)
    {
        List<ReurbSummaryRow> lSummary =
        [
            new(cpk.iqh.aLy(), context.Lots.Count == 0
                ? cpk.iqh.UW()
                : ReurbText.Number(context.Lots.Count) + cpk.iqh.Mv() + ReurbText.Count(quadras, cpk.iqh.aNd(), cpk.iqh.anw(), true)),
            new(cpk.iqh.anX(), context.Lots.Sum(i => i.Data.Occupants) is var occupants && occupants > 0
                ? ReurbText.Number(occupants)
                : cpk.iqh.UW()),
            new(cpk.iqh.aiQ(), context.Areas.Count == 0
                    ? cpk.iqh.FF()
                    : ReurbText.Number(context.Areas.Count)),
        ];
        List<ReurbAreaRow> lTable = context.AreaTable(true);
        // Looked up only when a nucleus exists. An absolute area below 0.005 counts as zero, which
        // is what lVacant marks.
        ReurbAreaRow? lLot = context.Nucleus is null ? null
            : lTable.FirstOrDefault(static i => i.Label.StartsWith(cpk.iqh.aOC(), StringComparison.Ordinal));
        bool lVacant = lLot is not null && Math.Abs(lLot.Area) < 0.005;
        // Pairs of (summary label, area-table label); the third pair uses the same string for
        // both. Rows absent from the table are skipped, and the third row is also dropped when
        // lVacant is true.
        foreach ((string lLabel, string lRow) in new[]
        {
            (cpk.iqh.anx(), cpk.iqh.anY()),
            (cpk.iqh.any(), cpk.iqh.anZ()),
            (cpk.iqh.anz(), cpk.iqh.anz()),
            (cpk.iqh.aOA(), cpk.iqh.aOa()),
        })
        {
            ReurbAreaRow? lValue = lTable.FirstOrDefault(i => i.Label == lRow);
            if (lValue is not null && !(lVacant && lLabel == cpk.iqh.anz()))
                lSummary.Add(new(lLabel, ReurbText.SquareMeters(lValue.Area),
                    ReurbText.Percent(lValue.Percent)));
        }

        if (context.Nucleus is not null)
        {
            ReurbAreaRow? lComputed = lTable.FirstOrDefault(i => i.Label.StartsWith(cpk.iqh.aOC(), StringComparison.Ordinal));
            // Near-zero balance gives a fixed value and is the only row built with true as a
            // fourth argument, which shows as Good in ShowSummary. Otherwise the sign picks the
            // label and magnitudes are shown: an area of -12.3 gives label cpk.iqh.aOB() with 12.3
            // square meters.
            if (lComputed is not null)
                lSummary.Add(Math.Abs(lComputed.Area) < 0.005
                    ? new(cpk.iqh.aOC(), cpk.iqh.aOc(), cpk.iqh.Md(), true)
                    : new(lComputed.Area > 0 ? cpk.iqh.aOb() : cpk.iqh.aOB(),
                            ReurbText.SquareMeters(Math.Abs(lComputed.Area)), ReurbText.Percent(Math.Abs(lComputed.Percent))));
        }

        ReurbAreaRow? lOut = lTable.FirstOrDefault(static i => i.Group == cpk.iqh.CZp());
        if (lOut is not null)
            lSummary.Add(new(cpk.iqh.aOD(),
                ReurbText.SquareMeters(lOut.Area), ReurbText.Percent(lOut.Percent)));

        return lSummary;
    }

    /// <summary>
    /// Clears and refills the grid with one auto-height row per entry. The label goes in column 0,
    /// the value in column 1, and the percent in column 2; a row without a percent lets its value
    /// span columns 1 and 2. The given list becomes summaryRows as is.
    /// </summary>
    private void ShowSummary(List<ReurbSummaryRow> rows)
    {
        this.summaryRows = rows;
        this.summaryGrid.Children.Clear();
        this.summaryGrid.RowDefinitions.Clear();
        for (int lIndex = 0; lIndex < rows.Count; lIndex++)
        {
            ReurbSummaryRow row = rows[lIndex];
            this.summaryGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 18 });
            TextBlock lLabel = new TextBlock
            {
                Text = row.Label,
                Classes = { cpk.iqh.pO(), cpk.iqh.Pc() },
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new(0, 0, 8, 0),
            };
            ToolTip.SetTip(lLabel, row.Label);
            TextBlock lValue = new TextBlock
            {
                Text = row.Value,
                Classes = { cpk.iqh.Pc() },
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextAlignment = TextAlignment.Right,
            };
            if (row.Good)
            {
                // Good rows take their foreground from a resource, so the colour follows resource
                // changes.
                lValue.Bind(TextBlock.ForegroundProperty, lValue.GetResourceObservable(cpk.iqh.Zp()));
            }

            Grid.SetRow(lLabel, lIndex);
            Grid.SetRow(lValue, lIndex);
            Grid.SetColumn(lValue, 1);
            this.summaryGrid.Children.Add(lLabel);
            this.summaryGrid.Children.Add(lValue);
            if (row.Percent.Length > 0)
            {
                TextBlock lPercent = new TextBlock
                {
                    Text = row.Percent,
                    Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    TextAlignment = TextAlignment.Right,
                    MinWidth = 58,
                    Margin = new(8, 0, 0, 0),
                };
                Grid.SetRow(lPercent, lIndex);
                Grid.SetColumn(lPercent, 2);
                this.summaryGrid.Children.Add(lPercent);
            }
            else
            {
                Grid.SetColumnSpan(lValue, 2);
            }
        }
    }

    /// <summary>
    /// Sets each step's done state, badge, tooltip and action, and then picks one next-step text,
    /// command and button caption. A null context resets all seven steps and disables the next
    /// button.
    /// </summary>
    private void ShowSteps(ReurbContext? context, IReadOnlyList<ReurbIssue> issues)
    {
        if (context is null)
        {
            for (int lIndex = 0; lIndex < ReurbPanel.StepTitles.Length; lIndex++)
                this.SetStep(lIndex, false, null, null, null, false);
            this.nextText.Text = cpk.iqh.UJ();
            this.nextCommand = string.Empty;
            this.nextButton.Content = cpk.iqh.Sj();
            this.nextButton.IsEnabled = false;

            return;
        }

        // These three flags are true when something is missing: lNucleus means no nucleus, lAreas
        // means no public areas, and lLots means no lots.
        bool lNucleus = context.Nucleus is null;
        bool lAreas = context.Areas.Count == 0;
        bool lLots = context.Lots.Count == 0;
        // Axis problems count three issue kinds together. Doubtful lots count the same two kinds
        // that MenuOf and the double-tap handler treat specially.
        int lAxis = issues.Count(static i => i.Kind == cpk.iqh.amH() || i.Kind == cpk.iqh.amh() || i.Kind == cpk.iqh.CZQ());
        int lOccupants = issues.Count(static i => i.Kind == cpk.iqh.CZq());
        int lErrors = issues.Count(static i => i.Error);
        int lDoubtful = issues.Count(static i => i.Kind == cpk.iqh.@and() || i.Kind == cpk.iqh.anE());

        // Step 0 is done when a nucleus exists, and shows a badge only when it is missing. Its
        // action always runs cpk.iqh.amq().
        this.SetStep(0, !lNucleus, lNucleus ? cpk.iqh.aOd() : null, () => this.Run?.Invoke(cpk.iqh.amq()),
            lNucleus ? cpk.iqh.aOe() : cpk.iqh.aOE(), false);
        // With no areas, the action runs cpk.iqh.aNY() if lots are also missing and cpk.iqh.aNX()
        // otherwise. With areas, it selects the public-areas node and the badge shows their count.
        this.SetStep(1, !lAreas, lAreas ? cpk.iqh.aOd() : ReurbText.Number(context.Areas.Count),
            lAreas ? () => this.Run?.Invoke(lLots ? cpk.iqh.aNY() : cpk.iqh.aNX())
                : () => this.SelectKind(cpk.iqh.aNe()),
            lAreas ? (lLots ? cpk.iqh.aOG() : cpk.iqh.aOf())
                : ReurbText.PublicAreas(context.Areas.Count) + cpk.iqh.aOF(), false);
        // Lots present with doubtful issues: the badge counts them, clicking jumps to the first
        // existing of two groups, and the step is marked with a warning. Lots present without
        // doubtful issues: the badge shows the lot count.
        this.SetStep(2, !lLots, lLots ? cpk.iqh.aOd() : lDoubtful > 0 ? ReurbText.Count(lDoubtful, cpk.iqh.aOg(), cpk.iqh.aOH(), true) : ReurbText.Number(context.Lots.Count),
            lLots ? () => this.Run?.Invoke(cpk.iqh.aOq())
                : lDoubtful > 0 ? () => this.SelectGroup(cpk.iqh.aOg(), cpk.iqh.@and())
                : () => this.SelectKind(cpk.iqh.aND()),
            lLots ? cpk.iqh.aOJ()
                : lDoubtful > 0 ? ReurbText.Count(lDoubtful, cpk.iqh.aOh(), cpk.iqh.aOI(), true) + cpk.iqh.aOi()
                : ReurbText.Lots(context.Lots.Count) + cpk.iqh.aOF(),
            lDoubtful > 0);
        // Done only when lots exist and no axis issue remains. Clicking tries the group for
        // cpk.iqh.bN() and then the one for cpk.iqh.CZQ(), falling back to the issue root.
        this.SetStep(3, lAxis == 0 && !lLots, lAxis > 0 ? ReurbText.Sides(lAxis) : null,
            lAxis > 0 ? () => this.SelectGroup(cpk.iqh.bN(), cpk.iqh.CZQ()) : () => this.Run?.Invoke(cpk.iqh.aNh()),
            lAxis > 0 ? ReurbText.Count(lAxis, cpk.iqh.aOK(), cpk.iqh.aOk(), false) + cpk.iqh.aOi() : cpk.iqh.aOj(),
            lAxis > 0);
        this.SetStep(4, lOccupants == 0 && !lLots, lOccupants > 0 ? ReurbText.Lots(lOccupants) : null,
            lOccupants > 0 ? () => this.SelectGroup(cpk.iqh.CZq()) : () => this.Run?.Invoke(cpk.iqh.aNR()),
            lOccupants > 0 ? ReurbText.Count(lOccupants, cpk.iqh.aOl(), cpk.iqh.aOM(), false) + cpk.iqh.aOi() : cpk.iqh.aOL(),
            lOccupants > 0);
        // Done when there is no error and a nucleus exists. The badge shows errors first,
        // otherwise the total issue count, otherwise nothing. Clicking runs cpk.iqh.amu() and then
        // selects the issue root.
        this.SetStep(5, lErrors == 0 && !lNucleus, lErrors > 0 ? ReurbText.Errors(lErrors) : issues.Count > 0 ? ReurbText.Warnings(issues.Count) : null,
            () =>
            {
                this.Run?.Invoke(cpk.iqh.amu());
                this.SelectKind(cpk.iqh.ant());
            },
            cpk.iqh.aOm(), lErrors > 0);
        // Done when there are no errors, no axis issues and lots exist. This step never shows a
        // badge.
        this.SetStep(6, lErrors == 0 && lAxis == 0 && !lLots, null,
            () => this.Run?.Invoke(cpk.iqh.aoE()), cpk.iqh.aON(), false);

        // Ordered decision chain where the first matching case wins: missing nucleus; lots present
        // but no street area or pending cpk.iqh.CZR() issues; no areas and no lots; empty-kind
        // issues; nearby issues; no lots; untreated sides; axis issues; occupant issues; any
        // remaining issue; otherwise the final command.
        if (lNucleus)
        {
            this.nextText.Text = cpk.iqh.aOn();
            this.nextCommand = cpk.iqh.amq();
            this.nextButton.Content = cpk.iqh.ams();
        }
        else if (!lLots && (!context.Areas.Any(static i => i.IsStreet) || issues.Any(static i => i.Kind == cpk.iqh.CZR())))
        {
            int lPendingCount = issues.Count(static i => i.Kind == cpk.iqh.CZR());
            this.nextText.Text = cpk.iqh.aOO() + (lPendingCount > 0 ? ReurbText.Count(lPendingCount, cpk.iqh.aOo(), cpk.iqh.aOP(), false) + cpk.iqh.nA() : string.Empty) + cpk.iqh.aOp();
            this.nextCommand = cpk.iqh.aNX();
            this.nextButton.Content = cpk.iqh.aNw();
        }
        else if (lAreas && lLots)
        {
            this.nextText.Text = cpk.iqh.aOQ();
            this.nextCommand = cpk.iqh.aOq();
            this.nextButton.Content = cpk.iqh.aOR();
        }
        else
        {
            int lEmpty = issues.Count(static i => i.Kind == cpk.iqh.CZr() || i.Kind == cpk.iqh.CZS());
            if (lEmpty > 0)
            {
                this.nextText.Text = cpk.iqh.aOr() + ReurbText.Count(lEmpty, cpk.iqh.aOS(), cpk.iqh.aOs(), false) + cpk.iqh.aOT();
                this.nextCommand = cpk.iqh.aNW();
                this.nextButton.Content = cpk.iqh.aNv();
            }
            else
            {
                int lNearby = issues.Count(static i => i.Kind == cpk.iqh.CZs());
                if (lNearby > 0)
                {
                    this.nextText.Text = cpk.iqh.aOt() + ReurbText.Count(lNearby, cpk.iqh.aOU(), cpk.iqh.aOu(), true) + cpk.iqh.aOV();
                    this.nextCommand = cpk.iqh.aNV();
                    this.nextButton.Content = cpk.iqh.aOv();
                }
                else if (lLots)
                {
                    this.nextText.Text = cpk.iqh.aOW();
                    this.nextCommand = cpk.iqh.aOq();
                    this.nextButton.Content = cpk.iqh.aOR();
                }
                else
                {
                    int lUntreated = issues.Count(static i => i.Kind == cpk.iqh.amh());
                    if (lUntreated > 0)
                    {
                        this.nextText.Text = cpk.iqh.aOw() + ReurbText.Count(lUntreated, cpk.iqh.aOX(), cpk.iqh.aOx(), false) + cpk.iqh.eR();
                        this.nextCommand = cpk.iqh.aNi();
                        this.nextButton.Content = cpk.iqh.aOY();
                    }
                    else if (lAxis > 0)
                    {
                        this.nextText.Text = cpk.iqh.aOy() + ReurbText.Count(lAxis, cpk.iqh.aOZ(), cpk.iqh.aOz(), false) + cpk.iqh.eR();
                        this.nextCommand = cpk.iqh.aNh();
                        this.nextButton.Content = cpk.iqh.UU();
                    }
                    else if (lOccupants > 0)
                    {
                        this.nextText.Text = cpk.iqh.aoA() + ReurbText.Count(lOccupants, cpk.iqh.aOl(), cpk.iqh.aOM(), false) + cpk.iqh.eR();
                        this.nextCommand = cpk.iqh.aNR();
                        this.nextButton.Content = cpk.iqh.anX();
                    }
                    else if (lErrors > 0 || issues.Count > 0)
                    {
                        this.nextText.Text = lErrors > 0
                            ? cpk.iqh.Um() + ReurbText.Count(lErrors, cpk.iqh.lY(), cpk.iqh.aoc(), false) + cpk.iqh.aoD()
                            : cpk.iqh.aoa() + ReurbText.Count(issues.Count, cpk.iqh.aoB(), cpk.iqh.aob(), false) + cpk.iqh.aoC();
                        this.nextCommand = cpk.iqh.amu();
                        this.nextButton.Content = cpk.iqh.sk();
                    }
                    else
                    {
                        this.nextText.Text = cpk.iqh.aod();
                        this.nextCommand = cpk.iqh.aoE();
                        this.nextButton.Content = cpk.iqh.uW();
                    }
                }
            }
        }

        // Enabled exactly when some command was chosen, which OnNextClick checks again before
        // running.
        this.nextButton.IsEnabled = this.nextCommand.Length > 0;
    }

    private void SetStep(int step, bool done, string? badge, Action? act, string? tip = null, bool warn = false)
    {
        // The done state swaps the icon between cpk.iqh.uC() and cpk.iqh.tv(). The badge is both
        // stored and displayed, warn toggles the cpk.iqh.uc() class on its text, and a null tip
        // clears the tooltip.
        this.stepIcons[step].Kind = done ? cpk.iqh.uC() : cpk.iqh.tv();
        this.stepBadgeValues[step] = badge ?? string.Empty;
        this.stepBadgeTexts[step].Text = badge ?? string.Empty;
        this.stepBadgeTexts[step].Classes.Set(cpk.iqh.uc(), warn);
        this.stepBadges[step].IsVisible = badge is not null && badge.Length > 0;
        this.stepActions[step] = act;
        ToolTip.SetTip(this.stepButtons[step], tip);
    }

    /// <summary>
    /// Finds the first node of the given kind in pre-order, then expands, selects and scrolls to
    /// it. Selecting it still passes through OnTreeSelectionChanged, and nothing happens when no
    /// node matches.
    /// </summary>
    private void SelectKind(string layer)
    {
        TreeViewItem? lWindow = ReurbPanel.Walk(this.tree.Items).FirstOrDefault(b => b.Tag is ReurbNode node && node.Kind == layer);
        if (lWindow is not null)
        {
            lWindow.IsExpanded = true;
            this.tree.SelectedItem = lWindow;
            lWindow.BringIntoView();
        }
    }

    /// <summary>
    /// Maps each argument to a group key through ReurbIssueGroups.Of and stops at the first group
    /// node present. It also expands that node's parent so the group is visible. If none exist, it
    /// selects the issue root instead.
    /// </summary>
    private void SelectGroup(params string[] groups)
    {
        foreach (string lGroup in groups)
        {
            string lKey = ReurbIssueGroups.Of(lGroup).Key;
            TreeViewItem? lNode = ReurbPanel.Walk(this.tree.Items).FirstOrDefault(t => t.Tag is ReurbNode node && node.Kind == cpk.iqh.aNE() && node.Text == lKey);
            if (lNode is not null)
            {
                if (lNode.Parent is TreeViewItem lParent)
                {
                    lParent.IsExpanded = true;
                }

                lNode.IsExpanded = true;
                this.tree.SelectedItem = lNode;
                lNode.BringIntoView();
                return;
            }
        }

        this.SelectKind(cpk.iqh.ant());
    }

    private static Border Separator()
    {
        Border lBorder = new Border
        {
            Height = 1,
            Margin = new(0, 2),
        };
        // The separator colour comes from a resource binding, like the other themed backgrounds.
        lBorder.Bind(Border.BackgroundProperty, lBorder.GetResourceObservable(cpk.iqh.rD()));

        return lBorder;
    }

    private static string Capitalize(string name)
    {
        // Upper-cases only the first character with invariant rules, so "rua a" becomes "Rua a".
        // An empty name is returned as is.
        return name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..];
    }

    private static string KeyOf(ReurbNode node)
    {
        // Kind, separator and text. For quadra nodes the text first passes through
        // ReurbQuadras.Key, so remembered expansion matches on that key rather than on the raw
        // name.
        return node.Kind + cpk.iqh.GP() + (node.Kind == cpk.iqh.aNd() ? ReurbQuadras.Key(node.Text) : node.Text);
    }

    private static string TextOf(TreeViewItem item)
    {
        // Grid headers, which include those built by Item, yield their first TextBlock child's
        // text. A bare TextBlock header, as used by the overflow row, yields its own text, and
        // anything else yields an empty string.
        return item.Header is Grid lGrid
            ? lGrid.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty
            : item.Header is TextBlock lBlock ? lBlock.Text ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Picks the tree icon for an area kind. Unlisted kinds fall back to cpk.iqh.anL().
    /// </summary>
    private static string AreaIcon(string kind)
    {
        if (kind == cpk.iqh.aNf())
            return cpk.iqh.anM();
        if (kind == cpk.iqh.aoe())
            return cpk.iqh.aoH();
        if (kind == cpk.iqh.aoF())
            return cpk.iqh.aoh();
        if (kind == cpk.iqh.aof())
            return cpk.iqh.aoI();
        if (kind == cpk.iqh.aoG())
            return cpk.iqh.aoi();
        if (kind == cpk.iqh.aog())
            return cpk.iqh.aoJ();

        return cpk.iqh.anL();
    }

    /// <summary>
    /// Builds a tree row: an icon, a trimmed title and an optional group action link, placed in a
    /// GroupHeader. The row is tagged with its node and given the context menu from MenuOf when
    /// that menu is non-empty. The tooltip defaults to the label.
    /// </summary>
    private TreeViewItem Item(ReurbNode node, string icon, string label, string? tip = null, bool expanded = false,
        ReurbIssueGroup? group = null)
    {
        TextBlock lTitle = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        GroupHeader lPanel = new GroupHeader { ColumnDefinitions = new(cpk.iqh.aoj()), VerticalAlignment = VerticalAlignment.Center };
        lPanel.Children.Add(new Icon { Kind = icon, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) });
        lPanel.Children.Add(lTitle);
        Grid.SetColumn(lTitle, 1);
        ToolTip.SetTip(lPanel, tip ?? label);

        // The link appears only for a group with a non-empty Action. Its text and icon share one
        // Panel and exactly one is visible, with GroupHeader switching them as the width changes;
        // the icon starts hidden.
        if (group is not null && !string.IsNullOrEmpty(group.Action))
        {
            TextBlock lLinkText = new TextBlock
            {
                Text = group.Action,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Icon lLinkIcon = new Icon
            {
                Kind = ReurbPanel.GroupIcon(group),
                Width = 16, Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false,
            };
            Button lLink = new Button
            {
                Name = cpk.iqh.aoK() + group.Key,
                Content = new Panel { Children = { lLinkText, lLinkIcon } },
                Tag = group.Action,
                Classes = { cpk.iqh.uG(), cpk.iqh.Pc() },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(8, 0, 4, 0),
            };
            lPanel.Title = lTitle;
            lPanel.Link = lLink;
            lPanel.LinkText = lLinkText;
            lPanel.LinkIcon = lLinkIcon;
            // Combines Action with Hint, first letter lowered. Hint must be non-empty, since its
            // first character is indexed.
            ToolTip.SetTip(lLink, group.Action + cpk.iqh.aG() + char.ToLowerInvariant(group.Hint[0]) + group.Hint[1..]);
            lLink.Click += (_, e) =>
            {
                // Marking the click handled keeps it from also acting on the tree item underneath.
                e.Handled = true;
                this.RunGroup(node, group);
            };
            Grid.SetColumn(lLink, 2);
            lPanel.Children.Add(lLink);
        }

        TreeViewItem lItem = new TreeViewItem { Header = lPanel, Tag = node, IsExpanded = expanded };
        IReadOnlyList<(string Header, string Command)> lMenu = ReurbPanel.MenuOf(node);
        if (lMenu.Count > 0)
        {
            ContextMenu lContext = new ContextMenu();
            foreach ((string lHeader, string lCommand) in lMenu)
            {
                MenuItem lMI = new MenuItem { Header = lHeader };
                lMI.Click += (_, _) =>
                {
                    // On a group node, the menu entry whose command equals the group's command
                    // goes through RunGroup so PerLot is honoured. Every other entry goes to Act
                    // with this node.
                    if (node.Kind == cpk.iqh.aNE() && group is not null && lCommand == group.Command)
                    {
                        this.RunGroup(node, group);
                    }
                    else
                    {
                        this.Act?.Invoke(node, lCommand);
                    }
                };

                lContext.Items.Add(lMI);
            }

            lItem.ContextMenu = lContext;
        }

        return lItem;
    }

    /// <summary>
    /// Chooses the icon shown in place of the link text when the header is compact. Commands not
    /// listed fall back to cpk.iqh.alc().
    /// </summary>
    private static string GroupIcon(ReurbIssueGroup group)
    {
        string? lCommand = group.Command;
        if (lCommand == cpk.iqh.aNm())
            return cpk.iqh.aok();
        if (lCommand == cpk.iqh.amq())
            return cpk.iqh.aLz();
        if (lCommand == cpk.iqh.aNp())
            return cpk.iqh.aoL();
        if (lCommand == cpk.iqh.aNh())
            return cpk.iqh.alC();
        if (lCommand == cpk.iqh.aNS())
            return cpk.iqh.amv();
        if (lCommand == cpk.iqh.aNR())
            return cpk.iqh.aol();
        if (lCommand == cpk.iqh.aNV() || lCommand == cpk.iqh.aNX() || lCommand == cpk.iqh.aNW() || lCommand == cpk.iqh.aNZ())
            return cpk.iqh.alA();

        return cpk.iqh.alc();
    }

    /// <summary>
    /// True only when a header whose link is named after the given group key is currently in
    /// compact mode. It is false when no such header exists.
    /// </summary>
    public bool GroupActionCompact(string group)
    {
        return ReurbPanel.Walk(this.tree.Items).Select(b => b.Header).OfType<GroupHeader>()
            .FirstOrDefault(h => h.Link is not null && h.Link.Name == cpk.iqh.aoK() + group)?.Compact == true;
    }

    /// <summary>
    /// Per-lot groups whose node has a non-zero handle send the node to Act. Otherwise the command
    /// goes to Run for the whole drawing, which also covers group nodes whose first issue has
    /// Handle 0.
    /// </summary>
    private void RunGroup(ReurbNode node, ReurbIssueGroup group)
    {
        if (group.PerLot && node.Handle != 0)
        {
            this.Act?.Invoke(node, group.Command);
        }
        else
        {
            this.Run?.Invoke(group.Command);
        }
    }

    /// <summary>
    /// Lazy, recursive pre-order walk, parents before children. Entries that are not TreeViewItem
    /// are skipped.
    /// </summary>
    private static IEnumerable<TreeViewItem> Walk(IEnumerable items)
    {
        foreach (TreeViewItem lItem in items.OfType<TreeViewItem>())
        {
            yield return lItem;
            foreach (TreeViewItem lChild in ReurbPanel.Walk(lItem.Items))
                yield return lChild;
        }
    }

    /// <summary>
    /// Header grid that switches its group link between full text and icon once the row becomes too
    /// narrow, and exposes the current mode through Compact.
    /// </summary>
    private sealed class GroupHeader : Grid
    {
        /// <summary>
        /// Width of the link in its full-text form. It is re-measured only while not compact,
        /// because in compact mode the link holds the narrower icon and would report a smaller
        /// width.
        /// </summary>
        private double linkWidth;

        public TextBlock? Title { get; set; }

        public Button? Link { get; set; }

        public TextBlock? LinkText { get; set; }

        public Icon? LinkIcon { get; set; }

        public bool Compact { get; private set; }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Only acts when all four parts are set and the offered width is finite. With infinite
            // width there is no limit to compare against.
            if (this.Title is not null && this.Link is not null && this.LinkText is not null
                && this.LinkIcon is not null && !double.IsInfinity(availableSize.Width))
            {
                if (!this.Compact)
                {
                    this.Link.Measure(Size.Infinity);
                    this.linkWidth = this.Link.DesiredSize.Width;
                }

                this.Title.Measure(Size.Infinity);
                // Icon width 16 plus margin 6 plus title plus link. With a title of 120 and a link
                // of 80 the total is 222, which exceeds 200 + 0.5, so the header turns compact.
                // The 0.5 allowance keeps rounding from toggling it.
                bool lCompact = 16 + 6 + this.Title.DesiredSize.Width + this.linkWidth > availableSize.Width + 0.5;
                // Visibility is changed only when the mode flips, so repeated measure passes make
                // no needless changes.
                if (lCompact != this.Compact)
                {
                    this.Compact = lCompact;
                    this.LinkText.IsVisible = !lCompact;
                    this.LinkIcon.IsVisible = lCompact;
                }
            }

            return base.MeasureOverride(availableSize);
        }
    }

    private void OnNextClick(object? _, RoutedEventArgs e)
    {
        // Does nothing while no next command is set.
        if (this.nextCommand.Length > 0)
        {
            this.Run?.Invoke(this.nextCommand);
        }
    }

    /// <summary>
    /// Dispatches a double-tap on the selected node by kind. Issue nodes check the doubtful kinds
    /// first, then a missing side, then use the default command. Other nodes check a missing side
    /// before kind. The model root runs a global command, and the remaining roots do nothing.
    /// </summary>
    private void OnTreeDoubleTapped(object? _, TappedEventArgs e)
    {
        if (this.SelectedNode is { } node)
        {
            string lKind = node.Kind;
            if (lKind == cpk.iqh.aNF())
            {
                this.Act?.Invoke(node, cpk.iqh.aNp());
            }
            else if (lKind == cpk.iqh.amg())
            {
                if (node.IssueKind == cpk.iqh.@and() || node.IssueKind == cpk.iqh.anE())
                {
                    this.Act?.Invoke(node, cpk.iqh.aNS());
                }
                else if (node.IsMissingSide)
                {
                    this.Act?.Invoke(node, cpk.iqh.aNO());
                }
                else
                {
                    this.Act?.Invoke(node, cpk.iqh.aNj());
                }
            }
            else if (node.IsMissingSide)
            {
                this.Act?.Invoke(node, cpk.iqh.aNO());
            }
            else if (lKind == cpk.iqh.aNG())
            {
                this.Act?.Invoke(node, cpk.iqh.anC());
            }
            else if (lKind == cpk.iqh.rt() || lKind == cpk.iqh.aNf())
            {
                this.Act?.Invoke(node, cpk.iqh.aNj());
            }
            else if (lKind == cpk.iqh.aND())
            {
                this.Run?.Invoke(cpk.iqh.amq());
            }
            else if (lKind == cpk.iqh.aNd())
            {
                this.Act?.Invoke(node, cpk.iqh.aNj());
            }
        }
    }

    private void OnTreeSelectionChanged(object? _, SelectionChangedEventArgs e)
    {
        // Ignored while Refresh restores the previous selection.
        if (this.restoring)
        {
            return;
        }

        // Selecting a lot sends cpk.iqh.aon(), and selecting a node with a missing side sends
        // cpk.iqh.aNo(). Any other selection sends nothing.
        if (this.SelectedNode is { } node && node.Kind == cpk.iqh.aNF())
        {
            this.Act?.Invoke(node, cpk.iqh.aon());
        }
        else if (this.SelectedNode is { } node1 && node1.IsMissingSide)
        {
            this.Act?.Invoke(node1, cpk.iqh.aNo());
        }
    }
}
