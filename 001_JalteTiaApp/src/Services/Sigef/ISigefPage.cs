using System;
using System.Threading.Tasks;
using JalteTia.Geo.Sigef;

namespace JalteTia.App.Services.Sigef;

/// <summary>The Sigef page the importer reads from: the signed-in browser, or a stand-in in the tests.</summary>
public interface ISigefPage
{
    /// <summary>The address of the page shown; null before the first navigation.</summary>
    Uri? Source { get; }

    /// <summary>The page finished loading.</summary>
    bool Loaded { get; }

    /// <summary>A user is signed in to the site.</summary>
    bool SignedIn { get; }

    /// <summary>Reads the descriptive data of the parcel page shown.</summary>
    Task<SigefPageData> ReadPageAsync();

    /// <summary>Fetches a file in the page's session.</summary>
    Task<SigefFetched> FetchAsync(Uri url);

    /// <summary>Raised when the address, loading or sign-in state changes (maybe off the UI thread).</summary>
    event Action? StateChanged;
}
