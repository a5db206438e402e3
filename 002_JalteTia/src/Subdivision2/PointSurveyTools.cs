/*
 * Exposes the survey-point tools to the assistant's tool registry. ToolDefinitions yields eight
 * definitions, and each one binds an argument schema to a handler in this class. The reading
 * handlers first resolve files through ResolveInputFile and a profile through ResolvePointProfile
 * or detection, then pass both to PointSurvey.Read. Import, update and label rescaling each edit
 * the drawing inside one document transaction, which is committed only after the handler's work
 * has gone through. Export is a file tool: its folder is checked against the host's allowed
 * folders, a caution is produced before an overwrite, and the encoded text is written and
 * registered with the session. Handlers run synchronously, return completed tasks, and report bad
 * input by throwing ToolArgumentException.
 */
namespace Subdivision2;

using System.Globalization;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;
using JsonExtensions = global::Schemas.JsonExtensions;
using SchemaHelpers = global::Schemas.SchemaHelpers;
using StringTable = global::Localization.StringTable;

/// <summary>
/// Survey-point tools: inspect and import coordinate files, keep named reading profiles, list and retype
/// the points placed on the drawing, rescale their annotation and write them back out to disk.
///
/// Reading always goes through <see cref="PointParser"/> and <see cref="PointDetector"/>, and the writing
/// lives in <see cref="PointSurvey"/>, so every tool reads a file the same way.
/// </summary>
internal static partial class PointSurveyTools
{
    /// <summary>
    /// Used to format the scale numbers in the label report, so their digits carry no
    /// culture-specific grouping or separators.
    /// </summary>
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Most files a single call may name. ReadAttachments refuses the eleventh name before it opens
    /// any file.
    /// </summary>
    const int Chunk = 10;
    /// <summary>
    /// 30 shifted left by 20 bits is 30 × 1,048,576 = 31,457,280 bytes (30 MiB). ResolveInputFile
    /// refuses anything larger, which also bounds the File.ReadAllBytes call in ReadAttachments.
    /// </summary>
    const long SizeLimit = 30L << 20;

    // Points shown in an inspection report.
    const int PreviewLimit = 8;

    // Report lines per group; the count of the rest is always given.
    const int Sample = 15;

    const string MethodNote =
        "Método do SIGEF: PG1–PG9, PT1–PT8, PA1–PA2, PS1–PS4 (padrão PG6, RTK).";

    const string Detected = "Detectado:";

    /// <summary>
    /// Schema fragment for the list of files. Each call builds a new JsonObject because a
    /// System.Text.Json node can have only one parent, and adding one shared instance to a second
    /// tool schema would throw.
    /// </summary>
    static JsonObject FilesArg() => new()
    {
        [StringTable.GetString991()] = StringTable.GetString1001(),
        [StringTable.GetString1000()] = StringTable.GetString2997(),
        [StringTable.GetString1003()] = SchemaHelpers.ObjectProperty(StringTable.GetString2998()),
    };

    /// <summary>
    /// Schema fragment for an inline profile description. Like the other fragments, it is rebuilt
    /// on every call so that each schema owns its own node.
    /// </summary>
    static JsonObject ProfileRef() => new()
    {
        [StringTable.GetString991()] = StringTable.GetString992(),
        [StringTable.GetString1000()] = StringTable.GetString2999(),
    };

    /// <summary>
    /// Schema fragment for the column list. With withFields set, the description also lists every
    /// PointFields label joined by one separator, so the inspect tool tells the caller which words
    /// PointFields.Parse accepts; the other tools get the shorter text.
    /// </summary>
    static JsonObject ColumnsArg(bool withFields) => new()
    {
        [StringTable.GetString991()] = StringTable.GetString1001(),
        [StringTable.GetString1000()] = withFields
            ? StringTable.GetString3001() + string.Join(StringTable.GetString205(), PointFields.All.Select(f => f.Item2)) + StringTable.GetString163()
            : StringTable.GetString3000(),
        [StringTable.GetString1003()] = SchemaHelpers.ObjectProperty(StringTable.GetString3002()),
    };

