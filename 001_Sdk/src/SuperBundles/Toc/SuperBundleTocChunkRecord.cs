/*
 * Pairs a chunk GUID and its load-plan flags from the chunk table with the location entry read for
 * it from the data area.
 */
namespace Sdk.SuperBundles.Toc
{
    internal readonly struct SuperBundleTocChunkRecord
    {
        public Guid Guid { get; }
        public byte LoadPlanFlags { get; }
        public LoadPlanEntry LoadPlanEntry { get; }

        public SuperBundleTocChunkRecord(Guid guid, byte loadPlanFlags, LoadPlanEntry loadPlanEntry)
        {
            Guid = guid;
            LoadPlanFlags = loadPlanFlags;
            LoadPlanEntry = loadPlanEntry;
        }
    }
}
