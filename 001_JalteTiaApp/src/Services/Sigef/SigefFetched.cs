using System;
using System.Text;

namespace JalteTia.App.Services.Sigef;

/// <summary>
/// A file the site answered back with — the reply a fetch got, before it is decided whether it is a PDF.
/// </summary>
/// <param name="Ok">The request reached the site at all.</param>
/// <param name="Status">The HTTP status the site answered with; 0 when it never arrived.</param>
/// <param name="Redirected">The site sent the request somewhere else — the usual shape of a lost session.</param>
public sealed record SigefFetched(
    bool Ok,
    int Status,
    bool Redirected,
    string ContentType,
    byte[] Bytes,
    string Error = "")
{
    /// <summary>
    /// A request that did not reach the site at all — no reply to judge.
    /// </summary>
    public static SigefFetched Failed(string error) =>
        new(false, 0, false, string.Empty, [], error);

    /// <summary>
    /// The reply was a web page rather than a document — either the site says so, or the bytes are.
    /// </summary>
    public bool IsHtml =>
        ContentType.Contains("html", StringComparison.OrdinalIgnoreCase)
        || Encoding.UTF8.GetString(Bytes, 0, Math.Min(Bytes.Length, 256))
                      .TrimStart('\uFEFF', ' ', '\r', '\n', '\t')
                      .StartsWith('<');

    /// <summary>
    /// The signed-in state is gone — an unauthorized answer, a redirect away, or a page where a
    /// PDF should have been. Never an error to show: the caller simply holds the file.
    /// </summary>
    public bool SessionLost =>
        Ok && (Redirected || Status is >= 300 and < 400 or 401 or 403 || Status == 200 && IsHtml);

    /// <summary>
    /// A real document — signed in, in range, and actually a PDF.
    /// </summary>
    public bool Delivered => Ok && Status == 200 && !Redirected && !IsHtml && Bytes.Length > 0;
}
