namespace JalteTia.Assistant.Engineering;

using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Sheets;

/// <summary>
/// The single source of the data every project’s identification block shows —
/// whom the project is by: the company (its name, legal name, CNPJ, address,
/// phone, e-mail, site, LGPD text) and the responsible person (name,
/// registration).
/// <para>The effective sources, in priority order, are: the <b>stamp values
/// already in the project</b>, then the <b>user’s profile</b>
/// (<see cref="Profile"/>, or the innermost <see cref="Use"/> scope), and for
/// pictures the built-in <see cref="DefaultImage"/>.</para></summary>
public static class CompanyProfile
{
    /// <summary>Tag — the company’s trade name.</summary>
    public const string Name = "EMPRESA";

    /// <summary>Tag — the company’s legal name, shown alongside the trade name.</summary>
    public const string LegalName = "EMPRESA_RAZAO";

    public const string Cnpj = "EMPRESA_CNPJ";

    public const string Address = "EMPRESA_ENDERECO";

    public const string City = "EMPRESA_MUNICIPIO";

    public const string Phone = "EMPRESA_TELEFONE";

    public const string Email = "EMPRESA_EMAIL";

    public const string Site = "EMPRESA_SITE";

    /// <summary>Tag — legal text for personal data.</summary>
    public const string Lgpd = "EMPRESA_LGPD";

    public const string Responsible = "RESPONSAVEL";

    public const string Registration = "REGISTRO";

    public const string PlanStamp = "PLANTA_CARIMBO";

    /// <summary>Tag — the company’s own corporate color.</summary>
    public const string PlanColor = "PLANTA_COR";

    /// <summary>Picture — the logo printed at the header of the documents.</summary>
    public const string DocLogo = "LOGO_DOCUMENTOS";

    /// <summary>Picture — the logo printed on the LGPD page.</summary>
    public const string LgpdLogo = "LOGO_LGPD";

    public const string StampLogo = "LOGOTIPO";

    public const string StampCompact = "LOGOTIPO_COMPACTO";

    public const string StampMinimal = "LOGOTIPO_MINIMALISTA";

    public const string StampStrip = "LOGOTIPO_FAIXA";

    public const string Strip = "FAIXA";

    public const string AgencyHeader = "CABECALHO";

    /// <summary>The size, in pixels, an SVG picture’s longer side is rendered at.</summary>
    public const int SvgPixels = 2400;

    private static readonly IReadOnlyList<string> TextTagList = new System.Collections.ObjectModel.ReadOnlyCollection<string>([
        Localization.StringTable.ayF(), Localization.StringTable.aAO(), Localization.StringTable.ayf(), Localization.StringTable.ayG(),
        Localization.StringTable.ayg(), Localization.StringTable.ayH(), Localization.StringTable.ayh(), Localization.StringTable.ayI(),
        Localization.StringTable.aAn(), Localization.StringTable.aIh(), Localization.StringTable.ayi(), Localization.StringTable.qp(),
        Localization.StringTable.qR(),
    ]);

    /// <summary>The picture tags, i.e. <see cref="CompanyProfile.TextTags"/>’s counterpart: <see cref="Tags"/> is their concatenation, in this order.</summary>
    private static readonly IReadOnlyList<string> ImageTagList = new System.Collections.ObjectModel.ReadOnlyCollection<string>([
        Localization.StringTable.axT(), Localization.StringTable.axU(), Localization.StringTable.aIK(), Localization.StringTable.axv(),
        Localization.StringTable.axw(), Localization.StringTable.axx(), Localization.StringTable.aYM(), Localization.StringTable.aYk(),
    ]);

    /// <summary>Every managed tag, in this order.</summary>
    private static readonly IReadOnlyList<string> AllTags = new System.Collections.ObjectModel.ReadOnlyCollection<string>([.. CompanyProfile.TextTagList, .. CompanyProfile.ImageTagList]);

    /// <summary>
    /// Until a resolver is bound, this returns null, which ProfileValue treats as an empty profile.
    /// </summary>
    private static Func<IReadOnlyDictionary<string, string>?> ProfileSource = () => null;

