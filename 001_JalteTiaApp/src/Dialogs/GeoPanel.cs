/*
 * Drives a seven-step land-survey workflow in a side panel: the constructor builds every control
 * once, and Reload recomputes all displayed status from the document that documentSource returns
 * each time. Reload reads the perimeter state, the optional check result, the property data, the
 * glebas, the sheet pages and the edit history. From these it marks each step done or pending,
 * picks the single suggested next action, and rebuilds the neighbour, missing-stretch, data,
 * summary and check lists. The panel runs no commands itself: buttons hand command strings, zoom
 * point lists, data keys, edit actions and answers to the Run, Zoom, OpenData, Edit and Answer
 * callbacks, and nothing happens while a callback is null. Internally steps are 0-based array
 * indexes, while Open, ClickStep, StepBadge and StepText take 1-based step numbers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs
{
    /// <summary>
    /// Painel da disciplina de levantamento: guia o usuário pelas etapas, do limite do terreno à conclusão,
    /// e aciona os comandos do editor.
    /// </summary>
    public sealed partial class GeoPanel : DockPanel
    {
        /// <summary>
        /// Fixed culture for every number written into the summary and the rows, so output does not
        /// depend on the user's current culture.
        /// </summary>
        static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(cpk.iqh.bR());

        /// <summary>
        /// Seven step titles. Its length sizes every per-step array and fixes the number of cards,
        /// and Card, StepText and SetStep read it with a 0-based index.
        /// </summary>
        static readonly string[] StepTitles =
        {
            cpk.iqh.UT(), cpk.iqh.UU(), cpk.iqh.sk(), cpk.iqh.jC(),
            cpk.iqh.sP(), cpk.iqh.uv(), cpk.iqh.uW()
        };

        /// <summary>
        /// Runs parallel to StepTitles: entry i is the fixed icon beside step i's label. It must
        /// have at least as many entries as StepTitles, or the constructor loop throws.
        /// </summary>
        static readonly string[] StepIconKinds =
        {
            cpk.iqh.uw(), cpk.iqh.bN(), cpk.iqh.tl(), cpk.iqh.tK(),
            cpk.iqh.uX(), cpk.iqh.ux(), cpk.iqh.uY()
        };

        // Trechos listados por vez; o restante vira uma linha de contagem.
        const int PageSize = 20;

        /// <summary>
        /// Called again on every Reload, ClickStep and gleba change, so the panel holds no Document
        /// between calls. The null checks let it return null, and Reload then shows its no-document
        /// texts and a disabled next button.
        /// </summary>
        readonly Func<Document> documentSource;
        readonly TextBlock headerText;
        readonly TextBlock subheaderText;
        readonly TextBlock nextText;
        readonly TextBlock statsText;
        /// <summary>
        /// The per-step arrays below all have StepTitles.Length slots, and slot i belongs to step i
        /// + 1.
        /// </summary>
        readonly Icon[] stepIcons;
        readonly TextBlock[] stepLabels;
        readonly TextBlock[] stepBadges;
        readonly Border[] stepBadgeBorders;
        readonly Border[] stepMarkers;
        /// <summary>
        /// Plain-text copy of each step's badge, kept so StepBadge and StepText can read it without
        /// the controls; an empty string means no badge.
        /// </summary>
        readonly string[] badges;
        readonly StackPanel[] cards;
        /// <summary>
        /// Two-column label/value grid that ShowSummary clears and refills on every Reload.
        /// </summary>
        readonly Grid summaryGrid;
        readonly StackPanel missingDataPanel;
        readonly StackPanel allDataPanel;
        readonly Expander allDataExpander;
        readonly StackPanel missingStretchesPanel;
        readonly StackPanel neighborsPanel;
        /// <summary>
        /// Shown only while ShowLive has non-empty text; Reload clears it through ShowLive(null).
        /// </summary>
        readonly TextBlock liveText;
        readonly StackPanel checksPanel;
        readonly TextBlock proposalText;
        readonly Border proposalBorder;
        readonly ComboBox startCombo;
        readonly ComboBox directionCombo;
        readonly TextBox credentialBox;
        readonly NumericUpDown paddingBox;
        readonly ComboBox glebaCombo;
        // The next-step button, the step buttons, the "change vertices" button, the renumber box and
        // the document buttons.
        readonly Button nextButton;
        readonly Button[] stepButtons;
        readonly Button changeVerticesButton;
        readonly CheckBox renumberBox;
        readonly List<Button> documentButtons;
        /// <summary>
        /// Gleba list from the last Reload. glebaCombo item i describes glebas[i], and
        /// OnGlebaChanged bounds-checks the selected index against this list.
        /// </summary>
        List<GeoGleba> glebas = new();
        /// <summary>
        /// Holds the exact list given to the last ShowSummary, and Summary returns it.
        /// </summary>
        List<(string, string)> summary = new();
        /// <summary>
        /// Stays null until ShowCheck stores a result. Reload re-runs GeoPerimeter.Check only once
        /// this is non-null, and nothing in this class sets it back to null.
        /// </summary>
        GeoCheck? check;
        /// <summary>
        /// Set by SetNext. When it is null the next button is disabled and ClickNext does nothing.
        /// </summary>
        Action? nextAction;
        /// <summary>
        /// Step index that Reload last suggested. It starts at -1 so the first Reload always opens
        /// a card.
        /// </summary>
        int nextStep = -1;
        /// <summary>
        /// 0-based index of the visible card; -1 until the first Open.
        /// </summary>
        int openIndex = -1;
        /// <summary>
        /// Set by ShowDrawing and cleared at the start of every Reload; read through IsDrawing.
        /// </summary>
        bool drawing;
        /// <summary>
        /// Stays true while Reload refills glebaCombo. The SelectionChanged this triggers must not
        /// call GeoGlebas.SetActive and re-enter Reload.
        /// </summary>
        bool updatingGlebas;
        IReadOnlyList<GeoStretch> missingStretches = Array.Empty<GeoStretch>();
        Action<string>? run;
        Action<IReadOnlyList<Vector3d>>? zoom;
        Action<string?>? openData;
        IReadOnlyList<GeoDataValue> data = Array.Empty<GeoDataValue>();
        Action<GeoPanelAction>? edit;
        Action<string>? answer;
        /// <summary>
        /// Indexes into the current state's Vertices list, filled by Reload from
        /// GeoPerimeter.ChangeVertices.
        /// </summary>
        IReadOnlyList<int> changeVertices = Array.Empty<int>();
        IReadOnlyList<GeoConfrontanteItem> confrontantes = Array.Empty<GeoConfrontanteItem>();

        /// <summary>
        /// Each call of the default factory returns a new empty Document, so the panel reflects an
        /// empty document until another source is given.
        /// </summary>
        public GeoPanel()
            : this(static () => new Document())
        {
        }

        /// <summary>
        /// Builds every field before anything else, because the Reload call at the end writes to
        /// almost all of them. Layout comes next, then the initial Reload.
        /// </summary>
        public GeoPanel(Func<Document> document)
        {
            headerText = new TextBlock { Name = cpk.iqh.Sh(), FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            subheaderText = new TextBlock { Name = cpk.iqh.SI(), Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() }, TextTrimming = TextTrimming.CharacterEllipsis };
            nextText = new TextBlock { Name = cpk.iqh.Si(), TextWrapping = TextWrapping.Wrap };
            nextButton = new Button { Name = cpk.iqh.SJ(), Content = cpk.iqh.Sj(), Margin = new Thickness(0, 6, 0, 0), Classes = { cpk.iqh.qd() }, HorizontalAlignment = HorizontalAlignment.Left };
            statsText = new TextBlock { Name = cpk.iqh.SK(), TextWrapping = TextWrapping.Wrap, Classes = { cpk.iqh.Qq() }, IsVisible = false };

            // All per-step arrays get StepTitles.Length slots, one per step.
            stepIcons = new Icon[StepTitles.Length];
            stepLabels = new TextBlock[StepTitles.Length];
            stepBadges = new TextBlock[StepTitles.Length];
            stepBadgeBorders = new Border[StepTitles.Length];
            stepMarkers = new Border[StepTitles.Length];
            stepButtons = new Button[StepTitles.Length];
            badges = new string[StepTitles.Length];
            cards = new StackPanel[StepTitles.Length];
            summaryGrid = new Grid { Name = cpk.iqh.Sk(), ColumnDefinitions = new ColumnDefinitions(cpk.iqh.RS()), Margin = new Thickness(8, 6, 8, 8) };
            missingDataPanel = new StackPanel { Name = cpk.iqh.SL(), Spacing = 0 };
            allDataPanel = new StackPanel { Name = cpk.iqh.Sl(), Spacing = 0 };
            allDataExpander = new Expander { Name = cpk.iqh.SM(), HorizontalAlignment = HorizontalAlignment.Stretch };
            missingStretchesPanel = new StackPanel { Name = cpk.iqh.Sm(), Spacing = 0 };
            neighborsPanel = new StackPanel { Name = cpk.iqh.SN(), Spacing = 2 };
            liveText = new TextBlock { Name = cpk.iqh.Sn(), TextWrapping = TextWrapping.Wrap, IsVisible = false };
            // Stays hidden until Reload finds change vertices, and it gets its click handler only
            // then.
            changeVerticesButton = new Button { Name = cpk.iqh.SO(), Classes = { cpk.iqh.rb() }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, IsVisible = false };
            checksPanel = new StackPanel { Name = cpk.iqh.So(), Spacing = 2 };
            proposalText = new TextBlock { Name = cpk.iqh.SP(), TextWrapping = TextWrapping.Wrap };
            // Stays hidden until ShowProposal receives a non-null text.
            proposalBorder = new Border { Name = cpk.iqh.Sp(), Padding = new Thickness(8, 6), Margin = new Thickness(0, 6, 0, 0), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), IsVisible = false };
            // Two choices. The Settings getter maps index 1 to PerimeterStart.First and any other
            // index to North.
            startCombo = new ComboBox
            {
                Name = cpk.iqh.SQ(),
                ItemsSource = new[] { cpk.iqh.Sq(), cpk.iqh.SR() },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Index 1 means Clockwise is false; index 0, or no selection, reads back as Clockwise
            // true.
            directionCombo = new ComboBox
            {
                Name = cpk.iqh.Sr(),
                ItemsSource = new[] { cpk.iqh.SS(), cpk.iqh.Ss() },
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            renumberBox = new CheckBox { Name = cpk.iqh.ST(), Content = cpk.iqh.St(), IsChecked = true };
            credentialBox = new TextBox { Name = cpk.iqh.SU(), Watermark = cpk.iqh.Su() };
            // A null Value means no padding is set, and the Settings getter turns it into a null
            // Padding. Entered values are held between 1 and 8.
            paddingBox = new NumericUpDown { Name = cpk.iqh.SV(), Minimum = 1, Maximum = 8, Value = null, Increment = 1, FormatString = cpk.iqh.K(), Watermark = cpk.iqh.Sv() };
            // Shown by Reload only when the document has more than one gleba.
            glebaCombo = new ComboBox { Name = cpk.iqh.SW(), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(8, 2, 8, 2), IsVisible = false };
            documentButtons = new List<Button>();

            documentSource = document;
            Name = cpk.iqh.Sw();

            // CommandButton wires the click to Run with its third argument. The primary flag
            // stretches the button and adds the emphasis class.
            Button defineBoundary = CommandButton(cpk.iqh.SX(), cpk.iqh.Sx(), cpk.iqh.SY(), primary: true);
            ToolTip.SetTip(defineBoundary, cpk.iqh.Sy());
            Button boundaryFromTable = CommandButton(cpk.iqh.SZ(), cpk.iqh.Sz(), cpk.iqh.sA());
            ToolTip.SetTip(boundaryFromTable, cpk.iqh.sa());
            Button boundaryOther = CommandButton(cpk.iqh.sB(), cpk.iqh.sb(), cpk.iqh.sC());
            Button boundaryExtra = CommandButton(cpk.iqh.sc(), cpk.iqh.sD(), cpk.iqh.sd());
            ToolTip.SetTip(boundaryExtra, cpk.iqh.sE());
            Button fillSides = CommandButton(cpk.iqh.se(), cpk.iqh.sF(), cpk.iqh.sf(), primary: true);
            ToolTip.SetTip(fillSides, cpk.iqh.sG());
            Button sidesSecond = CommandButton(cpk.iqh.sg(), cpk.iqh.sH(), cpk.iqh.sh());
            Button sidesFirst = CommandButton(cpk.iqh.sI(), cpk.iqh.si(), cpk.iqh.sJ());
            ToolTip.SetTip(sidesFirst, cpk.iqh.sj());
            Button runCheck = CommandButton(cpk.iqh.sK(), cpk.iqh.sk(), cpk.iqh.sL(), primary: true);

            // Built by hand rather than through CommandButton because its click opens the data
            // editor through OpenData instead of Run.
            Button fillData = new()
            {
                Name = cpk.iqh.sl(),
                Content = cpk.iqh.sM(),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Classes = { cpk.iqh.qd() }
            };
            ToolTip.SetTip(fillData, cpk.iqh.sm());
            // OnFillMissingData passes the key of the first missing datum to OpenData, or null
            // when nothing is missing.
            fillData.Click += OnFillMissingData;

            Button dataExtra = CommandButton(cpk.iqh.sN(), cpk.iqh.JQ(), cpk.iqh.sn());
            ToolTip.SetTip(dataExtra, cpk.iqh.sO());
            allDataExpander.Content = allDataPanel;

            Button prepareSheet = CommandButton(cpk.iqh.so(), cpk.iqh.sP(), cpk.iqh.sp(), primary: true);
            ToolTip.SetTip(prepareSheet, cpk.iqh.sQ());
            Button documentsO = CommandButton(cpk.iqh.sq(), cpk.iqh.sR(), cpk.iqh.sr());
            ToolTip.SetTip(documentsO, cpk.iqh.sS());
            Button writeDocuments = CommandButton(cpk.iqh.ss(), cpk.iqh.sT(), cpk.iqh.st(), primary: true);
            ToolTip.SetTip(writeDocuments, cpk.iqh.sU());
            Button documentsQ = CommandButton(cpk.iqh.su(), cpk.iqh.sV(), cpk.iqh.sv());
            ToolTip.SetTip(documentsQ, cpk.iqh.sW());
            Button documentsR = CommandButton(cpk.iqh.sw(), cpk.iqh.sX(), cpk.iqh.sx());
            ToolTip.SetTip(documentsR, cpk.iqh.sY());
            Button documentsS = CommandButton(cpk.iqh.sy(), cpk.iqh.sZ(), cpk.iqh.sz());
            ToolTip.SetTip(documentsS, cpk.iqh.TA());
            Button documentsT = CommandButton(cpk.iqh.Ta(), cpk.iqh.TB(), cpk.iqh.Tb());
            ToolTip.SetTip(documentsT, cpk.iqh.TC());
            Button documentsU = CommandButton(cpk.iqh.Tc(), cpk.iqh.TD(), cpk.iqh.Td());
            ToolTip.SetTip(documentsU, cpk.iqh.TE());
            Button documentsV = CommandButton(cpk.iqh.Te(), cpk.iqh.TF(), cpk.iqh.Tf());
            ToolTip.SetTip(documentsV, cpk.iqh.TG());
            Button documentsW = CommandButton(cpk.iqh.Tg(), cpk.iqh.TH(), cpk.iqh.Th());
            ToolTip.SetTip(documentsW, cpk.iqh.TI());
            Button documentsX = CommandButton(cpk.iqh.Ti(), cpk.iqh.TJ(), cpk.iqh.Tj());
            ToolTip.SetTip(documentsX, cpk.iqh.TK());
            Button documentsY = CommandButton(cpk.iqh.Tk(), cpk.iqh.TL(), cpk.iqh.Tl());
            ToolTip.SetTip(documentsY, cpk.iqh.TM());
            Button documentsZ = CommandButton(cpk.iqh.Tm(), cpk.iqh.eO(), cpk.iqh.TN());
            ToolTip.SetTip(documentsZ, cpk.iqh.Tn());
            Button documentsAa = CommandButton(cpk.iqh.TO(), cpk.iqh.To(), cpk.iqh.TP());
            ToolTip.SetTip(documentsAa, cpk.iqh.Tp());
            // Reload enables these ten buttons only when GeoSheet.Pages returns at least one page.
            // documentsO, documentsQ and writeDocuments are not in the list, so Reload never
            // changes their enabled state.
            documentButtons.AddRange([documentsR, documentsS, documentsT, documentsU, documentsV, documentsW, documentsZ, documentsAa, documentsX, documentsY]);

            Button finish = CommandButton(cpk.iqh.TQ(), cpk.iqh.Tq(), cpk.iqh.TR(), primary: true);
            ToolTip.SetTip(finish, cpk.iqh.Tr());
            Button finishExtra = CommandButton(cpk.iqh.TS(), cpk.iqh.Ts(), cpk.iqh.TT());
            ToolTip.SetTip(finishExtra, cpk.iqh.Tt());
            Button sheetFirst = CommandButton(cpk.iqh.TU(), cpk.iqh.Tu(), cpk.iqh.TV());
            ToolTip.SetTip(sheetFirst, cpk.iqh.Tv());
            Button sheetSecond = CommandButton(cpk.iqh.TW(), cpk.iqh.Tw(), cpk.iqh.TX());
            ToolTip.SetTip(sheetSecond, cpk.iqh.Tx());
            Button sidesThird = CommandButton(cpk.iqh.TY(), cpk.iqh.Ty(), cpk.iqh.TZ());
            ToolTip.SetTip(sidesThird, cpk.iqh.Tz());
            Button extraFirst = CommandButton(cpk.iqh.tA(), cpk.iqh.ta(), cpk.iqh.tB());
            ToolTip.SetTip(extraFirst, cpk.iqh.tb());
            Button extraSecond = CommandButton(cpk.iqh.tC(), cpk.iqh.jd(), cpk.iqh.tc());
            ToolTip.SetTip(extraSecond, cpk.iqh.tD());
            Button sidesFourth = CommandButton(cpk.iqh.td(), cpk.iqh.tE(), cpk.iqh.te());
            ToolTip.SetTip(sidesFourth, cpk.iqh.tF());

            // Holds the controls that the Settings property reads and writes; Reload overwrites
            // them from the stored state.
            Expander settings = new()
            {
                Name = cpk.iqh.tf(),
                Header = cpk.iqh.tG(),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        Field(cpk.iqh.tg(), startCombo),
                        Field(cpk.iqh.tH(), directionCombo),
                        Field(string.Empty, renumberBox),
                        Field(cpk.iqh.th(), credentialBox),
                        Field(cpk.iqh.tI(), paddingBox)
                    }
                }
            };

            ToolTip.SetTip(glebaCombo, cpk.iqh.ti());
            // Selecting a gleba activates its polyline in the document and reloads, unless Reload
            // itself is refilling the combo.
            glebaCombo.SelectionChanged += OnGlebaChanged;

            StackPanel tools = new()
            {
                Name = cpk.iqh.tJ(),
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            (string, string, string, string)[] toolButtons =
            [
                (cpk.iqh.tj(), cpk.iqh.tK(), cpk.iqh.jC(), cpk.iqh.tk()),
                (cpk.iqh.tL(), cpk.iqh.tl(), cpk.iqh.tM(), cpk.iqh.sL()),
                (cpk.iqh.tm(), cpk.iqh.bN(), cpk.iqh.tN(), cpk.iqh.te()),
                (cpk.iqh.tn(), cpk.iqh.tO(), cpk.iqh.to(), cpk.iqh.tP())
            ];
            // k only reads the array. The deconstructed locals are fresh on each pass, so each
            // click lambda keeps its own command.
            for (int k = 0; k < toolButtons.Length; k++)
            {
                (string name, string icon, string hint, string command) = toolButtons[k];
                Button button = new()
                {
                    Name = name,
                    Classes = { cpk.iqh.PC(), cpk.iqh.Pc() },
                    Content = new Icon { Kind = icon, Width = 16, Height = 16 }
                };
                ToolTip.SetTip(button, hint);
                // Commands are compared by string value. A match with the last tuple's command
                // reloads the panel, a match with the first tuple's command opens the first
                // missing datum, and any other command goes to Run.
                button.Click += (_, _) =>
                {
                    if (command == cpk.iqh.tP())
                    {
                        Reload();
                    }
                    else if (command == cpk.iqh.tk())
                    {
                        // The key is null when no datum is missing, and OpenData receives that
                        // null.
                        OpenData?.Invoke(MissingData.FirstOrDefault()?.Field.Key);
                    }
                    else
                    {
                        Run?.Invoke(command);
                    }
                };
                tools.Children.Add(button);
            }

            StackPanel readout = new()
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { headerText, subheaderText }
            };
            // The readout sits in column 0 and the tool strip in column 1, set just below.
            Grid head = new()
            {
                Name = cpk.iqh.tp(),
                ColumnDefinitions = new ColumnDefinitions(cpk.iqh.RS()),
                Margin = new Thickness(8, 6, 6, 2),
                Children = { readout, tools }
            };
            Grid.SetColumn(tools, 1);

            // ClickNext and this handler both invoke nextAction, so a click and a programmatic
            // ClickNext behave the same.
            nextButton.Click += OnNext;

            // For these three buttons the caption and the reply string are the same value, and a
            // click sends the reply to Answer.
            Button accept = AnswerButton(cpk.iqh.tQ(), cpk.iqh.tq(), cpk.iqh.tq(), primary: true);
            ToolTip.SetTip(accept, cpk.iqh.tR());
            Button reject = AnswerButton(cpk.iqh.tr(), cpk.iqh.tS(), cpk.iqh.tS());
            ToolTip.SetTip(reject, cpk.iqh.ts());
            Button more = AnswerButton(cpk.iqh.tT(), cpk.iqh.qM(), cpk.iqh.qM());

            proposalBorder.Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    proposalText,
                    new WrapPanel { Children = { accept, Indent(reject), Indent(more) } }
                }
            };
            // Binding to the resource observable, instead of reading the brush once, keeps the
            // border colour in step with resource changes such as a theme switch.
            proposalBorder.Bind(Border.BorderBrushProperty, proposalBorder.GetResourceObservable(cpk.iqh.rd()));

            TextBlock nextTitle = new()
            {
                Text = cpk.iqh.tt(),
                Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
                FontWeight = FontWeight.SemiBold
            };
            Border nextCard = new()
            {
                Name = cpk.iqh.tU(),
                Margin = new Thickness(8, 4, 8, 2),
                Padding = new Thickness(10, 8),
                CornerRadius = new CornerRadius(4),
                Child = new StackPanel
                {
                    Spacing = 3,
                    Children = { nextTitle, nextText, nextButton, proposalBorder }
                }
            };
            // Same binding pattern: the card background follows the resource rather than a fixed
            // brush.
            nextCard.Bind(Border.BackgroundProperty, nextCard.GetResourceObservable(cpk.iqh.rT()));

            StackPanel steps = new()
            {
                Name = cpk.iqh.tu(),
                Margin = new Thickness(4)
            };
            // Builds one clickable row per step: a marker bar, a status icon, the step number, the
            // step's fixed icon, its label and a badge.
            for (int i = 0; i < StepTitles.Length; i++)
            {
                // A per-iteration copy is needed because all iterations of a C# for loop share i.
                // Capturing i would make every button call ClickStep(StepTitles.Length + 1).
                int index = i;
                badges[i] = string.Empty;
                // A 3-wide accent bar that Open shows with opacity 1 on the open step only; it
                // starts invisible.
                stepMarkers[i] = new Border { Width = 3, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 2, 4, 2), Opacity = 0 };
                stepMarkers[i].Bind(Border.BackgroundProperty, stepMarkers[i].GetResourceObservable(cpk.iqh.rd()));
                // Status icon whose Kind SetStep switches between its done and not-done kinds.
                stepIcons[i] = new Icon { Name = cpk.iqh.tV() + (i + 1), Kind = cpk.iqh.tv(), Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
                TextBlock number = new()
                {
                    Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                    Classes = { cpk.iqh.Qq() },
                    Width = 14,
                    TextAlignment = TextAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 0, 0)
                };
                Icon stepIcon = new() { Kind = StepIconKinds[i], Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
                stepLabels[i] = new TextBlock { Name = cpk.iqh.tW() + (i + 1), Text = StepTitles[i], VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0, 6, 0) };
                stepBadges[i] = new TextBlock { Name = cpk.iqh.tw() + (i + 1), Classes = { cpk.iqh.Pc() }, VerticalAlignment = VerticalAlignment.Center };
                stepBadgeBorders[i] = new Border { Padding = new Thickness(7, 1), CornerRadius = new CornerRadius(8), VerticalAlignment = VerticalAlignment.Center, Child = stepBadges[i], IsVisible = false };
                stepBadgeBorders[i].Bind(Border.BackgroundProperty, stepBadgeBorders[i].GetResourceObservable(cpk.iqh.tX()));

                // The marker stays in column 0 by default. The other five controls go to columns 1
                // to 5 just below.
                Grid body = new()
                {
                    ColumnDefinitions = new ColumnDefinitions(cpk.iqh.tx()),
                    Children = { stepMarkers[i], stepIcons[i], number, stepIcon, stepLabels[i], stepBadgeBorders[i] }
                };
                Grid.SetColumn(stepIcons[i], 1);
                Grid.SetColumn(number, 2);
                Grid.SetColumn(stepIcon, 3);
                Grid.SetColumn(stepLabels[i], 4);
                Grid.SetColumn(stepBadgeBorders[i], 5);

                stepButtons[i] = new Button { Name = cpk.iqh.tY() + (i + 1), Classes = { cpk.iqh.rb() }, Content = body, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(2, 1, 4, 1), Cursor = new Cursor(StandardCursorType.Hand) };
                // Passes the 1-based step number, which ClickStep expects.
                stepButtons[i].Click += (_, _) => ClickStep(index + 1);
                steps.Children.Add(stepButtons[i]);
            }

            StackPanel top = new()
            {
                Children = { head, glebaCombo, nextCard, steps, Separator() }
            };
            // Header, gleba selector, next-step card and step list are docked at the top; the
            // summary is docked at the bottom.
            DockPanel.SetDock(top, Dock.Top);

            StackPanel bottom = new()
            {
                Children = { Separator(), summaryGrid }
            };
            DockPanel.SetDock(bottom, Dock.Bottom);

            missingStretchesPanel.Margin = new Thickness(0, 2, 0, 2);

            // cards[i] belongs to step i + 1, and Card takes that 1-based number to pick its
            // heading from StepTitles.
            cards[0] = Card(1, defineBoundary, new WrapPanel { Children = { boundaryFromTable, Indent(boundaryOther), Indent(boundaryExtra) } }, statsText, settings);
            cards[1] = Card(2, fillSides, liveText, missingStretchesPanel, neighborsPanel, changeVerticesButton, Buttons(sidesFirst, sidesSecond, sidesThird, sidesFourth));
            cards[2] = Card(3, runCheck, checksPanel);
            cards[3] = Card(4, fillData, missingDataPanel, allDataExpander, Buttons(dataExtra));
            cards[4] = Card(5, prepareSheet, Buttons(sheetFirst, sheetSecond));
            // The step-6 card groups the document buttons under two section titles, and documentsO
            // sits in the middle group.
            cards[5] = Card(6, writeDocuments,
                Buttons(documentsQ, documentsT, documentsW),
                Title(cpk.iqh.ty(), cpk.iqh.tZ()),
                Buttons(documentsR, documentsS, documentsO, documentsU, documentsV, documentsZ, documentsAa, documentsX, documentsY),
                Title(cpk.iqh.tz(), cpk.iqh.UA()),
                Buttons(extraFirst, extraSecond));
            cards[6] = Card(7, finish, finishExtra);

            StackPanel cardStack = new()
            {
                Name = cpk.iqh.Ua(),
                Margin = new Thickness(8, 4, 8, 6)
            };
            // All seven cards are stacked, and Open keeps exactly one of them visible.
            cardStack.Children.AddRange(cards);

            Children.Add(top);
            Children.Add(bottom);
            // Added last so it fills the space left between the top and bottom docks, since
            // DockPanel stretches its last child.
            Children.Add(new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = cardStack
            });
            // Fills every display from the document at once. The callbacks are still null here, so
            // nothing is run.
            Reload();
        }

        /// <summary>
        /// Cards start hidden, get a name made of a prefix plus the 1-based number, and show the
        /// step title as a bold heading above the given children.
        /// </summary>
        static StackPanel Card(int number, params Control[] children)
        {
            StackPanel card = new() { Name = cpk.iqh.UB() + number, Spacing = 6, IsVisible = false };
            card.Children.Add(new TextBlock { Text = StepTitles[number - 1], FontWeight = FontWeight.SemiBold });
            card.Children.AddRange(children);
            return card;
        }

        /// <summary>
        /// One-pixel rule whose colour is bound to a resource.
        /// </summary>
        static Border Separator()
        {
            Border rule = new() { Height = 1, Margin = new Thickness(0, 2) };
            rule.Bind(Border.BackgroundProperty, rule.GetResourceObservable(cpk.iqh.rD()));
            return rule;
        }

        /// <summary>
        /// 1-based number of the open card. It reads 0 only while openIndex is still -1, which the
        /// constructor's Reload ends.
        /// </summary>
        public int OpenStep => openIndex + 1;

        /// <summary>
        /// Clamps first, so out-of-range numbers land on an end card: Open(0) opens step 1 and
        /// Open(9) opens step 7. Only the chosen card is visible, with its marker shown and its
        /// label set semi-bold.
        /// </summary>
        public void Open(int step)
        {
            openIndex = Math.Clamp(step, 1, StepTitles.Length) - 1;
            for (int index = 0; index < StepTitles.Length; index++)
            {
                cards[index].IsVisible = index == openIndex;
                stepMarkers[index].Opacity = index == openIndex ? 1 : 0;
                stepLabels[index].FontWeight = index == openIndex ? FontWeight.SemiBold : FontWeight.Normal;
            }
        }

        /// <summary>
        /// Opens the card and, the first time step 3 is opened, starts a check by running the same
        /// command string as the step-3 runCheck button. The check runs only when GeoPerimeter.Find
        /// gives a non-null result. After ShowCheck has stored a result, later clicks on step 3
        /// only open the card.
        /// </summary>
        public void ClickStep(int step)
        {
            Open(step);
            if (step == 3 && check == null)
            {
                Document? doc = documentSource();
                if (doc is not null && GeoPerimeter.Find(doc) is not null)
                {
                    Run?.Invoke(cpk.iqh.sL());
                }
            }
        }

        /// <summary>
        /// Takes a 1-based step with no range check, so 0 or a number above the step count throws.
        /// </summary>
        public string StepBadge(int step)
        {
            return badges[step - 1];
        }

        /// <summary>
        /// Caption currently on the next button, as set by SetNext.
        /// </summary>
        public string NextActionText => nextButton.Content as string ?? string.Empty;

        /// <summary>
        /// Runs the same action as clicking the next button, even when that button is disabled; a
        /// null action does nothing.
        /// </summary>
        public void ClickNext()
        {
            nextAction?.Invoke();
        }

        public IReadOnlyList<(string Label, string Value)> Summary => summary;

        public string Header => headerText.Text ?? string.Empty;

        public IReadOnlyList<GeoStretch> MissingStretches
        {
            get => missingStretches;
            private set => missingStretches = value;
        }

        public Action<string>? Run
        {
            get => run;
            set => run = value;
        }

        public Action<IReadOnlyList<Vector3d>>? Zoom
        {
            get => zoom;
            set => zoom = value;
        }

        public Action<string?>? OpenData
        {
            get => openData;
            set => openData = value;
        }

        public IReadOnlyList<GeoDataValue> Data
        {
            get => data;
            private set => data = value;
        }

        /// <summary>
        /// Builds a new list from Data on every read, so callers get a snapshot taken at the time
        /// of the read.
        /// </summary>
        public IReadOnlyList<GeoDataValue> MissingData => [.. Data.Where(static d => d.Missing)];

        public Action<GeoPanelAction>? Edit
        {
            get => edit;
            set => edit = value;
        }

        public Action<string>? Answer
        {
            get => answer;
            set => answer = value;
        }

        /// <summary>
        /// Empty while the proposal box is hidden, even if the text block still holds old text.
        /// </summary>
        public string Proposal => proposalBorder.IsVisible ? proposalText.Text ?? string.Empty : string.Empty;

        /// <summary>
        /// Only null hides the box; an empty string shows an empty proposal.
        /// </summary>
        public void ShowProposal(string? text)
        {
            proposalText.Text = text ?? string.Empty;
            proposalBorder.IsVisible = text is not null;
        }

        /// <summary>
        /// Empty while the live line is hidden.
        /// </summary>
        public string Live => liveText.IsVisible ? liveText.Text ?? string.Empty : string.Empty;

        public IReadOnlyList<int> ChangeVertices
        {
            get => changeVertices;
            private set { changeVertices = value; }
        }

        /// <summary>
        /// Unlike ShowProposal, both null and an empty string hide the line.
        /// </summary>
        public void ShowLive(string? text)
        {
            liveText.Text = text ?? string.Empty;
            liveText.IsVisible = !string.IsNullOrEmpty(text);
        }

        public string Next => nextText.Text ?? string.Empty;

        public string Stats => statsText.Text ?? string.Empty;

        /// <summary>
        /// Joins the 1-based step number, a separator and the title, then the badge with its own
        /// separator only when the badge is non-empty. The step is not range-checked.
        /// </summary>
        public string StepText(int step)
        {
            return $"{step}{cpk.iqh.lS()}{StepTitles[step - 1]}{(badges[step - 1].Length == 0 ? string.Empty : cpk.iqh.ah() + badges[step - 1])}";
        }

        public IReadOnlyList<GeoConfrontanteItem> Confrontantes
        {
            get => confrontantes;
            private set => confrontantes = value;
        }

        /// <summary>
        /// Empty when no check has been stored.
        /// </summary>
        public IReadOnlyList<GeoCheckItem> CheckItems => check?.Items ?? Array.Empty<GeoCheckItem>();

        public GeoSettings Settings
        {
            // Reads each control into a fresh settings record, so changes take effect only when a
            // caller reads this property.
            get
            {
                GeoSettings settings = new()
                {
                    Start = startCombo.SelectedIndex == 1 ? PerimeterStart.First : PerimeterStart.North,
                    Clockwise = directionCombo.SelectedIndex != 1,
                    Renumber = renumberBox.IsChecked ?? false
                };
                string text = (credentialBox.Text ?? string.Empty).Trim();
                // The credential is trimmed, and a blank or whitespace-only entry becomes null.
                settings = settings with { Credential = text.Length > 0 ? text : null };
                decimal? value = paddingBox.Value;
                // The decimal is truncated toward zero by the cast, so 2.7 would become 2; an
                // empty box gives a null Padding.
                settings = settings with { Padding = value.HasValue ? (int)value.GetValueOrDefault() : null };
                return settings;
            }

            set
            {
                // Inverse of the getter, except that every Start other than First selects index 0
                // and so reads back as North.
                startCombo.SelectedIndex = value.Start == PerimeterStart.First ? 1 : 0;
                directionCombo.SelectedIndex = value.Clockwise ? 0 : 1;
                renumberBox.IsChecked = value.Renumber;
                credentialBox.Text = value.Credential ?? string.Empty;
                paddingBox.Value = value.Padding is int padding ? padding : (decimal?)null;
            }
        }

        /// <summary>
        /// Empty when the combo is hidden, that is with one gleba or none, or when nothing is
        /// selected.
        /// </summary>
        public string GlebaText => glebaCombo.IsVisible ? (glebaCombo.SelectedItem as string) ?? string.Empty : string.Empty;

        public IReadOnlyList<string> GlebaItems
        {
            // Reload always assigns a List<string>, which satisfies IReadOnlyList<string>; any
            // other source gives an empty list.
            get => glebaCombo.ItemsSource as IReadOnlyList<string> ?? Array.Empty<string>();
        }

        /// <summary>
        /// Takes a 1-based number. Setting the index fires OnGlebaChanged, which activates that
        /// gleba and reloads. SelectGleba(0) gives index -1, which clears the selection, and the
        /// handler ignores it.
        /// </summary>
        public void SelectGleba(int number)
        {
            glebaCombo.SelectedIndex = number - 1;
        }

        public static string GlebaLabel(GeoGleba g, int count)
        {
            // Builds the label from the gleba's number out of count, its name, a parcel text
            // chosen by Internal, and an extra marker when the gleba is not Included.
            return $"{cpk.iqh.Ub()}{g.Number}{cpk.iqh.ak()}{count}{cpk.iqh.ah()}{g.Name}{cpk.iqh.fe()}{(g.Internal ? cpk.iqh.Uc() + g.Parcela : cpk.iqh.UC() + g.Parcela)}{(g.Included ? string.Empty : cpk.iqh.UD())}{cpk.iqh.lH()}";
        }

        /// <summary>
        /// Recomputes the whole panel from the current document. The check is refreshed first, so
        /// the step states, suggestion and rows below all see the same result. Settings are pushed
        /// into the controls before anything reads them.
        /// </summary>
        public void Reload()
        {
            // Any drawing preview ends on reload.
            drawing = false;
            Document? document = documentSource();
            GeoState? state = document is null ? null : GeoPerimeter.Read(document, null);
            // Re-runs the check only when one already exists. Results stay current after edits
            // without a check starting before the user asks for one.
            if (check is not null && document is not null)
            {
                check = GeoPerimeter.Check(document);
            }

            if (state is not null)
            {
                // Overwrites the settings controls with the stored settings, so edits not yet read
                // from Settings are lost on every Reload while a perimeter exists.
                Settings = state.Settings;
            }

            glebas = document is null ? new List<GeoGleba>() : GeoGlebas.All(document);
            // Suppresses OnGlebaChanged while ItemsSource and SelectedIndex change. Otherwise
            // SetActive would run and Reload would re-enter.
            updatingGlebas = true;
            glebaCombo.ItemsSource = glebas.Select(g => GlebaLabel(g, glebas.Count)).ToList();
            // FindIndex returns -1 when no gleba's polyline equals the state's, which leaves the
            // combo with no selection.
            glebaCombo.SelectedIndex = state is null ? -1 : glebas.FindIndex(g => g.Polyline == state.Polyline);
            glebaCombo.IsVisible = glebas.Count > 1;
            updatingGlebas = false;

            int points = document is null ? 0 : PointSurvey.Points(document).Count();
            // Number of perimeter sides with no neighbour assigned, checked through IsEmpty; 0
            // when there is no state.
            int emptySides = state is null ? 0 : state.Sides.Count(static s => s.IsEmpty);

            if (document is not null)
            {
                // Keeps only data that applies to this document and state; with no document the
                // list is empty.
                Data = [.. GeoPropertyData.Read(document, state).Where(static d => d.Applies)];
            }
            else
            {
                Data = Array.Empty<GeoDataValue>();
            }

            int missing = MissingData.Count;
            // SetStep takes 0-based indexes here. Step 2's badge is a singular text for one empty
            // side and a prefix, count and suffix otherwise, so 3 empty sides gives prefix + "3" +
            // suffix with the warning style.
            SetStep(0, state is not null);
            SetStep(1, state is not null && emptySides == 0,
                emptySides <= 0 ? null : emptySides == 1 ? cpk.iqh.Ue() : $"{cpk.iqh.Ud()}{emptySides}{cpk.iqh.UE()}",
                emptySides > 0);
            // Done only when a check exists and reports no errors. With a state the badge comes
            // from CheckText, which is null for a clean check, so a clean check shows no badge.
            SetStep(2, state is not null && check is not null && check.Errors == 0,
                state is null ? null : CheckText(check),
                check is not null && check.Errors > 0);
            SetStep(3, document is not null && missing == 0, missing > 0 ? GeoPropertyData.MissingText(missing) : null, missing > 0);

            // Step 5 is done only when the check has an item with this key whose status is Ok;
            // without a state or a check it stays pending.
            bool sheetChecked;
            if (state is not null)
            {
                GeoCheckItem? sheetItem = check?.Items.FirstOrDefault(static i => i.Key == cpk.iqh.xg());
                sheetChecked = sheetItem is not null && sheetItem.Status == GeoCheckStatus.Ok;
            }
            else
            {
                sheetChecked = false;
            }

            SetStep(4, sheetChecked);
            // Having pages completes step 6 and also enables the document buttons further down.
            bool hasPages = document is not null && GeoSheet.Pages(document).Count > 0;
            SetStep(5, hasPages);
            int edits = document is null ? 0 : DocState.Read(document, cpk.iqh.UF()).Edits.Count;
            // Step 7 is done once the history holds an entry with this summary text, and its badge
            // shows the number of recorded edits when there is at least one.
            bool finished = document is not null && DocState.Read(document, cpk.iqh.UF()).History.Any(static h => h.Summary == cpk.iqh.bnh());
            SetStep(6, finished, edits <= 0 ? null : $"{edits}{cpk.iqh.Uf()}");
            foreach (Button button in documentButtons)
            {
                button.IsEnabled = hasPages;
            }

            // Must run after Data is assigned, because it rebuilds both data panels from it.
            RefreshData();
            // The text is refreshed but hidden; only ShowDrawing makes the stats line visible.
            statsText.Text = state is null ? string.Empty : StateText(state);
            statsText.IsVisible = false;

            // Header and subheader use two specific data fields, trimmed. A fixed fallback text is
            // used when the field is absent or blank.
            string identifier = Data.FirstOrDefault(static d => d.Field.Key == cpk.iqh.Fg())?.Value.Trim() ?? string.Empty;
            string subtitle = Data.FirstOrDefault(static d => d.Field.Key == cpk.iqh.VR())?.Value.Trim() ?? string.Empty;
            headerText.Text = document is null ? cpk.iqh.UH() : state is null ? cpk.iqh.Ug() : identifier.Length > 0 ? identifier : cpk.iqh.UG();
            subheaderText.Text = document is null ? cpk.iqh.Ui() : state is null ? cpk.iqh.UI() : subtitle.Length > 0 ? subtitle : cpk.iqh.Uh();
            ToolTip.SetTip(headerText, headerText.Text);
            ToolTip.SetTip(subheaderText, subheaderText.Text);

            // Checks the conditions in workflow order, and the first unmet one sets the suggested
            // step, message, caption and action. For example, with a state, no empty sides and a
            // check with 2 errors, step index 2 is chosen and the action opens card 3.
            int step;
            if (document is null)
            {
                // With no document the action is null, so the next button is disabled.
                SetNext(step = 0, cpk.iqh.UJ(), cpk.iqh.Sj(), null);
            }
            else if (state is null && points == 0)
            {
                // Without a perimeter or any survey points, the suggestion runs a command
                // different from the one for defining the boundary.
                SetNext(step = 0, cpk.iqh.Uj(), cpk.iqh.UK(), () => Run?.Invoke(cpk.iqh.ayi()));
            }
            else if (state is null)
            {
                // Runs the same command string as the defineBoundary button on card 1.
                SetNext(step = 0, cpk.iqh.Uk(), cpk.iqh.UL(), () => Run?.Invoke(cpk.iqh.SY()));
            }
            else if (emptySides > 0)
            {
                string sidesText = emptySides == 1 ? cpk.iqh.Ue() : $"{cpk.iqh.Ud()}{emptySides}{cpk.iqh.UE()}";
                // Uses the same singular/plural wording as step 2's badge, and runs the same
                // command as the fillSides button.
                SetNext(step = 1, sidesText + cpk.iqh.Ul(), cpk.iqh.sF(), () => Run?.Invoke(cpk.iqh.sf()));
            }
            else if (check is null)
            {
                // Runs the same command as the runCheck button.
                SetNext(step = 2, cpk.iqh.UM(), cpk.iqh.sk(), () => Run?.Invoke(cpk.iqh.sL()));
            }
            else if (check.Errors > 0)
            {
                // Errors are fixed by hand, so the action only opens the check card to show them.
                SetNext(step = 2, $"{cpk.iqh.Um()}{check.Errors}{cpk.iqh.UN()}", cpk.iqh.Un(), () => Open(3));
            }
            else if (missing > 0)
            {
                // Sends the key of the first missing datum to OpenData.
                SetNext(step = 3, cpk.iqh.UO() + GeoPropertyData.MissingText(missing) + cpk.iqh.Uo(), cpk.iqh.UP(), () => OpenData?.Invoke(MissingData.FirstOrDefault()?.Field.Key));
            }
            else if (!sheetChecked)
            {
                // Runs the same command as the prepareSheet button.
                SetNext(step = 4, cpk.iqh.Up(), cpk.iqh.sP(), () => Run?.Invoke(cpk.iqh.sp()));
            }
            else if (!hasPages)
            {
                // Runs the same command as the writeDocuments button.
                SetNext(step = 5, cpk.iqh.UQ(), cpk.iqh.sT(), () => Run?.Invoke(cpk.iqh.st()));
            }
            else
            {
                // Runs the same command as the finish button.
                SetNext(step = 6, cpk.iqh.Uq(), cpk.iqh.Tq(), () => Run?.Invoke(cpk.iqh.TR()));
            }

            // Moves to the suggested card only when the suggestion changes or no card is open yet.
            // A card the user opened stays open across reloads that keep the same suggestion; step
            // + 1 converts to Open's 1-based number.
            if (step != nextStep || openIndex < 0)
            {
                nextStep = step;
                Open(step + 1);
            }

            // Any live text from an earlier operation is cleared on every reload.
            ShowLive(null);
            int vertexCount = state?.Vertices.Count ?? 0;
            if (state is not null)
            {
                // One entry per neighbour group. Its sides come from expanding each stretch
                // against the current vertex count, and it also keeps the stretches, total length
                // and kind.
                Confrontantes = [.. GeoPerimeter.Groups(state).Select(group => new GeoConfrontanteItem(
                    group.Name,
                    group.Color,
                    [.. group.Stretches.SelectMany(s => s.Sides(vertexCount))])
                {
                    Stretches = group.Stretches,
                    Length = group.Length,
                    Kind = group.Data.Kind
                })];
            }
            else
            {
                Confrontantes = Array.Empty<GeoConfrontanteItem>();
            }

            neighborsPanel.Children.Clear();
            foreach (GeoConfrontanteItem item in Confrontantes)
            {
                // Confrontantes is empty whenever state is null, so this loop only runs with a
                // non-null state.
                neighborsPanel.Children.Add(NeighborRow(item, state!));
            }

            // Only asked for when there are empty sides; otherwise an empty list hides the panel.
            MissingStretches = state is null || emptySides == 0 ? new List<GeoStretch>() : GeoPerimeter.EmptyStretches(state);
            missingStretchesPanel.Children.Clear();
            missingStretchesPanel.IsVisible = MissingStretches.Count > 0;
            if (state is not null && MissingStretches.Count > 0)
            {
                missingStretchesPanel.Children.Add(new TextBlock
                {
                    Name = cpk.iqh.UR(),
                    Text = cpk.iqh.Ur() + GeoPerimeter.SideCount(emptySides) + cpk.iqh.Mv() + GeoPerimeter.StretchCount(MissingStretches.Count),
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2)
                });
                // Lists at most PageSize stretches. With 27 missing stretches, 20 rows appear and
                // a final line counts the other 7.
                foreach (GeoStretch stretch in MissingStretches.Take(PageSize))
                {
                    missingStretchesPanel.Children.Add(StretchRow(state, stretch));
                }

                if (MissingStretches.Count > PageSize)
                {
                    missingStretchesPanel.Children.Add(new TextBlock
                    {
                        Text = cpk.iqh.US() + GeoPerimeter.StretchCount(MissingStretches.Count - PageSize),
                        Classes = { cpk.iqh.Qq() },
                        Margin = new Thickness(4, 0, 0, 0)
                    });
                }
            }

            // Counts data with any value, missing or not, for the filled/total row below.
            int filled = Data.Count(static d => d.Value.Length > 0);
            List<(string, string)> rows;
            if (state is not null)
            {
                (string, string)[] measures;
                // With Sgl present the summary shows Area and Length, plus PlaneArea divided by
                // 10000 in a third row: a PlaneArea of 25000 shows as 2.5 in that row's format.
                if (state.Sgl is not null)
                {
                    measures =
                    [
                        (cpk.iqh.Us(), GeoPerimeter.FormatArea(state.Area)),
                        (cpk.iqh.UT(), state.Length.ToString(cpk.iqh.Re(), Culture) + cpk.iqh.RX()),
                        (cpk.iqh.Ut(), (state.PlaneArea / 10000.0).ToString(cpk.iqh.bH(), Culture) + cpk.iqh.bh())
                    ];
                }
                else
                {
                    // Without Sgl only the plane area and plane length are shown.
                    measures =
                    [
                        (cpk.iqh.Ut(), GeoPerimeter.FormatArea(state.PlaneArea)),
                        (cpk.iqh.UT(), state.PlaneLength.ToString(cpk.iqh.Re(), Culture) + cpk.iqh.RX())
                    ];
                }

                string neighbors;
                if (Confrontantes.Count != 0)
                {
                    // The count of neighbour groups is followed by a pending-sides note: a fixed
                    // text when none are empty, a singular form for one, and the count for more.
                    string pending = emptySides <= 0
                        ? cpk.iqh.Uu()
                        : cpk.iqh.ah() + (emptySides == 1 ? cpk.iqh.Uv() : $"{cpk.iqh.UV()}{emptySides}{cpk.iqh.UE()}");
                    neighbors = Confrontantes.Count.ToString(Culture) + pending;
                }
                else
                {
                    neighbors = cpk.iqh.UW();
                }

                rows =
                [
                    .. measures,
                    (cpk.iqh.Fp(), state.Vertices.Count.ToString(Culture)),
                    (cpk.iqh.UU(), neighbors),
                    (cpk.iqh.jC(), $"{filled}{cpk.iqh.ak()}{Data.Count}")
                ];
            }
            else
            {
                rows = new List<(string, string)>();
            }

            ShowSummary(rows);
            // Change vertices are looked up only when at least one neighbour group exists.
            ChangeVertices = state is null || Confrontantes.Count == 0 ? new List<int>() : GeoPerimeter.ChangeVertices(state);
            changeVerticesButton.IsVisible = ChangeVertices.Count > 0;
            if (state is not null && ChangeVertices.Count > 0)
            {
                // The caption gives the count and at most eight vertex names, plus a marker when
                // there are more; 11 change vertices show "11", eight names and the marker.
                List<string> names = ChangeVertices.Select(index => state.Vertices[index].Name).ToList();
                changeVerticesButton.Content = new TextBlock
                {
                    Text = $"{cpk.iqh.Uw()}{names.Count}{cpk.iqh.Py()}{string.Join(cpk.iqh.Bj(), names.Take(8))}{(names.Count > 8 ? cpk.iqh.Fw() : string.Empty)}",
                    TextWrapping = TextWrapping.Wrap
                };
                List<Vector3d> positions = ChangeVertices.Select(index => state.Vertices[index].Position).ToList();
                // Removing the handler before adding it keeps reloads from stacking copies, and
                // the handler zooms to whatever positions are currently in Tag.
                changeVerticesButton.Click -= OnChangeVerticesClick;
                changeVerticesButton.Tag = positions;
                changeVerticesButton.Click += OnChangeVerticesClick;
            }

            checksPanel.Children.Clear();
            // Errors come first, then warnings, then all other statuses. OrderBy is stable, so
            // items with the same status keep their original order.
            foreach (GeoCheckItem item in CheckItems.OrderBy(static i => i.Status switch
            {
                GeoCheckStatus.Error => 0,
                GeoCheckStatus.Warning => 1,
                _ => 2
            }))
            {
                // CheckItems is empty when check is null, so the null-forgiving access only runs
                // with a stored check.
                checksPanel.Children.Add(CheckRow(item, check!.State));
            }
        }

        /// <summary>
        /// Live preview while the boundary is drawn: opens card 1 and shows the stats line. Area
        /// scales by metersPerUnit squared and length by metersPerUnit, so a 1000 × 1000 square at
        /// 0.001 gives area 1 and length 4.
        /// </summary>
        public void ShowDrawing(IReadOnlyList<Vector3d> vertices, double metersPerUnit)
        {
            drawing = true;
            Open(1);
            statsText.IsVisible = true;
            statsText.Text = cpk.iqh.UX() + Measures(PerimeterMath.Area(vertices) * metersPerUnit * metersPerUnit, PerimeterMath.Length(vertices, true) * metersPerUnit, vertices.Count);
        }

        public bool IsDrawing => drawing;

        public void ShowCheck(GeoCheck check)
        {
            // Stores the result so that Reload runs the check again from the document, then forces
            // card 3 open whatever step the suggestion picked.
            this.check = check;
            Reload();
            Open(3);
        }

        static string Measures(double area, double length, int count)
        {
            // Formats the area through GeoPerimeter.FormatArea, the length with the shared
            // culture, and the vertex count, each with fixed separators.
            return $"{GeoPerimeter.FormatArea(area)}{cpk.iqh.Ux()}{length.ToString(cpk.iqh.Re(), Culture)}{cpk.iqh.UY()}{count}{cpk.iqh.Uy()}";
        }

        static string StateText(GeoState state)
        {
            // With Sgl it reports the Sgl-based measures and then PlaneArea divided by 10000.
            // Otherwise it reports plane measures between fixed prefix and suffix texts.
            if (state.Sgl is not null)
            {
                return $"{cpk.iqh.Us()}{cpk.iqh.aG()}{Measures(state.Area, state.Length, state.Vertices.Count)}{cpk.iqh.Cg()}{cpk.iqh.Ut()}{cpk.iqh.aG()}{(state.PlaneArea / 10000.0).ToString(cpk.iqh.bH(), Culture)}{cpk.iqh.bh()}";
            }

            return cpk.iqh.UX() + Measures(state.PlaneArea, state.PlaneLength, state.Vertices.Count) + cpk.iqh.UZ();
        }

        /// <summary>
        /// A null check gives a not-yet-run text. Otherwise errors and then warnings are counted,
        /// with a singular wording for exactly one, and joined. A check with no errors and no
        /// warnings returns null, so the caller shows no badge.
        /// </summary>
        static string? CheckText(GeoCheck? check)
        {
            if (check is null)
            {
                return cpk.iqh.Uz();
            }

            List<string> list = new List<string>();
            if (check.Errors > 0)
            {
                list.Add(check.Errors != 1 ? $"{check.Errors}{cpk.iqh.uA()}" : cpk.iqh.ua());
            }

            if (check.Warnings > 0)
            {
                list.Add(check.Warnings != 1 ? $"{check.Warnings}{cpk.iqh.uB()}" : cpk.iqh.ub());
            }

            if (list.Count != 0)
            {
                return string.Join(cpk.iqh.Bj(), list);
            }

            return null;
        }

        /// <summary>
        /// Index is 0-based. A null or empty badge hides the pill and gives a tooltip of a fixed
        /// prefix plus the title. Otherwise the tooltip is the title, a separator and the badge
        /// with its first character lower-cased, so a badge "Abc" appears as "abc".
        /// </summary>
        void SetStep(int index, bool done, string? badge = null, bool warn = false)
        {
            stepIcons[index].Kind = done ? cpk.iqh.uC() : cpk.iqh.tv();
            badges[index] = badge ?? string.Empty;
            stepBadges[index].Text = badge ?? string.Empty;
            stepBadges[index].Classes.Set(cpk.iqh.uc(), warn);
            stepBadgeBorders[index].IsVisible = badge != null && badge.Length > 0;
            string tip = badge == null || badge.Length <= 0
                ? cpk.iqh.uD() + StepTitles[index]
                : $"{StepTitles[index]}{cpk.iqh.aG()}{char.ToLowerInvariant(badge[0])}{badge.Substring(1)}{cpk.iqh.ud()}";
            ToolTip.SetTip(stepButtons[index], tip);
        }

        /// <summary>
        /// A null action disables the button and also clears the action that ClickNext uses.
        /// </summary>
        void SetNext(int index, string message, string action, Action? run)
        {
            nextText.Text = message;
            nextButton.Content = action;
            nextButton.IsEnabled = run != null;
            nextAction = run;
        }

        /// <summary>
        /// Keeps the given list itself, not a copy, as Summary's value. It then rebuilds one
        /// auto-height row per pair, with the label trimmed in column 0 and the value right-aligned
        /// in column 1.
        /// </summary>
        void ShowSummary(List<(string Label, string Value)> rows)
        {
            summary = rows;
            summaryGrid.Children.Clear();
            summaryGrid.RowDefinitions.Clear();
            for (int i = 0; i < rows.Count; i++)
            {
                summaryGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto) { MinHeight = 18 });
                TextBlock cell = new()
                {
                    Text = rows[i].Label,
                    Classes = { cpk.iqh.pO(), cpk.iqh.Pc() },
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                ToolTip.SetTip(cell, rows[i].Label);
                TextBlock cell2 = new()
                {
                    Text = rows[i].Value,
                    Classes = { cpk.iqh.Pc() },
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    TextAlignment = TextAlignment.Right
                };
                Grid.SetRow(cell, i);
                Grid.SetRow(cell2, i);
                Grid.SetColumn(cell2, 1);
                summaryGrid.Children.Add(cell);
                summaryGrid.Children.Add(cell2);
            }
        }

        /// <summary>
        /// The row's text gives the stretch, its side count, its length and its bearing. The main
        /// button only zooms to the stretch. The side button zooms first so the view is on the
        /// stretch, then sends a Fill edit for it.
        /// </summary>
        Control StretchRow(GeoState state, GeoStretch stretch)
        {
            string text = GeoPerimeter.StretchText(state, stretch) + cpk.iqh.ah() + GeoPerimeter.SideCount(stretch.Count) + cpk.iqh.ah() + GeoPerimeter.StretchLength(state, stretch).ToString(cpk.iqh.Re(), Culture) + cpk.iqh.UY() + GeoPerimeter.Bearing(state, stretch);
            Icon icon = new Icon
            {
                Kind = cpk.iqh.tv(),
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Button button = new Button
            {
                Name = cpk.iqh.uE(),
                Classes = { cpk.iqh.rb() },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = new DockPanel
                {
                    Children =
                    {
                        Docked(icon, Dock.Left),
                        new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
                    }
                }
            };
            ToolTip.SetTip(button, cpk.iqh.ue());
            button.Click += delegate
            {
                Zoom?.Invoke(Vertices(state, [stretch]));
            };
            Button button2 = new Button
            {
                Name = cpk.iqh.uF(),
                Content = cpk.iqh.uf(),
                Classes = { cpk.iqh.uG(), cpk.iqh.Pc() },
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6, 4, 4, 0)
            };
            ToolTip.SetTip(button2, cpk.iqh.ug());
            button2.Click += delegate
            {
                Zoom?.Invoke(Vertices(state, [stretch]));
                Edit?.Invoke(new GeoPanelAction(GeoPanelActionKind.Fill, string.Empty, stretch));
            };
            return new DockPanel
            {
                Children =
                {
                    Docked(button2, Dock.Right),
                    button
                }
            };
        }

        /// <summary>
        /// Every missing datum appears in both panels. The two name prefixes keep the control names
        /// of the two copies apart.
        /// </summary>
        void RefreshData()
        {
            missingDataPanel.Children.Clear();
            allDataPanel.Children.Clear();
            foreach (GeoDataValue item in Data.Where(static d => d.Missing))
            {
                missingDataPanel.Children.Add(DataRow(item, cpk.iqh.uH()));
            }

            foreach (GeoDataValue item2 in Data)
            {
                allDataPanel.Children.Add(DataRow(item2, cpk.iqh.uh()));
            }

            // The header shows filled/total, for example 5 filled of 8 data gives "5" and "8"
            // between fixed texts. It is hidden when there is no data.
            allDataExpander.Header = $"{cpk.iqh.uI()}{Data.Count(static d => d.Value.Length > 0)}{cpk.iqh.ak()}{Data.Count}{cpk.iqh.lH()}";
            allDataExpander.IsVisible = Data.Count > 0;
        }

        /// <summary>
        /// Shows the value, or a placeholder chosen by Missing. Missing data get a resource-bound
        /// foreground, and empty data that are not missing get the dimmed class. Clicking passes
        /// the field key to OpenData.
        /// </summary>
        Button DataRow(GeoDataValue datum, string prefix)
        {
            TextBlock field = new()
            {
                Name = cpk.iqh.ui(),
                Text = datum.Value.Length > 0 ? datum.Value : (datum.Missing ? cpk.iqh.uj() : cpk.iqh.uJ()),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (datum.Missing)
            {
                field.Bind(TextBlock.ForegroundProperty, field.GetResourceObservable(cpk.iqh.RG()));
            }
            else if (datum.Value.Length == 0)
            {
                field.Classes.Add(cpk.iqh.Qq());
            }

            DockPanel content = new();
            // The label docks left and the optional from-sheet tag docks right before the value is
            // added last, so the value fills the space in between.
            content.Children.Add(Docked(new TextBlock
            {
                Text = datum.Field.Label,
                Width = 130,
                Classes = { cpk.iqh.Qq() },
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            }, Dock.Left));
            if (datum.FromSheet)
            {
                content.Children.Add(Docked(new TextBlock
                {
                    Name = cpk.iqh.uK(),
                    Text = cpk.iqh.uk(),
                    Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center
                }, Dock.Right));
            }

            content.Children.Add(field);
            Button button = new Button
            {
                Name = prefix + datum.Field.Key,
                Classes = { cpk.iqh.rb() },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = content
            };
            ToolTip.SetTip(button, datum.Missing ? cpk.iqh.ul() + datum.Field.Label : cpk.iqh.uL() + datum.Field.Label);
            // The key is copied into a local so the click lambda keeps it.
            string key = datum.Field.Key;
            button.Click += delegate
            {
                OpenData?.Invoke(key);
            };
            return button;
        }

        void OnChangeVerticesClick(object? sender, RoutedEventArgs args)
        {
            // Reads the positions Reload stored in Tag; if Tag holds no point list the click does
            // nothing.
            if (changeVerticesButton.Tag is IReadOnlyList<Vector3d> readOnlyList)
            {
                Zoom?.Invoke(readOnlyList);
            }
        }

        /// <summary>
        /// Builds a neighbour group entry: a colour swatch, the name, an optional details line, a
        /// button that zooms to all its stretches, a menu with rename, merge and remove, and a
        /// paged list of its stretches.
        /// </summary>
        Control NeighborRow(GeoConfrontanteItem item, GeoState state)
        {
            // The group's colour number goes through AciPalette.ToRgb to give the swatch an RGB
            // brush.
            RgbColor rgb = AciPalette.ToRgb(item.Color, true);
            Border swatch = new()
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(Color.FromRgb(rgb.R, rgb.G, rgb.B)),
                Margin = new Thickness(0, 2, 8, 0),
                VerticalAlignment = VerticalAlignment.Top
            };

            // When no kind matches, FirstOrDefault gives the default tuple, so kind is null and
            // the Where below drops it.
            string kind = GeoPerimeter.Kinds.FirstOrDefault(k => k.Item1 == item.Kind).Item2;
            StackPanel panel = new StackPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Name = cpk.iqh.uM(),
                        Text = item.Name,
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            };

            string? details;
            // Side count, length and stretch count are shown only for groups with more than one
            // stretch.
            if (item.Stretches.Count <= 1)
            {
                details = null;
            }
            else
            {
                details = GeoPerimeter.SideCount(item.Sides.Count) + cpk.iqh.ah() + item.Length.ToString(cpk.iqh.Re(), Culture) + cpk.iqh.um() + GeoPerimeter.StretchCount(item.Stretches.Count);
            }

            string text = string.Join(cpk.iqh.ah(), new[] { kind, details }.Where(static value => !string.IsNullOrEmpty(value)));
            if (text.Length > 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Name = cpk.iqh.uN(),
                    Text = text,
                    Classes = { cpk.iqh.Qq() },
                    TextWrapping = TextWrapping.Wrap
                });
            }

            Button button = new()
            {
                Name = cpk.iqh.un(),
                Classes = { cpk.iqh.rb() },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = new DockPanel
                {
                    Children =
                    {
                        Docked(swatch, Dock.Left),
                        panel
                    }
                }
            };
            ToolTip.SetTip(button, cpk.iqh.uO());
            button.Click += (_, _) => Zoom?.Invoke(Vertices(state, item.Stretches));

            Button more = new()
            {
                Name = cpk.iqh.uo(),
                Content = cpk.iqh.uP(),
                Classes = { cpk.iqh.rb() },
                Padding = new Thickness(6, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            ToolTip.SetTip(more, cpk.iqh.up());
            MenuItem mergeMenu = new MenuItem
            {
                Header = cpk.iqh.uQ(),
                Name = cpk.iqh.uq()
            };
            // Merge targets are all other groups. Names are compared ignoring case, so a group
            // differing only by case is not offered, and the submenu is disabled when no target
            // remains.
            foreach (GeoConfrontanteItem other in Confrontantes.Where(x => !string.Equals(x.Name, item.Name, StringComparison.OrdinalIgnoreCase)))
            {
                string target = other.Name;
                MenuItem option = new MenuItem
                {
                    Header = target
                };
                option.Click += (_, _) => Edit?.Invoke(new GeoPanelAction(GeoPanelActionKind.Merge, item.Name, null, target));
                mergeMenu.Items.Add(option);
            }

            mergeMenu.IsEnabled = mergeMenu.Items.Count > 0;

            MenuItem renameItem = new MenuItem { Header = cpk.iqh.uR(), Name = cpk.iqh.ur() };
            renameItem.Click += (_, _) => Edit?.Invoke(new GeoPanelAction(GeoPanelActionKind.Edit, item.Name, null));
            MenuItem removeItem = new MenuItem { Header = cpk.iqh.uS(), Name = cpk.iqh.us() };
            removeItem.Click += (_, _) => Edit?.Invoke(new GeoPanelAction(GeoPanelActionKind.Remove, item.Name, null));
            more.Flyout = new MenuFlyout
            {
                Items =
                {
                    renameItem,
                    mergeMenu,
                    removeItem
                }
            };

            StackPanel stack = new StackPanel
            {
                Spacing = 0,
                Margin = new Thickness(22, 0, 0, 2)
            };
            // Like the missing-stretch list, at most PageSize stretches get rows, each zooming on
            // click and offering a RemoveStretch edit.
            foreach (GeoStretch stretch in item.Stretches.Take(PageSize))
            {
                string items = GeoPerimeter.StretchText(state, stretch) + cpk.iqh.ah() + GeoPerimeter.SideCount(stretch.Count) + cpk.iqh.ah() + GeoPerimeter.StretchLength(state, stretch).ToString(cpk.iqh.Re(), Culture) + cpk.iqh.UY() + GeoPerimeter.Bearing(state, stretch);
                Button button2 = new Button
                {
                    Name = cpk.iqh.uT(),
                    Classes = { cpk.iqh.rb() },
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = new TextBlock
                    {
                        Text = items,
                        Classes = { cpk.iqh.Qq() },
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                button2.Click += (_, _) => Zoom?.Invoke(Vertices(state, [stretch]));
                Button button3 = new Button
                {
                    Name = cpk.iqh.ut(),
                    Content = cpk.iqh.uU(),
                    Classes = { cpk.iqh.rb() },
                    Padding = new Thickness(6, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                ToolTip.SetTip(button3, cpk.iqh.uu());
                button3.Click += (_, _) => Edit?.Invoke(new GeoPanelAction(GeoPanelActionKind.RemoveStretch, item.Name, stretch));
                stack.Children.Add(new DockPanel
                {
                    Children =
                    {
                        Docked(button3, Dock.Right),
                        button2
                    }
                });
            }

            // Counts the stretches beyond PageSize; a group with 23 stretches shows 20 rows and a
            // line for 3.
            if (item.Stretches.Count > PageSize)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = cpk.iqh.US() + GeoPerimeter.StretchCount(item.Stretches.Count - PageSize),
                    Classes = { cpk.iqh.Qq() },
                    Margin = new Thickness(4, 0, 0, 0)
                });
            }

            return new StackPanel
            {
                Children =
                {
                    new DockPanel
                    {
                        Children =
                        {
                            Docked(more, Dock.Right),
                            button
                        }
                    },
                    stack
                }
            };
        }

        /// <summary>
        /// Gives each side's start and end vertex, wrapping the end with modulo. With 5 vertices,
        /// side 4 yields vertices 4 and 0. Corners shared by neighbouring sides appear twice.
        /// </summary>
        static List<Vector3d> Vertices(GeoState state, IEnumerable<GeoStretch> stretches)
        {
            int count = state.Vertices.Count;
            return stretches
                .SelectMany(stretch => stretch.Sides(count)
                    .SelectMany(side => new[] { state.Vertices[side].Position, state.Vertices[(side + 1) % count].Position }))
                .ToList();
        }

        /// <summary>
        /// An Ok check uses the same done icon as a completed step, a warning uses the pending
        /// icon, and any other status uses a third icon. A click zooms to the item's vertices, or
        /// to the whole perimeter when the item lists none.
        /// </summary>
        Control CheckRow(GeoCheckItem item, GeoState state)
        {
            Icon icon = new Icon
            {
                Kind = item.Status switch
                {
                    GeoCheckStatus.Ok => cpk.iqh.uC(),
                    GeoCheckStatus.Warning => cpk.iqh.tv(),
                    _ => cpk.iqh.uV()
                },
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            Button button = new Button
            {
                Classes = { cpk.iqh.rb() },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = new DockPanel
                {
                    Children =
                    {
                        Docked(icon, Dock.Left),
                        new TextBlock
                        {
                            Text = item.Text,
                            TextWrapping = TextWrapping.Wrap,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                }
            };
            button.Click += (_, _) =>
            {
                // With no Zoom callback the click does nothing.
                if (state is null || Zoom is null)
                {
                    return;
                }

                IReadOnlyList<Vector3d> points;
                if (item.Vertices.Count <= 0)
                {
                    points = [.. state.Vertices.Select(static v => v.Position)];
                }
                else
                {
                    points = [.. item.Vertices.Select(index => state.Vertices[index].Position)];
                }

                Zoom.Invoke(points);
            };
            return button;
        }

        /// <summary>
        /// Non-primary buttons stay left-aligned at their natural width; primary ones stretch and
        /// get the emphasis class.
        /// </summary>
        Button CommandButton(string name, string caption, string command, bool primary = false)
        {
            Button button = new Button
            {
                Name = name,
                Content = caption,
                HorizontalAlignment = primary ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            if (primary)
            {
                button.Classes.Add(cpk.iqh.qd());
            }

            button.Click += (_, _) => Run?.Invoke(command);
            return button;
        }

        /// <summary>
        /// Same pattern as CommandButton, except the click sends the reply to Answer rather than a
        /// command to Run.
        /// </summary>
        Button AnswerButton(string name, string caption, string reply, bool primary = false)
        {
            Button button = new Button
            {
                Name = name,
                Content = caption,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            if (primary)
            {
                button.Classes.Add(cpk.iqh.qd());
            }

            button.Click += (_, _) => Answer?.Invoke(reply);
            return button;
        }

        static TextBlock Title(string name, string value)
        {
            return new TextBlock
            {
                Name = name,
                Text = value,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 6, 0, 0)
            };
        }

        /// <summary>
        /// Replaces each child's existing Margin, which is why the buttons placed with Indent are
        /// kept in separate WrapPanels.
        /// </summary>
        static WrapPanel Buttons(params Control[] buttons)
        {
            WrapPanel panel = new WrapPanel();
            foreach (Control button in buttons)
            {
                button.Margin = new Thickness(0, 0, 6, 4);
                panel.Children.Add(button);
            }

            return panel;
        }

        /// <summary>
        /// The label column is a fixed 90 wide so the settings controls line up.
        /// </summary>
        static Control Field(string label, Control value)
        {
            return new DockPanel
            {
                Children =
                {
                    Docked(new TextBlock
                    {
                        Text = label,
                        Width = 90,
                        VerticalAlignment = VerticalAlignment.Center
                    }, Dock.Left),
                    value
                }
            };
        }

        /// <summary>
        /// Replaces the whole Margin with a 6-unit left indent.
        /// </summary>
        static Control Indent(Control value)
        {
            value.Margin = new Thickness(6, 0, 0, 0);
            return value;
        }

        static Control Docked(Control value, Dock dock)
        {
            DockPanel.SetDock(value, dock);
            return value;
        }

        void OnFillMissingData(object? sender, RoutedEventArgs args)
        {
            OpenData?.Invoke(MissingData.FirstOrDefault()?.Field.Key);
        }

        void OnGlebaChanged(object? sender, SelectionChangedEventArgs args)
        {
            // Acts only on a user selection inside the current gleba list; the guard flag and the
            // bounds test skip Reload's own changes and a cleared selection.
            if (!updatingGlebas && glebaCombo.SelectedIndex >= 0 && glebaCombo.SelectedIndex < glebas.Count)
            {
                Document? document = documentSource();
                if (document is not null)
                {
                    // The activated polyline becomes the one GeoPerimeter.Read reports, and Reload
                    // then rebuilds the panel for that gleba.
                    GeoGlebas.SetActive(document, glebas[glebaCombo.SelectedIndex].Polyline);
                    Reload();
                }
            }
        }

        void OnNext(object? sender, RoutedEventArgs args)
        {
            nextAction?.Invoke();
        }
    }
}
