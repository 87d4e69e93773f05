/*
 * A bundle record as stored in the TOC. The constructor splits the packed size word, keeping the
 * low 30 bits as Size and the top two bits as Flags; for example, 0xC0000100 gives Size 0x100 with
 * both flag bits set.
 */
using System.Runtime.CompilerServices;

namespace Sdk.SuperBundles.Toc
{
    internal readonly struct SuperBundleTocBundleRecord
    {
        public uint NameOffset { get; }
        public uint Size { get; }
        public ulong Offset { get; }
        public SuperBundleTocBundleFlags Flags { get; }

        public SuperBundleTocBundleRecord(uint nameOffset, uint sizeWithFlags, ulong offset)
        {
            NameOffset = nameOffset;
            Size = sizeWithFlags & 0x3FFFFFFF;
            Offset = offset;
            Flags = (SuperBundleTocBundleFlags)(sizeWithFlags & 0xC0000000u);
        }
    }
}
