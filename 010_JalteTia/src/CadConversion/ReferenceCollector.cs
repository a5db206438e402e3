/*
 * Gathers the files a document refers to and gives each one a unique archive entry name under a
 * folder prefix. The files come from project image settings, raster images, path strings inside
 * entity app data, image files beside the drawing that are named after it, and a models folder.
 * Each Collect method builds candidates, resolves them through DocumentFiles.Resolve, drops
 * duplicates and files missing on disk, and returns FileReference records. The caller's usados set
 * is shared state: UniqueFileName adds every name it hands out, so collectors called in turn with
 * one set never repeat an entry. EnumerateEntities supplies the entities for both entity scans.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Resources;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
namespace CadConversion;
internal static class ReferenceCollector {
    public const string CertificateFileKey = "CERTIDAO_ARQUIVO";

    /// <summary>
    /// Scans every app-data value of every entity for paths with an AppDataExtensions extension,
    /// whether the value is a bare path or JSON holding path strings. Origin is the app-data key,
    /// and entries go under imagens/paginas/.
    /// </summary>
    public static List<FileReference> CollectAppDataFiles(Document document, HashSet<string> usados) {
        List<FileReference> resultado = new();
        HashSet<string> processados = new(StringComparer.OrdinalIgnoreCase);

        foreach ((Entity entidade, string escopo) in EnumerateEntities(document)) {
            // Entities with null AppData contribute nothing.
            foreach ((string chave, string valor) in entidade.AppData ?? new Dictionary<string, string>()) {
                foreach (string caminho in ExtractPaths(valor, AppDataExtensions)) {
                    // Deduplicação por arquivo físico, não por string.
                    string caminhoResolvido = DocumentFiles.Resolve(document, caminho);
                    // The resolved path is marked as processed before the existence check, so a
                    // missing file is not checked again when it appears under another key.
                    if (!processados.Add(caminhoResolvido))
                        continue;

                    // Arquivo inexistente é simplesmente ignorado.
                    if (File.Exists(caminhoResolvido))
                        resultado.Add(new(caminho, UniqueFileName(usados, "imagens/paginas/" + Path.GetFileName(caminhoResolvido)), caminhoResolvido, chave));
                }
            }
        }
        return resultado;
    }

    /// <summary>
    /// Builds candidates in a fixed order: project image tags, the optional certificate, raster
    /// image paths, app-data image paths, then image files beside the drawing. Earlier candidates
    /// claim a reference and the plain entry name first, and files that exist get entries under
    /// imagens/projeto/.
    /// </summary>
    public static List<FileReference> CollectDocumentFiles(Document document, HashSet<string> usados, bool incluirCertidao) {
        List<(string Caminho, string Origem)> candidatos = [];

        ProjectData project = document.Settings.Project;
        foreach (string tag in ProjectData.ImageTags)
            candidatos.Add((project[tag], tag));

        // The certificate path is read from the project under the same key that is recorded as its
        // origin.
        if (incluirCertidao)
            candidatos.Add((project[StringTable.GetString659()], StringTable.GetString659()));

        // RasterImage dentro de blocos e layouts.
        foreach ((Entity entidade, string _) in EnumerateEntities(document)) {
            if (entidade is RasterImage raster)
                candidatos.Add((raster.FilePath, StringTable.GetString660()));

            if (entidade.AppData is { } dados) {
                foreach ((string chave, string conteudo) in dados)
                    candidatos.AddRange(ExtractPaths(conteudo, ImageExtensions).Select(caminho => (caminho, chave)));
            }
        }

        // Adds, by bare file name, image files in the drawing's folder whose names start with the
        // drawing name plus _arquivos, so plan.dwg matches plan_arquivos*. These are then resolved
        // like the other references.
        if (document.FilePath is { } path) {
            string? pasta = Path.GetDirectoryName(Path.GetFullPath(path));
            if (pasta is not null && Directory.Exists(pasta)) {
                string prefixo = Path.GetFileNameWithoutExtension(path) + "_arquivos";
                candidatos.AddRange(Directory.EnumerateFiles(pasta, prefixo + "*")
                    .Where(c => ImageExtensions.Contains(Path.GetExtension(c)))
                    .Select(c => (Path.GetFileName(c), StringTable.GetString792())));
            }
        }

        List<FileReference> resultado = [];
        HashSet<string> processados = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string caminho, string origem) in candidatos) {
            string referencia = caminho.Trim();
            // Skips blank references and compares duplicates after trimming and ignoring case but
            // before resolving. Two spellings of one file are therefore not merged here as they
            // are in CollectAppDataFiles.
            if (referencia.Length == 0 || !processados.Add(referencia))
                continue;

            string? arquivo = DocumentFiles.Resolve(document, referencia);
            // File.Exists returns false for a null path, so a reference that does not resolve is
            // skipped as well.
            if (!File.Exists(arquivo))
                continue;

            string entry = UniqueFileName(usados, "imagens/projeto/" + Path.GetFileName(arquivo));
            resultado.Add(new(referencia, entry, arquivo, origem));

            // A companion file must exist, its reference must be new, and its exact entry name
            // must be free. No numbered fallback is tried, so a companion never drifts away from
            // its main entry's name.
            foreach (string extensao in SidecarExtensions(arquivo)) {
                string companheiro = Path.ChangeExtension(arquivo, extensao);
                string companheiroRef = Path.ChangeExtension(referencia, extensao);
                // Swaps the entry's extension for the companion's, so imagens/projeto/2_foto.tif
                // keeps its 2_ prefix and becomes imagens/projeto/2_foto followed by the companion
                // extension.
                string companheiroEntry = entry[..^Path.GetExtension(entry).Length] + extensao;
                if (File.Exists(companheiro) && processados.Add(companheiroRef) && usados.Add(companheiroEntry))
                    resultado.Add(new(companheiroRef, companheiroEntry, companheiro, StringTable.GetString664()));
            }
        }

        return resultado;
    }

    /// <summary>
    /// Uses DocumentFiles.ModelsFolder, or when that is null a folder beside the drawing named
    /// after it plus a string-table suffix. Returns empty when the document has no path or the
    /// folder is absent. Files are sorted by name, ignoring case, before naming, so numbered
    /// suffixes follow a stable order.
    /// </summary>
    public static List<FileReference> CollectModelFiles(Document document, HashSet<string> usados) {
        string? pasta = DocumentFiles.ModelsFolder(document.FilePath);
        if (pasta is null) {
            string? caminho = document.FilePath;
            string? diretorio = caminho is null ? null : Path.GetDirectoryName(Path.GetFullPath(caminho));
            pasta = diretorio is null ? null : Path.Combine(diretorio, Path.GetFileNameWithoutExtension(caminho) + StringTable.GetString665());
        }

        if (pasta is null || !Directory.Exists(pasta))
            return [];

        return Directory.EnumerateFiles(pasta, StringTable.GetString666(), SearchOption.TopDirectoryOnly)
            .Where(arquivo => !Path.GetFileName(arquivo).StartsWith(StringTable.GetString793(), StringComparison.Ordinal))
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(arquivo => new FileReference(Path.GetFileName(arquivo), UniqueFileName(usados, StringTable.GetString794() + Path.GetFileName(arquivo)), arquivo, StringTable.GetString795()))
            .ToList();
    }

    /// <summary>
    /// Returns nomeBase if it is free; otherwise it puts a counter from 2 upward before the file
    /// name. With imagens/projeto/a.png and imagens/projeto/2_a.png taken, the result is
    /// imagens/projeto/3_a.png. Every returned name is already added to usados.
    /// </summary>
    public static string UniqueFileName(HashSet<string> usados, string nomeBase) {
        if (usados.Add(nomeBase))
            return nomeBase;

        // Splitting at the last slash keeps the folder intact, and a name without a slash gets the
        // counter at its start.
        int barra = nomeBase.LastIndexOf('/');
        (string prefixo, string nomeArquivo) = barra < 0 ? (string.Empty, nomeBase) : (nomeBase[..(barra + 1)], nomeBase[(barra + 1)..]);

        for (int sufixo = 2; ; sufixo++) {
            string candidato = $"{prefixo}{sufixo}_{nomeArquivo}";
            if (usados.Add(candidato))
                return candidato;
        }
    }

    /// <summary>
    /// Yields each entity of each block definition and layout block with the block name as scope,
    /// followed directly by any Insert's attribute references. A block reached both ways is visited
    /// once, compared by reference, and null layout blocks are skipped.
    /// </summary>
    public static IEnumerable<(Entity, string)> EnumerateEntities(Document document) {
        List<BlockDefinition> blocos = [];
        HashSet<BlockDefinition> vistos = new(ReferenceEqualityComparer.Instance);
        // The distinct block list is built when enumeration starts, before the first entity is
        // yielded.
        foreach (BlockDefinition? bloco in document.Blocks.Concat(document.Layouts.Select(layout => layout.Block))) {
            if (bloco is not null && vistos.Add(bloco))
                blocos.Add(bloco);
        }

        foreach (BlockDefinition bloco in blocos) {
            foreach (Entity entidade in bloco.Entities) {
                yield return (entidade, bloco.Name);
                if (entidade is Insert insert) {
                    foreach (AttributeReference atributo in insert.Attributes)
                        yield return (atributo, bloco.Name);
                }
            }
        }
    }

    /// <summary>
    /// Compared case-insensitively with Path.GetExtension, which includes the leading dot.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) {
        StringTable.GetString669(), StringTable.GetString670(), StringTable.GetString671(),
        StringTable.GetString672(), StringTable.GetString673(), StringTable.GetString674(),
        StringTable.GetString675(), StringTable.GetString676(), StringTable.GetString677()
    };

    /// <summary>
    /// The wider extension set used for paths found inside app data.
    /// </summary>
    private static readonly HashSet<string> AppDataExtensions = new(StringComparer.OrdinalIgnoreCase) {
        StringTable.GetString678(), StringTable.GetString679(), StringTable.GetString680(),
        StringTable.GetString681(), StringTable.GetString682(), StringTable.GetString683(),
        StringTable.GetString684(), StringTable.GetString685(), StringTable.GetString78(),
        StringTable.GetString686(), StringTable.GetString687()
    };

    /// <summary>
    /// Builds companions from the lowercased extension: a prefix with its first and last letters
    /// and a suffix, the extension plus that suffix, and one fixed extension; .tif uses t and f.
    /// Extensions under three characters, dot included, get only the fixed one.
    /// </summary>
    private static IEnumerable<string> SidecarExtensions(string valor) {
        string ext = Path.GetExtension(valor).ToLowerInvariant();
        if (ext.Length < 3)
            return [StringTable.GetString667()];

        string[] extensoes = new string[3];
        extensoes[0] = $"{StringTable.GetString39()}{ext[1]}{ext[^1]}{StringTable.GetString668()}";
        extensoes[1] = ext + StringTable.GetString668();
        extensoes[2] = StringTable.GetString667();
        return extensoes.Distinct();
    }

    /// <summary>
    /// Parses values starting with [ or { as JSON and collects qualifying string leaves at any
    /// depth. Otherwise, or when parsing throws JsonException, the whole value is one candidate.
    /// </summary>
    private static IEnumerable<string> ExtractPaths(string valor, HashSet<string> extensoesConhecidas) {
        JsonNode? raiz = null;
        if (valor.Length > 1 && valor[0] is '[' or '{') {
            try {
                raiz = JsonNode.Parse(valor);
            } catch (JsonException) {
            }
        }

        if (raiz is null) {
            if (!IsCandidatePath(valor, extensoesConhecidas))
                return [];
            return [valor];
        }

        List<string> encontrados = new();
        Walk(raiz);
        return encontrados;

        void Walk(JsonNode no) {
            switch (no) {
                case JsonObject objeto:
                    foreach ((string _, JsonNode? filho) in objeto)
                        Walk(filho!);
                    break;
                case JsonArray lista:
                    foreach (JsonNode? filho in lista)
                        Walk(filho!);
                    break;
                // Numbers and booleans fail TryGetValue<string> and are ignored.
                case JsonValue folha when folha.TryGetValue<string>(out string? texto) && IsCandidatePath(texto, extensoesConhecidas):
                    encontrados.Add(texto);
                    break;
            }
        }
    }

    /// <summary>
    /// Needs 5 to 260 characters, none of the listed characters, and a known extension. a.png
    /// passes on length, while x.jp fails on length alone.
    /// </summary>
    private static bool IsCandidatePath(string valor, HashSet<string> extensoesConhecidas) {
        int tamanho = valor.Length;
        return tamanho is > 4 and <= 260 && valor.IndexOfAny(['\n', '\r', '<', '>', '"', '|', '*', '?']) < 0 && extensoesConhecidas.Contains(Path.GetExtension(valor));
    }
}
