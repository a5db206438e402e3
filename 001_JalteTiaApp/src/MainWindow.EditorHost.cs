/*
 * Opens an in-place text editor on the canvas over an MText or Text entity and awaits the edited
 * string. The entity's world anchor, height and box width become screen pixels through the
 * viewport scale. While the edit runs, the method shows GAd if it was hidden, records the target
 * in _textEditTarget and turns GAd's contextual state on. The finally block undoes each of these,
 * closes textFindWindow, clears the preview and returns focus to GBO, whether the edit completes
 * or throws.
 */
using System;
using System.Net.Http;
using System.Drawing;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using MText = JalteTia.Core.Entities.MText;
using Point = Avalonia.Point;

namespace JalteTia.App;

public partial class MainWindow
{
    // ── Entrada de texto: editor no canvas ─────────────────

    /// <summary>Abre o editor de texto no canvas sobre a entidade pedida e devolve o texto editado;
    /// enquanto edita, a entidade fica marcada como em edição.</summary>
    private async Task<string?> EditTextInPlaceAsync(TextEditRequest request)
    {
        (double height, TextStyle? style, double width) = request.Target switch
        {
            MText mtext => (mtext.Height, mtext.Style, mtext.RectangleWidth),
            Text text => (text.Height, text.Style, 0d),
            _ => (1d, (TextStyle?)null, 0d),
        };

        // The flag lets the finally block hide GAd again only when this method was the one that
        // showed it.
        bool wasHidden = !GAd.IsVisible;
        if (wasHidden)
        {
            GAd.IsVisible = true;
            // Layout runs right after GAd is shown, so the viewport read next already reflects GAd
            // being visible.
            UpdateLayout();
        }

        JalteTia.Rendering.Viewport viewport = GaW.Viewport;
        Vector3d anchor = TextFrameTopLeft(request.Target);
        (double screenX, double screenY) = viewport.WorldToScreen(anchor.X, anchor.Y);
        EditorFont? font = style is null ? null : FontOf(style);
        // World sizes become pixels by multiplying by viewport.Scale; height 2.5 at scale 4 gives
        // a 10-pixel font. Plain Text passes width 0, and any other target passes height 1 with no
        // style, so font stays null.
        InPlaceEditOptions options = new InPlaceEditOptions(new Point(screenX, screenY), height * viewport.Scale, font, EditorFonts())
        {
            PixelWidth = width * viewport.Scale,
            PixelBoxHeight = request.BoxHeight * viewport.Scale,
            Scale = viewport.Scale,
        };
        _textEditTarget = request.Target;
        // The edit task starts before the contextual state and preview are refreshed, but it is
        // only awaited inside try, so the cleanup still runs if it faults.
        Task<string> edit = GaZ.EditAsync(request, options);
        GAd.SetContextual(cpk.iqh.gA(), true, true);
        GAd.Refresh();
        RefreshPreview();

        try
        {
            return await edit;
        }
        finally
        {
            textFindWindow?.Close();
            GAd.SetContextual(cpk.iqh.gA(), false, true);
            if (wasHidden) { GAd.IsVisible = false; }
            // Clearing the target and showing an empty preview ends the editing mark set before
            // the edit started.
            _textEditTarget = null;
            GaW.ShowPreview(Array.Empty<Entity>());
            GBO.Focus();
        }
    }
}
