namespace JalteTia.IO;

/// <summary>Raised when a CAD file cannot be imported or converted.</summary>
public class CadImportException : Exception
{
    /// <summary>Initializes a new instance.</summary>
    public CadImportException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Raised when a CAD file was created by an unsupported AutoCAD version.</summary>
public sealed class UnsupportedFileVersionException : CadImportException
{
    /// <summary>
    /// The version code is kept even when the message is localized, so callers can test which
    /// version was refused.
    /// </summary>
    private readonly string versionCode;
    /// <summary>Initializes a new instance.</summary>
    public UnsupportedFileVersionException(string versionCode, string message, Exception? inner = null)
        : base(message, inner) => this.versionCode = versionCode;

    /// <summary>AutoCAD version code as read from the file (e.g. <c>AC1021</c>).</summary>
    public string VersionCode => versionCode;
}
