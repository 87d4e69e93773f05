/*
 * Immutable CAS location and byte range for one item of an inline-read bundle.
 */
namespace Sdk.SuperBundles.Toc
{
    public readonly struct SuperBundleTocInlineReadBundleEntry
    {
        public uint InstallChunkPersistentIndex { get; init; }
        public byte CasFileNumber { get; init; }
        public bool InPatch { get; init; }
        public uint Offset { get; init; }
        public uint Size { get; init; }
    }
}
