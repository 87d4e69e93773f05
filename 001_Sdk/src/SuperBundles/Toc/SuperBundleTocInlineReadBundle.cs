/*
 * The array-based form of an inline-read bundle: the manifest's CAS location and byte range, the
 * bundle name, and one location per manifest entry.
 */
namespace Sdk.SuperBundles.Toc
{
    public struct SuperBundleTocInlineReadBundle
    {
        public uint InstallChunkPersistentIndex { get; set; }
        public byte CasFileNumber { get; set; }
        public bool InPatch { get; set; }
        public uint ManifestSize { get; set; }
        public uint ManifestOffset { get; set; }
        public string Name { get; set; }
        public SuperBundleTocInlineReadBundleEntry[] Entries { get; set; }
    }
}
