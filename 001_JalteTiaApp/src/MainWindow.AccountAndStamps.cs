/*
 * Covers the drawing-units dialog, editing of URBAN confrontant data, reloading the assistant,
 * licence validation and sign-out, and geo stamping for the main window. Most methods read the
 * active drawing from _document once and keep that reference across awaits. Two shared pieces of
 * state matter here. _accountDialogOpen stops licence validation from opening a second splash.
 * PickStampModelsAsync swaps the static GeoStampModels.User list and always restores it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Assistant.Mcp.Remote;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Licensing;
using LicenseValidationResult = JalteTia.Licensing.ValidationResult;
using LicenseValidationKind = JalteTia.Licensing.ValidationKind;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>Shows the drawing units dialog for the active document and applies the chosen settings.</summary>
    private async Task ShowUnitsDialogAsync()
    {
        // Keeping a local reference means the chosen units go to the drawing that was active when
        // the dialog opened, even if _document changes during the await.
        Document? document = _document;
        if (document == null)
        {
            WriteLine(RS.UExNoActiveDrawing);
            return;
        }
        // A null result means the dialog was not accepted, so nothing is applied, but focus still
        // returns to GaW.
        DrawingUnitSettings? settings = await UnitsDialog(DrawingUnitSettings.From(document.Settings)).ShowDialog<DrawingUnitSettings>(this);
        if (settings != null)
        {
            // The change is passed an undo label so it can be undone as one named step.
            document.SetUnits(settings, RS.UExUnitsUndo);
        }
        GaW.Focus();
    }

    /// <summary>Runs the URBAN DWG confrontants dialog and saves edits to the active URBAN PlanModel.</summary>
    private async Task<bool> EditUrbanConfrontantsAsync(string itemId)
    {
        Document? document = _document;
        if (document == null)
        {
            return false;
        }
        // Returns false when no item has this id or when the item has no outline, so the dialog is
        // never shown for such items.
        JalteTia.Assistant.Engineering.Urban.UrbanItem urbanItem = JalteTia.Assistant.Engineering.Urban.UrbanStore.ById(document, itemId);
        if (urbanItem == null || urbanItem.Outline == null)
        {
            return false;
        }
        // The window works on the item's Data, and those edits are only written back to the store
        // if the dialog returns true.
        UrbanConfrontantsWindow urbanConfrontantsWindow = new UrbanConfrontantsWindow(document, urbanItem.Data);
        if (!(await urbanConfrontantsWindow.ShowDialog<bool>(this)))
        {
            return false;
        }
        using Transaction transaction = document.StartTransaction(RS.UExUrbanConfrontantsUndo);
        // The item is looked up again inside the transaction, and a null result returns false
        // without a commit.
        UrbanItem urban = JalteTia.Assistant.Engineering.Urban.UrbanStore.ById(document, itemId);
        if (urban == null)
        {
            return false;
        }
        // Only Book and Links are copied from the dialog, so the other fields of the stored data
        // keep their current values.
        urban.Data.Book = urbanConfrontantsWindow.Data.Book;
        urban.Data.Links = urbanConfrontantsWindow.Data.Links;
        JalteTia.Assistant.Engineering.Urban.UrbanStore.Write(transaction, urban.Entity, urban.Data, true);
        transaction.Commit();
        // The panel is refreshed only after a successful commit.
        _urbanPanel?.Refresh();
        return true;
    }

    /// <summary>Applies the current assistant environment and disposes the existing assistant panel.</summary>
    private async Task ReloadAssistantAsync()
    {
        ApplyAssistantEnvironment(AssistantEnvironment.Current);
        AssistantPanel? assistantPanel = _assistantChat;
        if (assistantPanel != null)
        {
            // The field is cleared before disposal is awaited, so it never refers to a panel that
            // is being disposed.
            _assistantChat = null;
            await assistantPanel.DisposeAsync();
        }
    }

    // StopRemoteBridgeAsync: one copy, in MainWindow.DivisionAndRemoteBridge.cs (stops the bridge and refreshes its status).

    /// <summary>Validates the licence behind the splash window, or opens the account flow when no session exists.</summary>
    private async Task ValidateLicenseAsync()
    {
        ILicenseSession? session = LicenseSession;
        if (session == null)
        {
            // With no session there is nothing to validate, so the account flow runs instead.
            await AccountAsync();
            return;
        }
        // Guards against re-entry: while the splash is open, a second call returns at once, and
        // the finally block clears the flag even if validation throws.
        if (_accountDialogOpen)
        {
            return;
        }
        _accountDialogOpen = true;
        try
        {
            SplashWindow splash = new SplashWindow(session, LicenseEnvironment)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // The modal is started but not awaited, so RunAsync can validate while the splash is
            // visible. Close then ends the modal before its task is awaited.
            Task dialogTask = splash.ShowDialog(this);
            LicenseValidationResult? validationResult = await splash.RunAsync(null);
            splash.Close();
            await dialogTask;
            // A null result leaves the licence state untouched and only refreshes the account
            // button.
            if (validationResult != null)
            {
                AppLog.Info(RS.UExLicenseValidated);
                ApplyLicenseResult(validationResult);
                UpdateLicenseState(true);
            }
            RefreshAccountButton();
        }
        finally
        {
            _accountDialogOpen = false;
        }
    }

    /// <summary>Signs out after confirmation and after every open drawing has been checked for unsaved changes.</summary>
    private async Task SignOutWithConfirmationAsync()
    {
        ILicenseSession? session = LicenseSession;
        if (session == null)
        {
            return;
        }
        string choice = await ShowMessageAsync(new MessageRequest
        {
            Title = RS.UExLicenseSessionLogoutTitle,
            Heading = RS.UExLicenseSessionLogout,
            Text = RS.UExLicenseSessionLogoutDetail,
            Icon = MessageIcon.Question,
            Choices =
            [
                new MessageChoice(RS.UExLicenseSessionLogoutConfirm, RS.UExLicenseSessionLogoutHint, true, false),
                MessageChoice.Cancel
            ]
        });
        // Any other answer, including Cancel, abandons the sign-out.
        if (choice != RS.UExLicenseSessionLogoutConfirm)
        {
            return;
        }
        // ConfirmDiscardChangesAsync takes no drawing, so each tab with a document is activated
        // first. The first refusal stops the sign-out and leaves that tab active.
        foreach (DrawingTab tab in _drawings.Where(tab => tab.Document != null).ToList())
        {
            ActivateDrawing(tab);
            if (!await ConfirmDiscardChangesAsync())
            {
                return;
            }
        }
        AppLog.Info(RS.UExLicenseSessionSignOut);
        await session.SignOutAsync();
        // After signing out, the window is put into the not-logged-in state.
        ApplyLicenseResult(new LicenseValidationResult(LicenseValidationKind.NotLoggedIn));
        RefreshAccountButton();
    }

    /// <summary>Writes the geo stamp for the document when it has a stamp model.</summary>
    private async Task AutoStampAsync(Document document, EditorSession session)
    {
        // Without a stamp model, a message is written and no stamp is produced.
        if (GeoSheet.StampModelOf(document) == null)
        {
            WriteLine(RS.UExGstNoStampModel);
            return;
        }
        await WriteGeoStampAsync(document, session, RS.UExGstAutoStampedOne);
    }

    /// <summary>Runs the stamp-model picker for the active drawing and returns the chosen language and models, or null when cancelled.</summary>
    ///
    /// <remarks>
    /// <para>Sets GeoStampModels.User = collected only while the dialog is open, so the window's
    /// inherited Collected also seeds its toggle "saved" baseline (ticked = saved).</para>
    /// </remarks>
    private async Task<(string Language, IReadOnlyList<GeoStampModel> Collected)?> PickStampModelsAsync(IReadOnlyList<GeoStampModel> collected, string language, Avalonia.Controls.Window owner)
    {
        // The previous list is saved here and restored in the finally block on every exit path,
        // whether cancel, accept or exception.
        IReadOnlyList<GeoStampModel> previousUser = GeoStampModels.User;
        GeoStampModels.User = collected;
        try
        {
            GeoStampWindow geoStampWindow = new GeoStampWindow(GeoStampModels.Available(), language, PreviewRenderer(_document), GeoStampWindow.Purpose.Options)
            {
                LayoutPreview = LayoutPreviewFor(_document)
            };
            GeoStampWindow win = geoStampWindow;
            WireStampFilePickers(win);
            ApplyFormTransition(win);
            System.Func<GeoStampWindow, Task<bool>>? func = GeoStampDialog;
            // A non-null GeoStampDialog hook replaces the modal call, and owner is only used in
            // the fallback.
            bool accepted = (func != null) ? (await func(win)) : (await win.ShowDialog<bool>(owner));
            if (!accepted)
            {
                return null;
            }
            // The language comes from the selected entry's Id, and the models are merged with the
            // list passed in.
            return (Language: win.Selected.Id, Collected: CollectStampModels(collected, win));
        }
        finally
        {
            GeoStampModels.User = previousUser;
        }
    }
}