    /// <summary>The tools, as the registry expects them.</summary>
    public static IEnumerable<ToolDefinition> ToolDefinitions()
    {
        // Inspect tool. It reads the named files with a given or detected profile and reports what
        // it found; every argument except the files is optional.
        yield return new ToolDefinition(
            StringTable.GetString14399(),
            StringTable.GetString14400(),
            StringTable.GetString14401(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString3005(), FilesArg(), true),
                (StringTable.GetString3018(), SchemaHelpers.ObjectProperty(StringTable.GetString14402()), false),
                (StringTable.GetString3015(), ProfileRef(), false),
                (StringTable.GetString1516(), ColumnsArg(true), false),
            }),
            ToolKind.Read,
            InspectPoints,
            null);

        // Lists the profile library, or returns one profile in full when a name is given.
        yield return new ToolDefinition(
            StringTable.GetString14403(),
            StringTable.GetString14404(),
            StringTable.GetString14405(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.GetString14406()), false),
            }),
            ToolKind.Read,
            ListProfiles,
            null);

        // Saves a profile under a required name. The profile is built from the same profile, name
        // and columns arguments that reading uses.
        yield return new ToolDefinition(
            StringTable.GetString879(),
            StringTable.GetString14407(),
            StringTable.GetString14408(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.GetString14406()), true),
                (StringTable.GetString3015(), ProfileRef(), false),
                (StringTable.GetString3018(), SchemaHelpers.ObjectProperty(StringTable.GetString14409()), false),
                (StringTable.GetString1516(), ColumnsArg(false), false),
            }),
            ToolKind.Read,
            SaveProfile,
            null);

        // Import tool, the widest schema. Each exclusion entry needs both a file name and a line
        // number, and the text built by the last argument joins only the bare file names.
        yield return new ToolDefinition(
            StringTable.GetString14410(),
            StringTable.GetString14411(),
            StringTable.GetString14412(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString3005(), FilesArg(), true),
                (StringTable.GetString3018(), SchemaHelpers.ObjectProperty(StringTable.GetString14413()), false),
                (StringTable.GetString3015(), ProfileRef(), false),
                (StringTable.GetString1516(), ColumnsArg(false), false),
                (StringTable.GetString3024(), SchemaHelpers.NumberProperty(StringTable.GetString14414()), false),
                (StringTable.GetString3059(), SchemaHelpers.StringProperty(StringTable.GetString14415()), false),
                (StringTable.GetString3061(), SchemaHelpers.ObjectProperty(StringTable.GetString14416()), false),
                (StringTable.GetString3063(), SchemaHelpers.BooleanProperty(StringTable.GetString1545()), false),
                (StringTable.GetString3064(), SchemaHelpers.BooleanProperty(StringTable.GetString14417()), false),
                (StringTable.GetString3055(), SchemaHelpers.BooleanProperty(StringTable.GetString14418()), false),
                (StringTable.GetString1051(), SchemaHelpers.BooleanProperty(StringTable.GetString14418()), false),
                (StringTable.GetString3049(), SchemaHelpers.EnumProperty(StringTable.GetString14419(), new[] { StringTable.GetString1598(), StringTable.GetString3050(), StringTable.GetString3051() }), false),
                (StringTable.GetString3065(), SchemaHelpers.ObjectProperty(StringTable.GetString14420()), false),
                (StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.GetString14421()), false),
                (StringTable.GetString3066(), SchemaHelpers.StringProperty(StringTable.GetString14422()), false),
                (StringTable.GetString3067(), SchemaHelpers.BooleanProperty(StringTable.GetString14423()), false),
                (StringTable.GetString3056(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1003()] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                    {
                        (StringTable.GetString1127(), SchemaHelpers.ObjectProperty(StringTable.GetString1545()), true),
                        (StringTable.GetString1562(), SchemaHelpers.NumberProperty(StringTable.GetString1545()), true),
                    }),
                }, false),
            }),
            ToolKind.Write,
            ImportPoints,
            a => StringTable.GetString14394() + string.Join(StringTable.GetString205(), FileNames(a)));

        // Lists the placed points, with optional filters by name, type, code and layer, plus
        // offset and limit paging.
        yield return new ToolDefinition(
            StringTable.GetString14424(),
            StringTable.GetString9469(),
            StringTable.GetString14425(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.GetString14426()), false),
                (StringTable.GetString991(), SchemaHelpers.EnumProperty(StringTable.GetString14427(), new[] { StringTable.GetString2161(), StringTable.GetString8332(), StringTable.GetString4452(), StringTable.GetString310() }), false),
                (StringTable.GetString58(), SchemaHelpers.ObjectProperty(StringTable.GetString14428()), false),
                (StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.GetString14429()), false),
                (StringTable.GetString2509(), SchemaHelpers.NumberProperty(StringTable.GetString14430()), false),
                (StringTable.GetString2488(), SchemaHelpers.NumberProperty(StringTable.GetString14431()), false),
            }),
            ToolKind.Read,
            ListPoints,
            null);

        // Update tool. Each patch needs a handle, while name, type and method are optional. The
        // type enum offers three of the four words accepted by the list tool's type filter.
        yield return new ToolDefinition(
            StringTable.GetString14432(),
            StringTable.GetString14395(),
            StringTable.GetString14433(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString1003(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString1001(),
                    [StringTable.GetString1000()] = StringTable.GetString14434(),
                    [StringTable.GetString1003()] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                    {
                        (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString14435()), true),
                        (StringTable.GetString1224(), SchemaHelpers.ObjectProperty(StringTable.GetString14436()), false),
                        (StringTable.GetString991(), SchemaHelpers.EnumProperty(StringTable.GetString14427(), new[] { StringTable.GetString2161(), StringTable.GetString8332(), StringTable.GetString4452() }), false),
                        (StringTable.GetString3061(), SchemaHelpers.ObjectProperty(StringTable.GetString14416()), false),
                    }),
                }, false),
                (StringTable.GetString3100(), SchemaHelpers.BooleanProperty(StringTable.GetString14437()), false),
            }),
            ToolKind.Write,
            UpdatePoints,
            _ => StringTable.GetString14395());

        // Rescales the point labels. Both arguments are optional, and the scale falls back to
        // PointSurvey.ProjectScale.
        yield return new ToolDefinition(
            StringTable.GetString686(),
            StringTable.GetString14438(),
            StringTable.GetString14439(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString236(), SchemaHelpers.StringProperty(StringTable.GetString14440()), false),
                (StringTable.GetString3109(), SchemaHelpers.BooleanProperty(StringTable.GetString14441()), false),
            }),
            ToolKind.Write,
            ArrangeLabels,
            _ => StringTable.GetString14396());

        // Runs as a file tool; the plain handler only answers with an error.
        yield return new ToolDefinition(
            StringTable.GetString638(),
            StringTable.GetString14442(),
            StringTable.GetString14443(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.GetString14444()), true),
                (StringTable.GetString2018(), SchemaHelpers.ObjectProperty(StringTable.GetString14445()), false),
                (StringTable.GetString3018(), SchemaHelpers.ObjectProperty(StringTable.GetString14446()), false),
                (StringTable.GetString3015(), ProfileRef(), false),
                (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString14447()), false),
            }),
            ToolKind.Files,
            _ => Task.FromResult(ToolOutcome.Error(StringTable.GetString13205())),
            a => StringTable.GetString14397() + a.OptionalString(StringTable.GetString246()))
        {
            // The export itself runs through RunFiles. FileCaution is asked for a warning first
            // and returns null when no existing file would be replaced.
            RunFiles = ExportPoints,
            FileCaution = DescribeExportCaution,
            Modifies = true,
        };
    }

    // Reading

    /// <summary>A positioning method code, checked against the SIGEF catalogue and normalised.</summary>
    static string? NormalizeMethod(string? code)
    {
        // The check trims the code and ignores case, so " pg6 " matches the catalogue. A null code
        // skips the check and comes back null, which lets ImportPoints substitute its default
        // method.
        if (code is not null && !SigefCatalog.Methods.Any(m => string.Equals(m.Code, code.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            // The refused code is quoted as sent, untrimmed, in the message.
            throw new ToolArgumentException(StringTable.GetString3003() + code + StringTable.GetString3004());
        }

        // The stored form is trimmed and upper case, so " pg6 " becomes "PG6".
        return code?.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The import tool's description text uses this. Folders are stripped so the text shows bare
    /// names; the files themselves are located later by ResolveInputFile.
    /// </summary>
    static IEnumerable<string> FileNames(ToolArgs args) =>
        args.Strings(StringTable.GetString3005()).Select(name => Path.GetFileName(name.Trim()));

    /// <summary>Reads the coordinate files a call names, each resolved and authorised on its own.</summary>
    internal static List<(string Name, byte[] Content)> ReadAttachments(IAssistantHost host, ToolArgs args)
    {
        var files = args.Strings(StringTable.GetString3005());
        // A call must name between one and Chunk files. With Chunk at 10, eleven names fail before
        // any lookup.
        if (files.Count == 0)
        {
            throw new ToolArgumentException(StringTable.GetString3006());
        }

        if (files.Count > Chunk)
        {
            throw new ToolArgumentException($"{StringTable.GetString1133()}{Chunk}{StringTable.GetString3007()}");
        }

        // Each name is resolved and checked on its own, so one missing, misplaced or oversize file
        // fails the whole call with that file's message. Each pair keeps only the bare file name,
        // the same form ImportPoints gives to exclusion entries.
        return files.Select(name =>
        {
            var path = ResolveInputFile(host, name.Trim());
            // The whole file is read into memory; the SizeLimit check in ResolveInputFile keeps
            // this to 30 MiB per file and 300 MiB per call.
            return (Path.GetFileName(path), File.ReadAllBytes(path));
        }).ToList();
    }

    /// <summary>
    /// A point file by name: where the user put it, or where <c>get_attachment</c> wrote what the user
    /// sent.
    /// </summary>
    internal static string ResolveInputFile(IAssistantHost host, string name, IReadOnlyCollection<string>? extensions = null, string? expected = null)
    {
        // Empty names and names containing characters the platform forbids in paths are refused
        // before any file-system lookup.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ToolArgumentException(StringTable.GetString3008() + name + StringTable.GetString199());
        }

        // The attachments folder is normalised to a full path so the containment test compares
        // full paths with full paths. When the host has no attachments folder, only the allowed
        // folders can supply a file.
        var attachments = host.AttachmentsFolder is { } folder ? Path.GetFullPath(folder) : null;
        // A host without file access yields an empty folder list, which leaves the attachments
        // folder as the only source.
        var folders = host.Files?.AllowedFolders ?? [];
        string? path = null;

        // A rooted path is accepted only when it lies inside the attachments folder or inside one
        // of the allowed folders. Otherwise the call fails, naming the full path.
        if (Path.IsPathRooted(name))
        {
            path = Path.GetFullPath(name);
            var inAttachments = attachments is not null && FileToolCatalog.IsWithinFolders(path, [attachments]);
            if (!inAttachments && !FileToolCatalog.IsWithinFolders(path, folders))
            {
                throw new ToolArgumentException(StringTable.GetString103() + path + StringTable.GetString3009());
            }
        }
        else if (!name.Contains(StringTable.GetString924(), StringComparison.Ordinal))
        {
            // A relative name is looked for in the attachments first, newest first, then in the allowed folders.
            var inAttachment = attachments is not null && Directory.Exists(attachments)
                ? Directory.EnumerateFiles(attachments, name, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                : null;
            // The allowed folders are tried in their listed order, and the first one that holds
            // the name wins. A name containing the string tested above takes neither branch, so
            // path stays null and the not-found error below follows.
            path = inAttachment ?? folders.Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists);
        }

        // This covers both a relative name found nowhere and a rooted, permitted path that does
        // not exist.
        if (path is null || !File.Exists(path))
        {
            throw new ToolArgumentException(StringTable.GetString3010() + name + StringTable.GetString3011());
        }

        // The extension test ignores case. Callers may pass their own extension list and a
        // matching description for the message; otherwise the point-text extensions apply.
        if (!(extensions ?? PointText.Extensions).Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
        {
            throw new ToolArgumentException($"{StringTable.GetString103()}{Path.GetFileName(path)}{StringTable.GetString2025()}{expected ?? StringTable.GetString3012()}{StringTable.GetString163()}");
        }

        // For example, a file of 31,457,281 bytes is one byte over the limit and is refused before
        // it is read.
        if (new FileInfo(path).Length > SizeLimit)
        {
            throw new ToolArgumentException(StringTable.GetString103() + Path.GetFileName(path) + StringTable.GetString3013());
        }

        return path;
    }

    /// <summary>
    /// Throws when the host has no profile library, so listing, saving and looking up profiles by
    /// name all fail the same way in that case.
    /// </summary>
    static PointProfileLibrary Profiles(IAssistantHost host) => host.PointProfiles ?? throw new ToolArgumentException(
        StringTable.GetString3014());

    /// <summary>
    /// The profile a call reads with: a full description under `profile`, a library name under
    /// `profile_name`, or the fallback; `columns` and `crs` then apply to either.
    /// </summary>
    internal static PointProfile ResolvePointProfile(IAssistantHost host, ToolArgs args, PointProfile? fallback = null)
    {
        // The base profile is chosen first, then shaped by the columns and crs overrides. Each
        // override uses a with-expression, which yields a new profile instead of changing the
        // library's stored one.
        PointProfile profile;

        if (args.Has(StringTable.GetString3015()))
        {
            // A profile argument that is present but is not a JSON object is refused rather than
            // ignored.
            if (args.Required(StringTable.GetString3015()) is not JsonObject description)
            {
                throw new ToolArgumentException(StringTable.GetString3016());
            }

            // The description is cloned before a default name is filled in, so the caller's
            // argument tree stays as sent and FromJson reads the copy.
            var shaped = (JsonObject)description.DeepClone();
            if (shaped[StringTable.GetString1234()] is null)
            {
                shaped[StringTable.GetString1234()] = StringTable.GetString3017();
            }

            // FromJson's FormatException is rewrapped, so a malformed description reaches the
            // caller as an argument error carrying the same message.
            try
            {
                profile = PointProfile.FromJson(shaped);
            }
            catch (FormatException error)
            {
                throw new ToolArgumentException(error.Message);
            }
        }
        else if (args.OptionalString(StringTable.GetString3018()) is { } named)
        {
            var library = Profiles(host);
            // The name is looked up as given first. If that fails and the name starts with the
            // prefix tested here, the prefix is cut off, the rest is trimmed and looked up again.
            // The error lists the names of every profile in the library.
            var found = library.Find(named);

            found ??= named.StartsWith(StringTable.GetString3019(), StringComparison.OrdinalIgnoreCase)
                ? library.Find(named[StringTable.GetString3019().Length..].Trim())
                : null;
            if (found is null)
            {
                throw new ToolArgumentException(
                    $"{StringTable.GetString3020()}{named}{StringTable.GetString3021()}{string.Join(StringTable.GetString208(), Profiles(host).All.Select(p => p.Name))}{StringTable.GetString163()}");
            }

            profile = found;
        }
        else
        {
            // Fallback order: the caller's fallback (InspectPoints passes the detected profile),
            // then the library default, then the first template, which is also what a host without
            // a library gets.
            profile = fallback ?? host.PointProfiles?.Default ?? PointProfile.Templates[0];
        }

        // A columns list replaces the profile's columns whole, in the given order. The first word
        // PointFields.Parse rejects stops the call, and the message lists every valid label.
        if (args.Has(StringTable.GetString1516()))
        {
            var columns = new List<PointField>();
            foreach (var word in args.Strings(StringTable.GetString1516()))
            {
                var field = PointFields.Parse(word) ?? throw new ToolArgumentException(
                    $"{StringTable.GetString3022()}{word}{StringTable.GetString3023()}{string.Join(StringTable.GetString205(), PointFields.All.Select(f => f.Item2))}{StringTable.GetString163()}");
                columns.Add(field);
            }

            profile = profile with { Columns = columns };
        }

        if (args.Has(StringTable.GetString3024()))
        {
            // The code must be one CoordinateSystems.Find knows. It sets both the EPSG code and
            // whether coordinates are treated as geographic or projected.
            var epsg = args.Int(StringTable.GetString3024(), 0);
            var system = CoordinateSystems.Find(epsg) ?? throw new ToolArgumentException(
                $"{StringTable.GetString3025()}{epsg}{StringTable.GetString3026()}");
            profile = profile with { Epsg = epsg, System = system.IsGeographic ? PointSystemKind.Geographic : PointSystemKind.Projected };
        }

        // This runs after every override, so whatever PointParser.ProfileProblem objects to is
        // reported for the combined profile, not only for the base one.
        var problem = PointParser.ProfileProblem(profile);
        if (problem is not null)
        {
            throw new ToolArgumentException(problem);
        }

        return profile;
    }

    static Task<ToolOutcome> InspectPoints(ToolContext ctx)
    {
        // Files are resolved before any profile work, so a bad file name is reported even when the
        // profile arguments are also wrong.
        var files = ReadAttachments(ctx.Host, ctx.Args);
        // Either kind of profile argument turns detection off.
        var explicitProfile = ctx.Args.Has(StringTable.GetString3015()) || ctx.Args.Has(StringTable.GetString3018());

        PointProfile profile;
        double? confidence = null;
        string? level = null;
        IReadOnlyList<string> notes = Array.Empty<string>();

        if (explicitProfile)
        {
            profile = ResolvePointProfile(ctx.Host, ctx.Args);
        }
        else
        {
            // Detection sees only the first file's decoded text. The resulting profile carries the
            // encoding found there and is then used to read every file.
            var (preview, encoding) = PointText.Decode(files[0].Content, null);
            var detected = PointDetector.Detect(preview);
            profile = detected.Profile with { Encoding = encoding };
            // On the detection path only the columns override is honoured. It is passed in a fresh
            // argument set holding just that key, with the detected profile as fallback, so a crs
            // argument does not reach ResolvePointProfile here.
            if (ctx.Args.Has(StringTable.GetString1516()))
            {
                profile = ResolvePointProfile(ctx.Host, new ToolArgs(new JsonObject { [StringTable.GetString1516()] = ctx.Args.Required(StringTable.GetString1516()).DeepClone() }), profile);
            }
            // Confidence is rounded to two places for the report, so 0.8765 becomes 0.88.
            // Confidence, level and notes appear only when detection ran.
            confidence = Math.Round(detected.Confidence, 2);
            level = detected.Level;
            notes = detected.Notes;
        }

        // No transaction is opened in this handler, unlike import; inspection only reports.
        var reading = PointSurvey.Read(ctx.Document, profile, files);

        // Columns are numbered from 1 in the report, so the first entry starts with "1" followed
        // by its label.
        var result = new JsonObject
        {
            [StringTable.GetString3027()] = profile.ToJson(),
            [StringTable.GetString3028()] = profile.Summary(),
            [StringTable.GetString3029()] = new JsonArray(profile.Columns.Select((f, i) => (JsonNode)$"{i + 1}{StringTable.GetString165()}{PointFields.Label(f)}").ToArray()),
        };

        if (confidence is not null)
        {
            result[StringTable.GetString3030()] = confidence;
            result[StringTable.GetString3031()] = level;
            result[StringTable.GetString3032()] = new JsonArray(notes.Select(n => (JsonNode)n).ToArray());
        }

        result[StringTable.GetString3033()] = new JsonArray(reading.Encodings.Select(e => (JsonNode)e).ToArray());
        result[StringTable.GetString433()] = reading.Points.Count;
        // Only the first PreviewLimit (8) points are shown, while the count written just before is
        // the full total.
        result[StringTable.GetString3034()] = new JsonArray(reading.Points.Take(PreviewLimit).Select(p => (JsonNode)Point(p)).ToArray());
        result[StringTable.GetString3035()] = reading.Errors.Count;
        // The errors are written before the placement note and the issues, and a JsonObject keeps
        // insertion order, so they appear in that order in the reply.
        Overflow(result, reading.Errors);

        result[StringTable.GetString2368()] = reading.Placement.Note;

        Overflow(result, reading.Issues);

        // The summary counts issues by severity. Any severity other than error or warning falls
        // into neither count.
        result[StringTable.GetString181()] =
            $"{reading.Points.Count}{StringTable.GetString3036()}{files.Count}{StringTable.GetString3037()}{reading.Errors.Count}{StringTable.GetString3038()}" +
            $"{reading.Issues.Count(i => i.Severity == CheckSeverity.Error)}{StringTable.GetString2568()}" +
            $"{reading.Issues.Count(i => i.Severity == CheckSeverity.Warning)}{StringTable.GetString3039()}";

        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>Whether an untyped point is a plain numbered one (its name only digits), which
    /// renumbering can turn into a SIGEF code.</summary>
    static bool IsCountablePoint(SurveyPoint point) =>
        point.Name.Trim() is { Length: > 0 } name && name.All(char.IsAsciiDigit);

    /// <summary>A point as read from a file: line, name, SIGEF code, coordinates, description.</summary>
    static JsonObject Point(SurveyPoint point)
    {
        // Line, name and SIGEF code are always present. An untyped point still gets whatever
        // SigefCatalog.Code returns for its type.
        var json = new JsonObject
        {
            [StringTable.GetString417()] = point.Line,
            [StringTable.GetString1234()] = point.Name,
            [StringTable.GetString1223()] = SigefCatalog.Code(point.VertexType),
        };

        // A coordinate pair is written when either half is present, so a record with an easting
        // but no northing still shows both keys, one of them null.
        if (point.East is not null || point.North is not null)
        {
            json[StringTable.GetString2183()] = point.East;
            json[StringTable.GetString46()] = point.North;
        }

        if (point.Latitude is not null || point.Longitude is not null)
        {
            json[StringTable.GetString2358()] = point.Latitude;
            json[StringTable.GetString2359()] = point.Longitude;
        }

        // Elevation and description are written even when null, unlike the precision and solution
        // below, which are left out when absent or empty.
        json[StringTable.GetString457()] = point.Elevation;
        json[StringTable.GetString2608()] = point.Description;
        if (point.HorizontalPrecision is { } s)
        {
            // Precision is rounded to three decimals, so 0.01234 becomes 0.012.
            json[StringTable.GetString3040()] = Math.Round(s, 3);
        }

        if (point.Solution is { Length: > 0 } solution)
        {
            json[StringTable.GetString3041()] = solution;
        }

        return json;
    }

    /// <summary>Reports the lines that did not parse, up to <see cref="Sample"/>, with the count of the rest.</summary>
    static void Overflow(JsonObject result, IReadOnlyList<PointLineError> errors)
    {
        // With no errors the keys are left out entirely instead of being written empty.
        if (errors.Count == 0)
        {
            return;
        }

        // Each entry gives the source, then the line number and message. The source and its
        // separator are dropped when the source is empty.
        result[StringTable.GetString2567()] = new JsonArray(errors.Take(Sample).Select(e =>
            (JsonNode)$"{(e.Source.Length > 0 ? e.Source + StringTable.GetString170() : string.Empty)}{StringTable.GetString6594()}{e.Line}{StringTable.GetString165()}{e.Message}").ToArray());
        // For example, 40 errors list the first 15 and report 25 more; 15 or fewer give no
        // remainder key.
        if (errors.Count > Sample)
        {
            result[StringTable.GetString3042()] = errors.Count - Sample;
        }
    }

    /// <summary>Counts the issues by kind and lists the first <see cref="Sample"/> of them.</summary>
    static void Overflow(JsonObject result, IReadOnlyList<PointIssue> issues)
    {
        // Unlike the error overload, the per-kind counts and the issue list are always written,
        // and both are empty when there are no issues.
        result[StringTable.GetString3043()] = new JsonObject(issues
            .GroupBy(i => PointIssue.KindKey(i.Kind))
            .Select(g => new KeyValuePair<string, JsonNode?>(g.Key, g.Count())));

        result[StringTable.GetString1342()] = new JsonArray(issues.Take(Sample).Select(i => (JsonNode)new JsonObject
        {
            // Severity is written as one of two words. Anything that is not an error gets the
            // second word.
            [StringTable.GetString3668()] = i.Severity == CheckSeverity.Error ? StringTable.GetString201() : StringTable.GetString200(),
            [StringTable.GetString1223()] = PointIssue.KindKey(i.Kind),
            [StringTable.GetString1632()] = i.Source,
            [StringTable.GetString417()] = i.Line,
            [StringTable.GetString432()] = i.Point,
            [StringTable.GetString181()] = i.Message,
        }).ToArray());

        // As with errors, the remainder count appears only past 15 issues.
        if (issues.Count > Sample)
        {
            result[StringTable.GetString3044()] = issues.Count - Sample;
        }
    }

    /// <summary>A profile, for a list: its name, whether it ships with the program, and its summary.</summary>
    static JsonNode ProfileToJson(PointProfile profile) => new JsonObject
    {
        [StringTable.GetString1234()] = profile.Name,
        [StringTable.GetString1042()] = profile.BuiltIn,
        [StringTable.GetString1773()] = profile.Summary(),
    };

    static Task<ToolOutcome> ListProfiles(ToolContext ctx)
    {
        var profiles = Profiles(ctx.Host);
        // With a name, the reply carries the full profile description, not only its summary. An
        // unknown name is an error, and unlike ResolvePointProfile no prefix is stripped for a
        // second try.
        if (ctx.Args.OptionalString(StringTable.GetString246()) is { } named)
        {
            var profile = profiles.Find(named) ?? throw new ToolArgumentException(
                StringTable.GetString3020() + named + StringTable.GetString1352());
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString3027()] = profile.ToJson(),
                [StringTable.GetString1042()] = profile.BuiltIn,
                [StringTable.GetString1773()] = profile.Summary(),
            }));
        }

        // Without a name, every profile is listed in library order, together with the default
        // profile's name.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString3045()] = profiles.Default.Name,
            [StringTable.GetString3046()] = new JsonArray(profiles.All.Select(ProfileToJson).ToArray()),
        }));
    }

    static Task<ToolOutcome> SaveProfile(ToolContext ctx)
    {
        var profiles = Profiles(ctx.Host);
        // The name is required and trimmed. The profile built from the other arguments is renamed
        // to it and marked as not built in, whatever profile it started from.
        var name = ctx.Args.String(StringTable.GetString246()).Trim();
        var profile = ResolvePointProfile(ctx.Host, ctx.Args) with { Name = name, BuiltIn = false };

        // A trial run returns the profile that would be saved and leaves the library untouched.
        if (ctx.IsTrial)
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString3027()] = profile.ToJson(),
                [StringTable.GetString181()] = StringTable.GetString3020() + name + StringTable.GetString3047(),
            }));
        }

        try
        {
            // The reply is built from what Save returns, not from the profile passed in. An
            // ArgumentException from the library becomes an argument error with the same message.
            var saved = profiles.Save(profile);
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString3027()] = saved.ToJson(),
                [StringTable.GetString1773()] = saved.Summary(),
                [StringTable.GetString181()] = StringTable.GetString3020() + saved.Name + StringTable.GetString3048(),
            }));
        }
        catch (ArgumentException error)
        {
            throw new ToolArgumentException(error.Message);
        }
    }

    // Import

    static DuplicatePolicy ReadDuplicates(ToolArgs args)
    {
        // An absent value gives Skip, and each recognised word maps to a policy. Any other word is
        // refused, quoted in the message.
        var word = args.OptionalString(StringTable.GetString3049());
        if (word is null || word == StringTable.GetString1598())
        {
            return DuplicatePolicy.Skip;
        }

        if (word == StringTable.GetString3050())
        {
            return DuplicatePolicy.Replace;
        }

        if (word == StringTable.GetString3051())
        {
            return DuplicatePolicy.Skip;
        }

        throw new ToolArgumentException(StringTable.GetString3052() + word + StringTable.GetString3053());
    }

    static Task<ToolOutcome> ImportPoints(ToolContext ctx)
    {
        var document = ctx.Document;
        // Import is refused while the document has an active layout, before any file is read.
        if (document.ActiveLayout is not null)
        {
            throw new ToolArgumentException(StringTable.GetString3054());
        }

        // Files are read before the profile is resolved. The two switches that follow override the
        // profile's Link and Table values only when the call supplies them; otherwise the
        // profile's own values stand.
        var files = ReadAttachments(ctx.Host, ctx.Args);
        var profile = ResolvePointProfile(ctx.Host, ctx.Args);
        if (ctx.Args.Has(StringTable.GetString3055()))
        {
            profile = profile with { Link = ctx.Args.Bool(StringTable.GetString3055(), false) };
        }

        if (ctx.Args.Has(StringTable.GetString1051()))
        {
            profile = profile with { Table = ctx.Args.Bool(StringTable.GetString1051(), false) };
        }

        // Exclusions are (bare file name, line) pairs. An entry without a line number gets 0, and
        // array items that are not objects are ignored.
        var excluded = new HashSet<(string, int)>();
        if (ctx.Args.Has(StringTable.GetString3056()) && ctx.Args.Required(StringTable.GetString3056()) is JsonArray entries)
        {
            foreach (var entry in entries.OfType<JsonObject>())
            {
                var file = Path.GetFileName(((string?)entry[StringTable.GetString1127()])?.Trim() ?? string.Empty);
                excluded.Add((file, ((int?)entry[StringTable.GetString1562()]).GetValueOrDefault()));
            }
        }

        var reading = PointSurvey.Read(document, profile, files);
        // When nothing could be read, the call fails naming the profile and the error count,
        // before any transaction starts.
        if (reading.Points.Count == 0)
        {
            throw new ToolArgumentException(
                $"{StringTable.GetString3057()}{profile.Name}{StringTable.GetString2540()}{reading.Errors.Count}{StringTable.GetString3058()}");
        }

        var symbolScale = ctx.Args.OptionalDouble(StringTable.GetString3059());
        // The bounds are inclusive: 0.5 and 500 are accepted, while 0.49 or 501 are refused. An
        // absent value leaves SymbolScale null.
        if (symbolScale is { } scale && (scale < 0.5 || scale > 500d))
        {
            throw new ToolArgumentException(StringTable.GetString3060());
        }

        // Group and layer are trimmed and default to empty. The elevation offset defaults to 0,
        // and the method defaults when none is given.
        var options = new PointImportOptions
        {
            Duplicates = ReadDuplicates(ctx.Args),
            SymbolScale = symbolScale,
            Method = NormalizeMethod(ctx.Args.OptionalString(StringTable.GetString3061())) ?? StringTable.GetString3062(),
            ShowElevation = ctx.Args.Bool(StringTable.GetString3063(), false),
            Traverse = ctx.Args.Bool(StringTable.GetString3064(), false),
            Excluded = excluded,
            Group = ctx.Args.OptionalString(StringTable.GetString3065())?.Trim() ?? string.Empty,
            Layer = ctx.Args.OptionalString(StringTable.GetString238())?.Trim() ?? string.Empty,
            ElevationOffset = ctx.Args.OptionalDouble(StringTable.GetString3066()).GetValueOrDefault(),
        };

        var createTerrain = ctx.Args.Bool(StringTable.GetString3067(), false);
        // A terrain needs a point group to source from. Without one, a group name unique in the
        // document is generated, so the surface takes exactly the points of this import.
        if (createTerrain && options.Group.Length == 0)
        {
            options = options with { Group = PointGroups.UniqueName(document, StringTable.GetString3068()) };
        }

        var session = ctx.Session(new ScriptEditorUi());
        // Everything from here to Commit shares one transaction named by ctx.UndoName. An
        // exception before Commit means the using disposes it without a commit.
        using var transaction = document.StartTransaction(ctx.UndoName);
        // The profile library is passed only outside trial runs, so a trial import never hands the
        // library to PointSurvey.Import.
        var result = PointSurvey.Import(session, transaction, reading, options, ctx.IsTrial ? null : ctx.Host.PointProfiles);

        string? surfaceName = null;
        if (createTerrain)
        {
            // This is called before the surface is created, in the same run that builds it.
            TerrainSurfaces.EnsureReactor();
            var definition = new TerrainDefinition
            {
                Name = TerrainSurfaces.UniqueName(document, options.Group),
                Points = new TerrainPointSource { Groups = [options.Group] },
                Labels = new TerrainLabels { AutoContours = true },
            };
            // The surface gets a name unique in the document, derived from the group. It sources
            // only that group, has automatic contours on, and is built in the same transaction as
            // the points.
            TerrainSurfaces.Create(session, transaction, definition, null, null);
            surfaceName = definition.Name;
        }

        transaction.Commit();

        // LastUsed is recorded only for a name the library knows, so an inline description keeping
        // its default name is recorded only if a library profile shares that name.
        if (!ctx.IsTrial && ctx.Host.PointProfiles is { } library && library.Find(profile.Name) is not null)
        {
            library.LastUsed = profile.Name;
        }

        // Conversion factor from drawing units to metres, used for the traverse and line lengths
        // below.
        var metersPerUnit = PaperUnits.MetersPerUnit(document);

        // All four vertex types always appear in the type counts, with 0 for a type that was not
        // imported. The scale entry gains a suffix when the import defined at least one scale.
        var report = new JsonObject
        {
            [StringTable.GetString3027()] = profile.Name,
            [StringTable.GetString3069()] = result.Inserts.Count,
            [StringTable.GetString3070()] = new JsonObject(
                new[] { SigefVertexType.Monument, SigefVertexType.Point, SigefVertexType.Virtual, SigefVertexType.Unknown }
                    .Select(type => new KeyValuePair<string, JsonNode?>(SigefCatalog.Code(type), result.Types.GetValueOrDefault(type)))),
            [StringTable.GetString3071()] = result.Skipped,
            [StringTable.GetString3072()] = result.Replaced,
            [StringTable.GetString3035()] = reading.Errors.Count,
            [StringTable.GetString3073()] = new JsonObject(result.Codes.Select(c => new KeyValuePair<string, JsonNode?>(c.Key, c.Value))),
            [StringTable.GetString3074()] = result.SymbolScale,
            [StringTable.GetString3075()] = document.Settings.AnnotationScale + (result.ScaleDefined > 0 ? StringTable.GetString3076() : string.Empty),
            [StringTable.GetString2773()] = SigefCatalog.Method(options.Method).ToString(),
            [StringTable.GetString2368()] = result.SystemNote,
        };

        if (options.Group.Length > 0)
        {
            report[StringTable.GetString3077()] = options.Group;
        }

        if (surfaceName is not null)
        {
            report[StringTable.GetString3078()] = surfaceName;
        }

        // The placed points are re-read from each insert's stored record. Inserts whose record
        // does not parse are dropped by OfType, so placed may be shorter than the insert count.
        var placed = result.Inserts
            .Select(insert => SurveyPoint.Parse(insert.GetAppData(StringTable.GetString6651())))
            .OfType<SurveyPoint>()
            .ToList();
        // The typed count is placed minus untyped. Only untyped points with all-digit names count
        // as numbered ones.
        var untyped = placed.Where(p => p.VertexType == SigefVertexType.Unknown).ToList();
        report[StringTable.GetString3079()] = new JsonObject
        {
            [StringTable.GetString3080()] = placed.Count - untyped.Count,
            [StringTable.GetString3081()] = untyped.Count,
            [StringTable.GetString3082()] = untyped.Count(IsCountablePoint),
            [StringTable.GetString1286()] = VertexRenumber.DominantCredential(placed.Select(p => p.Name)),
        };

        // Names for which SuggestType gives nothing are dropped. Groups are ordered by size,
        // largest first, and ties go by the enum order of the type, so 12 of one type are listed
        // before 3 of another.
        var suggested = untyped
            .Select(p => SigefCatalog.SuggestType(p.Name))
            .OfType<SigefVertexType>()
            .GroupBy(type => type)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key)
            .ToList();
        if (suggested.Count > 0)
        {
            report[StringTable.GetString3079()]![StringTable.GetString3083()] = new JsonObject(
                suggested.Select(g => new KeyValuePair<string, JsonNode?>(SigefCatalog.Code(g.Key), g.Count())));
            // Each part gives the count, a plural suffix when the count is not 1, then the type
            // code.
            report[StringTable.GetString3079()]![StringTable.GetString3084()] =
                string.Join(StringTable.GetString3085(), suggested.Select(g =>
                    $"{g.Count()}{StringTable.GetString14398()}{(g.Count() == 1 ? string.Empty : StringTable.GetString64())}{StringTable.GetString170()}{SigefCatalog.Code(g.Key)}"))
                + StringTable.GetString3086();
        }

        // Read errors are written into the report here, ahead of the traverse, lines and issues.
        Overflow(report, reading.Errors);

        if (result.Traverse is { } traverse)
        {
            // The length is converted to metres and rounded to millimetres: 1234.5678 units at 1
            // metre per unit gives 1234.568.
            report[StringTable.GetString3087()] = new JsonObject
            {
                [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(traverse.Handle),
                [StringTable.GetString3088()] = Math.Round(PointSurvey.Length(traverse) * metersPerUnit, 3),
            };
        }

        if (result.Lines.Count > 0)
        {
            report[StringTable.GetString3089()] = new JsonArray(result.Lines.Select(line => LineToJson(line, metersPerUnit)).ToArray());
        }

        // The table page count appears only when at least one page was made.
        if (result.TablePages > 0)
        {
            report[StringTable.GetString3090()] = result.TablePages;
        }

        Overflow(report, reading.Issues);

        // Skipped in trial runs and when nothing was inserted. The margin is the larger of 10
        // units and 10% of the wider extent, so 400 × 250 gives 40 and 50 × 30 gives 10; only X
        // and Y are padded.
        if (result.Inserts.Count > 0 && !ctx.IsTrial)
        {
            var box = BoundingBox3d.FromPoints(result.Inserts.Select(insert => insert.InsertPoint));
            var margin = Math.Max(10d, Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y) * 0.1);
            ctx.Host.ZoomTo(new BoundingBox3d(box.Min - new Vector3d(margin, margin, 0d), box.Max + new Vector3d(margin, margin, 0d)));
        }

        // Each extra clause is appended only when its count is above zero.
        report[StringTable.GetString181()] = result.Summary
            + (reading.Errors.Count > 0 ? $"{StringTable.GetString170()}{reading.Errors.Count}{StringTable.GetString3091()}" : string.Empty)
            + (result.Lines.Count > 0 ? $"{StringTable.GetString170()}{result.Lines.Count}{StringTable.GetString3092()}" : string.Empty)
            + (result.Skipped > 0 ? $"{StringTable.GetString170()}{result.Skipped}{StringTable.GetString3093()}" : string.Empty);

        return Task.FromResult(ToolOutcome.Json(report));
    }

    /// <summary>A line the import drew between points, with its length in metres.</summary>
    static JsonNode LineToJson(PointLineInfo line, double metersPerUnit)
    {
        // The handle is written as an invariant string, matching the handles the list and update
        // tools use.
        var json = new JsonObject
        {
            [StringTable.GetString1107()] = line.Code,
            [StringTable.GetString405()] = line.Layer,
            [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(line.Polyline.Handle),
            [StringTable.GetString433()] = line.Points,
            [StringTable.GetString1934()] = line.Closed,
        };
        // Closed lines store their length under a different key than open ones. The value is
        // converted to metres and rounded to three places, so 152.34 units at 0.001 metre per unit
        // gives 0.152.
        json[line.Closed ? StringTable.GetString2515() : StringTable.GetString3088()] = Math.Round(line.Length * metersPerUnit, 3);
        return json;
    }

    // Points on the drawing

    /// <summary>A placed survey point: handle, name, code, position, and what its record carries.</summary>
    static JsonObject ListedPoint(Insert insert, SurveyPoint point)
    {
        // The position comes from the insert's own insertion point, rounded to three decimals, so
        // a block moved after import reports where it is now.
        var json = new JsonObject
        {
            [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(insert.Handle),
            [StringTable.GetString1224()] = point.Name,
            [StringTable.GetString1223()] = SigefCatalog.Code(point.VertexType),
            [StringTable.GetString2183()] = Math.Round(insert.InsertPoint.X, 3),
            [StringTable.GetString46()] = Math.Round(insert.InsertPoint.Y, 3),
            [StringTable.GetString457()] = point.Elevation,
            [StringTable.GetString2608()] = point.Description,
            [StringTable.GetString1107()] = point.Code,
            [StringTable.GetString405()] = insert.Layer.Name,
            [StringTable.GetString2773()] = point.Method,
        };

        // The limit, neighbour, precisions and solution are added only when present and non-empty.
        if (point.Limit.Length > 0)
        {
            json[StringTable.GetString3094()] = point.Limit;
        }

        if (point.Confrontante.Length > 0)
        {
            json[StringTable.GetString1258()] = point.Confrontante;
        }

        if (point.HorizontalPrecision is { } horizontal)
        {
            json[StringTable.GetString3040()] = Math.Round(horizontal, 3);
        }

        if (point.SigmaZ is { } vertical)
        {
            json[StringTable.GetString3095()] = Math.Round(vertical, 3);
        }

        if (point.Solution is { Length: > 0 } solution)
        {
            json[StringTable.GetString3041()] = solution;
        }

        return json;
    }

    static Task<ToolOutcome> ListPoints(ToolContext ctx)
    {
        // A negative offset becomes 0. The limit defaults to 50 and is clamped to the range 1 to
        // 200, so 500 becomes 200 and 0 becomes 1.
        var offset = Math.Max(0, ctx.Args.Int(StringTable.GetString2509(), 0));
        var limit = Math.Clamp(ctx.Args.Int(StringTable.GetString2488(), 50), 1, 200);
        var name = ctx.Args.OptionalString(StringTable.GetString246())?.Trim();
        // The type word goes through SigefCatalog.ParseType; without it, points of every type
        // pass.
        var type = ctx.Args.OptionalString(StringTable.GetString991()) is { } kind ? SigefCatalog.ParseType(kind) : (SigefVertexType?)null;
        var code = ctx.Args.OptionalString(StringTable.GetString58())?.Trim();
        var layer = ctx.Args.OptionalString(StringTable.GetString238())?.Trim();

        // The filters combine with AND. Name and layer match as case-insensitive substrings, and
        // code matches the whole value, ignoring case. The total is taken before paging, so 130
        // matches with offset 100 and limit 50 return 30 points and a total of 130.
        var points = PointSurvey.Points(ctx.Document)
            .Where(point => name is null || point.Item2.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
            .Where(point => type is null || point.Item2.VertexType == type)
            .Where(point => code is null || point.Item2.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
            .Where(point => layer is null || point.Item1.Layer.Name.Contains(layer, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString1996()] = points.Count,
            [StringTable.GetString1323()] = offset,
            [StringTable.GetString433()] = new JsonArray(points.Skip(offset).Take(limit).Select(point => (JsonNode)ListedPoint(point.Item1, point.Item2)).ToArray()),
        }));
    }

    static Task<ToolOutcome> UpdatePoints(ToolContext ctx)
    {
        var document = ctx.Document;
        // Only inserts returned by PointSurvey.Points can be patched; any other handle is refused
        // below.
        var byHandle = PointSurvey.Points(document).ToDictionary(p => p.Item1.Handle, p => p.Item1);
        var edits = new List<PointEdit>();

        // A missing or non-array patches value is treated as an empty list, so a call that relies
        // only on the suggestion switch still works.
        var patches = (ctx.Args.Has(StringTable.GetString1003()) ? ctx.Args.Required(StringTable.GetString1003()) as JsonArray : null) ?? new JsonArray();
        foreach (var record in patches)
        {
            // Every record must be an object with a string handle, otherwise the whole call fails
            // before anything is edited.
            if (record is not JsonObject obj || (string?)obj[StringTable.GetString1046()] is not { } handle)
            {
                throw new ToolArgumentException(StringTable.GetString3096());
            }

            if (!byHandle.TryGetValue(ToolArgs.ParseHandle(handle), out var insert))
            {
                throw new ToolArgumentException(handle + StringTable.GetString3097());
            }

            var type = (string?)obj[StringTable.GetString991()] is { } word ? SigefCatalog.ParseType(word) : (SigefVertexType?)null;
            // A type word that parses to Unknown is refused, so a patch cannot clear a point's
            // type.
            if (type == SigefVertexType.Unknown)
            {
                throw new ToolArgumentException(StringTable.GetString3098() + handle + StringTable.GetString3099());
            }

            // The name, type and method may each be null. The last three slots are always null in
            // edits built here.
            edits.Add(new PointEdit(insert,
                (string?)obj[StringTable.GetString1224()],
                type,
                (string?)obj[StringTable.GetString3061()],
                null,
                null,
                null));
        }

        // Suggested types are added only for inserts no patch named, so an explicit patch wins
        // over a suggestion.
        if (ctx.Args.Bool(StringTable.GetString3100(), false))
        {
            var decided = edits.Select(e => e.Insert).ToHashSet();
            edits.AddRange(PointSurvey.SuggestedTypes(document).Where(e => !decided.Contains(e.Insert)));
        }

        // A call with no patches and no suggestions fails here, before a transaction starts.
        if (edits.Count == 0)
        {
            throw new ToolArgumentException(StringTable.GetString3101());
        }

        // The cap counts patches and suggestions together: with a limit of 500, 501 edits are
        // refused before any change.
        if (edits.Count > ctx.Limits.MaxEntitiesPerCall)
        {
            throw new ToolArgumentException($"{StringTable.GetString1182()}{ctx.Limits.MaxEntitiesPerCall}{StringTable.GetString3102()}");
        }

        var session = ctx.Session(new ScriptEditorUi());
        using var transaction = document.StartTransaction(ctx.UndoName);
        var result = PointSurvey.Update(session, transaction, edits, true);
        // When nothing was updated and there are errors, the call throws before Commit and the
        // disposed transaction is not committed. A partial success is committed, with its errors
        // listed in the reply.
        if (result.Updated == 0 && result.Errors.Count > 0)
        {
            throw new ToolArgumentException(string.Join(StringTable.GetString170(), result.Errors));
        }

        transaction.Commit();

        var report = new JsonObject
        {
            [StringTable.GetString3103()] = result.Updated,
            [StringTable.GetString3104()] = result.Leaders,
            [StringTable.GetString181()] = $"{result.Updated}{StringTable.GetString3105()}{result.Leaders}{StringTable.GetString3106()}",
        };

        if (result.Errors.Count > 0)
        {
            report[StringTable.GetString2567()] = new JsonArray(result.Errors.Select(e => (JsonNode)e).ToArray());
        }

        return Task.FromResult(ToolOutcome.Json(report));
    }

    static Task<ToolOutcome> ArrangeLabels(ToolContext ctx)
    {
        var document = ctx.Document;
        var requested = ctx.Args.OptionalDouble(StringTable.GetString236());
        // The scale must be above 0 and at most 1,000,000.
        if (requested is { } value && (value <= 0d || value > 1e6))
        {
            throw new ToolArgumentException(StringTable.GetString3107());
        }

        // A drawing without survey points fails before a transaction starts.
        if (!PointSurvey.Points(document).Any())
        {
            throw new ToolArgumentException(StringTable.GetString3108());
        }

        var session = ctx.Session(new ScriptEditorUi());
        using var transaction = document.StartTransaction(ctx.UndoName);
        // Math.Round rounds half to even by default, so 1999.6 becomes 2000 and 2500.5 becomes
        // 2500.
        var scale = (int)Math.Round(requested ?? PointSurvey.ProjectScale(document));
        // The second flag defaults to true when absent. ApplyScale returns both the previous scale
        // and the label statistics used in the reply.
        var change = GeoSheet.ApplyScale(session, transaction, scale, ctx.Args.Bool(StringTable.GetString3109(), true));
        var previous = change.Previous;
        var labels = change.Labels;
        transaction.Commit();

        // A previous scale is shown only when it was above 0, otherwise a fallback text is used.
        // Table pages become null when none were made, and the elapsed time is rounded to a tenth
        // of a millisecond.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString3075()] = StringTable.GetString1196() + scale.ToString(Invariant),
            [StringTable.GetString3110()] = previous > 0 ? StringTable.GetString1196() + previous.ToString(Invariant) : StringTable.GetString3111(),
            [StringTable.GetString433()] = labels.Points,
            [StringTable.GetString3112()] = labels.WithLeader,
            [StringTable.GetString3113()] = labels.Fixed,
            [StringTable.GetString3114()] = labels.Unplaced,
            [StringTable.GetString3115()] = labels.Cards,
            [StringTable.GetString3116()] = labels.Resized,
            [StringTable.GetString3117()] = change.TablePages > 0 ? (JsonNode)change.TablePages : null,
            [StringTable.GetString1194()] = labels.Scale,
            [StringTable.GetString3118()] = Math.Round(labels.Milliseconds, 1),
            [StringTable.GetString181()] = labels.Summary,
        }));
    }

    // Export

    /// <summary>The file an export writes: a plain file name, given a point-file extension, inside the export folder.</summary>
    static string ExportPath(FileToolContext ctx)
    {
        // Both the caution and the run call this, so an export without an open document fails at
        // the caution stage already.
        if (ctx.Host.Document is null)
        {
            throw new ToolArgumentException(StringTable.GetString1305());
        }

        var name = ctx.Args.String(StringTable.GetString246()).Trim();
        // The name must be a plain file name: not empty, free of forbidden file-name characters,
        // and free of the string tested here. Folders come only from the folder argument.
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains(StringTable.GetString924(), StringComparison.Ordinal))
        {
            throw new ToolArgumentException(StringTable.GetString2061() + name + StringTable.GetString199());
        }

        // The test ignores case. A name without a point-file extension gets the default one
        // appended, so the written file always carries one.
        if (!PointText.Extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase))
        {
            name += StringTable.GetString2089();
        }

        return Path.Combine(ResolveExportFolder(ctx), name);
    }

    /// <summary>
    /// The folder an export writes to: the one asked for, else the drawing's own folder, else the first
    /// allowed folder; it must be an allowed folder that exists.
    /// </summary>
    internal static string ResolveExportFolder(FileToolContext ctx)
    {
        var document = ctx.Host.Document ?? throw new ToolArgumentException(StringTable.GetString1305());
        string folder;
        if (ctx.Args.OptionalString(StringTable.GetString2018()) is { } requested)
        {
            if (requested.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                throw new ToolArgumentException(StringTable.GetString2980() + requested + StringTable.GetString199());
            }

            // A relative folder is joined to the first allowed folder, and fails when there is
            // none. GetFullPath resolves any parent-folder steps before the containment test
            // below.
            folder = Path.IsPathRooted(requested)
                ? Path.GetFullPath(requested)
                : Path.GetFullPath(Path.Combine(ctx.Files.AllowedFolders.FirstOrDefault() ?? throw new ToolArgumentException(StringTable.GetString1137()), requested));
        }
        else
        {
            // Without a requested folder, the drawing's own folder is used, else the first allowed
            // folder. An unsaved drawing on a host with no allowed folders is refused.
            folder = document.FilePath is { } drawingPath
                ? Path.GetDirectoryName(drawingPath)!
                : ctx.Files.AllowedFolders.FirstOrDefault() ?? throw new ToolArgumentException(StringTable.GetString2073());
        }

        // Every route, including the drawing's own folder, must land inside an allowed folder. A
        // relative request that climbs out of it fails here.
        if (!FileToolCatalog.IsWithinFolders(folder, ctx.Files.AllowedFolders))
        {
            throw new ToolArgumentException(
                $"{StringTable.GetString103()}{folder}{StringTable.GetString1138()}{string.Join(StringTable.GetString208(), ctx.Files.AllowedFolders)}{StringTable.GetString3119()}");
        }

        // The folder is not created; it must already exist.
        if (!Directory.Exists(folder))
        {
            throw new ToolArgumentException(StringTable.GetString2020() + folder + StringTable.GetString1352());
        }

        return folder;
    }

    /// <summary>The points named by handle, or <c>null</c> when the call names none (all points).</summary>
    static List<Insert>? SelectedInserts(FileToolContext ctx)
    {
        if (!ctx.Args.Has(StringTable.GetString244()))
        {
            // Null means every placed point is exported, which is different from an empty list.
            return null;
        }

        var document = ctx.Host.Document;
        // Handles that match no placed point are dropped without an error, so the list may come
        // out shorter than requested, or empty.
        var handles = ctx.Args.Strings(StringTable.GetString244()).Select(ToolArgs.ParseHandle).ToHashSet();
        return PointSurvey.Points(document)
            .Where(point => handles.Contains(point.Item1.Handle))
            .Select(point => point.Item1)
            .ToList();
    }

    /// <summary>The warning shown before an export overwrites an existing file.</summary>
    static string? DescribeExportCaution(FileToolContext ctx)
    {
        var path = ExportPath(ctx);
        // No warning is produced when the target file would not be replaced.
        if (!ctx.Overwrites(path))
        {
            return null;
        }

        // The profile and the point count are resolved just as the export resolves them, so the
        // warning names the same profile and count the run will use.
        var profile = ResolvePointProfile(ctx.Host, ctx.Args);
        var count = SelectedInserts(ctx)?.Count ?? PointSurvey.Points(ctx.Host.Document).Count();
        return $"{StringTable.GetString1850()}{count}{StringTable.GetString3120()}{path}{StringTable.GetString3121()}{profile.Name}{StringTable.GetString3122()}";
    }

    static Task<ToolOutcome> ExportPoints(FileToolContext ctx)
    {
        var document = ctx.Host.Document ?? throw new ToolArgumentException(StringTable.GetString1305());
        var path = ExportPath(ctx);
        var profile = ResolvePointProfile(ctx.Host, ctx.Args);
        // ExportPath runs before the profile, so a bad file name or folder is reported first. The
        // selected inserts are null when the call names no handles.
        var points = PointSurvey.ForExport(document, profile, SelectedInserts(ctx));
        if (points.Count == 0)
        {
            // An empty result stops the export before any file is written, so an existing file
            // survives.
            throw new ToolArgumentException(StringTable.GetString3123());
        }

        // PointWriter.Write turns the points into text in the profile's layout, and Encode turns
        // that text into bytes using the profile's settings. File.WriteAllBytes replaces an
        // existing file whole.
        File.WriteAllBytes(path, PointWriter.Encode(PointWriter.Write(points, profile), profile));
        // The written path is registered with the session after the write succeeds.
        ctx.Session.RegisterFile(path);

        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            [StringTable.GetString1632()] = path,
            [StringTable.GetString433()] = points.Count,
            [StringTable.GetString3027()] = profile.Name,
            [StringTable.GetString181()] = $"{points.Count}{StringTable.GetString3124()}{path}{StringTable.GetString199()}",
        }));
    }
}
