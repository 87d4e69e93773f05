/*
 * Collects the registry and overlay EBX entries from every mod, keeps the overlays whose
 * overlay_basic_set slot is 30 to 99, and checks that the registries agree on identity, unique
 * route keys and consistent pointers. Route keys are those starting with tournament_ or country_.
 * Every row that points at a claimed overlay must carry a route key, and every claimed overlay
 * must be reached by some route. The last registry found is the base: routed rows are replaced or
 * appended on it in key order. It is re-serialized and read back only when a row actually changed;
 * otherwise its original bytes are returned. ReadRoutes pulls the same key-to-pointer mapping out
 * of finished bytes.
 */
using System.IO.Hashing;
using System.Reflection;
using Sdk;
using Sdk.Ebx;
using Sdk.Ebx.Serialization;
using Sdk.Games;
using Sdk.Managers;
using Sdk.NativeObjects.Default;

namespace Modding;

/// <summary>
/// Merges independently produced scoreboard overlay registries without changing
/// the registry's AttribsysDataAssetsCollection type or native row representation.
/// </summary>
public static class OverlayRegistryMerger
{
    /// <summary>
    /// Matched case-insensitively against each EBX entry name, and the last match across all mods
    /// becomes the base registry.
    /// </summary>
    public const string RegistryName = "broadcasting/attribsys/attribsysdataassetscollection";

