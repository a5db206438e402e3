/*
 * Manages the drawing's project title-block data and logo files, and links the main window to the
 * SIGEF portal browser and SIGEF table panel. ApplyProjectData adopts any new logo images, then
 * applies the stamps, refreshes the sheets and rearranges point labels in one transaction.
 * SigefBrowser keeps at most one browser window. It routes that window's actions back into the
 * command processor and exposes its page state through static SigefPageBridge hooks, which are
 * cleared when either window closes. The sizing helpers store the bottom-docked table's height in
 * the shared options, with a default derived from the center column height.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.App.Services.Sigef;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Sheets;
using JalteTia.App.Dialogs;
using JalteTia.App.Commands;
using JalteTia.App.Docking;
using JalteTia.Geo.Sigef;
using JalteTia.Licensing;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>Applies the edited project data to the drawing's title blocks and logos.</summary>
    private ProjectData ApplyProjectData(JalteTia.Core.Model.Document document, EditorSession session, ProjectData data)
    {
        // Only image fields are adopted, and only when they are non-empty and differ from the
        // stored value. If adoption fails, the error is printed with the field label and the
        // stored value is restored, so the rest of the apply still runs.
        foreach (string tag in ProjectData.ImageTags)
        {
            string value = data[tag];
            if (value.Length == 0 || value == document.Settings.Project[tag]) continue;
            try
            {
                data[tag] = ProjectStamp.AdoptLogo(value, document.FilePath, true);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                WriteLine(ProjectData.Field(tag).Label + cpk.iqh.BPW() + ex.Message);
                data[tag] = document.Settings.Project[tag];
            }
        }
        // When nothing differs after adoption, no stamp transaction is opened. Logos are only
        // synced, and the message printed depends on whether any logo was updated.
        if (data.SameAs(document.Settings.Project))
        {
            WriteLine(SyncLogos(document) > 0 ? cpk.iqh.BPX() : cpk.iqh.BPw());
            return data;
        }
        // The old scale is read before Apply because Apply can change the project settings. For
        // example, going from 1000 to 500 with survey points present rearranges labels at 500; a
        // scale of 0, an unchanged scale or no points gives null.
        int previousScale = document.Settings.Project.ScaleDenominator;
        using var tx = document.StartTransaction(cpk.iqh.Kl());
        int stamps = ProjectStamp.Apply(document, tx, session.TextMeasurer, data);
        stamps += GeoSheet.RefreshStamps(session, tx);
        int scale = document.Settings.Project.ScaleDenominator;
        LabelArrangeResult? arranged = scale > 0 && scale != previousScale && PointSurvey.Points(document).Any()
            ? PointLabels.Arrange(session, tx, new LabelArrangeOptions { Scale = scale })
            : null;
        // The stamps, sheet stamp refresh and label arrangement all share this one transaction and
        // are committed together.
        tx.Commit();
        RememberProfile(GeoPropertyData.ProfileOf(document));
        WriteLine(cpk.iqh.BPx() + stamps + cpk.iqh.BPY());
        if (arranged is not null) WriteLine(arranged.Summary);
        RefreshDocumentsPanel();
        // After the commit, the resolved logo file is checked for a readable pixel size, and a
        // warning naming the path is printed when none is found.
        if (data[cpk.iqh.BPy()].Length > 0)
        {
            string? logo = ProjectStamp.LogoPath(document);
            if (logo is not null && !ProjectStamp.PixelSize(logo).HasValue)
                WriteLine(cpk.iqh.BPZ() + logo + cpk.iqh.BPz());
        }
        return data;
    }

    /// <summary>
    /// The transaction is committed only when at least one logo changed; otherwise it is disposed
    /// without a commit.
    /// </summary>
    private static int SyncLogos(JalteTia.Core.Model.Document document)
    {
        using var tx = document.StartTransaction(cpk.iqh.BPy());
        int count = ProjectStamp.SyncLogos(document, tx);
        if (count > 0) tx.Commit();
        return count;
    }

    /// <summary>
    /// Commits only when a relocated path comes back. File and argument errors are printed instead
    /// of propagating.
    /// </summary>
    private void RelocateLogo(JalteTia.Core.Model.Document fj, string fk)
    {
        try
        {
            using var tx = fj.StartTransaction(cpk.iqh.BPy());
            var relocated = ProjectStamp.RelocateLogo(fj, tx, fk);
            if (relocated is not null) { tx.Commit(); WriteLine(cpk.iqh.BpA() + relocated + cpk.iqh.Bpa()); }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException) { WriteLine(cpk.iqh.BpB() + ex.Message); }
    }

    /// <summary>
    /// The prefix is chosen by comparing Kind against two fixed strings, each followed by the
    /// scale, with a third fallback label. The name follows, then the quadras, joined, when there
    /// are any.
    /// </summary>
    private static string SheetTitle(global::AreaTracing.SheetInfo sheet, string name)
    {
        string label;
        if (sheet.Kind == cpk.iqh.Bpb())
            label = cpk.iqh.Bpc() + sheet.Scale;
        else if (sheet.Kind == cpk.iqh.BpC())
            label = cpk.iqh.BpD() + sheet.Scale;
        else
            label = cpk.iqh.Bpd();
        return label + cpk.iqh.ah() + name + (sheet.Quadras.Count > 0 ? cpk.iqh.ah() + string.Join(cpk.iqh.Bj(), sheet.Quadras) : string.Empty);
    }

    internal SigefBrowserWindow? SigefWindow => _sigefBrowser;
    /// <summary>
    /// Static, so it affects windows created after it is set; its value is passed to the browser
    /// constructor.
    /// </summary>
    public static bool SigefCreateBrowser { get => _sigefCreateBrowser; set => _sigefCreateBrowser = value; }

    /// <summary>Opens or focuses the SIGEF portal browser.</summary>
    public void ShowSigefBrowser() => SigefBrowser(true);

    /// <summary>
    /// Passing false only closes the browser. Passing true checks the license first, and an open
    /// browser is activated instead of a second one being created.
    /// </summary>
    private void SigefBrowser(bool show)
    {
        if (show && !CheckLicense(LicenseArea.NonLiteralDrawing, "O navegador SIGEF abre uma janela não literal: acompanha o portal no paralelo e pode puxar parcelas nele.")) return;
        if (!show)
        {
            _sigefBrowser?.Close();
            return;
        }

        if (_sigefBrowser is { } open) { open.Activate(); return; }
        var window = new SigefBrowserWindow(
            SigefSite.Current,
            new SigefBrowserActions
            {
                TakeToDrawing = (parcels, sectors) => TakeParcelsToDrawing(parcels, sectors),
                ImportPage = file => TakeParcelsToDrawing([file], null!),
                ImportMemorial = p => ImportSigefMemorialAsync(p),
                ImportFile = () => HandleSigefImport()
            },
            SigefCreateBrowser);
        // Runs on both this window's and the browser's Closed events and clears the static bridge
        // hooks. The ReferenceEquals check keeps an older browser's close from clearing a newer
        // one.
        void link(object? n, EventArgs e)
        {
            SigefPageBridge.State = null;
            SigefPageBridge.Download = null;
            SigefPageBridge.PendingClicks?.Clear();
            if (ReferenceEquals(_sigefBrowser, window)) _sigefBrowser = null;
        }
        Closed += link;
        window.Closed += link;
        _sigefBrowser = window;
        // These closures capture this specific window, and the close handler above resets them.
        SigefPageBridge.State = () => window.PageState;
        SigefPageBridge.Download = () => window.DownloadPageAsync();
        window.Show();
    }

    /// <summary>
    /// Nothing is imported here. The parcels are stored as pending in SigefDownloads, and the
    /// "SIGEF" command is submitted to the processor, which performs the work. Without an open
    /// document, only a message is printed and nothing is queued.
    /// </summary>
    private Task TakeParcelsToDrawing(IReadOnlyList<SigefParcelFile> parcels, IReadOnlySet<string> sectors, bool startDownloads = false)
    {
        if (_document is null) { WriteLine("Nenhum desenho aberto — abra ou crie um desenho antes de trazer parcelas do SIGEF."); return Task.CompletedTask; }
        SigefDownloads.SetPending(parcels, sectors, startDownloads);
        Activate();
        GaW.Focus();
        _processor.Submit("SIGEF");
        return Task.CompletedTask;
    }

    private static string SigefProfileStatus() => SigefBrowserProfile.Status(SigefSite.Current.ProfileFolder);

    /// <summary>
    /// Settable hooks that the SIGEF flows call to ask questions or pick paths.
    /// </summary>
    public Func<MessageRequest, Task<string>>? SigefOdsQuestion { get => _sigefOdsQuestion; set => _sigefOdsQuestion = value; }
    public Func<string, Task<string>>? SigefOdsPath { get => _sigefOdsPath; set => _sigefOdsPath = value; }
    public Func<Task<string>>? SigefOdsImportPath { get => _sigefOdsImportPath; set => _sigefOdsImportPath = value; }
    public Func<Task<string>>? SigefMemorialImportPath { get => _sigefMemorialImportPath; set => _sigefMemorialImportPath = value; }
    public Func<SigefMemorialWindow, Task<string>>? SigefMemorialPreview { get => _sigefMemorialPreview; set => _sigefMemorialPreview = value; }
    public Func<MessageRequest, Task<string>>? SigefMemorialQuestion { get => _sigefMemorialQuestion; set => _sigefMemorialQuestion = value; }

    /// <summary>Imports the official SIGEF memorial PDF into the drawing and saves the memorial next to it.</summary>
    private void ImportSigefMemorialPdf(JalteTia.Core.Model.Document document, EditorSession session, string path)
    {
        // The PDF bytes are imported inside a transaction that is committed only when something
        // changed. Read or format errors return before anything is printed or saved.
        SigefMemorialImport import;
        try
        {
            using var tx = document.StartTransaction(cpk.iqh.jY());
            import = SigefMemorialPdf.Import(session, tx, File.ReadAllBytes(path));
            if (import.Changed > 0) tx.Commit();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            WriteLine(cpk.iqh.BpG() + ex.Message);
            return;
        }
        WriteLine(import.Summary);
        foreach (string note in import.Notes)
            WriteLine(cpk.iqh.lS() + note);
        // The memorial is saved relative to the PDF path, and the returned text is printed only
        // when it is non-null.
        string? saved = CadastroService.SaveMemorial(import.Memorial, path);
        if (saved is not null) WriteLine(saved);
        _geoPanel?.Reload();
    }

    public Task ImportSigefMemorialAsync() => ImportSigefMemorialAsync(null);

    internal SigefTablePanel? SigefTableControl => _sigefTablePanel;

    /// <summary>
    /// A null argument toggles visibility. The panel reloads only when it is visible afterwards.
    /// </summary>
    public void ShowSigefTable(bool? visible = null)
    {
        Docking.SetVisible(cpk.iqh.ar(), visible ?? !Docking.IsVisible(cpk.iqh.ar()));
        if (Docking.IsVisible(cpk.iqh.ar())) _sigefTablePanel?.Reload();
    }

    private void RefreshSigefTable()
    {
        // The height is reset on the first refresh only. ForgetSigefTableSizing clears the flag
        // while the panel is hidden, so the next refresh sizes it again.
        if (!_sigefTableSized)
        {
            _sigefTableSized = true;
            ResetSigefTableHeight();
        }
        _sigefTablePanel?.Reload();
    }

    private void ForgetSigefTableSizing()
    {
        if (_dockManager is not null && !_dockManager.IsVisible(cpk.iqh.ar())) _sigefTableSized = false;
    }

    private bool SigefTableDockedBottom => Docking.Layout[cpk.iqh.ar()] is { State: PanelState.Docked, Side: DockSide.Bottom };

    private double CenterColumnHeight
    {
        get
        {
            double measuredHeight = Gav.Bounds.Height + GaQ.Bounds.Height;
            // Before the shell has actually been realized (an initial layout pass with no viewport),
            // Bounds.Height is 0; size by the window height rather than clamping to zero.
            return measuredHeight > 0 ? measuredHeight : Math.Max(AssistantKeepDrawing, Bounds.Height - 200);
        }
    }

    /// <summary>
    /// The height is 40% of the center column, floored at room for 12 rows and capped at 75%. For
    /// example, a 1000 column gives 400 unless the 12-row height is larger, with a cap of 750. When
    /// the floor exceeds the cap, as with a 300 column, the result is the cap of 225.
    /// </summary>
    internal double DefaultSigefTableHeight() { double height = CenterColumnHeight; return Math.Min(Math.Max(height * 0.4, SigefTablePanel.HeightFor(12)), height * 0.75); }

    /// <summary>
    /// Acts only while the table is docked at the bottom. It leaves the maximized state and uses
    /// the saved height, or the default when none is saved.
    /// </summary>
    private void ResetSigefTableHeight()
    {
        if (SigefTableDockedBottom)
        {
            _sigefTableMaximizedHeight = null;
            _sigefTablePanel?.SetMaximized(false);
            Docking.SetSideSize(DockSide.Bottom, _options.SigefTableHeight ?? DefaultSigefTableHeight());
        }
    }

    /// <summary>Every resize writes back to the shared options.</summary>
    private void OnDockSideResized(DockSide side, double size)
    {
        // The bottom size is stored only while the table is visible, docked at the bottom and not
        // maximized, so a maximized height is never persisted. Right-side sizes are stored as the
        // documents panel width.
        if (side == DockSide.Bottom && _sigefTableMaximizedHeight is null && SigefTableDockedBottom && Docking.IsVisible(cpk.iqh.ar()))
        { _options.SigefTableHeight = size; SaveOptions(); }
        if (side == DockSide.Right && DocumentsDockedRight && Docking.IsVisible(cpk.iqh.aS()))
        { _options.DocumentsWidth = size; SaveOptions(); }
    }

    public Func<SigefZoneWindow, Task<string>>? SigefZoneQuestion { get => _sigefZoneQuestion; set => _sigefZoneQuestion = value; }

    public static SigefZoneWindow SigefZoneDialog(SigefSnapshot s)
    {
        // A zone from the municipalities is used only when it appears in SigefZoneWindow.Zones.
        // The label shows the first non-empty municipality from the ';'-separated list.
        if (SigefMunicipios.Zone(s.Property.Municipios) is { } zone && SigefZoneWindow.Zones.Contains(zone.Item1))
        {
            string municipio = s.Property.Municipios.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).First(value => value.Length > 0);
            return new SigefZoneWindow(zone.Item1, zone.Item2, cpk.iqh.Bpg() + municipio);
        }
        GeoState? state = s.State;
        // Otherwise the average vertex Y, converted to meters, is compared with 5,000,000. For
        // example, an average of 7,400,000 m gives south = true, 3,000,000 gives false, and no
        // vertices gives null.
        bool? south = state?.Vertices is { Count: > 0 } vertices ? vertices.Average(v => v.Position.Y) * state.MetersPerUnit > 5000000 : null;
        return new SigefZoneWindow(null, south, null);
    }
}
