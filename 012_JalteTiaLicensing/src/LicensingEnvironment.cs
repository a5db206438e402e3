namespace JalteTia.Licensing;

/// <summary>
/// Where the licence site is: the base address of the account pages and of the edge functions
/// (and, by default, of the update service). It is a setting: the environment variable
/// <see cref="SiteVariable"/>; without it, the local licence-server stand-in on this machine.
/// </summary>
public sealed class LicensingEnvironment
{
    /// <summary>Environment variable holding the site's base address.</summary>
    public const string SiteVariable = "JALTETIA_SITE_BASE";

    /// <summary>Base used when the variable is not set: the stand-in's default port on loopback.</summary>
    public const string DefaultSite = "http://127.0.0.1:5080/";

    public LicensingEnvironment(Uri siteBase)
    {
        ArgumentNullException.ThrowIfNull(siteBase);
        // One trailing slash, so relative paths append to the base instead of replacing its last segment.
        SiteBase = new Uri(siteBase.AbsoluteUri.TrimEnd('/') + "/");
    }

    /// <summary>The environment from <see cref="SiteVariable"/>, read on each call.</summary>
    public static LicensingEnvironment Current
        => new(Environment.GetEnvironmentVariable(SiteVariable) is { Length: > 0 } v
               && Uri.TryCreate(v, UriKind.Absolute, out var uri) ? uri : new Uri(DefaultSite));

    /// <summary>Base address of the site.</summary>
    public Uri SiteBase { get; }

    /// <summary>No mode skips the licence: always false.</summary>
    public bool SkipLicense => false;

    /// <summary>A page of the site (see <see cref="SiteLinks"/>), as an absolute address.</summary>
    public Uri Link(string path) => new(SiteBase, path.TrimStart('/'));
}
