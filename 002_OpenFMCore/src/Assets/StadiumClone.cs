/*
 * Duplicates every parseable EBX asset whose name starts with a folder prefix and points the
 * copies' references at each other. A first pass reads and parses each matching asset, asks the
 * caller for its new partition GUID and builds an old-to-new GUID map. A second pass clones each
 * node's bytes and rewrites its imports through that map, so the map must be complete before any
 * rewriting begins. Each clone records how many imports pointed inside or outside the set, and the
 * result totals these counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenFM.Core.Assets
{
    /// <summary>
    /// Cloning of a whole EBX prefab graph.
    ///
    /// Why this exists
    /// ---------------
    ///  <see cref="EbxCloner.Clone"/> gives a clone a new partition guid but
    /// leaves its import references untouched. For a leaf mesh/material
    /// that is exactly right: the clone reuses the original's data.
    ///
    /// A *prefab* is different. It is essentially a root that references many
    /// shared leaves. Cloning the root and leaving those references alone would
    /// still point the clone at the donor's graph. <see cref="CloneGraph"/>
    /// therefore clones the whole set under a folder:
    ///
    ///   1. Every EBX asset under the folder that parses as a fixup is a node.
    ///      Assets that do not parse are ignored here.
    ///   2. For each node a fresh partition GUID is requested and the node's
    ///      bytes are cloned onto it.
    ///   3. Every import that points at another *cloned* node is then rewritten
    ///      to the new GUID, so the clones reference each other rather than the
    ///      donor. Any other import is left exactly as it was.
    /// </summary>
    public sealed class StadiumClone
    {
        /// <summary>
        /// One cloned node. <see cref="Bytes"/> is the cloned EBX data with its
        /// import references retargeted into the clone set.
        /// </summary>
        public sealed record ClonedAsset(
            string Name,
            Guid OldPartitionGuid,
            Guid NewPartitionGuid,
            byte[] Bytes,
            int ImportsTotal,
            int ImportsInternal,
            int ImportsExternal,
            int ImportsRewired);

        /// <summary>
        /// Carries the prefix used, the clones in catalog order and the full old-to-new partition
        /// map that was applied to every clone.
        /// </summary>
        public sealed record CloneGraphResult(
            string FolderPrefix,
            IReadOnlyList<ClonedAsset> Assets,
            IReadOnlyDictionary<Guid, Guid> PartitionRemap)
        {
            public int Count => Assets.Count;
            /// <summary>
            /// The totals are summed again on each access, and all are zero when no asset matched.
            /// </summary>
            public int TotalInternalImports => Assets.Sum(a => a.ImportsInternal);
            public int TotalExternalImports => Assets.Sum(a => a.ImportsExternal);
            public int TotalRewired => Assets.Sum(a => a.ImportsRewired);
        }

        /// <summary>
        /// Clone the graph of every EBX asset under
        /// <paramref name="folderPrefix"/> that parses as a fixup.
        /// </summary>
        /// <param name="newGuidFor">
        /// Supplies the new partition GUID for an asset, given its name.
        /// </param>
        public static CloneGraphResult CloneGraph(AssetCatalog cat, string folderPrefix, Func<string, Guid> newGuidFor)
        {
            // All three arguments are checked before the catalog is touched, so a null input fails
            // without reading any asset.
            ArgumentNullException.ThrowIfNull(cat);
            ArgumentNullException.ThrowIfNull(folderPrefix);
            ArgumentNullException.ThrowIfNull(newGuidFor);

            // ---- 1. Pass one: find every node and mint the remap. ---------------
            // The remap has to be complete before we rewrite anything, because an
            // asset's imports reference assets that may be further along the list
            // than it is.
            var nodes = new List<(string Name, byte[] OldBytes, Guid Old, Guid New)>();
            // Keyed by old partition GUID; if two nodes share one, the later node's new GUID wins
            // for every import.
            var remap = new Dictionary<Guid, Guid>();

            // The prefix match ignores case, so a folder written in any casing selects the same
            // assets.
            foreach (var asset in cat.Ebx.Where(a => a.Name.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                byte[] old = cat.ReadBytes(asset);
                // Assets that fail to parse, or parse to null, get no new GUID, so imports
                // pointing at them stay external.
                if (!EbxFixup.TryParse(old, out var fx, out _) || fx == null)
                    continue;
                var oldGuid = fx.PartitionGuid;
                var newGuid = newGuidFor(asset.Name);
                nodes.Add((asset.Name, old, oldGuid, newGuid));
                // A node with an empty partition GUID is still cloned, but nothing can be
                // retargeted to it.
                if (oldGuid != Guid.Empty)
                    remap[oldGuid] = newGuid;
            }

            // ---- 2. Pass two: clone each node and rewrite its imports. ----------
            var clones = new List<ClonedAsset>(nodes.Count);
            foreach (var (name, old, oldGuid, newGuid) in nodes)
            {
                // Re-parses the same bytes that already parsed in pass one, to count this node's
                // imports against the finished map.
                var fx = EbxFixup.Parse(old);
                int internalRef = 0, external = 0;
                foreach (var (fileGuid, partGuid) in fx.Imports)
                {
                    // An import counts as internal when its file GUID is a key in the map; for
                    // example 5 imports with 3 aimed at cloned nodes give internal 3 and external
                    // 2.
                    if (fileGuid != Guid.Empty && remap.ContainsKey(fileGuid)) internalRef++;
                    else external++;
                }

                // Clone first, then retarget the import references.
                var cloned = EbxCloner.Clone(old, newGuid);
                // The rewired count is taken from the rewrite itself, so it is reported separately
                // from the internal count worked out above.
                cloned = EbxFixup.RewriteImportFileGuids(cloned, remap, out int rewired);

                // The old GUID stored here is the parsed partition GUID, even when it was empty
                // and left out of the map.
                clones.Add(new ClonedAsset(name, oldGuid, newGuid, cloned,
                                           fx.Imports.Length, internalRef, external, rewired));
            }

            return new CloneGraphResult(folderPrefix, clones, remap);
        }
    }
}
