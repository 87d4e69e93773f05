/*
 * Holds the packed chunk record from the TOC and an array-based view of a parsed TOC.
 * SuperBundleChunk keeps the load-plan flags in the top byte of DecodeAndOffset and the offset in
 * the low 24 bits.
 */
using Sdk.Assets;

namespace Sdk.SuperBundles.Toc
{
    public struct SuperBundleChunk
    {
        public Guid Guid;
        public uint DecodeAndOffset;

        /// <summary>
        /// Example: a DecodeAndOffset of 0x03000010 gives LoadPlanFlags 3 and Offset 0x10.
        /// </summary>
        public readonly byte LoadPlanFlags => (byte)(DecodeAndOffset >> 24);
        public readonly uint Offset => DecodeAndOffset & 0xFFFFFF;

        public SuperBundleChunk(Guid guid, uint decodeAndOffset)
        {
            Guid = guid;
            DecodeAndOffset = decodeAndOffset;
        }

        /// <summary>
        /// The offset must fit in 24 bits, or its upper bits mix into the flags byte.
        /// </summary>
        public SuperBundleChunk(Guid guid, byte loadPlanFlags, uint offset)
        {
            Guid = guid;
            DecodeAndOffset = offset | ((uint)loadPlanFlags << 24);
        }
    }

    public sealed class SuperBundleToc
    {
        public ChunkAssetEntry[] Chunks { get; set; }
        public SuperBundleTocBundle[] Bundles { get; set; }
        public SuperBundleTocInlineReadBundle[] InlineReadBundles { get; set; }
    }
}
