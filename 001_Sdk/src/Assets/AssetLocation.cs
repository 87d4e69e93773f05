namespace Sdk.Assets;

/// <summary>Where an asset's stored bytes are: a CAS file (catalog, number, base or patch) and an offset.</summary>
public struct AssetLocation
{
    public uint Offset { get; set; }
    public uint InstallChunkPersistentIndex { get; set; }
    public byte CasFileNumber { get; set; }
    public bool InPatch { get; set; }
}
