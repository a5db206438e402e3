// Stands in for ACadSharp.IO: the readers and writers, their settings and their notifications.
// DXF is read and written as ASCII (see DxfReader.cs / DxfWriter.cs). DWG's binary format is not
// implemented: DwgReader and DwgWriter refuse with CadNotSupportedException.
using ACadSharp.Exceptions;

namespace ACadSharp.IO;

public enum NotificationType
{
    None = -1,
    NotImplemented = 0,
    NotSupported = 1,
    Warning = 2,
    Error = 3,
}

/// <summary>A message a reader or writer raises while it works.</summary>
public class NotificationEventArgs : EventArgs
{
    public NotificationEventArgs(string message, NotificationType notificationType = NotificationType.None, Exception exception = null)
    {
        Message = message;
        NotificationType = notificationType;
        Exception = exception;
    }
    public string Message { get; }
    public NotificationType NotificationType { get; }
    public Exception Exception { get; }
}

public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

public abstract class CadReaderConfiguration
{
    /// <summary>Carry on past errors where possible, reporting them as notifications.</summary>
    public bool Failsafe { get; set; } = true;
    public bool KeepUnknownEntities { get; set; }
    public bool KeepUnknownNonGraphicalObjects { get; set; }
}

public class DxfReaderConfiguration : CadReaderConfiguration
{
    public bool ClearCache { get; set; } = true;
}

public class DwgReaderConfiguration : CadReaderConfiguration
{
    public bool CrcCheck { get; set; }
    public bool ReadSummaryInfo { get; set; } = true;
}

public abstract class CadWriterConfiguration
{
    public bool CloseStream { get; set; } = true;
    public bool WriteXRecords { get; set; } = true;
    public bool WriteXData { get; set; } = true;
}

public class DxfWriterConfiguration : CadWriterConfiguration
{
    public bool WriteAllHeaderVariables { get; set; }
    public bool WriteDynamicBlockData { get; set; }
}

public class DwgWriterConfiguration : CadWriterConfiguration
{
    public bool WriteDynamicBlockData { get; set; }
}

/// <summary>DWG reading is not implemented here: every call refuses.</summary>
public static class DwgReader
{
    public static CadDocument Read(Stream stream, DwgReaderConfiguration configuration, NotificationEventHandler notification = null) =>
        throw new CadNotSupportedException("Reading DWG files is not supported by this build; open or save the drawing as DXF.");

}

/// <summary>DWG writing is not implemented here: every call refuses.</summary>
public static class DwgWriter
{
    public static void Write(string path, CadDocument document, DwgWriterConfiguration configuration = null, NotificationEventHandler notification = null) =>
        throw new CadNotSupportedException("Writing DWG files is not supported by this build; save the drawing as DXF.");
}
