/*
 * Runs the main window's parcel-division workflow: actions on division-tree nodes, parcel
 * renaming, the preview of the selected division, dragging its vertices, and applying or
 * cancelling a division session. Tree actions and the preview resolve a DivisionRecord either from
 * the node's cut or by searching for the leaf's parcel id. They then change the document inside
 * one transaction and reload the gleba panels and the tree. The state in _divisionSession drives
 * RefreshDivisionView, CancelDivision and ApplyDivision. An Adjust on the session takes precedence
 * over the plain and solved paths. Apart from the plain paths, ApplyDivision and
 * FinishDivisionAdjust clear _divisionSession only after their transaction commits.
 */
using Avalonia.Threading;
using System.Text.Json.Nodes;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace JalteTia.App;

/// <summary>
/// Divisão de parcelas: árvore de divisões, pré-visualização, ajuste de
/// vértices e aplicação da sessão. Parte do <see cref="MainWindow"/>.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Ação pedida sobre um nó da árvore de divisões (selecionar, editar,
    /// ajustar, travar, destravar ou apagar).
    /// </summary>
    internal void OnDivisionNodeAction(DivisionNode matrix, DivisionNodeAction action)
    {
        // Select needs no editor, but it still requires one here. If either the document or the
        // editor is missing, every action is ignored.
        if (_document is not { } document || _editor is not { } editor)
        {
            return;
        }

        // A cut node carries its record. For a leaf, the record is the last division whose Parcels
        // contain the leaf's settings id, compared ordinally, so the last such record is picked
        // when several match. A node with neither a cut nor a leaf yields null.
        var record = matrix.Cut;
        if (record == null)
        {
            var leaf = matrix.Leaf;
            record = leaf == null
                ? null
                : GeoDivision.All(document).LastOrDefault(r => r
                    .Parcels.Contains(leaf.State.Settings.Id, StringComparer.Ordinal));
        }

        // Edit, Adjust and the lock/unlock/delete case are guarded by record != null. Without a
        // record they match no case and nothing happens, while Select runs either way.
        switch (action)
        {
            case DivisionNodeAction.Select:
                _selectedDivisionNode = matrix;
                if (matrix.Leaf is { } selected)
                {
                    // Parcela escolhida na árvore: vira a ativa e fica
                    // destacada no desenho.
                    GeoGlebas.SetActive(document, selected.Polyline);
                    GaW.SetHighlight([selected.Polyline]);
                }
                // Hint choice: with no leaf, the matrix hint is shown. A leaf whose record is
                // unlocked gets the Travado hint. A leaf whose record is locked, or that has no
                // record at all, gets the Preso hint, because the pattern { Locked: false } fails
                // on null.
                _divisionPanel?.SetHint(matrix.Leaf == null
                    ? "Matriz auxiliar — faixas e recortes poderão ser apagados;"
                      + " o pertencente à divisão fica preso."
                    : record is { Locked: false }
                        ? "Opção Travado: desmarque para apagar ou restaurar."
                        : "Preso: altere pelo Ajuste antes, ou apague o recorte");
                // The tree is redrawn so the new _selectedDivisionNode is reflected.
                RefreshDivisionTree();
                return;
            case DivisionNodeAction.Edit when record != null:
                OpenVirtualMatrix(record);
                // ResolveDivisionAsync is started without awaiting, so this method returns before
                // resolution finishes.
                _ = ResolveDivisionAsync();
                return;
            case DivisionNodeAction.Adjust when record != null:
                OpenAdjust(record);
                return;
            case DivisionNodeAction.Lock or DivisionNodeAction.Unlock or DivisionNodeAction.Delete
                when record != null:
                // Uma só transação: desfaz-se de uma vez.
                using (var txn = document.StartTransaction(
                    action == DivisionNodeAction.Delete
                        ? "Apagar matriz de divisão"
                        : action == DivisionNodeAction.Lock
                            ? "Travar divisão"
                            : "Destravar divisão"))
                {
                    // Delete hands the record and the editor to GeoDivision.Restore and logs the
                    // matrix name. Lock and Unlock only call SetLocked, passing true for Lock and
                    // false for Unlock.
                    if (action == DivisionNodeAction.Delete)
                    {
                        GeoDivision.Restore(editor, txn, record);
                        WriteLine($"Divisão: matriz de '{record.MatrixName}' apagada.");
                    }
                    else
                    {
                        GeoDivision.SetLocked(txn, record, action == DivisionNodeAction.Lock);
                    }

                    // Commit is the last step in the block; if an exception is thrown before it,
                    // the transaction is disposed uncommitted.
                    txn.Commit();
                }

                // Panels and tree are reloaded after the using block ends, so they read the
                // committed state.
                ReloadGlebaPanels();
                RefreshDivisionTree();
                return;
        }
    }

    /// <summary>
    /// Grava o apelido da parcela (caixa de texto da árvore em modo
    /// edição).
    /// </summary>
    private void RenameDivisionParcel(DivisionNode matrix, string name)
    {
        // Only leaf nodes can be renamed; a request on a cut or matrix node is ignored.
        if (_document is not { } document || _editor is not { } editor || matrix.Leaf is not { } leaf)
        {
            return;
        }

        try
        {
            using (var txn = document.StartTransaction("Renomear parcela"))
            {
                // The gleba is looked up again in the current document by polyline handle. If none
                // matches, First throws InvalidOperationException, and the catch below logs it the
                // same way as a rejected rename.
                GeoDivision.Rename(editor, txn, GeoGlebas.All(document).First(p => p.Polyline.Handle == leaf.Polyline.Handle), name);
                txn.Commit();
            }
        }
        catch (InvalidOperationException ex)
        {
            WriteLine("Divisão em...: " + ex.Message);
        }

        _selectedDivisionNode = null; // selecionado pode ter sumido/mudado de identidade
        RefreshDivisionTree();
    }

    /// <summary>
    /// Pré-visualização da divisão selecionada na árvore: as parcelas
    /// resultantes e, se o corte não está travado, as alças e as
    /// ligações do ajuste.
    /// </summary>
    private DivisionPreview? BuildDivisionPreview()
    {
        // The handles and the stored adjustment are cleared first, so every early null return
        // leaves nothing from a previous selection.
        _divisionPreviewHandles.Clear();
        _selectedDivisionAdjustment = null;
        if (_document is not { } document || _selectedDivisionNode is not { } matrix)
        {
            return null;
        }

        // Same record lookup as in OnDivisionNodeAction: the node's cut, otherwise the last record
        // that holds the leaf's parcel id.
        var record = matrix.Cut
                     ?? (matrix.Leaf == null
                         ? null
                         : GeoDivision.All(document).LastOrDefault(r => r.Parcels
                                                                            .Contains(matrix.Leaf.State.Settings.Id, StringComparer.Ordinal)));
        if (record == null)
        {
            return null;
        }

        var parcels = GeoGlebas.All(document)
            .Where(p => record.Parcels.Contains(p.State.Settings.Id))
            .ToList();
        // Each parcel gets the colour ParcelAci(i) and a 1-based label anchored at its first
        // vertex. For example, the third parcel, named "Sul", has i = 2 and is labelled "3 - Sul".
        var preview = new DivisionPreview
        {
            Parcels = parcels
                .Select((p, i) => new DivisionPreviewParcel(
                    [p.Polyline.Vertices.Select(v => v.Location).ToList()], DivisionPanel.ParcelAci(i),
                    $"{i + 1} - {p.Name}", p.Polyline.Vertices.FirstOrDefault().Location))
                .ToList(),
        };
        // The adjustment is computed and stored even for a locked record; it then feeds the lines
        // below, while handles are added only when the record is unlocked.
        _selectedDivisionAdjustment = GeoDivision.Adjust(document, record, out var problem);
        var handles = new List<DivisionPreviewHandle>();
        if (!record.Locked && _selectedDivisionAdjustment is { } adjustment)
        {
            handles.AddRange(
                adjustment.Adjuster.Handles()
                    .Select(h => new DivisionPreviewHandle(h.Point, h.Locked, string.Empty, h.Role, h.Locked)));
        }

        // The with expression copies the preview and adds the handles, one two-point segment
        // (Entry to Exit) per adjuster line, and the matrix outline. Without an adjustment, Lines
        // is empty.
        return preview with
        {
            Handles = handles,
            Lines = _selectedDivisionAdjustment is { } adj
                ? adj.Adjuster.Lines
                    .Select(l => (IReadOnlyList<Vector3d>)new[] { l.Entry, l.Exit }).ToArray()
                : Array.Empty<IReadOnlyList<Vector3d>>(),
            Matrix = record.Matrix.Vertices.Select(v => v.Location).ToList(),
        };
    }

    /// <summary>
    /// Ajuste direto de um vértice da divisão (arraste da alça): grava o
    /// novo ponto nos parâmetros do corte e recompila numa transação
    /// (aparece na barra Desfazer/Refazer).
    /// </summary>
    internal bool MoveDivisionVertex(DivisionRecord record, int index, Vector3d point)
    {
        if (_document is not { } document || _editor is not { } editor)
        {
            return false;
        }

        // The vertex list is read from the top-level "vertices" array or, failing that, from the
        // "vertices" of the first element of "pieces".
        var parameters = GeoDivision.WithoutLines(record.Params);
        var vertices = parameters["vertices"] as JsonArray;
        if (vertices == null)
        {
            var pieces = parameters["pieces"] as JsonArray;
            vertices = (pieces?.FirstOrDefault() as JsonObject)?["vertices"] as JsonArray;
        }

        // An index at or past the end returns false before any transaction is opened.
        if (vertices == null || index >= vertices.Count)
        {
            return false;
        }

        // The vertex is stored as [x, y] rounded to 4 decimals, and Z is dropped. For example,
        // (123.456789, 9.87654) becomes [123.4568, 9.8765].
        vertices[index] = new JsonArray(Math.Round(point.X, 4), Math.Round(point.Y, 4));
        if (parameters["area"] == null && parameters["percent"] == null && parameters["pieces"] == null)
        {
            // Sem medida informada: mantém a área atual da matriz (em ha).
            var gleba = GeoGlebas.All(document).FirstOrDefault(p => p.Name == record.MatrixName);
            if (gleba != null)
            {
                // Area divided by 10000 and rounded to 8 decimals; for example, an area of 25000
                // gives 2.5.
                parameters["area"] = Math.Round(gleba.Area / 10000d, 8);
            }
        }

        try
        {
            using (var txn = document.StartTransaction("Ajustar vértice da divisão"))
            {
                // Unlike ApplyDivision, no extra known-point snapshot is passed here. Each pending
                // pair is logged as "Item1 (Item2)".
                var edited = GeoDivision.Edit(editor, txn, record, parameters, null);
                txn.Commit();
                WriteLine("Divisão: vértice ajustado"
                          + (edited.Pending.Count > 0
                              ? "; previsão não atendida: "
                                + string.Join(", ", edited.Pending.Select(n => $"{n.Item1} ({n.Item2})"))
                              : string.Empty)
                          + ".");
                ReloadGlebaPanels();
                RefreshDivisionTree();
                return true;
            }
        }
        catch (InvalidOperationException ex)
        {
            // On failure the message goes to both the log and the panel hint, and false tells the
            // drag caller that the move was not kept.
            WriteLine("Ajuste de vértice: " + ex.Message);
            _divisionPanel?.SetHint("Ajuste inválido: " + ex.Message);
            RefreshDivisionTree();
            return false;
        }
    }

    /// <summary>
    /// Agenda o recálculo da pré-visualização (200 ms após a última
    /// alteração).
    /// </summary>
    private void ScheduleDivisionRefit()
    {
        // The timer is created once, lazily, at Background priority. Stop followed by Start
        // restarts the 200 ms interval, so a burst of calls pushes the tick to 200 ms after the
        // last one.
        _divisionRefitTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, OnDivisionRefitTick);
        _divisionRefitTimer.Stop();
        _divisionRefitTimer.Start();
    }

    /// <summary>
    /// Atualiza a pré-visualização da sessão no desenho e o quadro da
    /// divisão.
    /// </summary>
    private void RefreshDivisionView()
    {
        // With no session, the drawing preview is cleared.
        if (_divisionSession is not { } session)
        {
            GaW.SetDivisionPreview(null);
            return;
        }

        GaW.SetDivisionPreview(session.Preview());
        // While adjusting, the panel shows the adjust areas and ShowResult is skipped.
        if (session.Adjust != null)
        {
            ShowAdjustAreas(session);
            return;
        }

        _divisionPanel?.ShowResult(session.Status, session.Plan, session.Selected, session.Busy);
    }

    /// <summary>
    /// Alterna a exibição do estado anterior à divisão no quadro.
    /// </summary>
    private void ToggleDivisionBefore()
    {
        if (_divisionSession is { } session && _divisionPanel is { } panel)
        {
            // The panel value becomes the opposite of the session's Before flag, not of the
            // panel's own current value.
            panel.ShowingBefore = !session.Before;
        }
    }

    /// <summary>
    /// Cancela a sessão de divisão; num ajuste em curso, cancela só o
    /// ajuste e volta aos dados da divisão.
    /// </summary>
    internal bool CancelDivision(bool clear = false)
    {
        // Returns false when there is no session, so callers can tell that nothing was cancelled.
        if (_divisionSession == null)
        {
            return false;
        }

        if (_divisionSession.Adjust is { } adjust)
        {
            // If the document is null, the adjustment is left as is, and control falls through to
            // the full cancel below.
            if (_document is { } document)
            {
                adjust.Reset();
                _divisionSession.Adjust = null;
                _divisionSession.Dragging = null;
                this.RenderBlockThumbnail(document, null); // drop do transiente
                // Only a normal session that is not being cleared stays open, with its data back
                // in the panel. An adjust-only session, or clear = true, falls through and ends
                // the whole session.
                if (!_divisionSession.AdjustOnly && !clear)
                {
                    _divisionPanel?.ShowAdjust(false, false);
                    _divisionPanel?.SetHint("Informe os dados da divisão.");
                    WriteLine("_Cancel_Block: APP: Divisão em...");
                    RefreshDivisionView();
                    return true;
                }
            }
        }

        // After _divisionSession.C(), the reference is dropped and the panel closed, so later
        // calls return false until a new session starts.
        _divisionSession.C();
        _divisionSession = null;
        _divisionPanel?.Close();
        // clear = true skips the waiting status, the hint and the log line, and only refreshes the
        // tree.
        if (!clear)
        {
            _divisionPanel?.ShowResult("Esperando ponto de divisão (desenho).", null, 0, false);
            _divisionPanel?.SetHint("Divisão em...");
            WriteLine("_Cancel_Block: APP: Divisão em...");
        }

        RefreshDivisionTree();
        return true;
    }

    /// <summary>
    /// Aplica a divisão da sessão: cria a divisão ou, havendo uma a
    /// corrigir, recompila-a, numa transação.
    /// </summary>
    internal bool ApplyDivision()
    {
        if (_divisionSession is not { } session || _editor is not { } editor || _document is not { } document)
        {
            return false;
        }

        // An adjustment in progress takes precedence over both the plain and the solved paths.
        if (session.Adjust is { } adjust)
        {
            return FinishDivisionAdjust(session, adjust, editor, document);
        }

        // The plain path needs a plain source, no pending preview, a valid solution and a setup.
        // If any of these is missing, control continues to the general path below.
        if (session.PlainSource is { } plain && !session.Busy
            && session.Solution is { Valid: true, } plainStep
            && session.Setup is { } plainSetup)
        {
            return TryApplyDivision(() =>
            {
                using var txn = document.StartTransaction("Criar divisão");
                var made = GeoDivision.ApplyPlain(editor, txn, plainSetup, plainStep, plain);
                txn.Commit();
                return made;
            });
        }

        // A busy preview or a missing or invalid solution is only reported; nothing is written.
        if (session.Busy || session.Solution is not { Valid: true, } step)
        {
            WriteLine("Divisão em...: " + (session.Busy
                ? "aguarde a pré-visualização terminar (ou pise na caixa do Dividir)"
                : "preencha a divisão (estimativa-guia) antes."));
            return false;
        }

        try
        {
            DivisionApplied applied;
            var notes = new List<(string Parcel, string Residues)>();
            using (var txn = document.StartTransaction(
                       session.Redo == null ? "Criar divisão" : "Corrigir divisão"))
            {
                // Known session values are merged with TryAdd, so a tag already present in the
                // document snapshot keeps the snapshot's value.
                var extra = GeoDivision.Snapshot(document);
                foreach ((string tag, var value) in session.Known)
                {
                    extra.TryAdd(tag, value);
                }

                // With Redo set, the existing record is recompiled and its pending notes are
                // collected. Otherwise a new setup is built from the matrix polyline and applied.
                if (session.Redo is { } redo)
                {
                    var edited = GeoDivision.Edit(editor, txn, redo, session.Params, extra);
                    applied = edited.Applied;
                    notes.AddRange(edited.Pending);
                }
                else
                {
                    var setup = GeoDivision.Setup(document, session.Params, session.Matrix.Polyline, extra);
                    applied = GeoDivision.Apply(editor, txn, setup, step, null, extra, true);
                }

                txn.Commit();
            }

            // Session state is cleared only after the commit. If an InvalidOperationException is
            // thrown, the session remains and the user can correct the input and apply again.
            _divisionSession = null;
            _divisionPanel?.Close();
            _selectedDivisionNode = null;
            _divisionPanel?.ShowResult($"Aplicado: {applied.Parcels.Count} peças, "
                            + $"{applied.NewVertices.Count} vértices novos.", null, 0, false);
            _divisionPanel?.SetHint(notes.Count > 0
                ? "Previsão não atendida: " + string.Join(", ", notes.Select(n => $"{n.Parcel} ({n.Residues})")) + "."
                : "Divisão feita.");
            WriteLine("Divisão em...: " + string.Join(", ", applied.Parcels.Select(p => p.Name))
                      + $"; vértices novos: {applied.NewVertices.Count}.");
            // Each note returned by the apply step is logged on its own line.
            foreach (string note in applied.Notes)
            {
                WriteLine("Opções: " + note);
            }

            ReloadGlebaPanels();
            RefreshDivisionTree();
            return true;
        }
        catch (InvalidOperationException ex)
        {
            WriteLine("Divisão em...: " + ex.Message + " (seção do D, clone visível — corrija junto da mensagem).");
            return false;
        }
    }

    /// <summary>
    /// Conclui a divisão pelo ajuste em curso: grava o ajuste numa
    /// transação, com os pontos conhecidos da sessão.
    /// </summary>
    private bool FinishDivisionAdjust(DivisionSession session, DivisionAdjustment adjust, EditorSession editor, Document document)
    {
        // A plain source inside the adjustment is finished through TryApplyDivision with
        // FinishPlain, and skips the snapshot and Known merge below.
        if (adjust.PlainSource is { } plain)
        {
            return TryApplyDivision(() =>
            {
                using var txn = document.StartTransaction("Criar divisão");
                var made = adjust.FinishPlain(editor, txn);
                txn.Commit();
                return made;
            });
        }

        try
        {
            DivisionApplied applied;
            IReadOnlyList<(string Parcela, string Motivo)> notes;
            using (var txn = document.StartTransaction(
                       session.Redo == null ? "Criar divisão" : "Corrigir divisão"))
            {
                // Same merge as in ApplyDivision: snapshot values win over Known entries with the
                // same tag.
                var extra = GeoDivision.Snapshot(document);
                foreach ((string tag, var value) in session.Known)
                {
                    extra.TryAdd(tag, value);
                }

                (applied, notes) = adjust.Finish(editor, txn, extra);
                txn.Commit();
            }

            this.RenderBlockThumbnail(document, null); // o transiente da editagem
            // As in ApplyDivision, the session, panel and tree selection are reset only after a
            // successful commit.
            _divisionSession = null;
            _divisionPanel?.Close();
            _selectedDivisionNode = null;
            _divisionPanel?.ShowResult($"Aplicado: {applied.Parcels.Count} peças, "
                            + $"{applied.NewVertices.Count} vértices novos.", null, 0, false);
            _divisionPanel?.SetHint(notes.Count > 0
                ? "Previsão não atendida: " + string.Join(", ", notes.Select(n => $"{n.Parcela} ({n.Motivo})"))
                  + "; corrija pelos literais."
                : "Divisão feita.");
            WriteLine("Divisão em...: "
                      + string.Join(", ", applied.Parcels.Select(p => p.Name))
                      + $"; vértices novos: {applied.NewVertices.Count}.");
            ReloadGlebaPanels();
            RefreshDivisionTree();
            return true;
        }
        catch (InvalidOperationException ex)
        {
            // On failure, the session and its adjustment stay active so the user can correct the
            // adjustment and finish again.
            WriteLine("Divisão em...: " + ex.Message + " (ajuste da réplica).");
            _divisionPanel?.SetHint("Ajuste inválido: " + ex.Message);
            return false;
        }
    }
}
