/*
 * Runs the main window's geo and assistant commands asynchronously and reports each outcome as
 * text through WriteLine. Long work runs either behind a busy window or on a background task, and
 * panels are reloaded afterwards. Handlers catch only the exception types they expect and print
 * their messages; other exceptions propagate. The display-list rebuild coordinates through shared
 * flags and a version counter, so overlapping requests collapse into follow-up passes and stale
 * results are discarded.
 */
using System.IO;
using Avalonia.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>
    /// Arranges the geo sheets behind a busy window, or with <paramref name="cleanStack"/> cleans the
    /// sheet stack and reports the outcome.
    /// </summary>
    private async Task RunGeoSheetsAsync(Document document, EditorSession session, bool cleanStack)
    {
        // The busy window is opened before the try block so the finally block closes it on every
        // path, including the early returns.
        var busy = ShowBusyWindow(cleanStack
            ? Strings.CleaningStackAndArrangingSheets
            : Strings.ArrangingGeoSheets, false);
        // These are declared outside the try block so they can be used after finally; only the
        // arranging path reaches them, because every other path returns.
        GeoSheetResult result;
        List<string> notes;
        int masksCleaned;
        try
        {
            // The sheets paint from the perimeter's coordinate origin — install its reaction first.
            GeoPerimeter.EnsureReactor();
            if (cleanStack)
            {
                // The clean-stack path reports its message and returns early, so it never opens a
                // layout or prints the arrangement summary.
                var message = await RunBusyStepAsync(busy, new WorkProgress(Strings.CleaningStack, 0, 0), true,
                    () => CleanGeoSheetStack(session));
                WriteLine(message);
                _geoPanel?.Reload();
                return;
            }
            (result, notes, masksCleaned) = await RunBusyStepAsync(busy, new WorkProgress(Strings.ArrangingSheets, 0, 0),
                true, () => ArrangeGeoSheets(session));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Only InvalidOperationException and ArgumentException become output lines; any other
            // exception leaves the method once the busy window has closed.
            WriteLine(ex.Message);
            return;
        }
        finally
        {
            CloseBusyWindow(busy);
        }

        // The first layout of the result is shown only when the document can still find it;
        // otherwise no layout switch happens.
        if (document.FindLayout(result.Layouts[0]) is { } layout) ShowLayout(layout);
        // The summary is followed by the notes joined with the separator, or by the no-notes text
        // when the list is empty.
        WriteLine(Strings.GeoSheetsArranged + result.Plan.Summary + Strings.SentenceEnd +
                  (notes.Count > 0
                      ? Strings.GeoSheetNotesPrefix + string.Join(Strings.NoteSeparator, notes) + Strings.SentenceEnd
                      : Strings.NoGeoSheetNotes));
        // Mask and leader cleanup lines are printed only for positive counts.
        if (masksCleaned > 0) WriteLine(GeoSheetMasks.CleanedText(masksCleaned));
        if (result.LeadersRemoved > 0) WriteLine(LabelLeaders.CleanedText(result.LeadersRemoved));
        _geoPanel?.Reload();
    }

    /// <summary>Runs the division session, reporting any failure other than a cancellation.</summary>
    private async Task RunDivisionAsync()
    {
        if (_divisionSession is not { } division) return;
        try
        {
            // RefreshDivisionView is handed to Calculate as a callback.
            await division.Calculate(RefreshDivisionView);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A cancellation skips both the log entry and the message and propagates to the
            // caller.
            AppLog.Error(Strings.DivisionFailedLog, ex);
            WriteLine(Strings.DivisionFailed + ex.Message + Strings.MessageSuffix);
        }
    }

    /// <summary>
    /// Re-checks the integration and connects it when Gallebex Code is installed but the link is not
    /// ready yet. Returns the resulting status text.
    /// </summary>
    public async Task<string> RefreshAssistant()
    {
        var setup = _assistantChat.Setup;
        await setup.RefreshAsync();

        // Connecting is attempted only when a Gallebex path is known; the Ready and LimitReached
        // stages are left as they are.
        if (setup.GallebexPath != null && setup.Stage is not (SetupStage.Ready or SetupStage.LimitReached))
            await setup.ConnectAsync();
        return DescribeAssistantSetup(setup);
    }

    /// <summary>Fetches the situation map image and places it as the sheet's situation block.</summary>
    private async Task InsertSituationMapAsync(Document document, EditorSession session)
    {
        var options = GeoSheetBlocks.Options(document);
        // Options that do not already use the settings source get the settings defaults and are
        // marked with that source, so later runs keep them as they are.
        if (options.SituationSource != Strings.SettingsSituationSource)
            options = options.WithSituationDefaults(_options.GeoSituation, true) with { SituationSource = Strings.SettingsSituationSource };

        var (image, error) = await DownloadGeoSituationMapAsync(document, options);
        // A null error falls back to the generic unavailable message.
        if (image == null)
        {
            WriteLine(error ?? Strings.SituationMapUnavailable);
            return;
        }
        try
        {
            GeoPerimeter.EnsureReactor();
            // The with-expression produces a copy that has the Situacao block enabled and carries
            // the downloaded image.
            GeoSheetBlocks.Apply(session, options.WithEnabled(GeoBlockKind.Situacao, true) with { SituationImage = image },
                Strings.SituationMap, null, 0, null);
            WriteLine(Strings.SituationMapPlaced + GeoSheetBlocks.MapTypeLabel(options.SituationMapType) + Strings.MessageSuffix);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            WriteLine(ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the display lists off the UI thread. A request arriving mid-build is queued and run
    /// once the current build lands; a build whose document, layout or space changed meanwhile is dropped.
    /// </summary>
    private async Task RebuildDisplayListAsync()
    {
        // The document is captured here so the checks after the await can detect that it was
        // switched.
        var document = _document;
        if (document == null) return;
        // While a build runs, a new request only sets the pending flag, and the running loop makes
        // another pass for it. Both guard flags are set and cleared together.
        if (fDisplayRebuildBusy)
        {
            fDisplayRebuildPending = true;
            return;
        }
        if (fDisplayRebuildActive) return;
        fDisplayRebuildActive = true;
        fDisplayRebuildBusy = true;
        try
        {
            // Each pass builds the lists for the current space and, when a layout frame exists,
            // for the other space. The loop repeats while requests arrived during a pass and the
            // document is unchanged.
            do
            {
                fDisplayRebuildPending = false;
                var space = GaW.DisplayList?.Space ?? document.ModelSpace;
                var frame = GaW.Layout;
                // With a frame shown, model space pairs with the layout's block and any other
                // space pairs with model space; without a frame there is no second list.
                var other = frame == null ? null : space == document.ModelSpace ? frame.Layout.Block : document.ModelSpace;
                // The version is captured before the background build so edits made during it can
                // be detected.
                var version = fDisplayListVersion;
                DisplayList? main = null;
                DisplayList? second = null;
                try
                {
                    (main, second) = await Task.Run(() => (DisplayListBuilderFor(false).Build(document, space),
                        other == null ? null : DisplayListBuilderFor(false).Build(document, other)));
                }
                catch (InvalidOperationException ex)
                {
                    AppLog.Warn(Strings.DisplayListRebuildFailed + ex.Message);
                    // Setting version to -1 sends this pass into the synchronous rebuild below
                    // whenever the counter differs from -1.
                    version = -1;
                }

                // If the document, layout or space changed during the await, both lists are
                // disposed and the whole loop ends, including any pending request.
                if (document != _document || frame != GaW.Layout ||
                    space != (GaW.DisplayList?.Space ?? document.ModelSpace))
                {
                    main?.Dispose();
                    second?.Dispose();
                    return;
                }
                if (version != fDisplayListVersion)
                {
                    main?.Dispose();
                    second?.Dispose();
                    // The version moved during the build, so both lists are rebuilt here on the
                    // calling thread.
                    main = DisplayListBuilderFor(false).Build(document, space);
                    second = other == null ? null : DisplayListBuilderFor(false).Build(document, other);
                }

                GaW.SetDisplayList(main, true, null);
                if (second != null)
                {
                    var isModel = other == document.ModelSpace;
                    // The second list goes to the model slot or the layout slot, depending on
                    // which space it shows.
                    GaW.ReplaceLayoutList(isModel ? second : null, isModel ? null : second);
                }
                GaW.Refresh();
            }
            while (fDisplayRebuildPending && document == _document);
        }
        finally
        {
            // Resetting both flags in finally lets the next request start even after an exception
            // or an early return.
            fDisplayRebuildActive = false;
            fDisplayRebuildBusy = false;
        }
    }

    /// <summary>
    /// Renumbers the plotted prefixed vertices into a contiguous sequence and keeps persisted rename
    /// maps aligned. This is a deliberate command because it changes sheet labels and pins together.
    /// </summary>
    public async Task RenumberVerticesAsync()
    {
        if (!TryGetEditor(out var document, out var session, requireNoSelection: true)) return;
        if (GeoPerimeter.Read(document) is not { } state)
        {
            WriteLine(Strings.NoPerimeter);
            return;
        }

        var glebaCount = GeoGlebas.All(document).Count;
        var dialog = new RenumberVerticesWindow(
            VertexRenumber.For(document, state), options => VertexRenumber.Plan(document, state, options), glebaCount);
        // When the RenumberVerticesDialog delegate is set, it replaces the modal dialog.
        var saved = RenumberVerticesDialog is { } renumberVertices
            ? await renumberVertices(dialog)
            : await dialog.ShowDialog<bool>(this);
        GBO.Focus();
        // A cancelled dialog or a missing plan leaves the document untouched.
        if (!saved || dialog.Plan is not { } plan) return;

        using var transaction = document.StartTransaction(Strings.RenumberVertices);
        // The perimeter is read again here rather than reusing state, and the scope shrinks to the
        // active gleba when the plan asks for it.
        var updated = VertexRenumber.Apply(session, transaction,
            VertexRenumber.Scope(document, GeoPerimeter.Read(document), plan.Options.ActiveGlebaOnly), plan);
        transaction.Commit();

        // Labels and pins changed, so every panel that shows vertices is reloaded.
        _geoPanel?.Reload();
        _pointsPanel?.Reload();
        _sigefTablePanel?.Reload();
        // For example, three renames with one note print the count, a preview of the first rename,
        // and the note text.
        WriteLine($"{updated} rename(s) applied." +
                  (plan.Renames.FirstOrDefault() is { } first ? $" First: {VertexRenumber.Preview(first)}." : " No forward renames.") +
                  (plan.Notes.Count > 0 ? " " + string.Join(" ", plan.Notes) : string.Empty));
    }
}
