/*
 * An immutable bundle record for the array-based TOC; SizeWithFlags ORs Flags back into Size to
 * rebuild the packed word.
 */
namespace Sdk.SuperBundles.Toc
{
    public readonly struct SuperBundleTocBundle
    {
        public uint NameOffset { get; init; }
        public uint Size { get; init; }
        public ulong Offset { get; init; }
        public SuperBundleTocBundleFlags Flags { get; init; }

        public uint SizeWithFlags => Size | (uint)Flags;
        public string Name { get; init; }
    }
}
