// Stands in for ACadSharp.Objects.AEC: architectural-application objects 010 only recognises as not preserved.
namespace ACadSharp.Objects.AEC;

public class AecBinRecord : NonGraphicalObject
{
    public override string ObjectName => "AEC_BINRECORD";
}
