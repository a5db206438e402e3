// Stands in for ACadSharp's vertical-application entity kinds that 010 only recognises as not preserved.
namespace ACadSharp.Entities.AecEntities
{
    /// <summary>An architectural wall.</summary>
    public class Wall : Entity
    {
        public override string ObjectName => "AEC_WALL";
    }
}

namespace ACadSharp.Entities.Mechanical
{
    /// <summary>A mechanical-application entity.</summary>
    public class MechanicalEntity : Entity
    {
        public override string ObjectName => "ACM_ENTITY";
    }
}
