using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Controls;
using JalteTia.App.Docking;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Model;
using JalteTia.Editor.Sheets;
using JalteTia.IO;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>Restaura a interface para o padrão de fábrica: docas, painel do mapa,
    /// barra de comandos.</summary>
    public void RestoreDefaultInterfaceLayout()
    {
        Docking.ResetToDefault();
        if (_assistantFloatingWindow != null)
        {
            DockAssistantPanel(true);
            UpdateOptions(options => options.DocumentsWidth = null);
        }
        if (Gan is var pane)
        {
            // The width comes from the theme resource when it exists and is a double; otherwise it
            // falls back to 480.
            pane.Width = this.TryFindResource("Umbrella.GeoPaneWidth", out var resource)
                && resource is double width ? width : 480;
        }
        if (GBG is var border)
            border.IsVisible = true;
        SetCommandLineDocked(false, true);
        WriteLine("Interface restaurada para o padrão.");
    }

    /// <summary>Ambientes de trabalho salvos.</summary>
    public IReadOnlyList<string> WorkspaceNames =>
        InterfaceLayoutStore.WorkspaceNames();

    /// <summary>Aplica um ambiente salvo à interface inteira; <c>false</c> quando
    /// o nome não existe.</summary>
    public bool SetWorkspace(string name)
    {
        var layout = InterfaceLayoutStore.LoadWorkspace(name);
        // A missing workspace leaves the current layout untouched.
        if (layout == null)
            return false;
        Docking.Apply(layout);
        return true;
    }

    /// <summary>Salva a interface atual como ambiente de trabalho.</summary>
    public void SaveWorkspace(string name) =>
        InterfaceLayoutStore.SaveWorkspace(name, Docking.Layout);

    /// <summary>Excluir o ambiente de trabalho.</summary>
    public bool DeleteWorkspace(string name) =>
        InterfaceLayoutStore.DeleteWorkspace(name);

    /// <summary>O painel de documentos.</summary>
    internal JalteTia.App.Controls.DocumentsPanel? DocumentsPanelControl => _documentsPanel;

    private static string? SaveDwg(Document document, string path, string version)
    {
        try
        {
            CadFileWriter.Save(document, path,
                version == cpk.iqh.BbM() ? CadSaveFormat.Dwg2013 : CadSaveFormat.Dwg2018);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            return ex.Message;
        }
    }

    internal Task SaveDwgCurrentAsync()
    {
        var document = _document;
        // Without an open document or a documents panel there is nothing to save, and the task
        // completes at once.
        if (document == null || _documentsPanel == null)
            return Task.CompletedTask;
        try
        {
            IReadOnlyList<string> written = Array.Empty<string>();
            if (_documentsPanel.IsUrbanMode)
            {
                written = JalteTia.Assistant.Engineering.Reurb.UrbanDwgCommand.Write(document, true, WriteLine);
            }
            else
            {
                var current = _documentsPanel.CurrentSingle;
                // Lot numbers of zero or below mean no lot is selected, and nothing is written.
                if (current != null && current.Lot > 0)
                {
                    var context = ReurbContext.Of(document);
                    var lot = context.Lots.FirstOrDefault(p => p.Polyline.Handle == current.Lot);
                    var memorial = lot == null ? null : ReurbMemorial.Lot(context, lot);
                    // A lot without a memorial produces no file; written stays empty and no folder
                    // is opened.
                    if (lot != null && memorial != null)
                    {
                        var folder = ReurbDocumentsCommand.DefaultFolder(document);
                        var sheet = ReurbSheetInfo.Of(DocBrand.Of(document),
                            DateTime.Today.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")));
                        // A fresh empty set is passed as the names already taken, so the file name
                        // is never adjusted against other files in the folder.
                        var path = Path.Combine(ReurbDocuments.LotFolder(folder, lot), PlanDwgFiles.FileName(
                            PlanDwgFiles.LotName(lot), new HashSet<string>()));
                        var options = new PlanDwgOptions(cpk.iqh.Bbm(), false);
                        PlanDwgFiles.Save(
                            PlanDwgFiles.ReurbLot(context, lot, memorial, sheet, options,
                                PlanDwgFiles.ImageFolder(folder)), path, options.Version);
                        WriteLine(cpk.iqh.BbN() + path);
                        written = [path];
                    }
                }
            }
            // Only the folder of the first written file is opened, even when the urban mode writes
            // several.
            if (written.Count > 0)
                OpenGeneratedPath.Invoke(Path.GetDirectoryName(written[0]));
        }
        catch (Exception ex)
        {
            AppLog.Error(cpk.iqh.Bbn(), ex);
            WriteLine(cpk.iqh.BbO() + ex.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>O painel de documentos, ligado aos comandos do editor.</summary>
    private JalteTia.App.Controls.DocumentsPanel CreateDocumentsPanel()
    {
        return new JalteTia.App.Controls.DocumentsPanel(() => Document)
        {
            GoTo = GoToWarning, CloseProject = CloseProjectAsync, GenerateReurbFiles = GenerateReurbFilesAsync, GenerateReurbCurrent = GenerateReurbSingleDocumentsAsync,
            GenerateUrbanFiles = GenerateUrbanFilesAsync, GenerateUrbanCurrent = WriteActiveDoc,
            SaveDwgCurrent = SaveDwgCurrentAsync, FetchUrbanSituation = DownloadUrbanSituationMapAsync,
            EditUrbanTemplates = GeoTemplatesAsync, InsertAreaTable = InsertReurbAreaTable, EditTemplates = DocumentTemplatesAsync,
            EditCompany = CompanyBrandAsync, RestoreCompany = RestoreCompanyDefaults, EditDocxModels = kind => CircularModelsAsync(kind),
            ExportChanges = ExportChangesReportAsync, ApplyData = ApplyDocumentData, PickImage = PickDocImageAsync!
        };
    }

    /// <summary>A janela que escolhe a imagem de um documento.</summary>
    public Func<JalteTia.App.Dialogs.DocImageWindow, Task<JalteTia.Assistant.Engineering.DocInsert>>? DocImageDialog
    {
        get => _docImageDialog;
        set => _docImageDialog = value;
    }

    /// <summary>Pede o caminho do relatório de alterações; null quando não há caminho.</summary>
    public Func<string, Task<string?>>? ChangesReportPath
    {
        get => _changesReportPath;
        set => _changesReportPath = value;
    }

    internal void RestoreCompanyDefaults()
    {
        var tags = (IReadOnlyCollection<string>)CompanyProfile.Tags;
        ClearGeoSettings(tags);
        if (_document != null)
        {
            var values = new List<(string, string)>();
            // Every company tag is paired with an empty value, so writing them into the project
            // blanks the project's own copies as well.
            values.AddRange(CompanyProfile.Tags.Select(tag => (tag, "")));
            ApplyCompanyTags(new List<(string, string)>(values).AsReadOnly(), true);
        }
        RefreshCompanyStamps();
        WriteLine(cpk.iqh.Bbo());
    }

    /// <summary>
    /// Aplica os valores das tags da empresa: no projeto, numa transação só, ou fora
    /// dele, separando as tags sem valor das preenchidas.
    /// </summary>
    internal void ApplyCompanyTags(IReadOnlyList<(string Tag, string Value)> values, bool intoProject)
    {
        if (!intoProject)
        {
            var blank = new List<string>();
            // Tags with an empty value are collected separately from filled ones, so blank tags go
            // to one call and filled tags to another.
            blank.AddRange(values.Where(v => v.Value.Length == 0).Select(v => v.Tag));
            ClearGeoSettings(new List<string>(blank).AsReadOnly());
            var filled = values.Where(v => v.Value.Length > 0)
                .ToDictionary(v => v.Tag, v => v.Value, StringComparer.Ordinal);
            RememberProfile(filled);
            RefreshCompanyStamps();
            return;
        }
        // Without an open session there is nowhere to write the project values, so nothing
        // happens, not even a stamp refresh.
        if (_editor is not { } session)
            return;
        using var transaction = session.StartTransaction(cpk.iqh.jb());
        var written = CompanyProfile.WriteProject(session, transaction, values);
        // The transaction is committed only when at least one tag was written; otherwise disposing
        // it at the end of the method leaves the project unchanged.
        if (written > 0)
            transaction.Commit();
        RefreshCompanyStamps();
    }

    /// <summary>O diálogo da marca da empresa.</summary>
    public Func<JalteTia.App.Dialogs.CompanyBrandWindow, Task<bool>>? CompanyBrandQuestion
    {
        get => _companyBrandQuestion;
        set => _companyBrandQuestion = value;
    }

    /// <summary>O comando <c>EMPRESA CARIMBO</c>.</summary>
    public Task CompanyBrandAsync() => EditCompanyBrandAsync(null);

    /// <summary>Atualiza os carimbos e os logotipos do projeto, o painel do mapa e o
    /// painel de documentos.</summary>
    private void RefreshCompanyStamps()
    {
        if (_editor is { } session && _document != null)
        {
            GeoSheet.RefreshStamps(session);
            // Logo sync and stamp application share one transaction, and it is committed only if
            // either of them reported a change.
            using var transaction = session.StartTransaction(cpk.iqh.jb());
            int changed = ProjectStamp.SyncLogos(_document, transaction);
            changed += ProjectStamp.Apply(_document, transaction, session.TextMeasurer, _document.Settings.Project);
            // The counts of both steps are added, so a change from either one is enough to commit.
            if (changed > 0)
                transaction.Commit();
        }
        _geoPanel?.Reload();
        _documentsPanel?.RefreshNow();
    }

    /// <summary>O diálogo dos modelos .DOCX.</summary>
    public Func<JalteTia.App.Dialogs.DocModelsWindow, Task<bool>>? DocxModelsQuestion
    {
        get => _docxModelsQuestion;
        set => _docxModelsQuestion = value;
    }

    public Task DocxModelsAsync() => CircularModelsAsync((DocKind?)null);

    /// <summary>A primeira página do documento do tipo pedido, como imagem; null quando
    /// o projeto não tem esse documento ou ele não tem páginas.</summary>
    private static Avalonia.Media.Imaging.Bitmap? RenderFirstPage(Document document, DocKind kind, byte[] docx)
    {
        var doc = DocBuilder.Build(document, (DocState?)null, null).Documents
            .FirstOrDefault(p => p.Kind == kind);
        if (doc == null)
            return null;
        var pages = DocLayout.Pages(doc, DocBrand.Of(document), docx, null);
        // Only the first page is rendered, at 0.6 scale; a document with no pages yields null.
        if (pages.Count != 0)
            return new Avalonia.Media.Imaging.Bitmap(new MemoryStream(DocLayout.Png(pages[0], 0.6f, null)));
        return null;
    }

    /// <summary>O diálogo dos gabaritos de documento.</summary>
    public Func<JalteTia.App.Dialogs.DocTemplatesWindow, Task<bool>>? DocumentTemplatesQuestion
    {
        get => _documentTemplatesQuestion;
        set => _documentTemplatesQuestion = value;
    }

    /// <summary>Grava os gabaritos do usuário nas preferências e atualiza o painel.</summary>
    internal void SetDocumentTemplates(IReadOnlyDictionary<string, string> templates)
    {
        _options.GeoDocumentTemplates = JalteTia.Assistant.Engineering.DocTemplates.ToSettings(templates);
        JalteTia.Assistant.Engineering.DocTemplates.User =
            JalteTia.Assistant.Engineering.DocTemplates.FromSettings(_options.GeoDocumentTemplates);
        SaveOptions();
        _documentsPanel?.Refresh();
    }

    private static bool SameTemplates(IReadOnlyDictionary<string, string> first,
        IReadOnlyDictionary<string, string> second)
    {
        // Two template sets are equal only when they have the same count and every key maps to the
        // same value, compared ordinally.
        return first.Count == second.Count && first.All(p
            => second.TryGetValue(p.Key, out var value) && value == p.Value);
    }

    /// <summary>O diálogo de fechamento do projeto.</summary>
    public Func<JalteTia.App.Dialogs.CloseProjectWindow, Task>? CloseProjectQuestion
    {
        get => _closeProjectQuestion;
        set => _closeProjectQuestion = value;
    }

    /// <summary>Marca o projeto como fechado, com a origem dada e a data de agora.</summary>
    private void MarkProjectClosed(JalteTia.Core.Model.Document document, DocOrigin origin)
    {
        ProjectClose.MarkClosed(document, "ubcad", origin, System.DateTime.Now);
        _geoPanel?.Reload();
    }

    /// <summary>Mostra ou esconde a aba Documentos.</summary>
    public void ShowDocuments(bool? visible = null)
    {
        // Without an explicit value the current visibility comes from B, and the width is adjusted
        // only when the aba ends up visible.
        Docking.SetVisible(cpk.iqh.aS(), visible ?? !Docking.IsVisible(cpk.iqh.aS()));
        if (Docking.IsVisible(cpk.iqh.aS()))
            UpdateDocumentsWidth();
    }

    private bool DocumentsDockedRight
    {
        get
        {
            var placement = Docking.Layout[cpk.iqh.aS()];
            // A missing placement counts as not docked on the right.
            return placement != null && placement.State == PanelState.Docked
                && placement.Side == DockSide.Right;
        }
    }

    /// <summary>
    /// Largura da aba Documentos: a preferência salva, limitada ao espaço que sobra na
    /// janela, nunca abaixo do mínimo da aba.
    /// </summary>
    internal double DocumentsFitWidth()
    {
        // With no saved preference the default width is 920; 360 is held back from the window
        // width before the left zone and fzd are subtracted.
        double stored = _options.DocumentsWidth ?? 920d,
               roomRaw = Bounds.Width - 360d;
        var left = Docking.Zone(DockSide.Left);
        double room = roomRaw - (left != null && left.IsVisible ? left.GroupsSize : 0) - fzd;
        // The result is never below fwG. When no room is left (room zero or negative) the stored
        // width is used as is, so on a very narrow window the aba keeps its saved width instead of
        // collapsing. Example: window 1600, left zone 300 visible, fzd 20, stored 920: room = 1600
        // - 360 - 300 - 20 = 920, result max(fwG, 920).
        return Math.Max(fwG, room > 0 ? Math.Min(stored, room) : stored);
    }

    /// <summary>
    /// Leva a lateral direita para a largura da aba (ver <see cref="DocumentsFitWidth"/>)
    /// e carrega o painel quando há recarga pendente ou ele está vazio.
    /// </summary>
    private void UpdateDocumentsWidth()
    {
        // The 1-pixel tolerance keeps the right side from being resized for rounding noise; only a
        // real difference in width triggers SetSideSize, which otherwise could re-lay-out the
        // docks on every visibility change.
        if (DocumentsDockedRight && Math.Abs(Docking.SideSize(DockSide.Right) - DocumentsFitWidth()) > 1d)
            Docking.SetSideSize(DockSide.Right, DocumentsFitWidth());
        // A pending reload flag or an empty document set both force a full Load; the flag is
        // cleared before loading so a reload asked for during Load is not lost by clearing it
        // afterwards.
        if (_documentsReloadPending || _documentsPanel?.Set.Documents.Count == 0)
        {
            _documentsReloadPending = false;
            _documentsPanel?.Load();
        }
    }

    /// <summary>Atualiza o painel se a aba estiver visível; senão deixa a recarga
    /// para quando ela abrir.</summary>
    private void RefreshDocumentsPanel()
    {
        if (_documentsPanel is not { } panel)
            return;
        if (_dockManager != null && _dockManager.IsVisible(cpk.iqh.aS()))
        {
            panel.Refresh();
            return;
        }
        // The aba is hidden, so the refresh is deferred: UpdateDocumentsWidth loads the panel when
        // the aba is shown again.
        _documentsReloadPending = true;
    }

    /// <summary>A gleba pelo índice.</summary>
    private static JalteTia.Assistant.Engineering.GeoGleba? FindGleba(JalteTia.Core.Model.Document document,
        string index)
    {
        // The index must be a plain invariant-culture integer; anything else yields null rather
        // than an exception.
        if (!int.TryParse(index, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value))
            return null;
        return JalteTia.Assistant.Engineering.GeoGlebas.All(document).FirstOrDefault(g => g.Number == value);
    }

    /// <summary>O GeoState da gleba e o índice do vértice pedido.</summary>
    private static (JalteTia.Assistant.Engineering.GeoState, int)? FindVertex(JalteTia.Core.Model.Document document,
        string index, string vertex)
    {
        var gleba = FindGleba(document, index);
        // The vertex position must lie in the range 0 to Count - 1 of the gleba's vertices;
        // otherwise null is returned.
        if (gleba == null || !int.TryParse(vertex, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int position) || position < 0 || position >= gleba.State.Vertices.Count)
            return null;
        return (gleba.State, position);
    }
}
