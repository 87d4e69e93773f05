/*
 * The reader for the EBX layout used before Frostbite 2020 (the FIFA 21 profile). Only the RIFF
 * layout (2020 and later) is read here; partitions in the older layout are refused.
 */
namespace Sdk.Ebx.Serialization.Legacy;

public sealed class EbxPartitionReader : BaseEbxPartitionReader
{
    public EbxPartitionReader(Stream inStream, FileSystem? fs) : base(inStream)
    {
        throw new NotSupportedException("EBX partitions in the pre-2020 layout are not supported.");
    }

    internal static EbxPartitionIndexData ReadIndexData(Stream inStream, FileSystem? fs) =>
        throw new NotSupportedException("EBX partitions in the pre-2020 layout are not supported.");

    public override Guid GetPartitionGuid() => Guid.Empty;
    public override string GetRootType() => null;
    public override HashSet<Guid> GetDependencies() => [];
    public override string GetRootInstanceName() => null;
    protected override void ReadInstancesCore() { }
}
