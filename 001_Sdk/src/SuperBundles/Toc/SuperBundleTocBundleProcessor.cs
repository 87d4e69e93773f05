/*
 * Attaches inline-read locations from the TOC to the assets of one bundle manifest. The manifest
 * is parsed as unencrypted, and the TOC entries are consumed in a single pass: EBX entries first,
 * then res entries, then chunks, each taking the next entry's size and CAS location. The entry
 * count must equal the manifest's total entry count, or the method throws before assigning
 * anything.
 */
using System.Runtime.CompilerServices;
using Sdk.Assets;
using Sdk.BundleManifests;

namespace Sdk.SuperBundles.Toc
{
    public static class SuperBundleTocBundleProcessor
    {
        public static BundleManifest ParseBundle(ReadOnlySpan<byte> bundleData, SuperBundleTocInlineReadBundleEntry[] inlineReadEntries)
        {
            ArgumentNullException.ThrowIfNull(inlineReadEntries);

            BundleManifest bundleManifest = BundleManifestReader.Read(bundleData, isEncrypted: false);
            // checked turns an overflowing sum into an OverflowException instead of a wrong count.
            int entryCount = checked(bundleManifest.EbxEntries.Length + bundleManifest.ResEntries.Length + bundleManifest.ChunkEntries.Length);
            if (inlineReadEntries.Length != entryCount)
            {
                throw new InvalidDataException($"The TOC supplies {inlineReadEntries.Length} inline-read locations, but the bundle manifest contains {entryCount} entries.");
            }

            // One cursor is shared by the three loops; with 2 EBX, 1 res and 3 chunk entries, EBX
            // entries use indices 0-1, the res entry uses 2 and the chunks use 3-5.
            int inlineEntryIndex = 0;
            for (int i = 0; i < bundleManifest.EbxEntries.Length; i++)
            {
                EbxAssetEntry ebx = bundleManifest.EbxEntries[i];
                SuperBundleTocInlineReadBundleEntry inlineEntry = inlineReadEntries[inlineEntryIndex++];
                ebx.Size = inlineEntry.Size;
                // A new AssetLocation is built from the TOC entry instead of keeping the one the
                // manifest reader produced.
                ebx.AssetLocation = new AssetLocation
                {
                    Offset = inlineEntry.Offset,
                    InstallChunkPersistentIndex = inlineEntry.InstallChunkPersistentIndex,
                    CasFileNumber = inlineEntry.CasFileNumber,
                    InPatch = inlineEntry.InPatch
                };
            }

            for (int i = 0; i < bundleManifest.ResEntries.Length; i++)
            {
                ResAssetEntry res = bundleManifest.ResEntries[i];
                SuperBundleTocInlineReadBundleEntry inlineEntry = inlineReadEntries[inlineEntryIndex++];
                res.Size = inlineEntry.Size;
                res.AssetLocation = new AssetLocation
                {
                    Offset = inlineEntry.Offset,
                    InstallChunkPersistentIndex = inlineEntry.InstallChunkPersistentIndex,
                    CasFileNumber = inlineEntry.CasFileNumber,
                    InPatch = inlineEntry.InPatch
                };
            }

            for (int i = 0; i < bundleManifest.ChunkEntries.Length; i++)
            {
                ChunkAssetEntry chunk = bundleManifest.ChunkEntries[i];
                SuperBundleTocInlineReadBundleEntry inlineEntry = inlineReadEntries[inlineEntryIndex++];
                chunk.Size = inlineEntry.Size;
                chunk.AssetLocation = new AssetLocation
                {
                    Offset = inlineEntry.Offset,
                    InstallChunkPersistentIndex = inlineEntry.InstallChunkPersistentIndex,
                    CasFileNumber = inlineEntry.CasFileNumber,
                    InPatch = inlineEntry.InPatch
                };
            }

            return bundleManifest;
        }
    }
}
