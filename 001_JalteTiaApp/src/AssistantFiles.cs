/*
 * Exposes the main window's open drawings and its file commands (new, open, export, save, close,
 * switch) to the assistant, returning names or messages as strings and reporting failures as
 * InvalidOperationException. Most commands first refuse to run while another file command is busy,
 * then call the window's own methods. New and open run inside a quiet scope, so an error the
 * window would show is captured and rethrown instead. Drawings are addressed by the one-based
 * numbers OpenDrawings reports, and SaveWarning and SaveAsync turn kind and version into a save
 * format the same way, through ResolveFormat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;
using JalteTia.IO;

namespace JalteTia.App;

public partial class MainWindow
{
    private sealed partial class AssistantFiles : IAssistantFiles
    {
        public IReadOnlyList<OpenDrawingInfo> OpenDrawings
        {
            get
            {
                var list = new List<OpenDrawingInfo>();
                // Numbers are index + 1 to match TabAt; the last flag is true only for the active
                // drawing, and only while ViewportHost is hidden.
                list.AddRange(_window._drawings.Select(
                    (tab, index) =>
                        new OpenDrawingInfo(index + 1, tab.Name,
                            tab.Document.FilePath, tab.Document.IsModified,
                            tab == _window._activeDrawing &&
                                ! _window.ViewportHost.IsVisible)));
                return list.AsReadOnly();
            }
        }

        // The format a save of the active drawing would use: the drawing's own
        // default, or the chosen one for a drawing that has never been saved.
        public (string Family, int Version) CurrentFormat
        {
            get
            {
                var active = _window._document
                          ?? throw new InvalidOperationException(MainWindow.NoActiveDrawingMessage);

                // A saved drawing reports the writer's default for it; a never-saved one reports
                // the format the window would pick.
                var format = active.FilePath is null
                        ? _window.SaveFormatFor(active)
                        : CadFileWriter.DefaultFormat(active);
                // Project takes precedence over DXF, and anything else counts as native; for
                // example, a DXF format with Year 2018 yields (DxfKindId, 2018).
                return (format.IsProject
                        ? MainWindow.ProjectKindId : format.Kind == CadFileKind.Dxf
                            ? MainWindow.DxfKindId
                            : MainWindow.NativeKindId, format.Year);
            }
        }

        private void RequireUiGesture()
        {
            // Rejects any command while the window's fileCommandBusy flag is set.
            if (_window.fileCommandBusy) throw new InvalidOperationException(MainWindow.FileCommandBusyMessage);
        }

        public async Task<string> NewDrawingAsync(string templatePath)
        {
            RequireUiGesture();
            // The window method returns nothing, so success is judged by the active drawing
            // changing to a new, non-null tab.
            var previous = _window._activeDrawing;
            // Disposing at method end restores whichever scope was current before.
            using var scope = _window.BeginQuietScope();
            if (templatePath is null)
            {
                await _window.NewDrawingAsync();
            }
            else
            {
                await _window.NewFromTemplateAsync(templatePath, null);
            }
            var created = _window._activeDrawing;
            if (created is null || created == previous)
            {
                // The captured error is preferred; the generic message covers failures that set
                // none.
                throw new InvalidOperationException(scope.Error ?? MainWindow.NewDrawingFailedMessage);
            }
            return created.Name;
        }

        public async Task<string> OpenAsync(string path)
        {
            RequireUiGesture();
            using var scope = _window.BeginQuietScope();
            await _window.OpenFileAsync(path);
            // Success is judged by a tab for the path existing after the open.
            var tab = _window.FindDrawing(path);
            if (tab is null)
            {
                throw new InvalidOperationException(scope.Error
                    ?? MainWindow.OpenFailedPrefix + Path.GetFileName(path) + MainWindow.OpenFailedSuffix);
            }
            return tab.Name;
        }

        private static CadSaveFormat ResolveFormat(string kind, int version)
        {
            // Dalrodor matches on its id alone and ignores the version; every other format is
            // looked up by kind and version joined, so kind K with version 2018 looks up "K2018".
            if (kind == CadSaveFormat.Dalrodor.Id)
            {
                return CadSaveFormat.Dalrodor;
            }
            return CadSaveFormat.FromId($"{kind}{version}")
                ?? throw new InvalidOperationException(
                    $"{MainWindow.UnknownFormatPrefix}{kind.ToUpperInvariant()}{MainWindow.Separator}{version}{MainWindow.UnknownFormatSuffix}");
        }

        public async Task<string> ExportAsync(string kind, string path)
        {
            RequireUiGesture();
            var document = _window._document
                        ?? throw new InvalidOperationException(MainWindow.NoDrawingToExportMessage);
            try
            {
                // Only save, import, IO and access errors are wrapped; any other exception
                // propagates unchanged.
                return await _window.ExportDocumentAsync(path, kind, document);
            }
            catch (Exception ex) when (ex is CadSaveException or CadImportException or IOException or UnauthorizedAccessException)
            {
                throw new InvalidOperationException(ex.Message, ex);
            }
        }

        // Warnings to show before saving the active drawing to the given path and format.
        public string SaveWarning(string path, string kind, int version)
        {
            var document = _window._document;
            if (document is null)
            {
                return null;
            }
            var format = ResolveFormat(kind, version);
            var currentPath = document.FilePath;
            // Saving over the drawing's own file can combine up to two notices, the not-preserved
            // one only when the option asks for it, joined by Separator, or null when neither
            // applies.
            if (currentPath != null && MainWindow.SamePath(currentPath, path))
            {
                var notices = new List<string>();
                var notPreserved = MainWindow.NotPreservedNotice(document, format);
                if (notPreserved != null && _window._options.WarnNotPreserved)
                {
                    notices.Add(notPreserved);
                }
                var versionChange = CadFileWriter.VersionChangeNotice(document, format);
                if (versionChange != null)
                {
                    notices.Add(versionChange);
                }
                return notices.Count != 0 ? string.Join(MainWindow.Separator, notices) : null;
            }
            // For any other path only lost objects are reported: a count of 0 gives null, and 3
            // gives the prefix, 3 and the suffix.
            var lost = CadFileWriter.NotPreserved(document).CountLostIn(format);
            if (lost <= 0)
            {
                return null;
            }
            return $"{MainWindow.LostObjectsPrefix}{lost}{MainWindow.LostObjectsSuffix}";
        }

        public async Task<string> SaveAsync(string path, string kind, int version)
        {
            RequireUiGesture();
            var document = _window._document
                        ?? throw new InvalidOperationException(MainWindow.NoDrawingToSaveMessage);
            var format = ResolveFormat(kind, version);
            var error = await _window.SaveDocumentAsync(document, path, format);
            if (error != null)
            {
                throw new InvalidOperationException(error);
            }
            // The recent-files list is updated only after the save reported no error.
            _window.AddRecentFile(path);
            return $"{MainWindow.SavedPrefix}{path}{MainWindow.SavedAsText}{format.ShortName}{MainWindow.SavedSuffix}";
        }

        // Closes a drawing without asking: unsaved changes are discarded.
        public async Task<string> CloseAsync(int index)
        {
            RequireUiGesture();
            var tab = TabAt(index);
            var name = tab.Name;
            var confirm = _window.ConfirmSaveChanges;
            // Answering No to every save prompt discards changes; the original callback is
            // restored in finally even if the close throws.
            _window.ConfirmSaveChanges = static _ => Task.FromResult(SaveChangesAnswer.No);
            try
            {
                // A false result means the window did not close the tab.
                if (!await _window.CloseDrawingAsync(tab))
                {
                    throw new InvalidOperationException(MainWindow.CloseFailedPrefix + name + MainWindow.CloseFailedSuffix);
                }
                return MainWindow.ClosedPrefix + name + MainWindow.MessageEnd;
            }
            finally
            {
                _window.ConfirmSaveChanges = confirm;
            }
        }

        public string Switch(int index)
        {
            var tab = TabAt(index);
            // Unlike the other commands, switching does not check fileCommandBusy.
            _window.ActivateDrawing(tab);
            return tab.Name;
        }

        // Index is one-based, as listed by OpenDrawings.
        private DrawingTab TabAt(int index)
        {
            // With three drawings, index 3 returns _drawings[2], while 0 or 4 throws.
            if (index < 1 || index > _window._drawings.Count)
            {
                throw new InvalidOperationException($"{MainWindow.NoDrawingNumberPrefix}{index}{MainWindow.MessageEnd}");
            }
            return _window._drawings[index - 1];
        }
    }
}
