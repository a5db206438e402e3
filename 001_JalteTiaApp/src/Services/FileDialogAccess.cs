using JalteTia.Core.Model;
using JalteTia.IO.Project;

namespace JalteTia.App.Services;

/// <summary>The hooks the file dialogs and saves reach: how a project drawing's save options are built.</summary>
public static class FileDialogAccess
{
    /// <summary>Builds the project save options for a drawing; null until the window installs its builder.</summary>
    public static Func<Document, DalrodorSaveOptions>? SaveAccess { get; set; }
}
