namespace JalteTia.Assistant.Mcp;

public interface IProjectPackager
{
    /// <summary>Whether this path is a package.</summary>
    bool IsPackage(string path);

    /// <summary>Unpack the drawing into the destination folder.</summary>
    void ExtractDrawing(string packagePath, string destination);

    /// <summary>Write the drawing into a package at the destination.</summary>
    void WritePackage(string drawingPath, string destination);
}

/// <summary>
/// Disposing a capture without calling Commit is the only way it ends uncommitted; Commit keeps
/// what was recorded.
/// </summary>
public interface ILiveCapture : System.IDisposable
{
    void Commit();
}
