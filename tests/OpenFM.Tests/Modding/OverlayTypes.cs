using Sdk.Ebx;
using Sdk.Reflection;

namespace OpenFM.Tests.Modding;

// Stand-in for the game's generated scoreboard overlay type, as a host registers it with TypeRegistry.
[TypeGuid("8d3c6f41-27a4-4b7e-9f0d-5a61c2e8b703")]
public class ScoreboardOverlay : IEbxInstance
{
    public EbxInstanceId InstanceId { get; set; }
    [NameHash(0x831cd475)] public int overlay_basic_set { get; set; }
}
