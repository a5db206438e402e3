namespace ACadSharp.IO;
public static partial class DxfWriter
{
    public static void Write(string path, CadDocument document, bool binary, DxfWriterConfiguration configuration = null, NotificationEventHandler notification = null) => throw new NotImplementedException();
}
