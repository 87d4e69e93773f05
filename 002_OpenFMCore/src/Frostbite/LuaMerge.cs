/*
 * The installer's step for mods carrying player or kit Lua targets. Each target lands in one of the
 * legacy scripts LegacyLuaMap names: player targets in player.lua and kit targets in player_kit.lua,
 * unless the target's key names a script itself (as "player_kit.lua", beside them). A key that is
 * one of LegacyLuaMap's older setting keys turns each of its scripts into a call of the mapped
 * function with the script as its arguments; any other script is a Lua statement of its own, called
 * with its argument list when it has one. The calls are appended, mod by mod in install order under
 * a comment naming the mod, to the script as the last mod shipping it has it. As with the database
 * merge, the result goes into generatedPayloads under that mod's chunk id and its legacy row takes
 * the new sizes. A script that no mod in the set ships cannot be read here: its calls are reported
 * and left out.
 */
using System.Security.Cryptography;
using System.Text;
using OpenFM.Core.Format;
using OpenFM.Core.Modding;

namespace OpenFM.Core.Frostbite;

public static class LuaMerge
{
    /// <summary>Returns (scripts merged, calls merged).</summary>
    public static (int Scripts, int Calls) Apply(List<(string stem, FifaMod mod)> luaMods,
        Dictionary<ulong, (string modPath, ChunkEntry c)> legacyMods, Dictionary<Guid, byte[]> generatedPayloads, ModSource source)
    {
        // script path → the text to append and its number of calls, in install order
        var appended = new Dictionary<string, (StringBuilder Text, int Calls)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (stem, mod) in luaMods)
        {
            var lists = new[]
            {
                (mod.PlayerLua, LegacyLuaMap.PlayerLuaPath, LegacyLuaMap.PlayerKeyToFunction),
                (mod.PlayerKitLua, LegacyLuaMap.PlayerKitLuaPath, LegacyLuaMap.PlayerKitKeyToFunction),
            };
            var headed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (targets, path, functions) in lists)
                foreach (LuaTarget t in targets)
                {
                    // A version 2 mod holds all its targets in one block, so a kit key there goes
                    // to the kit script as it does from a version 1 mod's kit block.
                    bool kit = !functions.ContainsKey(t.Key) && LegacyLuaMap.PlayerKitKeyToFunction.ContainsKey(t.Key);
                    var (scriptPath, map) = kit ? (LegacyLuaMap.PlayerKitLuaPath, LegacyLuaMap.PlayerKitKeyToFunction) : (path, functions);
                    string file = !t.Key.EndsWith(".lua", StringComparison.OrdinalIgnoreCase) ? scriptPath
                        : t.Key.Contains('/') ? t.Key.ToLowerInvariant()
                        : path[..(path.LastIndexOf('/') + 1)] + t.Key.ToLowerInvariant();
                    if (!appended.TryGetValue(file, out var a)) a = (new StringBuilder(), 0);
                    if (headed.Add(file)) a.Text.Append("-- ").Append(stem).Append('\n');
                    map.TryGetValue(t.Key, out string? function);
                    for (int i = 0; i < t.Scripts.Count; i++)
                    {
                        List<string> args = i < t.Args.Count ? t.Args[i] : [];
                        a.Text.Append(function is not null ? $"{function}({t.Scripts[i]})"
                            : args.Count > 0 ? $"{t.Scripts[i]}({string.Join(", ", args)})"
                            : t.Scripts[i]).Append('\n');
                        a.Calls++;
                    }
                    appended[file] = a;
                }
        }

        int scripts = 0, calls = 0;
        foreach (var (file, (text, count)) in appended)
        {
            ulong hash = Hashing.Fnv1_64(file);
            if (!legacyMods.TryGetValue(hash, out var shipped))
            {
                Console.WriteLine($"warning: lua: no mod in this set ships {file} — its {count} call(s) are not merged.");
                continue;
            }
            var (modPath, c) = shipped;
            string script = Encoding.UTF8.GetString(Decompression.DecompressResource(
                generatedPayloads.TryGetValue(c.Id, out byte[]? generated) ? generated : source.ReadPayload(modPath, c.Data)));
            byte[] merged = Encoding.UTF8.GetBytes(script.Length == 0 || script.EndsWith('\n')
                ? script + text : script + "\n" + text);
            byte[] packed = Compression.CompressLeviathanFastest(merged);
            // The row keeps its chunk id and flags; the new logical size lets the collector update
            // use the merged length.
            legacyMods[hash] = (modPath, new ChunkEntry
            {
                Id = c.Id, Flags = c.Flags, LogicalOffset = c.LogicalOffset,
                LogicalSize = (uint)merged.Length, H32 = c.H32,
                LegacyFileName = c.LegacyFileName, LegacyFileNameHash = c.LegacyFileNameHash,
                SuperBundleHash = c.SuperBundleHash, BundleAssignmentOnly = c.BundleAssignmentOnly,
                Data = new ResourceData
                {
                    Sha1 = SHA1.HashData(packed), FileOffset = -1, Length = packed.Length,
                    OriginalSize = (uint)merged.Length, AddedBundleHashes = c.Data.AddedBundleHashes,
                },
            });
            generatedPayloads[c.Id] = packed;
            scripts++;
            calls += count;
        }
        return (scripts, calls);
    }
}
