namespace ACadSharp.IO;
public static partial class DxfReader
{
    public static CadDocument Read(Stream stream, DxfReaderConfiguration configuration, NotificationEventHandler notification = null) => throw new NotImplementedException();
}
