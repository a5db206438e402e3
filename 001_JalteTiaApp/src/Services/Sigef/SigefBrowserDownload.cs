/*
 * Immutable record pairing a Path string with a Parcel flag; equality compares both.
 */
namespace JalteTia.App.Services.Sigef;

public sealed record SigefBrowserDownload(string Path, bool Parcel);
