namespace Sdk.SuperBundles;

/// <summary>One load-plan location: the CAS file (base or patch, catalog, number), offset and size.</summary>
public readonly struct LoadPlanEntry
{
    public LoadPlanEntry(bool inPatch, uint installChunkPersistentIndex, byte casFileNumber, uint offset, uint size)
    {
        InPatch = inPatch;
        InstallChunkPersistentIndex = installChunkPersistentIndex;
        CasFileNumber = casFileNumber;
        Offset = offset;
        Size = size;
    }

    public bool InPatch { get; }
    public uint InstallChunkPersistentIndex { get; }
    public byte CasFileNumber { get; }
    public uint Offset { get; }
    public uint Size { get; }
}
