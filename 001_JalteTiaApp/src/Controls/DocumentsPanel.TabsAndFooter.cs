/*
 * Manages the documents panel's mode (REURB, urban or plain), its row of kind tabs, the plan and
 * urban option pickers, and the footer buttons. UpdateMode works out the mode from the current
 * drawing. When the mode changes, it rebuilds the tabs, resets the selected kind, and refreshes
 * the footer and pickers; otherwise it only resyncs the pickers. Tab clicks and FollowLot change
 * _curKind and call RefreshLive, after which BuildSet and PickDocuments produce one document per
 * tab. Picker handlers write changes back to the drawing in a transaction, and _busy stops them
 * reacting while SyncPlanControls sets selections from code.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.App.Controls;

public sealed partial class DocumentsPanel : DockPanel
{
    /// <summary>
    /// True while the progress badge from ShowProgress is visible; HideProgress makes it false.
    /// </summary>
    public bool IsLoading => _codeBadge.IsVisible;
    /// <summary>
    /// True when _pageCount equals _pageIx; Load combines it with _loaded to decide whether to skip
    /// QuickEdit.
    /// </summary>
    public bool IsBusy => _pageCount == _pageIx;
    /// <summary>
    /// Backed by the _exportCooldown field; only this class can set it.
    /// </summary>
    public TimeSpan LastBuild { get => _exportCooldown; private set => _exportCooldown = value; }

    /// <summary>O diagrama segue o lote selecionado no desenho: outro lote reconstrói os documentos;
    /// o mesmo lote só alterna para a aba do lote.</summary>
    public void FollowLot(ulong? handle)
    {
        // Lot following only applies in REURB mode. The mode is recomputed once, in case the
        // drawing has since gained a nucleus, and the call returns if it is still not REURB.
        if (!_isReurb)
        {
            UpdateMode();
            if (!_isReurb)
            {
                return;
            }
        }

        // The same lot is still followed and the current set has a document for its parcel, so
        // nothing is rebuilt. The tab only switches to the lot plan (prefix plus handle, e.g.
        // handle 42) when neither REURB plan tab is showing.
        if (_followedLot == handle && handle.HasValue && Set.Documents.Any(d => d.ParcelHandle == handle))
        {
            if (_curKind is not (DocKind.ReurbLotPlan or DocKind.ReurbPlan))
            {
                ShowTab(DocKind.ReurbLotPlan, cpk.iqh.aHF() + handle);
            }

            return;
        }

        // A new lot, a null handle, or a lot with no document: remember the handle, move to the
        // lot plan unless a REURB plan tab is open, and rebuild.
        _followedLot = handle;
        if (_curKind is not (DocKind.ReurbLotPlan or DocKind.ReurbPlan))
        {
            _curKind = DocKind.ReurbLotPlan;
        }

        RefreshLive();
    }

    private void UpdateMode()
    {
        var doc = _doc(); 
        // Urban wins when the drawing has urban data and either PreferUrban is set or there is no
        // nucleus. As a result, _isReurb and _isUrban are never both true.
        var reurbModel = doc is not null && ReurbDocBuilder.HasNucleus(doc); 
        var urbanModel = doc is not null && UrbanStore.HasAny(doc) && (PreferUrban || !reurbModel); 
        var carModel = reurbModel && !urbanModel; 
        // _mode holds the active urban service, or an empty string, so a change of service also
        // counts as a mode change.
        var urbanService = urbanModel ? UrbanStore.Active(doc!)?.Data.Service ?? string.Empty : string.Empty; 
        // Nothing changed and the tabs already exist, so the current tab is kept. The Count check
        // makes sure the first call always builds the tabs.
        if (carModel == _isReurb && urbanModel == _isUrban && urbanService == _mode && _kindToggles.Count > 0)
        {
            SyncPlanControls();
            return;
        }

        _isReurb = carModel;
        _isUrban = urbanModel;
        _mode = urbanService;
        // On a mode change the tabs are rebuilt unconditionally, and selection goes back to the
        // first tab with no template.
        BuildTabs(force: true);
        _curKind = TabTitles[0].Item1;
        _curTemplate = null;
        // Label and tooltip use reurbModel rather than carModel, so a drawing that has a nucleus
        // still gets the editor label while in urban mode.
        _approveStepButton.Content = urbanModel || reurbModel ? cpk.iqh.aHf() : cpk.iqh.agf(); 
        ToolTip.SetTip(_approveStepButton, urbanModel ? cpk.iqh.aHg() : reurbModel ? cpk.iqh.aHG() : cpk.iqh.agY()); 
        _basePlanButton.IsVisible = urbanModel || reurbModel;
        RefreshFooter();
        SyncPlanControls();
    }

    /// <summary>(Re)monta as abas para o conjunto atual; sem <c>force</c> só refaz os Controls quando o
    /// conjunto mudar.</summary>
    private void BuildTabs(bool force)
    {
        // Without force, only the first toggle's kind is compared with the first TabTitles entry
        // to decide whether the tab set changed.
        if (!force && _kindToggles.Count > 0 && _kindToggles.Keys.FirstOrDefault() == TabTitles[0].Item1)
        {
            return;
        }

        _kindToggles.Clear();
        _tabBar.Children.Clear();
        foreach (var (kind, title) in TabTitles)
        {
            // A separator shape goes between consecutive buttons, never before the first one.
            if (_tabBar.Children.Count > 0)
            {
                _tabBar.Children.Add(new Avalonia.Controls.Shapes.Path { Classes = { cpk.iqh.Zk() } });
            }

            var button = new ToggleButton { Name = cpk.iqh.aHH() + kind, Classes = { cpk.iqh.Zm() }, Content = title };
            button.Click += (_, _) =>
            {
                // Switching to another kind while the progress badge is showing sets _hasLot
                // before the rebuild is requested.
                if (_curKind != kind && IsLoading)
                {
                    _hasLot = true;
                }

                _curKind = kind;
                RefreshFooter();
                RefreshLive();
            };
            _kindToggles[kind] = button;
            _tabBar.Children.Add(button);
        }
    }

    /// <summary>Atualiza a visibilidade e as dicas dos botões do rodapé conforme o modo e a aba atual.</summary>
    private void RefreshFooter()
    {
        // The reject button only exists for the editor modes, REURB and urban.
        var editor = _isReurb || _isUrban;
        _rejectStepButton.IsVisible = editor;
        _openPdfButton.IsVisible = IsButtonRelevant(_openPdfButton);
        _basePlanButton.IsVisible = IsButtonRelevant(_basePlanButton);
        if (editor)
        {
            // The current tab's title comes from TabTitles. If no entry matches, the default
            // tuple's null Item2 falls back to a fixed label.
            var docTitle = TabTitles.FirstOrDefault(IsCurrentKind).Item2 ?? cpk.iqh.aHh(); 
            // Whole-plan tabs get one tooltip prefix. Other tabs get another prefix, plus an extra
            // suffix on the lot plan tab.
            ToolTip.SetTip(_rejectStepButton, _curKind is DocKind.ReurbPlan or DocKind.UrbanLayoutPlan or DocKind.SituationMap or DocKind.Montagem ? cpk.iqh.aHJ() + docTitle : cpk.iqh.aHI() + docTitle + (_curKind == DocKind.ReurbLotPlan ? cpk.iqh.aHi() : string.Empty));
        }

        ArrangeFooter();
    }

    public ReurbSingle? CurrentSingle
    {
        get
        {
            // Outside REURB mode there is no single REURB document to describe.
            if (!_isReurb)
            {
                return null;
            }

            var name = Current?.Id ?? string.Empty;
            // The numeric suffix of the current document Id fills the matching slot of
            // ReurbSingle. On the lot plan tab, for example, the prefix followed by 17 gives
            // handle 17, while a non-numeric suffix gives 0 and falls back to _followedLot or 0.
            // For attachments, an unparseable index gives -1.
            return _curKind switch
            {
                DocKind.ReurbLotPlan => new ReurbSingle(_curKind, HandleAfter(cpk.iqh.aHF()) is > 0 and var i ? i : _followedLot ?? 0, 0, -1),
                DocKind.ReurbPlan => new ReurbSingle(_curKind, HandleAfter(cpk.iqh.aHj()) is > 0 and var p ? p : _followedLot ?? 0, 0, -1),
                DocKind.ReurbFichasCoordenadas => new ReurbSingle(_curKind, 0, HandleAfter(cpk.iqh.aHK()), -1),
                DocKind.ReurbAttachments => new ReurbSingle(_curKind, 0, 0, name.StartsWith(cpk.iqh.aHk(), StringComparison.Ordinal) && int.TryParse(name[cpk.iqh.aHk().Length..], out var ax) ? ax : -1),
                _ => new ReurbSingle(_curKind, 0, 0, -1)
            };

            // Returns 0 when the prefix is missing or the rest is not a ulong, so 0 means no
            // handle.
            ulong HandleAfter(string prefix)
                => name.StartsWith(prefix, StringComparison.Ordinal) && ulong.TryParse(name[prefix.Length..], out var value) ? value : 0;
        }
    }

    private DocSet BuildSet(Document doc)
    {
        if (_isUrban)
        {
            // Urban mode is checked first and passes the personal-data flag.
            return UrbanDocBuilder.Build(doc, _showPersonal, null);
        }

        if (_isReurb)
        {
            // The REURB set depends on the followed lot and on the current tab, which is why tab
            // clicks rebuild through RefreshLive.
            var planTab = _curKind is DocKind.ReurbPlan or DocKind.UrbanLayoutPlan or DocKind.SituationMap;
            return ReurbDocBuilder.Build(doc, new ReurbDocBuilder.Options(_followedLot, null, _showPersonal, null, planTab, _curKind), null);
        }

        return DocBuilder.Build(doc, null, null);
    }

    /// <summary>Registro de estado do relatório.</summary>
    private string StateRecord => _isUrban ? cpk.iqh.aHl() : _isReurb ? cpk.iqh.aHL() : cpk.iqh.UF();
    /// <summary>
    /// Evaluated as (_isReurb and the first kind) or either of the other two kinds, since pattern "or"
    /// binds inside the "is" while "&amp;&amp;" covers only its left part.
    /// </summary>
    private bool ReurbPlanTab => _isReurb && _curKind is DocKind.ReurbPlan or DocKind.UrbanLayoutPlan or DocKind.SituationMap;

    /// <summary>
    /// Urban mode reads the active urban entry; otherwise the nucleus is read whenever one exists,
    /// and null is returned when it doesn't.
    /// </summary>
    private string? PlanFormatOf(Document doc)
        => _isUrban
            ? UrbanStore.Active(doc)?.Data.PlanFormat
            : ReurbStore.Nucleus(doc) is { } nucleus
                ? nucleus.Item2.PlanFormat
                : (string?)null;

    private void SyncPlanControls()
    {
        _urbanReady = _isUrban;
        if (_personalList is not null)
        {
            // The personal list may not exist yet. It is shown in urban mode and on REURB plan
            // tabs.
            _personalList.IsVisible = _isUrban || ReurbPlanTab;
        }
        _facts.IsVisible = _isUrban; 
        _versionPick.IsVisible = _isUrban;
        _engineeringOptionCheck.IsVisible = _isUrban;
        switch (_doc())
        {
            case { } doc2 when _isUrban || ReurbPlanTab:
                // _busy is raised around the assignment so OnPlanFormatChanged ignores it. The
                // finally block clears it even if the assignment throws.
                _busy = true;
                try
                {
                    var item = cpk.iqh.aHM() + PlanFormats.Label(PlanFormatOf(doc2)); 
                    // Assigning only when the value differs avoids raising a needless selection
                    // change.
                    if (!Equals(_lotPick.SelectedItem, item))
                    {
                        _lotPick.SelectedItem = item;
                    }
                }
                finally
                {
                    _busy = false;
                }
                break;
        }

        // The remaining pickers apply only in urban mode with an active urban entry.
        if (!_isUrban || _doc() is not { } doc || UrbanStore.Active(doc) is not { } item2)
        {
            return;
        }

        _busy = true;
        try
        {
            var lbl = cpk.iqh.aHm() + UrbanSituationMap.Label(item2.Data.SituationMap); 
            if (!Equals(_versionPick.SelectedItem, lbl))
            {
                _versionPick.SelectedItem = lbl;
            }

            var label = UrbanConsent.Label(item2.Data.ConsentMode);
            if (!Equals(_facts.SelectedItem, label))
            {
                _facts.SelectedItem = label;
            }

            if (_engineeringOptionCheck.IsChecked != item2.Data.SignMemorial)
            {
                _engineeringOptionCheck.IsChecked = item2.Data.SignMemorial;
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private void OnUrbanOptionsChanged()
    {
        // Ignores changes made by SyncPlanControls, as well as changes outside urban mode or
        // without an active entry.
        if (_busy || !_isUrban || _doc() is not { } doc || UrbanStore.Active(doc) is not { } item)
        {
            return;
        }

        var consent = _facts.SelectedItem as string;
        // The selected label is mapped back to its key. An unknown or null label keeps the stored
        // consent mode.
        var changed = UrbanConsent.All.FirstOrDefault(o => o.Label == consent)?.Key ?? item.Data.ConsentMode;
        var flag = _engineeringOptionCheck.IsChecked ?? false;
        // When nothing differs, no transaction is opened and nothing is rebuilt.
        if (changed == item.Data.ConsentMode && flag == item.Data.SignMemorial)
        {
            return;
        }

        // The data is changed first, then written and committed in one named transaction. The
        // using declaration disposes the transaction only after RefreshLive.
        item.Data.ConsentMode = changed;
        item.Data.SignMemorial = flag;
        using var tr = doc.StartTransaction(cpk.iqh.aHN());
        UrbanStore.Write(tr, item.Entity, item.Data, true);
        tr.Commit();
        RefreshLive();
    }

    private void OnPlanFormatChanged()
    {
        if (_busy || _doc() is not { } doc || _lotPick.SelectedItem is not string item)
        {
            return;
        }

        // Removes the display prefix added by SyncPlanControls and turns the label back into a
        // format key.
        var oldKey = PlanFormats.KeyOf(item.Replace(cpk.iqh.aHM(), string.Empty, StringComparison.Ordinal));
        if (_isUrban)
        {
            // The stored value is normalised before comparing, so a stored format equivalent to
            // the selection does not trigger a write.
            if (UrbanStore.Active(doc) is not { } item2 || PlanFormats.Normalize(item2.Data.PlanFormat) == oldKey)
            {
                return;
            }

            item2.Data.PlanFormat = oldKey;
            using (var tr = doc.StartTransaction(cpk.iqh.aHn()))
            {
                UrbanStore.Write(tr, item2.Entity, item2.Data, true);
                tr.Commit();
            }
            RefreshLive();
            return;
        }

        // In REURB mode the format can only be changed on the plan tabs, and only when a nucleus
        // exists.
        if (!ReurbPlanTab || ReurbStore.Nucleus(doc) is not { } nucleus || PlanFormats.Normalize(nucleus.Item2.PlanFormat) == oldKey)
        {
            return;
        }

        nucleus.Item2.PlanFormat = oldKey;
        using (var tr3 = doc.StartTransaction(cpk.iqh.aHn()))
        {
            ReurbStore.Write(tr3, nucleus.Item1, nucleus.Item2);
            tr3.Commit();
        }
        RefreshLive();
    }

    public void Load()
    {
        UpdateMode();
        // When IsBusy and _loaded are both true, QuickEdit is skipped. _loaded is cleared, _hasLot
        // is set unless suppressed, and the edit title is replaced.
        if (IsBusy && _loaded)
        {
            _loaded = false;
            _hasLot = !_suppress;
            _rEditTitle.Text = cpk.iqh.aHO();
        }
        else
        {
            QuickEdit(!_suppress, false);
        }
    }

    public void Preload()
    {
        // Does nothing while suppressed or when there is no drawing.
        if (!_suppress && _doc() is not null)
        {
            UpdateMode();
            QuickEdit(false, true);
        }
    }

    /// <summary>Atualiza os documentos ao vivo depois de uma edição.</summary>
    public void RefreshLive() => QuickEdit(false, false);

    public void FitPage()
    {
        _zoomFit = ZoomFit.Page;
        Rebuild(false);
    }

    /// <summary>Botões do rodapé que não cabem na largura disponível passam para o popup de excesso,
    /// que recebe uma cópia de cada um.</summary>
    private void ArrangeFooter()
    {
        // Before the first layout the width is 0, so arranging is postponed.
        var width = _pagesDock.Bounds.Width; 
        if (width <= 0)
        {
            return;
        }
        // Every pass starts from the full layout: relevant buttons visible, brand hidden, labels
        // shown, and toolbar docked right.
        foreach (var (button, _) in _directPicks)
        {
            button.IsVisible = IsButtonRelevant(button);
        }
        _directBrand.IsVisible = false;
        _fLbl.IsVisible = true;
        _hint.IsVisible = true;
        Avalonia.Controls.DockPanel.SetDock(_toolbar, Dock.Right);
        _toolbar.HorizontalAlignment = HorizontalAlignment.Stretch;
        var fits = new List<Button>();
        // Candidates are hidden in ascending rank, re-measuring after each one. For example, with
        // width 400, measures of 480, then 430, then 390 leave two buttons hidden.
        foreach (var (button, _) in _directPicks.OrderBy(e => e.Item2).Where(IsOverflowCandidate))
        {
            if (MeasureToolbarWidth() <= width)
            {
                break;
            }
            button.IsVisible = false;
            _directBrand.IsVisible = true;
            fits.Add(button);
        }
        // If it still doesn't fit, the toolbar drops below the pages, right-aligned. When the
        // pages host alone is too wide and the label is empty, the label and hint are hidden too.
        if (MeasureToolbarWidth() > width)
        {
            Avalonia.Controls.DockPanel.SetDock(_toolbar, Dock.Bottom);
            _toolbar.HorizontalAlignment = HorizontalAlignment.Right;
            _pagesHost.Measure(global::Avalonia.Size.Infinity);
            if (_pagesHost.DesiredSize.Width > width && string.IsNullOrEmpty(_fLbl.Text))
            {
                _fLbl.IsVisible = false;
                _hint.IsVisible = false;
            }
        }
        // The overflow panel is refilled on every pass, with clones only of the hidden buttons
        // found among the pages host's children.
        _footer.Children.Clear();
        foreach (var button2 in _pagesHost.Children.OfType<Button>().Where(fits.Contains))
        {
            var clone = new Button
            {
                Name = cpk.iqh.aHo() + button2.Name,
                Content = button2.Content,
                Classes = { cpk.iqh.rb() },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left // texto colado na esquerda
            };
            ToolTip.SetTip(clone, ToolTip.GetTip(button2));
            // The clone opens the original's flyout anchored at itself; the original's Click
            // handlers are not run.
            clone.Click += (_, _) => button2.Flyout?.ShowAt(clone);
            _footer.Children.Add(clone);
        }
    }

    /// <summary>
    /// Base plan is shown in any editor mode, preview on the REURB plan or urban Montagem tab, and
    /// open-PDF on the REURB DisposalAreas tab. Any other button is always relevant.
    /// </summary>
    private bool IsButtonRelevant(Button button) => button != _basePlanButton
        ? button != _previewButton
            ? button != _openPdfButton || (_isReurb && _curKind == DocKind.DisposalAreas)
            : (_isReurb && _curKind == DocKind.ReurbPlan) || (_isUrban && _curKind == DocKind.Montagem)
        : _isReurb || _isUrban;

    /// <summary>Botões do rodapé que não couberam e, por isso, passaram para o popup.</summary>
    public IReadOnlyList<string> OverflowButtons
    {
        get
        {
            var result = new List<string>();
            // Each name is the button's string content, else its Name, else empty. The result is
            // wrapped read-only over a new list.
            result.AddRange(_directPicks.Where(IsHiddenOverflowCandidate).Select(e => e.Item1.Content as string ?? e.Item1.Name ?? string.Empty));
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(result);
        }
    }

    /// <summary>
    /// Kinds not listed get the default label.
    /// </summary>
    private static string KindLabel(DocKind kind) => kind switch
    {
        DocKind.Site => cpk.iqh.aHP(),
        DocKind.Summary => cpk.iqh.aHp(),
        DocKind.Subdivision => cpk.iqh.aHQ(),
        DocKind.ReurbLotPlan => cpk.iqh.aHq(),
        DocKind.ReurbPlan => cpk.iqh.aHR(),
        DocKind.Area => cpk.iqh.aHr(),
        DocKind.ReurbFichasCoordenadas => cpk.iqh.aHS(),
        DocKind.UrbanLayoutPlan => cpk.iqh.aHs(),
        DocKind.SituationMap => cpk.iqh.aHT(),
        DocKind.DisposalAreas => cpk.iqh.aHt(),
        DocKind.OpenAreas => cpk.iqh.aHU(),
        DocKind.UrbanDrainage => cpk.iqh.aHu(),
        DocKind.ReurbAttachments => cpk.iqh.aHV(),
        _ => cpk.iqh.aHv()
    };

    private List<GeoDoc> PickDocuments(DocSet set)
    {
        var result = new List<GeoDoc>();
        // Picks one document per kind in tab order; for the current kind, the IsSelectedDoc match
        // is preferred. Kinds with no documents are skipped, so the list can be shorter than the
        // number of tabs.
        foreach (var (kind, _) in TabTitles)
        {
            var docs = set.Documents.Where(d => d.Kind == kind).ToList();
            var doc = kind != _curKind
                ? docs.FirstOrDefault()
                : docs.FirstOrDefault(IsSelectedDoc) ?? docs.FirstOrDefault();
            if (doc is not null)
            {
                result.Add(doc);
            }
        }

        return result;
    }

    private void ShowProgress(GeoDoc doc, int index, int count)
    {
        // The text shows a 1-based position while the bar uses the 0-based index. For document 3
        // of 5, the text shows 3 and 5 and the bar sits at 2 of 5.
        _codeBadgeText.Text = $"{cpk.iqh.aHW()}{KindLabel(doc.Kind)}{cpk.iqh.fe()}{index + 1}{cpk.iqh.ak()}{count}{cpk.iqh.lH()}";
        _progress.Maximum = count;
        _progress.Value = index;
        _codeBadge.IsVisible = true;
    }

    private void HideProgress()
    {
        // Hiding the badge also makes IsLoading false.
        _codeBadge.IsVisible = false;
    }
}