    /// <summary>The identity under edit for the current asynchronous scope, or
    /// null when none (the application profile applies).</summary>
    private static readonly System.Threading.AsyncLocal<System.Func<IReadOnlyDictionary<string, string>?>?> ScopedProfile = new();

    /// <summary>
    /// The default image folder sits under the user's application data folder. Setting ImageFolder
    /// to null makes AdoptImage leave pictures where they are.
    /// </summary>
    private static string? ImageFolderPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Localization.StringTable.GetString314(), Localization.StringTable.axE());

    /// <summary>Text tags a profile/settings source may supply: company identity + responsible.</summary>
    public static IReadOnlyList<string> TextTags => CompanyProfile.TextTagList;

    /// <summary>The tags whose value is a picture path.</summary>
    public static IReadOnlyList<string> ImageTags => CompanyProfile.ImageTagList;

    /// <summary>The general tag a derived picture tag falls back to, or null.</summary>
    public static string? Parent(string tag)
    {
        bool derived;
        if (tag == Localization.StringTable.axv() || tag == Localization.StringTable.axw() || tag == Localization.StringTable.axx())
        {
            derived = true;
        }
        else
        {
            derived = false;
        }
        if (!derived)
        {
            return null;
        }
        return Localization.StringTable.aIK();
    }

    public static IReadOnlyList<string> Tags => CompanyProfile.AllTags;

    /// <summary>The application profile resolver; returns nothing until one is bound.</summary>
    public static Func<IReadOnlyDictionary<string, string>?> Profile
    {
        get
        {
            return CompanyProfile.ProfileSource;
        }
        set
        {
            CompanyProfile.ProfileSource = value;
        }
    }

    /// <summary>One user’s identity for the scope of an asynchronous operation —
    /// disposing it restores whatever was installed before (so scopes nest).</summary>
    public static IDisposable Use(Func<IReadOnlyDictionary<string, string>?>? profile)
    {
        // The previous value is captured here so that disposing the returned scope restores it,
        // which lets scopes nest in last-in, first-out order.
        var previous = CompanyProfile.ScopedProfile.Value;
        CompanyProfile.ScopedProfile.Value = profile;
        return new CompanyProfile.ActionDisposable(() => { CompanyProfile.ScopedProfile.Value = previous; });
    }

    private sealed class ActionDisposable(Action dispose) : IDisposable
    {
        public void Dispose()
        {
            dispose();
        }
    }

    /// <summary>The identity CURRENTLY in effect: the innermost
    /// <see cref="Use"/> scope, else the application profile.</summary>
    public static IReadOnlyDictionary<string, string>? Current => (CompanyProfile.ScopedProfile.Value ?? CompanyProfile.Profile)();

    /// <summary>One profile value, trimmed. Empty when it is not set.</summary>
    public static string ProfileValue(string tag)
    {
        var current = CompanyProfile.Current;
        // A missing profile and a missing key both give an empty string, so callers treat "not
        // set" and "set to blank" the same way.
        return current != null && current.TryGetValue(tag, out string? value) ? value.Trim() : string.Empty;
    }

    /// <summary>
    /// This runs when the module loads, so the stamp code reads profile values before any caller
    /// touches CompanyProfile.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterHooks()
    {
        JalteTia.Editor.Sheets.ProjectStamp.ProfileValue = CompanyProfile.ProfileValue;
        ProjectStamp.CellWidth = global::AreaTracing.TitleBlockCatalog.GetHeight;
    }

    public static string Value(Document d, string tag)
    {
        string text = d.Settings.Project[tag];
        // An empty project value means "not set", so the profile's trimmed value is used in its
        // place.
        return text.Length > 0 ? text : CompanyProfile.ProfileValue(tag);
    }

    /// <summary>Where <see cref="Value"/> resolved this tag FROM: <see cref="CompanySource.Project"/> (the stamp already holds it), <see cref="CompanySource.Profile"/> (the profile supplies it), or <see cref="CompanySource.Factory"/> (empty).</summary>
    public static CompanySource SourceOf(Document d, string tag)
    {
        if (d.Settings.Project[tag].Length > 0)
        {
            return CompanySource.Project;
        }
        // Factory means that neither the project nor the profile supplies a value.
        return CompanyProfile.ProfileValue(tag).Length > 0 ? CompanySource.Profile : CompanySource.Factory;
    }

    /// <summary>The declared picture path: the project stamp’s, else the profile’s, else the parent tag’s.</summary>
    public static string? ImagePath(Document d, string tag)
    {
        if (d.Settings.Project[tag].Length > 0)
        {
            return ProjectStamp.ImagePath(d, tag);
        }

        string value = CompanyProfile.ProfileValue(tag);
        if (value.Length <= 0)
        {
            string? parent = CompanyProfile.Parent(tag);
            // A derived picture with neither a project value nor a profile value falls back to its
            // parent tag, and that parent goes through the same project-then-profile lookup.
            return parent != null ? CompanyProfile.ImagePath(d, parent) : null;
        }
        return value;
    }

    /// <summary>The effective picture: the declared file when it is really there, else the built-in default for that tag.</summary>
    public static string? ResolvedImage(Document d, string tag)
    {
        string? path = CompanyProfile.ImagePath(d, tag);
        // A declared path whose file is missing falls through to the built-in brand picture, just
        // as a tag with no path at all does.
        return path != null && System.IO.File.Exists(path) ? path : CompanyProfile.DefaultImage(tag);
    }

    public static string? DefaultImage(string tag)
    {
        return BrandDefaults.Path(tag);
    }

    /// <summary>The tags whose project value differs from what the profile supplies.</summary>
    public static IReadOnlyList<string> OwnTags(Document d)
    {
        List<string> tags = new();
        tags.AddRange(CompanyProfile.Tags.Where(tag =>
        {
            string own = d.Settings.Project[tag];
            // An empty project value means the profile is in use, so that tag is never reported as
            // the project's own.
            if (own.Length == 0)
            {
                return false;
            }
            string profile = CompanyProfile.ProfileValue(tag);
            if (!CompanyProfile.ImageTags.Contains(tag))
            {
                return own != profile;
            }
            // Picture tags are compared by their resolved path and ignore case, so a project path
            // that resolves to the profile's file does not count as the project's own value.
            return !string.Equals(ProjectStamp.ImagePath(d, tag), profile, StringComparison.OrdinalIgnoreCase);
        }));
        return new System.Collections.ObjectModel.ReadOnlyCollection<string>(tags);
    }

    /// <summary>The folder adopted pictures are copied into, or null to leave them where they are.</summary>
    public static string? ImageFolder
    {
        get
        {
            return CompanyProfile.ImageFolderPath;
        }
        set
        {
            CompanyProfile.ImageFolderPath = value;
        }
    }

    /// <summary>Copies a picture into <see cref="ImageFolder"/> under its stem, an underscore-style separator and a snippet of the file’s own SHA-256, then the extension — two different pictures can never share a name.</summary>
    public static string AdoptImage(string path)
    {
        // SVG input is first rendered to a PNG, so the hash, the copied file and the returned path
        // always refer to a raster picture, never to the SVG itself.
        string source = CompanyProfile.Rasterized(System.IO.Path.GetFullPath(path));
        string? folder = CompanyProfile.ImageFolder;
        // A picture already inside the folder is returned as is; copying it again would stack a
        // second hash onto a name that already carries one.
        if (folder == null || source.StartsWith(System.IO.Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
        {
            return source;
        }
        System.IO.Directory.CreateDirectory(folder);
        byte[] bytes = System.IO.File.ReadAllBytes(source);
        // Only the first 12 hex digits of the hash, which are 48 bits, go into the name. The same
        // bytes always map to the same target, so adopting one picture twice reuses a single file.
        string hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).Substring(0, 12).ToLowerInvariant();
        string target = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(source) + Localization.StringTable.Pq() + hash + System.IO.Path.GetExtension(source).ToLowerInvariant());
        // An existing target already holds these exact bytes, because the name is derived from
        // their hash, so it is left untouched rather than rewritten.
        if (!System.IO.File.Exists(target))
        {
            System.IO.File.WriteAllBytes(target, bytes);
        }
        return target;
    }

    /// <summary>A picture’s pixel size: SVG is sized from its own aspect at <see cref="SvgPixels"/>; other formats hand their own pixel size over; null when unknown.</summary>
    public static (int Width, int Height)? Pixels(string path)
    {
        if (!SvgRaster.IsSvg(path))
        {
            return ProjectStamp.PixelSize(path);
        }
        double width;
        double height;
        if (SvgRaster.Size(path) is (double svgWidth, double svgHeight))
        {
            width = svgWidth;
            height = svgHeight;
        }
        else
        {
            return null;
        }
        // The longer side is scaled to SvgPixels and the aspect ratio is kept. For example, a
        // 300×150 SVG gives a scale of 8, which yields 2400×1200.
        double scale = (double)CompanyProfile.SvgPixels / Math.Max(width, height);
        return ((int)Math.Round(width * scale), (int)Math.Round(height * scale));
    }

    /// <summary>An SVG source written out as a PNG rendered at <see cref="SvgPixels"/>.</summary>
    /// <param name="path">A declared picture path.</param>
    /// <returns>The path unchanged for non-SVG files; otherwise the PNG under <see cref="ImageFolder"/>.</returns>
    public static string Rasterized(string path)
    {
        if (!SvgRaster.IsSvg(path))
        {
            return path;
        }
        byte[] png = SvgRaster.Png(path, CompanyProfile.SvgPixels, out List<string> _);
        // With no image folder set, the rendered PNG still needs somewhere to live, so it goes
        // under the temp path instead.
        string folder = CompanyProfile.ImageFolder ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), Localization.StringTable.GetString903(), Localization.StringTable.axE());
        System.IO.Directory.CreateDirectory(folder);
        // The hash is taken over the rendered PNG and not over the SVG source. Re-rendering an
        // unchanged SVG therefore lands on the same file name.
        string hash = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(png)).Substring(0, 12).ToLowerInvariant();
        string target = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(path) + Localization.StringTable.Pq() + hash + Localization.StringTable.UG());
        if (!System.IO.File.Exists(target))
        {
            System.IO.File.WriteAllBytes(target, png);
        }
        return target;
    }

    /// <summary>Which profile tags a setting key feeds (case-insensitive), or none for an unknown key.</summary>
    public static IReadOnlyList<string> TagsOf(string key)
    {
        // Keys are trimmed and lower-cased before matching, so spacing and case in a setting key
        // make no difference.
        string name = key.Trim().ToLowerInvariant();
        if (name == Localization.StringTable.lT() || name == Localization.StringTable.aYX())
        {
            return new[] { Localization.StringTable.aAO() };
        }
        if (name == Localization.StringTable.aYx() || name == Localization.StringTable.aVf())
        {
            return new[] { Localization.StringTable.ayF() };
        }
        if (name == Localization.StringTable.qV())
        {
            return new[] { Localization.StringTable.ayf() };
        }
        if (name == Localization.StringTable.aev())
        {
            return new[] { Localization.StringTable.ayG() };
        }
        if (name == Localization.StringTable.kI())
        {
            return new[] { Localization.StringTable.ayg() };
        }
        if (name == Localization.StringTable.aYZ())
        {
            return new[] { Localization.StringTable.ayH() };
        }
        if (name == Localization.StringTable.aYY() || name == Localization.StringTable.ayA())
        {
            return new[] { Localization.StringTable.ayh() };
        }
        if (name == Localization.StringTable.qv())
        {
            return new[] { Localization.StringTable.ayI() };
        }
        if (name == Localization.StringTable.aYW())
        {
            return new[] { Localization.StringTable.ayi() };
        }
        if (name == Localization.StringTable.aya() || name == Localization.StringTable.ayb())
        {
            return new[] { Localization.StringTable.qp() };
        }
        if (name == Localization.StringTable.ayC() || name == Localization.StringTable.ayc())
        {
            return new[] { Localization.StringTable.qR() };
        }
        if (name == Localization.StringTable.ayB())
        {
            return new[] { Localization.StringTable.axT() };
        }
        if (name == Localization.StringTable.aYz())
        {
            return new[] { Localization.StringTable.axU() };
        }
        if (name == Localization.StringTable.aYy() || name == Localization.StringTable.aIj() || name == Localization.StringTable.ayD())
        {
            return new[] { Localization.StringTable.aIK() };
        }
        if (name == Localization.StringTable.ayE())
        {
            return new[] { Localization.StringTable.axv() };
        }
        if (name == Localization.StringTable.aye())
        {
            return new[] { Localization.StringTable.axw() };
        }
        if (name == Localization.StringTable.ayd())
        {
            return new[] { Localization.StringTable.axx() };
        }
        if (name == Localization.StringTable.aYl())
        {
            return new[] { Localization.StringTable.aYM() };
        }
        if (name == Localization.StringTable.aIT())
        {
            return new[] { Localization.StringTable.aYk() };
        }
        // This one key feeds every picture tag at once.
        if (name == Localization.StringTable.aYw())
        {
            return CompanyProfile.ImageTags;
        }
        // An unknown key maps to an empty list and never to null.
        return Array.Empty<string>();
    }

    /// <summary>Writes (tag, value) pairs into the project’s data and, when anything changed, reapplies the stamps.</summary>
    /// <param name="s">The open space.</param>
    /// <param name="tr">The open transaction.</param>
    /// <param name="values">(tag, value) pairs; picture tags carry the file’s path.</param>
    /// <returns>The number of values that changed.</returns>
    public static int WriteProject(JalteTia.Editor.EditorSession s, Transaction tr, IEnumerable<(string Tag, string Value)> values)
    {
        Document d = s.Document;
        // The edits are made on a clone, so the document's settings stay unchanged until the
        // stamps are reapplied with the new data.
        ProjectData project = d.Settings.Project.Clone();
        int n = 0;
        foreach ((string Tag, string Value) in values)
        {
            // Only values that actually differ count as changes. Writing back identical values
            // returns 0 and skips the stamp refresh entirely.
            if (project[Tag] != Value)
            {
                project[Tag] = Value;
                n++;
            }
        }
        if (n > 0)
        {
            // Stamps are reapplied only when at least one value changed, and the project stamps
            // are applied before the sheet stamps are refreshed.
            ProjectStamp.Apply(d, tr, s.TextMeasurer, project);
            GeoSheet.RefreshStamps(s, tr);
        }
        return n;
    }

    /// <summary>THE ONE DEFINITION of “the project’s data”: the project’s own values, empty tags filled from the profile, and empty derived pictures taken from their parent tag.</summary>
    public static ProjectData Effective(Document d)
    {
        ProjectData effective = d.Settings.Project.Clone();
        // First pass: only tags that are empty in the project take a profile value. A non-empty
        // project value is never overridden by the profile.
        foreach (string tag in CompanyProfile.Tags.Where(t => effective[t].Length == 0))
        {
            string value = CompanyProfile.ProfileValue(tag);
            if (value.Length > 0)
            {
                effective[tag] = value;
            }
        }
        // Second pass: this runs after the profile fill, so a parent tag that the profile supplied
        // is already present and can feed its derived tags.
        foreach (string tag in CompanyProfile.ImageTags.Where(delegate (string a)
        {
            if (effective[a].Length == 0)
            {
                string? parent = CompanyProfile.Parent(a);
                return parent != null && effective[parent].Length > 0;
            }
            return false;
        }))
        {
            // Parent is non-null here because the filter above admits only tags whose parent is
            // non-null.
            effective[tag] = effective[CompanyProfile.Parent(tag)!];
        }
        return effective;
    }
}
