using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;

namespace Subdivision2;

/// <summary>The cadastro side of the project tools: saving a closed project's owners and property
/// into the cadastro database when the user keeps that on.</summary>
internal static class CadastroToolHandlers
{
    /// <summary>The cadastro tools' own definitions; the source holds none.</summary>
    public static IEnumerable<ToolDefinition> Definitions() => [];

    /// <summary>With automatic saving on, saves the project into the cadastro (people already on
    /// file are kept as they are) and tells what was done; otherwise says it was skipped.</summary>
    public static JsonNode AutoSaveProject(Document drawing, string projectPath)
    {
        if (!CadastroService.AutoSave)
            return "Cadastro: gravação automática desligada.";
        try
        {
            var db = CadastroService.Db;
            return CadastroProject.Save(CadastroProject.Plan(drawing, projectPath, db), projectPath, db).Summary;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            return "Cadastro não gravado: " + ex.Message;
        }
    }
}
