using JalteTia.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalteTia.Core.Application;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Utilitários de tipos de linha para os comandos do editor.
/// </summary>
public static class LineTypeTools
{
    /// <summary>
    /// Formas de interface dos tipos virtuais.
    /// </summary>
    public const string ByLayerLocal = "PorCamada";
    public const string ByBlockLocal = "PorBloco";

    public static string DisplayName(string name) =>
        LineType.IsByLayer(name) ? ByLayerLocal
            : LineType.IsByBlock(name) ? ByBlockLocal : name;

    /// <summary>
    /// Normaliza o nome escrito; as formas locais e canónicas dos tipos
    /// virtuais dão o nome canónico do núcleo.
    /// </summary>
    public static string NormalizeName(string text)
    {
        // Surrounding quotes and a leading underscore are removed, so "_PorCamada" and
        // "\"ByLayer\"" give the same result.
        string name = text.Trim().Trim('"').TrimStart('_');
        return name.Equals(ByLayerLocal, StringComparison.OrdinalIgnoreCase) || LineType.IsByLayer(name) ? LineType.ByLayerName
            : name.Equals(ByBlockLocal, StringComparison.OrdinalIgnoreCase) || LineType.IsByBlock(name) ? LineType.ByBlockName
            : name;
    }

    /// <summary>
    /// Desenho métrico (<see cref="Measurement.Metric"/>)?
    /// </summary>
    public static bool Metric(EditorSession s) =>
        s.Document.Settings.Measurement == (int)Measurement.Metric;

    /// <summary>
    /// Caminho do ficheiro de tipos de linha: o último usado na sessão ou o
    /// derivado da medida do desenho.
    /// </summary>
    public static string DefaultFile(EditorSession s) =>
        s.LastLineTypeFile ?? s.LineTypes.DefaultFile(Metric(s));

    /// <summary>
    /// Caminho do novo ficheiro de tipos de linha: o último usado na sessão ou
    /// o ficheiro próprio no diretório <c>Documents</c>.
    /// </summary>
    public static string CreateDefaultFile(EditorSession s) =>
        s.LastLineTypeCreateFile ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Strings.LineTypeCustomDir, Strings.LineTypeCustomFile);

    /// <summary>
    /// A pasta de programas se <paramref name="fullPath"/> cair nela;
    /// <c>null</c> fora dela.
    /// </summary>
    public static string ProtectedFolder(string fullPath)
    {
        foreach (var special in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string folder = Environment.GetFolderPath(special);
            // A separator is appended to the folder before the prefix test, so a sibling folder
            // that only shares the start of the name does not match. The length check skips
            // special folders that return an empty path on this system.
            if (folder.Length > 0 && fullPath.StartsWith(
                folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                return folder;
        }
        return null;
    }

    /// <summary>
    /// Carrega uma definição na coleção do documento: sob o mesmo nome,
    /// substitui preservando a posição.
    /// </summary>
    public static void Load(Document doc, Transaction tr, LineType definition)
    {
        NamedCollection<LineType> types = doc.LineTypes;
        LineType existing = types[definition.Name];

        if (existing is null)
        {
            types.Add(definition);
            // When the name is new, undo removes the definition and redo adds it back at the end
            // of the collection.
            tr.Record(() => types.Remove(definition), () => types.Add(definition), false);
            return;
        }

        // Record the old position before removal, so that the replacement and the undo action both
        // put an entry back at that same slot.
        int index = types.ToList().IndexOf(existing);
        // The existing name is kept, not the definition's, so a lookup that matched with a
        // different spelling keeps the document's spelling. Only the description, elements and
        // source file come from the definition.
        var replacement = new LineType(existing.Name, definition.Description, definition.Elements)
        {
            SourceFile = definition.SourceFile
        };
        types.Remove(existing);
        types.Insert(index, replacement);
        // Undo swaps the replacement back for the original object at the same index, and redo
        // swaps them again. The same two instances are reused every time.
        tr.Record(() =>
            {
                types.Remove(replacement);
                types.Insert(index, existing);
            },
            () =>
            {
                types.Remove(existing);
                types.Insert(index, replacement);
            },
            true);
    }

    /// <summary>
    /// Define o tipo de linha atual (já normalizado).
    /// </summary>
    public static void SetCurrent(Document doc, Transaction tr, string name)
    {
        DrawingSettings settings = doc.Settings;
        string old = settings.CurrentLineTypeName;
        // An unchanged name records nothing, so undo gets no empty step.
        if (string.Equals(old, name, StringComparison.Ordinal))
            return;
        settings.CurrentLineTypeName = name;
        tr.Record(
            () => settings.CurrentLineTypeName = old,
            () => settings.CurrentLineTypeName = name,
            false);
    }

    /// <summary>
    /// Linha da lista (coluna de 17): nome com aspas antes da descrição.
    /// </summary>
    public static string ListRow(string name, string description)
    {
        string quoted = "\"" + name + "\"";
        // The name column is 17 wide, and a longer quoted name still gets two spaces. For example,
        // a 20-character quoted name pads to 22.
        return quoted.PadRight(Math.Max(17, quoted.Length + 2)) + description;
    }
}
