/*
 * Reads a super bundle TOC into the form the asset loader uses: the bundles stored in the .sb
 * file, the inline-read bundles whose manifests and entries sit in CAS files, and the chunks
 * with their locations. MutableSuperBundleTocReader reads the same file into an editable model.
 */
using Sdk.Assets;
using Sdk.Games;

namespace Sdk.SuperBundles.Toc
{
    public static class SuperBundleTocReader
    {
        public static SuperBundleToc Read(Stream stream, GameInfo gameInfo)
        {
            MutableSuperBundleToc toc = MutableSuperBundleTocReader.Read(stream, gameInfo);

            SuperBundleTocBundle[] bundles = toc.Bundles.Values
                .Where(b => !b.IsRemovedBundle)
                .Select(b => new SuperBundleTocBundle { Name = b.Name, NameOffset = b.NameOffset, Size = b.Size, Offset = b.Offset, Flags = b.Flags })
                .ToArray();

            SuperBundleTocInlineReadBundle[] inline = toc.InlineReadBundles.Values
                .Where(b => !b.Bundle.IsRemovedBundle)
                .Select(b => new SuperBundleTocInlineReadBundle
                {
                    Name = b.Bundle.Name,
                    InstallChunkPersistentIndex = b.InstallChunkPersistentIndex,
                    CasFileNumber = b.CasFileNumber,
                    InPatch = b.InPatch,
                    ManifestOffset = b.ManifestOffset,
                    ManifestSize = b.ManifestSize,
                    Entries = b.Entries.Select(e => new SuperBundleTocInlineReadBundleEntry
                    {
                        InstallChunkPersistentIndex = e.InstallChunkPersistentIndex,
                        CasFileNumber = e.CasFileNumber,
                        InPatch = e.InPatch,
                        Offset = e.Offset,
                        Size = e.Size
                    }).ToArray()
                })
                .ToArray();

            ChunkAssetEntry[] chunks = toc.Chunks.Values
                .Select(c => new ChunkAssetEntry
                {
                    Id = c.Guid,
                    Size = c.Size,
                    AssetLocation = new AssetLocation
                    {
                        InPatch = c.InPatch,
                        InstallChunkPersistentIndex = c.InstallChunkPersistentIndex,
                        CasFileNumber = c.CasFileNumber,
                        Offset = c.Offset
                    }
                })
                .ToArray();

            return new SuperBundleToc { Bundles = bundles, InlineReadBundles = inline, Chunks = chunks };
        }
    }
}
