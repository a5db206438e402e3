/*
 * Opens the account dialog modally over the main window and, once it closes, calls
 * SignOutWithConfirmationAsync if the dialog reports that sign-out was requested.
 */
using System.Net.Http.Headers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Layers;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Geo;
using JalteTia.IO;
using JalteTia.Licensing;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using JalteTia.Rendering.Settings;
using Avalonia.Media.Imaging;
using AvRect = Avalonia.Rect;
using CoreMText = JalteTia.Core.Entities.MText;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private async Task ShowAccountAsync()
    {
        // The status shown prefers the cached _licenseStatus and falls back to
        // LicenseSession.Last; when LicenseSession is null the fallback is null as well.
        var account = new AccountWindow(LicenseSession, _licenseStatus ?? LicenseSession?.Last, LicenseEnvironment);
        // Awaiting the modal dialog means SignOutRequested is read only after the window has
        // closed, so sign-out never starts while the account window is still open.
        await account.ShowDialog(this);
        if (account.SignOutRequested)
            await SignOutWithConfirmationAsync();
    }
#pragma warning restore AVLN3001
}
