// Stands in for ACadSharp.Classes and ACadSharp.Exceptions: the CLASSES section entries and the
// "not supported" error the readers and writers raise.
namespace ACadSharp.Classes
{
    /// <summary>One CLASSES entry: an application-defined object kind.</summary>
    public class DxfClass
    {
        public string DxfName { get; set; } = string.Empty;
        public string CppClassName { get; set; } = string.Empty;
        public string ApplicationName { get; set; } = string.Empty;
        public short ProxyFlags { get; set; }
        public int InstanceCount { get; set; }
        public bool WasZombie { get; set; }
        public bool IsAnEntity { get; set; }
    }

    public class DxfClassCollection : List<DxfClass> { }
}

namespace ACadSharp.Exceptions
{
    /// <summary>The file, its version or the asked operation is not supported.</summary>
    public class CadNotSupportedException : Exception
    {
        public CadNotSupportedException() : base("The file or operation is not supported.") { }
        public CadNotSupportedException(string message) : base(message) { }
    }
}
