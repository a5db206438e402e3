/*
 * Defines the assistant's file tools and runs them through the host's file service: listing,
 * switching, creating, opening, saving, exporting and closing drawings, and listing and reading
 * files. GetToolDefinitions builds each tool with Tool, which attaches a FileToolContext delegate
 * and an optional caution delegate that is evaluated from the same context. Caller paths go
 * through ResolvePath and Approved, which resolve links before testing them against the allowed
 * folders. Rooted paths inside the host's attachments folder are also accepted for listing and
 * reading. Save-as, export and close share one target-resolving method between their caution and
 * run delegates, so the warning describes the same file or drawing the run acts on.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using JalteTia.Assistant.Mcp;

namespace Subdivision2;

/// <summary>
/// The file tools: list, switch, open, create, save, save as, close and export drawings through
/// the host, plus listing and reading files under the approved folders.
/// </summary>
internal static class FileToolCatalog
{
    /// <summary>The most directory entries a listing returns.</summary>
    public const int MaxListItems = 300;

    /// <summary>The most characters read from a text file in one call.</summary>
    public const int MaxTextLength = 30000;

    /// <summary>The longest edge, in pixels, of a PNG returned by read_file.</summary>
    public const int MaxImageDimension = 1600;

    /// <summary>
    /// Extension sets read from StringTable. Drawing and template checks compare them
    /// case-insensitively against Path.GetExtension, whose result includes the leading dot.
    /// </summary>
    private static readonly string[] DrawingExtensions = [StringTable.GetString2066(), StringTable.GetString2065(), StringTable.GetString2064()];
    private static readonly string[] TemplateExtensions = [StringTable.GetString2088(), StringTable.GetString2065(), StringTable.GetString2064()];
    private static readonly string[] ListedDrawingExtensions = [StringTable.GetString2066(), StringTable.GetString2088(), StringTable.GetString2065(), StringTable.GetString2064()];
    /// <summary>
    /// ReadFile lowercases the extension and then uses the default, case-sensitive Contains, so an
    /// entry here or in ImageExtensions matches only if it is stored lowercase with its leading
    /// dot.
    /// </summary>
    private static readonly string[] TextExtensions = [StringTable.GetString2089(), StringTable.GetString2090(), StringTable.GetString2091(), StringTable.GetString906()];
    private static readonly string[] ImageExtensions = [StringTable.GetString2092(), StringTable.GetString2093(), StringTable.GetString2094()];

    /// <summary>
    /// One culture, looked up by name from StringTable, formats every size and date, so listings do
    /// not change with the machine's culture.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(StringTable.GetString1097());

    /// <summary>The file tools, in catalog order.</summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // Takes no arguments and only reads the host's open-drawing list, so it is registered with
        // modifies false.
        yield return Tool(
            name: "list_open_drawings",
            title: "List open drawings",
            description:
                "Lists the drawings open in the editor — path, name, whether each has unsaved " +
                "changes, and which one is active. Read-only.",
            schema: SchemaHelpers.BuildObject([]),
            run: ListOpenDrawingsPayload,
            modifies: false);

        // Both arguments are optional, and ResolveDrawingIndex checks name before index. When
        // neither is given the tool throws, because switching does not fall back to the active
        // drawing. The describe text shows the name, or the index with 0 when no index was passed.
        yield return Tool(
            name: "switch_drawing",
            title: "Switch active drawing",
            description: StringTable.GetString13698(),
            schema: SchemaHelpers.BuildObject(
            [
                ("index", SchemaHelpers.NumberProperty("Index of the open drawing, from list_open_drawings."), false),
                ("name", SchemaHelpers.ObjectProperty(StringTable.GetString13700()), false),
            ]),
            run: SwitchDrawing,
            modifies: false,
            describe: static args => StringTable.GetString13678()
                + (args.OptionalString("name") ?? StringTable.GetString13679() + args.Int("index", 0)));

        // The second property's key is the same StringTable entry that ListFolder reads as its
        // drawings-only flag, so the schema and the reader stay paired through that one lookup.
        yield return Tool(
            name: "list_drawing_folder",
            title: "List drawing folder",
            description: StringTable.GetString13703(),
            schema: SchemaHelpers.BuildObject(
            [
                ("path", SchemaHelpers.ObjectProperty(StringTable.GetString13704()), false),
                (StringTable.GetString2021(), SchemaHelpers.BooleanProperty(StringTable.GetString13705()), false),
            ]),
            run: ListFolder,
            modifies: false);

        // Only path is required. page is read only when the file turns out to be a PDF, and values
        // below 1 are raised to 1 there.
        yield return Tool(
            name: "read_file",
            title: "Read a file",
            description: StringTable.GetString13708(),
            schema: SchemaHelpers.BuildObject(
            [
                ("path", SchemaHelpers.ObjectProperty(StringTable.GetString1545()), true),
                ("page", SchemaHelpers.NumberProperty(StringTable.GetString1545()), false),
            ]),
            run: ReadFile,
            modifies: false,
            describe: static args => StringTable.GetString13680() + Path.GetFileName(args.String("path")));

        // With no path the host opens a blank drawing. With a path, NewDrawingAsync requires an
        // approved, existing file with a template extension.
        yield return Tool(
            name: "new_drawing",
            title: "New drawing",
            description:
                "Opens a fresh, unsaved drawing in the editor — optionally from an approved " +
                "template (a .dwt) — so drawing tools apply to it. The drawing can be saved later " +
                "with save_drawing.",
            schema: SchemaHelpers.BuildObject(
            [
                ("path", SchemaHelpers.ObjectProperty("Optional template (.dwt) path."), false),
            ]),
            run: NewDrawingAsync,
            modifies: true,
            describe: static args =>
            {
                // The description shows only the template's file name, not its full path.
                string? template = args.OptionalString("path");
                if (template == null)
                {
                    return StringTable.GetString13681();
                }

                return StringTable.GetString13682() + Path.GetFileName(template);
            });

        // The path must be approved, carry a drawing extension and exist. OpenDrawingAsync checks
        // all three before asking the host to open the file.
        yield return Tool(
            name: "open_drawing",
            title: "Open drawing",
            description:
                "Opens a drawing in the editor so later tools and saves apply to it. Allowed only " +
                "for paths under the approved folders.",
            schema: SchemaHelpers.BuildObject(
            [
                ("path", SchemaHelpers.ObjectProperty("Path of the drawing to open (.dxf, .dwg or .dwt)."), true),
            ]),
            run: OpenDrawingAsync,
            modifies: true,
            describe: static args => StringTable.GetString13683() + Path.GetFileName(args.String("path")));

        // Saves the active drawing to its current path in its current format. UnsavedWarning
        // supplies the confirmation text shown before running.
        yield return Tool(
            name: "save_drawing",
            title: "Save drawing",
            description: StringTable.GetString13716(),
            schema: SchemaHelpers.BuildObject([]),
            run: SaveDrawingAsync,
            modifies: true,
            describe: static _ => StringTable.GetString13684(),
            caution: UnsavedWarning);

        // The format key and the version choices both come from StringTable. ResolveSaveTarget
        // reads the same format key, and it accepts only version text that parses as the integer
        // 2010, 2013 or 2018.
        yield return Tool(
            name: StringTable.GetString582(),
            title: StringTable.GetString13717(),
            description: StringTable.GetString13718(),
            schema: SchemaHelpers.BuildObject(
            [
                ("name", SchemaHelpers.ObjectProperty(StringTable.GetString13719()), true),
                ("path", SchemaHelpers.ObjectProperty(StringTable.GetString13720()), false),
                (StringTable.GetString2063(), SchemaHelpers.EnumProperty(StringTable.GetString13721(),
                    [StringTable.GetString2067(), StringTable.GetString2068(), StringTable.GetString2069()]), false),
                ("version", SchemaHelpers.EnumProperty(StringTable.GetString13722(),
                    [StringTable.GetString3329(), StringTable.GetString3328(), StringTable.GetString13723()]), false),
            ]),
            run: SaveDrawingAsAsync,
            modifies: true,
            describe: static args => StringTable.GetString13685() + args.String("name"),
            caution: SaveAsCaution);

        // With no index the describe text takes its generic wording. The close itself then falls
        // back to the active drawing through ResolveDrawingIndex.
        yield return Tool(
            name: StringTable.GetString587(),
            title: StringTable.GetString13724(),
            description: StringTable.GetString13725(),
            schema: SchemaHelpers.BuildObject(
            [
                ("index", SchemaHelpers.NumberProperty(StringTable.GetString13726()), false),
            ]),
            run: CloseDrawingAsync,
            modifies: true,
            describe: static args => !args.Has("index")
                ? StringTable.GetString13686()
                : StringTable.GetString13687() + args.Int("index", 0),
            caution: CloseCaution);

        // type is required, and "folder" is a literal beside three StringTable values.
        // ResolveExportTarget checks the same four values after lowercasing. modifies is false
        // although a file or folder is written.
        yield return Tool(
            name: StringTable.GetString696(),
            title: StringTable.GetString13727(),
            description: StringTable.GetString13728(),
            schema: SchemaHelpers.BuildObject(
            [
                ("type", SchemaHelpers.EnumProperty(StringTable.GetString13729(),
                    [StringTable.GetString2068(), StringTable.GetString2077(), StringTable.GetString2078(), "folder"]), true),
                ("name", SchemaHelpers.ObjectProperty(StringTable.GetString13730()), false),
                ("path", SchemaHelpers.ObjectProperty(StringTable.GetString13731()), false),
            ]),
            run: ExportDrawingAsync,
            modifies: false,
            describe: static args =>
            {
                // Any type not matching the first three values, including "folder" and invalid
                // input, gets the last label.
                string type = args.String("type");
                string kind = type == StringTable.GetString2068() ? StringTable.GetString13688()
                    : type == StringTable.GetString2077() ? StringTable.GetString13689()
                    : type == StringTable.GetString2078() ? StringTable.GetString13690()
                    : StringTable.GetString13691();
                return StringTable.GetString13692() + kind;
            },
            caution: ExportCaution);
    }

    /// <summary>
    /// The plain run delegate passed to the base definition always returns an error outcome. The
    /// working entry point is RunFiles, which receives the FileToolContext, and FileCaution is
    /// optional.
    /// </summary>
    private static ToolDefinition Tool(string name, string title, string description, JsonObject schema, Func<FileToolContext, Task<ToolOutcome>> run, bool modifies, Func<ToolArgs, string>? describe = null, Func<FileToolContext, string?>? caution = null)
        => new(name, title, description, schema, ToolKind.Files, static _ => Task.FromResult(ToolOutcome.Error(StringTable.GetString13205())), describe)
        {
            RunFiles = run,
            FileCaution = caution,
            Modifies = modifies
        };

    /// <summary>
    /// Whether a path, with its linked folders resolved, is one of the given folders or lies
    /// inside one of them.
    /// </summary>
    public static bool IsWithinFolders(string path, IEnumerable<string> folders)
    {
        // Trailing separators are trimmed from both sides so "C:\Work\" equals "C:\Work". For a
        // drive root, "C:\" trims to "C:", and the prefix test then rebuilds "C:\".
        string full = ResolveFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        foreach (string folder in folders)
        {
            string root = ResolveFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The separator appended to root makes "C:\Work2\a.dxf" fail against root "C:\Work"
            // while "C:\Work\a.dxf" passes. Both tests ignore case.
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Full path with every linked folder or file along it resolved to its target.</summary>
    public static string ResolveFullPath(string path)
    {
        // GetFullPath first collapses "." and ".." segments. Then each existing component that is
        // a link is replaced by its target before any folder comparison.
        return ResolveLinks(Path.GetFullPath(path), 0);
    }

    /// <summary>
    /// Rebuilds the path one component at a time from its root. A component that exists as a link
    /// is swapped for its final target, and the rebuilt prefix is resolved again, so links inside
    /// the target are followed too. Components that do not exist are appended unchanged.
    /// </summary>
    private static string ResolveLinks(string path, int depth)
    {
        // Each nested resolution adds one to depth. Past 32 levels the path is rejected, which
        // ends resolution through links that point back into each other.
        if (depth > 32)
        {
            throw new ToolArgumentException("'" + path + StringTable.GetString199());
        }

        var root = Path.GetPathRoot(path) ?? string.Empty;
        var current = root;
        string[] parts = path.Substring(root.Length).Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var next = Path.Combine(current, part);
            var info = (Directory.Exists(next) ? ((FileSystemInfo)new DirectoryInfo(next)) : ((!File.Exists(next)) ? null : ((FileSystemInfo)new FileInfo(next))));
            if (info?.LinkTarget != null)
            {
                // If the final target cannot be obtained, the raw LinkTarget is taken relative to
                // the folder holding the link.
                var target = info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? Path.GetFullPath(Path.Combine(current, info.LinkTarget));
                next = ResolveLinks(Path.GetFullPath(target), depth + 1);
            }

            current = next;
        }

        return current;
    }

    /// <summary>
    /// Normalizes a caller path without checking approval. A relative path is anchored to the first
    /// allowed folder, and the call throws if none is configured. Callers that need approval go on
    /// to Approved or IsWithinFolders.
    /// </summary>
    private static string ResolvePath(FileToolContext context, string path)
    {
        if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ToolArgumentException("The path '" + path + StringTable.GetString199());
        }

        if (!Path.IsPathRooted(path))
        {
            string folder = context.Files.AllowedFolders.FirstOrDefault()
                ?? throw new ToolArgumentException(StringTable.GetString1137());
            path = Path.Combine(folder, path);
        }

        return Path.GetFullPath(path);
    }

    /// <summary>Resolves a caller path and requires it to be inside an approved folder.</summary>
    private static string Approved(FileToolContext context, string path, string parameter)
    {
        // The check runs on the normalized, link-resolved form, so "..\\" segments or links cannot
        // place an approved-looking path elsewhere. The error lists the allowed folders.
        string full = ResolvePath(context, path);
        if (!IsWithinFolders(full, context.Files.AllowedFolders))
        {
            throw new ToolArgumentException(parameter + " '" + full
                + "' is outside the approved folders (" + string.Join(", ", context.Files.AllowedFolders)
                + "). Only files under an approved folder may be read or written.");
        }

        return full;
    }

    /// <summary>
    /// Copies the allowed folders into a JSON array for the drawing listing.
    /// </summary>
    private static JsonArray FoldersArray(FileToolContext context)
        => new(context.Files.AllowedFolders.Select(static folder => (JsonNode)folder).ToArray());

    /// <summary>
    /// Besides each drawing's index, name, path, modified and active flags, the payload carries the
    /// allowed folders and the user's Documents folder path. A drawing that has never been saved
    /// may have a null path.
    /// </summary>
    private static Task<ToolOutcome> ListOpenDrawingsPayload(FileToolContext context)
    {
        IReadOnlyList<OpenDrawingInfo> drawings = context.Files.OpenDrawings;
        var result = new JsonObject
        {
            ["drawings"] = new JsonArray(drawings.Select(static drawing => (JsonNode)new JsonObject
            {
                ["index"] = drawing.Index,
                ["name"] = drawing.Name,
                ["path"] = drawing.Path,
                ["modified"] = drawing.Modified,
                ["active"] = drawing.Active,
            }).ToArray()),
            ["approved_folders"] = FoldersArray(context),
            ["documents"] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        int count = drawings.Count;
        // Example: 0 gives "No drawings are open.", 1 gives the singular sentence, and 3 gives "3
        // drawings are open."
        result["result"] = count switch
        {
            0 => "No drawings are open.",
            1 => "1 drawing is open.",
            _ => count + " drawings are open.",
        };
        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>
    /// Picks a drawing from the arguments in a fixed order: name, then index, then the active
    /// drawing when fallBackToActive is true. The returned number is an OpenDrawingInfo.Index
    /// value, not a list position.
    /// </summary>
    private static int ResolveDrawingIndex(FileToolContext context, bool fallBackToActive)
    {
        IReadOnlyList<OpenDrawingInfo> drawings = context.Files.OpenDrawings;
        string? name = context.Args.OptionalString("name");
        if (name != null)
        {
            // An exact, case-insensitive name match wins first. Otherwise names are compared
            // without extensions, so "plan" or "Plan.dwg" finds an open "plan.dxf". The first
            // match in list order is used.
            OpenDrawingInfo? match = drawings.FirstOrDefault(drawing => string.Equals(drawing.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? drawings.FirstOrDefault(drawing => string.Equals(Path.GetFileNameWithoutExtension(drawing.Name), Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                throw new ToolArgumentException(StringTable.GetString2011() + name + StringTable.GetString2012()
                    + string.Join(StringTable.GetString205(), drawings.Select(static drawing => drawing.Name)) + ".");
            }

            return match.Index;
        }

        if (context.Args.Has("index"))
        {
            int index = context.Args.Int("index", 0);
            // The index must equal some drawing's Index property. When it does not, the error
            // reports how many drawings are open.
            if (!drawings.Any(drawing => drawing.Index == index))
            {
                throw new ToolArgumentException(StringTable.GetString2013() + index + StringTable.GetString2014()
                    + drawings.Count + StringTable.GetString2015());
            }

            return index;
        }

        if (fallBackToActive)
        {
            OpenDrawingInfo? active = drawings.FirstOrDefault(static drawing => drawing.Active);
            if (active != null)
            {
                return active.Index;
            }
        }

        // Reached when no name or index was given and there is no fallback or no active drawing.
        // The message says whether nothing is open at all.
        throw new ToolArgumentException(drawings.Count == 0 ? "No drawings are open." : StringTable.GetString2016());
    }

    private static Task<ToolOutcome> SwitchDrawing(FileToolContext context)
    {
        // The host's Switch returns the name reported back to the caller.
        string name = context.Files.Switch(ResolveDrawingIndex(context, false));
        return Task.FromResult(ToolOutcome.Json(new JsonObject { ["result"] = "Switched to " + name + "." }));
    }

    /// <summary>
    /// Lists one folder: subfolders first, then files. Each group skips hidden or system entries
    /// and is sorted by name in the current culture, ignoring case.
    /// </summary>
    private static Task<ToolOutcome> ListFolder(FileToolContext context)
    {
        string? attachments = context.Host.AttachmentsFolder;
        string? requested = context.Args.OptionalString("path");
        string folder;
        if (requested == null)
        {
            folder = context.Files.AllowedFolders.FirstOrDefault()
                ?? throw new ToolArgumentException(StringTable.GetString1137());
        }
        else
        {
            // A rooted path inside the host's attachments folder is accepted as is. Every other
            // path, relative ones included, must pass Approved.
            folder = attachments != null && Path.IsPathRooted(requested) && IsWithinFolders(requested, new SingleItemList<string>(attachments))
                ? Path.GetFullPath(requested)
                : Approved(context, requested, "path");
        }

        if (!Directory.Exists(folder))
        {
            // A missing folder is reported as an error outcome instead of an argument exception.
            return Task.FromResult(ToolOutcome.Error(StringTable.GetString2020() + folder + "'."));
        }

        // The drawings-only flag filters files only; subfolders are always listed and counted.
        bool drawingsOnly = context.Args.Bool(StringTable.GetString2021(), false);
        var entries = new List<JsonNode>();
        var directory = new DirectoryInfo(folder);
        int total = 0;
        try
        {
            foreach (DirectoryInfo subfolder in directory.EnumerateDirectories()
                .Where(static info => (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(static info => info.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // total counts every qualifying entry, while entries stops growing at
                // MaxListItems. Example: 20 subfolders and 400 files give total 420 with 300
                // entries returned.
                total++;
                if (entries.Count < MaxListItems)
                {
                    entries.Add(new JsonObject
                    {
                        ["name"] = subfolder.Name,
                        ["type"] = "folder",
                        ["modified"] = FormatDate(subfolder.LastWriteTime),
                    });
                }
            }

            foreach (FileInfo file in directory.EnumerateFiles()
                .Where(static info => (info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(static info => info.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Files are kept when the flag is off or their extension is in
                // ListedDrawingExtensions, compared case-insensitively.
                if (!drawingsOnly || ListedDrawingExtensions.Contains(file.Extension, StringComparer.OrdinalIgnoreCase))
                {
                    total++;
                    if (entries.Count < MaxListItems)
                    {
                        // The type is the extension without its dot, uppercased: "a.pdf" gives
                        // "PDF". A file with no extension gets "file".
                        entries.Add(new JsonObject
                        {
                            ["name"] = file.Name,
                            ["type"] = file.Extension.Length > 1 ? file.Extension.Substring(1).ToUpperInvariant() : "file",
                            ["size"] = FormatSize(file.Length),
                            ["modified"] = FormatDate(file.LastWriteTime),
                        });
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only IO, access and security failures during enumeration become error outcomes;
            // other exceptions propagate.
            return Task.FromResult(ToolOutcome.Error("Could not list '" + folder + "': " + ex.Message));
        }

        var result = new JsonObject
        {
            ["folder"] = folder,
            ["entries"] = new JsonArray(entries.ToArray()),
        };
        // Example: 420 total with 300 entries gives "420 entries in total; the first 300."; when
        // nothing was cut, only the count is shown.
        result["result"] = total <= entries.Count
            ? total + " entries."
            : total + " entries in total; the first " + entries.Count + ".";
        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>
    /// Reads one file as text, PDF text or a downscaled PNG, chosen by extension. Any other
    /// extension throws after the existence check.
    /// </summary>
    private static Task<ToolOutcome> ReadFile(FileToolContext context)
    {
        string requested = context.Args.String("path");
        string? attachments = context.Host.AttachmentsFolder;
        // Path approval follows the same attachments-folder exception as ListFolder.
        string path = attachments != null && Path.IsPathRooted(requested) && IsWithinFolders(requested, new SingleItemList<string>(attachments))
            ? Path.GetFullPath(requested)
            : Approved(context, requested, StringTable.GetString2029());
        string name = Path.GetFileName(path);
        // The path is refused if it contains a separator followed by a StringTable-given text, if
        // its file name contains "settings.json", or if its file name starts with that same text.
        // The refusal comes before the existence check.
        if (path.Contains(Path.DirectorySeparatorChar + StringTable.GetString2030(), StringComparison.OrdinalIgnoreCase)
            || name.Contains("settings.json", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(StringTable.GetString2030(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ToolArgumentException("That file is not readable through read_file.");
        }

        if (!File.Exists(path))
        {
            throw new ToolArgumentException("There is no file at '" + path + "'.");
        }

        string extension = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            // The whole file is read before truncation. Example: a 45000-character file returns
            // its first 30000 characters with "Text truncated to the first 30000 of 45000
            // characters."
            if (TextExtensions.Contains(extension))
            {
                string text = File.ReadAllText(path);
                var result = new JsonObject
                {
                    ["file"] = name,
                    [StringTable.GetString435()] = text.Length > MaxTextLength ? text.Substring(0, MaxTextLength) : text,
                };
                result["result"] = text.Length <= MaxTextLength
                    ? text.Length + " characters."
                    : "Text truncated to the first " + MaxTextLength + " of " + text.Length + " characters.";
                return Task.FromResult(ToolOutcome.Json(result));
            }

            if (extension == StringTable.GetString1772())
            {
                // Page numbers below 1 become 1. Pdf reports an error when the start page is past
                // the end.
                return Task.FromResult(Pdf(path, name, Math.Max(1, context.Args.Int("page", 1))));
            }

            if (ImageExtensions.Contains(extension))
            {
                using SKBitmap bitmap = SKBitmap.Decode(path)
                    ?? throw new ToolArgumentException("JalteTia could not read the image '" + name + "'.");
                // Scales the longer edge down to MaxImageDimension and never scales up. Example:
                // 3200×2400 gives scale 0.5, so the image becomes 1600×1200; an 800×600 image
                // keeps scale 1.0 and no resize is made.
                double scale = Math.Min(1.0, (double)MaxImageDimension / Math.Max(bitmap.Width, bitmap.Height));
                using SKBitmap? resized = scale < 1.0
                    ? bitmap.Resize(new SKImageInfo((int)(bitmap.Width * scale), (int)(bitmap.Height * scale)), SKFilterQuality.High)
                    : null;
                using SKImage image = SKImage.FromBitmap(resized ?? bitmap);
                using SKData encoded = image.Encode(SKEncodedImageFormat.Png, 90);
                JsonNode payload = new JsonObject
                {
                    ["file"] = name,
                    ["width"] = image.Width,
                    ["height"] = image.Height,
                    ["result"] = "Image content follows.",
                };
                // The JSON payload and the PNG bytes travel together in one outcome. The reported
                // width and height are those of the encoded image, after any resize.
                return Task.FromResult(new ToolOutcome(payload.ToJsonString(AssistantJson.Options), false, encoded.ToArray())
                {
                    Summary = "Returned image " + name
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read and access failures become error outcomes. Argument exceptions, such as an
            // undecodable image, still propagate.
            return Task.FromResult(ToolOutcome.Error("Could not read '" + name + "': " + ex.Message));
        }

        // Reached only when the extension matched no text, PDF or image entry.
        throw new ToolArgumentException("'" + name + StringTable.GetString2044());
    }

    /// <summary>
    /// Extracts words from up to 10 pages beginning at startPage, joining each page's words with
    /// single spaces. The argument exception for a start page past the end is not caught here and
    /// propagates to the caller.
    /// </summary>
    private static ToolOutcome Pdf(string path, string name, int startPage)
    {
        try
        {
            using PdfDocument pdf = PdfDocument.Open(path);
            if (startPage > pdf.NumberOfPages)
            {
                throw new ToolArgumentException('\'' + name + "' has " + pdf.NumberOfPages + " pages.");
            }

            int chars = 0;
            int lastPage = startPage;
            JsonArray pages = new JsonArray();
            // The loop stops at the last page, after 10 pages, or once chars reaches
            // MaxTextLength. The page that crosses the limit is kept whole, so the total can pass
            // 30000. Example: start 3 of 40 pages yields pages 3–12 unless text runs out first.
            for (int page = startPage; page <= pdf.NumberOfPages && page < startPage + 10 && chars < MaxTextLength; page++)
            {
                string text = string.Join(' ', pdf.GetPage(page).GetWords().Select(static w => w.Text));
                chars += text.Length;
                pages.Add(new JsonObject { ["page"] = page, [StringTable.GetString435()] = text });
                lastPage = page;
            }

            bool nothing = chars == 0;
            var result = new JsonObject
            {
                ["file"] = name,
                ["pages"] = pdf.NumberOfPages,
                ["extracted"] = pages,
            };
            string value;
            if (!nothing)
            {
                // If the run reached the document's end, the result names only the range.
                // Otherwise it also gives the next page number to request, which is lastPage + 1.
                if (lastPage >= pdf.NumberOfPages)
                {
                    value = "Text from pages " + startPage + '–' + lastPage + '.';
                }
                else
                {
                    value = "Text from pages " + startPage + "–" + lastPage + " of " + pdf.NumberOfPages
                        + " — read further with 'page' = " + (lastPage + 1) + ".";
                }
            }
            else
            {
                // Zero characters across every page read gives this message, even when later pages
                // beyond the range might hold text.
                value = "This PDF holds no extractable text (it is scanned or vector artwork).";
            }

            result["result"] = value;
            return ToolOutcome.Json(result);
        }
        catch (PdfDocumentFormatException ex)
        {
            return ToolOutcome.Error("'" + name + "' could not be read as a PDF: " + ex.Message);
        }
    }

    /// <summary>
    /// Uses 1024-based units with at most one decimal. Example: 800 gives "800 B", 1536 gives "1.5
    /// KB", and 5000000 gives "4.8 MB". Larger sizes stay in MB.
    /// </summary>
    private static string FormatSize(long length)
    {
        string text = ((length < 1024) ? (length + " B") : ((length < 1048576) ? ((double)length / 1024.0).ToString("0.#", Culture) + " KB" : ((double)length / 1048576.0).ToString("0.#", Culture) + " MB"));
        return text;
    }

    /// <summary>
    /// Local write time in minutes, formatted with the fixed culture.
    /// </summary>
    private static string FormatDate(DateTime time) => time.ToString("yyyy-MM-dd HH:mm", Culture);

    /// <summary>
    /// A template is optional. When one is given it must be approved, carry a template extension
    /// and exist. After the host opens the drawing, the host's current document is recorded as
    /// created in this session.
    /// </summary>
    private static async Task<ToolOutcome> NewDrawingAsync(FileToolContext context)
    {
        string? template = null;
        string? requested = context.Args.OptionalString("path");
        if (requested != null)
        {
            template = Approved(context, requested, "template");
            if (!TemplateExtensions.Contains(Path.GetExtension(template), StringComparer.OrdinalIgnoreCase) || !File.Exists(template))
            {
                throw new ToolArgumentException("'" + template + "' is not an existing .dwt template.");
            }
        }

        // ConfigureAwait(true) resumes on the captured context, so the host and session calls that
        // follow run there.
        string name = await context.Files.NewDrawingAsync(template).ConfigureAwait(true);
        RememberNewDocument(context);
        return ToolOutcome.Json(new JsonObject { ["result"] = "Opened a new drawing: " + name + "." });
    }

    private static async Task<ToolOutcome> OpenDrawingAsync(FileToolContext context)
    {
        string path = Approved(context, context.Args.String("path"), StringTable.GetString2029());
        if (!DrawingExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            throw new ToolArgumentException(StringTable.GetString13735());
        }

        if (!File.Exists(path))
        {
            return ToolOutcome.Error("There is no file at '" + path + "'.");
        }

        string name = await context.Files.OpenAsync(path).ConfigureAwait(true);
        RememberNewDocument(context);
        return ToolOutcome.Json(new JsonObject { ["result"] = "Opened " + name + "." });
    }

    /// <summary>
    /// Marks whatever document the host reports as current, which is expected to be the one just
    /// opened or created. Nothing is marked when the host reports none.
    /// </summary>
    private static void RememberNewDocument(FileToolContext context)
    {
        if (context.Host.Document is { } document)
        {
            context.Session.MarkCreatedDocument(document);
        }
    }

    /// <summary>
    /// Returns the active drawing and throws when no drawing is active.
    /// </summary>
    private static OpenDrawingInfo CurrentDrawing(FileToolContext context)
        => context.Files.OpenDrawings.FirstOrDefault(static j => j.Active)
               ?? throw new ToolArgumentException("No drawing is open — open one with open_drawing or new_drawing first.");

    /// <summary>
    /// Builds the save confirmation text. It is null when no drawing is active or the active
    /// drawing has no path yet. Otherwise it can join an outside-folders note and the host's format
    /// warning.
    /// </summary>
    private static string? UnsavedWarning(FileToolContext context)
    {
        OpenDrawingInfo? openDrawingInfo = context.Files.OpenDrawings.FirstOrDefault(static j => j.Active);
        string? text = openDrawingInfo?.Path;
        if (text == null)
        {
            return null;
        }

        var (Format, VersionYear) = context.Files.CurrentFormat;
        // The outside-folders note applies only to a file already on disk that was not created in
        // this session, and only while the session has not granted the Save allowance.
        string? item = File.Exists(text) && !context.Session.IsCreatedFile(text) && !context.Session.Allows(SessionAllowances.Save)
            ? "'" + text + "' is outside the standard JalteTia folders — confirmation asks before each save."
            : null;
        string? text2 = context.Files.SaveWarning(text, Format, VersionYear);
        if (text2 == null)
        {
            return item;
        }

        return (item == null) ? text2 : (item + " " + text2);
    }

    /// <summary>
    /// Saves the active drawing in place, keeping its current format and version, and registers the
    /// path with the session after the save.
    /// </summary>
    private static async Task<ToolOutcome> SaveDrawingAsync(FileToolContext context)
    {
        OpenDrawingInfo drawing = CurrentDrawing(context);
        string? path = drawing.Path;
        if (path == null)
        {
            // A drawing with no path yet cannot be saved in place, so the tool returns a warning
            // outcome without writing anything.
            return ToolOutcome.Warning(StringTable.GetString13738(), StringTable.GetString13739());
        }

        var (format, version) = context.Files.CurrentFormat;
        string result = await context.Files.SaveAsync(path, format, version).ConfigureAwait(true);
        context.Session.RegisterFile(path);
        return ToolOutcome.Json(new JsonObject { ["result"] = result, ["path"] = path });
    }

    /// <summary>
    /// Turns the save-as arguments into a full path, format and version. The name is trimmed and
    /// must be non-empty, with no invalid file-name characters and no "..". The folder comes from
    /// ResolvePath and is not checked against the allowed folders here; SaveAsCaution reports
    /// folders outside them.
    /// </summary>
    internal static (string Path, string Format, int Version) ResolveSaveTarget(FileToolContext context)
    {
        string name = context.Args.String("name").Trim();
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("..", StringComparison.Ordinal))
        {
            throw new ToolArgumentException("'" + name + StringTable.GetString2062());
        }

        string extension = Path.GetExtension(name).ToLowerInvariant();

        string? format = context.Args.OptionalString(StringTable.GetString2063())?.ToLowerInvariant();
        // Without an explicit format, the name's extension decides. Failing that, the first
        // StringTable format is taken when the name has its matching extension or the active
        // drawing is already in that format. Everything else gets the second format.
        if (format == null)
        {
            if (extension == StringTable.GetString2064())
            {
                format = StringTable.GetString2069();
            }
            else if (extension == StringTable.GetString2065())
            {
                format = StringTable.GetString2068();
            }
            else if (extension == StringTable.GetString2066()
                || (context.Files.OpenDrawings.Any(static j => j.Active) && context.Files.CurrentFormat.Item1 == StringTable.GetString2067()))
            {
                format = StringTable.GetString2067();
            }
            else
            {
                format = StringTable.GetString2068();
            }
        }

        // An explicit format that is not one of the three StringTable values is rejected. Format
        // text is lowercased before comparison.
        if (format != StringTable.GetString2067() && format != StringTable.GetString2068() && format != StringTable.GetString2069())
        {
            throw new ToolArgumentException(StringTable.GetString2070());
        }

        string? versionText = context.Args.OptionalString("version");
        int version;
        // A version is parsed only for the two formats other than the first. Any version given
        // with the first format is ignored, and that format is always 2013. The other formats
        // default to 2018.
        if (versionText != null && format != StringTable.GetString2067())
        {
            if (!int.TryParse(versionText, NumberStyles.Integer, CultureInfo.InvariantCulture, out version)
                || (version != 2010 && version != 2013 && version != 2018))
            {
                throw new ToolArgumentException("'version' must be R2010, R2013 or R2018.");
            }
        }
        else
        {
            version = format == StringTable.GetString2067() ? 2013 : 2018;
        }

        if (extension == StringTable.GetString2065() || extension == StringTable.GetString2064() || extension == StringTable.GetString2066())
        {
            name = name.Substring(0, name.Length - extension.Length);
        }

        string? folderText = context.Args.OptionalString("path");
        string folder;
        if (folderText != null)
        {
            folder = ResolvePath(context, folderText);
        }
        else
        {
            // Without a path argument, the file goes beside the active drawing, or into the first
            // allowed folder when the drawing has never been saved.
            string? current = context.Files.OpenDrawings.FirstOrDefault(static j => j.Active)?.Path;
            folder = current == null
                ? context.Files.AllowedFolders.FirstOrDefault() ?? throw new ToolArgumentException(StringTable.GetString2073())
                : Path.GetDirectoryName(current)!;
        }

        return (Path.Combine(folder, name + "." + format), format, version);
    }

    /// <summary>
    /// Computes the save-as confirmation from the same target the save will use. An invalid target
    /// returns null here, and the run then throws the argument error itself.
    /// </summary>
    private static string? SaveAsCaution(FileToolContext context)
    {
        (string Path, string Format, int Version) target;
        try
        {
            target = ResolveSaveTarget(context);
        }
        catch (ToolArgumentException)
        {
            return null;
        }

        var warnings = new List<string>();
        // Each applicable warning is collected: overwrite, outside the standard folders, a missing
        // folder (checked only when outside), and the host's format warning. They are joined with
        // spaces, or null when there are none.
        if (context.Overwrites(target.Path))
        {
            warnings.Add("File '" + target.Path + "' already exists — it will be overwritten.");
        }

        bool outside = context.Outside(target.Path);
        if (outside)
        {
            warnings.Add("'" + Path.GetDirectoryName(target.Path) + "' is outside the standard JalteTia folders — confirmation asks before using it.");
        }

        if (outside && !Directory.Exists(Path.GetDirectoryName(target.Path)))
        {
            warnings.Add(StringTable.GetString2020() + Path.GetDirectoryName(target.Path) + StringTable.GetString2076());
        }

        string? warning = context.Files.SaveWarning(target.Path, target.Format, target.Version);
        if (warning != null)
        {
            warnings.Add(warning);
        }

        return warnings.Count != 0 ? string.Join(" ", warnings) : null;
    }

    private static async Task<ToolOutcome> SaveDrawingAsAsync(FileToolContext context)
    {
        // Called only for its exception, so save-as fails when no drawing is active.
        CurrentDrawing(context);
        var (target, format, version) = ResolveSaveTarget(context);
        string folder = Path.GetDirectoryName(target)!;
        // A missing target folder is created before the save, and the result text is prefixed with
        // a note naming it.
        bool folderCreated = !Directory.Exists(folder);
        if (folderCreated)
        {
            Directory.CreateDirectory(folder);
        }

        string result = await context.Files.SaveAsync(target, format, version).ConfigureAwait(true);
        context.Session.RegisterFile(target);
        return ToolOutcome.Json(new JsonObject
        {
            ["result"] = (folderCreated ? StringTable.GetString13740() + folder + StringTable.GetString13741() : string.Empty) + result,
            ["path"] = target,
            [StringTable.GetString2834()] = format.ToUpperInvariant() + " " + version,
        });
    }

    /// <summary>
    /// Turns the export arguments into a type and full path. Unlike save-as, the final path must
    /// lie inside the allowed folders and must differ from the active drawing's own file.
    /// </summary>
    internal static (string Type, string Path) ResolveExportTarget(FileToolContext context)
    {
        string type = context.Args.String("type").ToLowerInvariant();
        if (type != StringTable.GetString2068() && type != StringTable.GetString2077() && type != StringTable.GetString2078() && type != "folder")
        {
            throw new ToolArgumentException(StringTable.GetString2079());
        }

        string? current = CurrentDrawing(context).Path;
        // The default file stem is the active drawing's file name without extension, or a
        // StringTable default when the drawing has never been saved.
        string stem = current != null ? Path.GetFileNameWithoutExtension(current) : StringTable.GetString2080();
        string? requested = context.Args.OptionalString("name")?.Trim();
        string name;
        // A non-blank caller name is used as given. Otherwise each type gets the stem plus its own
        // suffix from StringTable.
        if (requested != null && requested.Length > 0)
        {
            name = requested;
        }
        else if (type == StringTable.GetString2078())
        {
            name = stem + StringTable.GetString2081();
        }
        else if (type == StringTable.GetString2077())
        {
            name = stem + StringTable.GetString2082();
        }
        else if (type == "folder")
        {
            name = stem + StringTable.GetString2083();
        }
        else
        {
            name = stem;
        }

        // Export names use the same character and ".." rule as save-as names.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains("..", StringComparison.Ordinal))
        {
            throw new ToolArgumentException(StringTable.GetString2084() + name + StringTable.GetString2062());
        }

        // The folder type's suffix comes from a different StringTable entry, and the append is
        // skipped whenever that entry is empty. Example: a name that already ends with the right
        // extension, in any case, is not extended again.
        string extension = type == StringTable.GetString2068() ? StringTable.GetString2065()
            : type == StringTable.GetString2077() ? StringTable.GetString2064()
            : type == StringTable.GetString2078() ? StringTable.GetString2066()
            : StringTable.GetString1545();
        if (extension.Length > 0 && !name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
        {
            name += extension;
        }

        string? folderText = context.Args.OptionalString("path");
        string folder;
        if (folderText == null)
        {
            folder = current == null
                ? context.Files.AllowedFolders.FirstOrDefault() ?? throw new ToolArgumentException(StringTable.GetString2073())
                : Path.GetDirectoryName(current)!;
        }
        else
        {
            folder = ResolvePath(context, folderText);
        }

        string path = Path.Combine(folder, name);
        // The combined file path, not just the folder, is checked against the allowed folders,
        // although the error names the folder.
        if (!IsWithinFolders(path, context.Files.AllowedFolders))
        {
            throw new ToolArgumentException("'" + folder + "' is outside the approved folders ("
                + string.Join(", ", context.Files.AllowedFolders) + StringTable.GetString1126());
        }

        // Exporting onto the drawing's own file is refused. The comparison ignores case, after
        // GetFullPath on both sides.
        if (current != null && string.Equals(Path.GetFullPath(current), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
        {
            throw new ToolArgumentException(StringTable.GetString2085());
        }

        return (type, path);
    }

    /// <summary>
    /// Warns only about overwriting a file, never for the folder type. An invalid target gives no
    /// caution, and the run then throws.
    /// </summary>
    private static string? ExportCaution(FileToolContext context)
    {
        try
        {
            var (type, path) = ResolveExportTarget(context);
            return type != "folder" && context.Overwrites(path) ? "File '" + path + StringTable.GetString2086() : null;
        }
        catch (ToolArgumentException)
        {
            return null;
        }
    }

    private static async Task<ToolOutcome> ExportDrawingAsync(FileToolContext context)
    {
        // modifies is false for this tool, yet the exported path is still registered with the
        // session after the host writes it.
        var (type, path) = ResolveExportTarget(context);
        string result = await context.Files.ExportAsync(type, path).ConfigureAwait(true);
        context.Session.RegisterFile(path);
        return ToolOutcome.Json(new JsonObject
        {
            ["result"] = result,
            ["path"] = path,
            ["type"] = type,
        });
    }

    /// <summary>
    /// Picks the drawing exactly as CloseDrawingAsync will, with fallback to the active one, and
    /// warns only if it has unsaved changes. First throws if no drawing carries the index, which
    /// was just read from OpenDrawings by ResolveDrawingIndex.
    /// </summary>
    private static string? CloseCaution(FileToolContext context)
    {
        int index;
        try
        {
            index = ResolveDrawingIndex(context, true);
        }
        catch (ToolArgumentException)
        {
            return null;
        }

        OpenDrawingInfo drawing = context.Files.OpenDrawings.First(j => j.Index == index);
        if (!drawing.Modified)
        {
            return null;
        }

        return "'" + drawing.Name + StringTable.GetString2087();
    }

    private static async Task<ToolOutcome> CloseDrawingAsync(FileToolContext context)
    {
        // With no name or index the active drawing is closed. The host's result text is returned
        // unchanged.
        string result = await context.Files.CloseAsync(ResolveDrawingIndex(context, true)).ConfigureAwait(true);
        return ToolOutcome.Json(new JsonObject { ["result"] = result });
    }
}