    /// <summary>
    /// Builds the canonical registry candidate returned by loose-file resolution.
    /// </summary>
    public static Result? Build(FileSystem fs, GameInfo game, IReadOnlyList<Mod> mods,
        Func<string, Stream>? sourceFactory = null)
    {
        // Any other game gets null before any EBX is read.
        if (game is not FC27GameInfo)
        {
            return null;
        }

        // Registries are kept in mod order. Overlays are keyed by name, so a later mod's overlay
        // with the same name replaces an earlier one.
        var candidates = new List<Registry>();
        var overlays = new Dictionary<string, EbxPartition>(StringComparer.OrdinalIgnoreCase);
        foreach (var mod in mods)
        {
            foreach (var item in mod.Ebx)
            {
                if (item.BundleAssignmentOnly)
                {
                    continue;
                }

                var registry = item.Name.Equals(RegistryName, StringComparison.OrdinalIgnoreCase);
                if (!registry && !item.Name.StartsWith(
                        "broadcasting/attribsys/presentation/overlays/",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Every matching entry is read and parsed, even one that later claims no slot.
                var data = ReadSource(mod.FilePath, item.Common, sourceFactory);
                var partition = Read(data, fs, game);
                if (registry)
                {
                    candidates.Add(new(data, partition));
                }
                else
                {
                    overlays[item.Name] = partition;
                }
            }
        }

        // Require explicit scoreboard ownership so unrelated users of framework slot 30
        // do not silently become scoreboard routes.
        var slots = new Dictionary<(Guid Partition, Guid Instance), int>();
        foreach (var partition in overlays.Values)
        {
            // The property must hold a boxed int from 30 to 99 inclusive, so 30 and 99 count. A
            // value of 29 or 100, or a missing property, is ignored.
            if (Get(partition.PrimaryInstance, "overlay_basic_set") is int slot and >= 30 and <= 99)
            {
                slots.Add((partition.PartitionGuid, partition.PrimaryInstanceGuid), slot);
            }
        }
        // With no claimed slot there is nothing to merge, so the registries are not validated at
        // all.
        if (slots.Count == 0)
        {
            return null;
        }
        // Overlays claim slots but no mod ships the registry, so nothing could route to them.
        if (candidates.Count == 0)
        {
            throw new InvalidDataException("Private scoreboard registry is missing.");
        }

        // Keep upstream rows and append-only route updates across loaded iterations.
        // Copy the original bytes for untouched later registries to preserve bytes.
        var authority = candidates[candidates.Count - 1];
        // This is the base list that routes are written into below.
        var baselineRows = Rows(authority.Partition);
        // Maps each route key to the latest row carrying it and the route that row describes.
        var routes = new Dictionary<string, (object Row, Route Route)>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            // Rows are moved between registries, so all of them must share the base's partition
            // and primary instance GUIDs.
            if (candidate.Partition.PartitionGuid != authority.Partition.PartitionGuid
                || candidate.Partition.PrimaryInstanceGuid
                    != authority.Partition.PrimaryInstanceGuid)
            {
                throw new InvalidDataException("Scoreboard registries have different identities.");
            }

            // Reset for each registry, so a key may appear in several registries but only once
            // within each.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in Rows(candidate.Partition))
            {
                var key = Key(row);
                // Tournament/country are the private scoreboard namespaces; unrelated reusable
                // slot rows may intentionally repeat unknown opaque access keys.
                if (IsRouteKey(key) && !seen.Add(key))
                {
                    throw new InvalidDataException("Duplicate scoreboard registry key: " + key);
                }

                var pointer = Pointer(row);
                // Rows pointing at no claimed overlay stay as they are and need no route key.
                if (!slots.TryGetValue(pointer, out var slot))
                {
                    continue;
                }
                if (!IsRouteKey(key))
                {
                    throw new InvalidDataException("Unsupported private scoreboard registry key: " + key);
                }

                var route = new Route(key, pointer.Partition, pointer.Instance, slot);
                // Route is a record, so this compares key, partition, instance and slot. Two
                // registries mapping tournament_x to the same overlay agree, while differing
                // instances throw. The later row object is kept.
                if (routes.TryGetValue(key, out var previous) && previous.Route != route)
                {
                    throw new InvalidDataException("Conflicting private scoreboard registry key: " + key);
                }
                routes[key] = (row, route);
            }
        }

        // Every installed scoreboard/framework overlay must be cataloged. Catching this
        // after merging prevents a rebound overlay from otherwise loading as invalid.
        foreach (var slot in slots)
        {
            // A claimed overlay with no route pointing at its partition and instance would load
            // without any registry entry.
            if (!routes.Values.Any(route => route.Route.Partition == slot.Key.Partition
                && route.Route.Instance == slot.Key.Instance))
            {
                throw new InvalidDataException("Unreachable private scoreboard slot: " + slot.Value);
            }
        }

        var rows = baselineRows;
        var changed = false;
        var rowsByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        // The per-registry check above already covered the base registry, so Add cannot meet a
        // duplicate key here.
        for (var index = 0; index < rows.Count; index++)
        {
            if (IsRouteKey(Key(rows[index])))
            {
                rowsByKey.Add(Key(rows[index]), index);
            }
        }

        // Stable key order makes restored independent iterations reproducible.
        foreach (var route in routes.Values.OrderBy(value => value.Route.Key, StringComparer.Ordinal))
        {
            // Example: the baseline holds tournament_a pointing elsewhere and lacks country_b.
            // Then tournament_a's row is replaced in place, country_b's row is appended, and
            // changed becomes true. A key whose pointer already matches leaves its row untouched.
            if (rowsByKey.TryGetValue(route.Route.Key, out var index))
            {
                var pointer = Pointer(rows[index]);
                if (pointer == (route.Route.Partition, route.Route.Instance))
                {
                    continue;
                }
                rows[index] = route.Row;
            }
            else
            {
                rows.Add(route.Row);
            }
            changed = true;
        }

        // An unchanged merge returns the base registry's original bytes verbatim.
        var bytes = authority.Bytes;
        if (changed)
        {
            using var output = new MemoryStream();
            // The writer's using block ends before ToArray, so anything it writes on disposal is
            // included.
            using (var writer = BaseEbxPartitionWriter.CreateWriter(
                output, fs, game.FrostbiteVersion, false))
            {
                writer.WritePartition(authority.Partition);
            }
            bytes = output.ToArray();

            // Reads the new bytes back and requires the same rows in the same order, with matching
            // keys and pointers.
            var serializedRows = Rows(Read(bytes, fs, game));
            if (serializedRows.Count != rows.Count)
            {
                throw new InvalidDataException("Serialized scoreboard registry row count changed.");
            }
            for (var index = 0; index < rows.Count; index++)
            {
                if (Key(serializedRows[index]) != Key(rows[index])
                    || Pointer(serializedRows[index]) != Pointer(rows[index]))
                {
                    throw new InvalidDataException("Serialized scoreboard registry lost key: " + Key(rows[index]));
                }
            }
        }

        // Routes are sorted by ordinal key so the result does not depend on mod order.
        return new(bytes, routes.Values.Select(value => value.Route)
            .OrderBy(value => value.Key, StringComparer.Ordinal).ToArray(), changed);
    }

    /// <summary>
    /// Extracts route ownership from separately built candidate bytes.
    /// </summary>
    public static Dictionary<string, (Guid Partition, Guid Instance)> ReadRoutes(
        byte[] bytes, FileSystem fs, GameInfo game)
    {
        // Only route keys are collected, other rows are ignored, and a repeated route key throws.
        var result = new Dictionary<string, (Guid Partition, Guid Instance)>(StringComparer.Ordinal);
        foreach (var row in Rows(Read(bytes, fs, game)))
        {
            if (IsRouteKey(Key(row)) && !result.TryAdd(Key(row), Pointer(row)))
            {
                throw new InvalidDataException("Duplicate scoreboard registry key: " + Key(row));
            }
        }
        return result;
    }

    /// <summary>
    /// The prefix match is ordinal and case-sensitive, so Tournament_x is not a route key.
    /// </summary>
    private static bool IsRouteKey(string key)
        => key.StartsWith("tournament_", StringComparison.Ordinal)
            || key.StartsWith("country_", StringComparison.Ordinal);

    private static EbxPartition Read(byte[] bytes, FileSystem fs, GameInfo game)
    {
        // A read-only stream wrapped directly around the given bytes.
        using var stream = new MemoryStream(bytes, false);
        using var reader = BaseEbxPartitionReader.CreateReader(stream, fs, game.FrostbiteVersion);
        return reader.ReadPartition<EbxPartition>();
    }

    /// <summary>
    /// Looks up a public instance property by name through reflection. A missing property and a
    /// null value both give null.
    /// </summary>
    private static object? Get(object item, string property)
        => item.GetType().GetProperty(property)?.GetValue(item);

    private static System.Collections.IList Rows(EbxPartition partition)
    {
        // Compares the runtime type's simple name, not its namespace, and requires
        // AttribsysDataAssets to be a list.
        if (partition.PrimaryInstance.GetType().Name == "AttribsysDataAssetsCollection"
            && Get(partition.PrimaryInstance, "AttribsysDataAssets") is System.Collections.IList rows)
        {
            return rows;
        }
        throw new InvalidDataException("Unsupported scoreboard registry contract.");
    }

    /// <summary>
    /// A null AccessKey throws rather than becoming an empty key.
    /// </summary>
    private static string Key(object row)
        => Get(row, "AccessKey")?.ToString()
            ?? throw new InvalidDataException("Missing scoreboard registry key.");

    private static (Guid Partition, Guid Instance) Pointer(object row)
    {
        // Only the external partition and instance GUIDs of the PointerRef are compared.
        if (Get(row, "DataAsset") is not PointerRef pointer)
        {
            throw new InvalidDataException("Missing scoreboard registry pointer.");
        }
        return (pointer.External.PartitionGuid, pointer.External.InstanceGuid);
    }

    private static byte[] ReadSource(string path, CommonIndex index, Func<string, Stream>? sourceFactory)
    {
        // Length must be 1 to 16,777,216 bytes, and the offset must not be negative.
        if (index.FileOffset < 0 || index.Length <= 0 || index.Length > 16 * 1024 * 1024)
        {
            throw new InvalidDataException("Unsupported scoreboard EBX bounds.");
        }
        // sourceFactory replaces opening the file, and its stream is disposed here too.
        using var input = sourceFactory is null ? File.OpenRead(path) : sourceFactory(path);
        // Written as offset > streamLength - length so offset + length cannot overflow. With a
        // 1000-byte stream and length 100, offset 900 passes and 901 fails.
        if (!input.CanSeek || index.FileOffset > input.Length - index.Length)
        {
            throw new InvalidDataException("Truncated scoreboard EBX.");
        }
        input.Position = index.FileOffset;
        var raw = new byte[index.Length];
        input.ReadExactly(raw);
        // The raw slice goes through ResourceManager.GetResourceData, and the returned stream is
        // copied out as the EBX bytes.
        using var decoded = ResourceManager.GetResourceData(raw);
        return decoded.ToArray();
    }

    /// <summary>
    /// Keeps a registry's original bytes beside its parsed form, so an unchanged base can be
    /// returned byte for byte.
    /// </summary>
    private sealed record Registry(byte[] Bytes, EbxPartition Partition);
    public sealed record Route(string Key, Guid Partition, Guid Instance, int Slot);
    /// <summary>
    /// Changed is false exactly when Bytes are the base registry's original bytes.
    /// </summary>
    public sealed record Result(byte[] Bytes, IReadOnlyList<Route> Routes, bool Changed);
}
