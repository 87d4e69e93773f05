/*
 * Stand-in game and packs for `openfm play`: writes the made-up FC27 game folder (MadeUpGame: layout,
 * one super-bundle toc with one bundle of two stadium EBX, one cas file), copies the compression
 * library stand-in (stubs/out) into it, adds an FC27.exe script that only records that it was
 * started and with what and prints one host handoff line, and writes encrypted .ofm packs of mods
 * made with FifaModWriter, in the layout OfmContainer, OfmPackage and OfmSession read; a mod may
 * replace a legacy file that a collector of the game lists instead.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Examples.Assets;

namespace OpenFM.Stubs;

public static class PlayPack
{
    public const string Park = "stadiums/park/stadium", Lake = "stadiums/lake/stadium";

    /// <summary>The game folder, with the compression library stand-in found from <paramref name="from"/> upwards
    /// and <paramref name="tocChunks"/> listed in the super-bundle toc.</summary>
    public static void BuildGame(string gameDir, string from, IReadOnlyList<(Guid Id, byte[] Data)>? tocChunks = null)
    {
        MadeUpGame.Build(gameDir, "win32/stadiums",
            [(Park, MadeUpGame.StadiumEbx(100, 1f, "Park")), (Lake, MadeUpGame.StadiumEbx(200, 1f, "Lake"))], [], [], tocChunks);
        for (var dir = new DirectoryInfo(from); dir is not null; dir = dir.Parent)
        {
            string lib = Path.Combine(dir.FullName, "stubs", "out", "oo2core_9_win64.dll");
            if (File.Exists(lib)) { File.Copy(lib, Path.Combine(gameDir, "oo2core_9_win64.dll"), true); break; }
        }
        var exe = Path.Combine(gameDir, "FC27.exe");
        File.WriteAllText(exe, "#!/bin/sh\n# FC27.exe stand-in: records that it was started, and with what, then announces a host handoff.\n" +
            "echo \"$@\" > \"$(dirname \"$0\")/FC27.started\"\nt=$(( $(date +%s%N) / 100 + 116444736000000000 ))\n" +
            "echo \"{\\\"phase\\\":\\\"openfm-host-handoff\\\",\\\"pid\\\":$$,\\\"hostPid\\\":4120,\\\"hostCreated\\\":\\\"$t\\\",\\\"gameCreated\\\":\\\"$t\\\"," +
            "\\\"support\\\":\\\"Fet27.Support.4120.1.dll\\\",\\\"nonce\\\":\\\"0123456789abcdef0123456789ABCDEF\\\",\\\"utc\\\":\\\"$(date -u +%Y-%m-%dT%H:%M:%S.%3NZ)\\\"}\"\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
    }

    /// <summary>A mod replacing one stadium EBX, its payload one stored block.</summary>
    public static byte[] Mod(string title, string ebxName, int capacity, uint gameVersion = 0)
    {
        var raw = MadeUpGame.StadiumEbx(capacity, 1f, title);
        var block = Stored(raw);
        var doc = FifaModDocument.NewMod("FC27", gameVersion, title, "play");
        doc.Ebx.Add(new DocEbx { Name = ebxName, Sha1 = SHA1.HashData(block), Payload = block, OriginalSize = (uint)raw.Length });
        return FifaModWriter.ToBytes(doc);
    }

    /// <summary>A mod replacing the legacy file <paramref name="legacyPath"/> with <paramref name="raw"/> as chunk
    /// <paramref name="chunkId"/>, through the collector EBX <paramref name="collector"/> whose manifest chunk
    /// stands in the Patch/ toc of globals.</summary>
    public static byte[] LegacyMod(string title, string legacyPath, byte[] raw, Guid chunkId, string collector, Guid manifestChunkId)
    {
        var block = Stored(raw);
        var doc = FifaModDocument.NewMod("FC27", 0, title, "play");
        doc.Chunks.Add(new DocChunk { Id = chunkId, Flags = ChunkFlags.IsLegacy | ChunkFlags.HasLogicalSize, LogicalSize = (uint)raw.Length,
            LegacyFileName = legacyPath, LegacyFileNameHash = Hashing.Fnv1_64(legacyPath), Sha1 = SHA1.HashData(block), Payload = block });
        doc.Collectors.Add(new DocCollector { Key = collector, ManifestChunkId = manifestChunkId, InPatch = 1, SuperBundleHash = Hashing.SuperBundleHash("globals") });
        return FifaModWriter.ToBytes(doc);
    }

    static byte[] Stored(byte[] raw)
    {
        var block = new byte[8 + raw.Length];
        BinaryPrimitives.WriteUInt32BigEndian(block, (uint)raw.Length);
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(4), (7u << 20) | (uint)raw.Length);
        raw.CopyTo(block, 8);
        return block;
    }

    /// <summary>Writes an encrypted pack: "OFMC", version, key id, then "OFMP", the manifest JSON and
    /// one length-prefixed frame per mod, XORed with the keystream of <paramref name="key"/>.</summary>
    public static void WritePack(string path, string keyId, byte[] key, OfmManifest manifest, params (string File, byte[] Bytes)[] mods)
    {
        manifest.Mods = mods.Select(m => new OfmModRef { File = m.File, Length = m.Bytes.Length }).ToList();
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var plain = new MemoryStream();
        plain.Write("OFMP"u8);
        plain.Write(BitConverter.GetBytes((uint)json.Length));
        plain.Write(json);
        foreach (var (_, bytes) in mods) { plain.Write(BitConverter.GetBytes((ulong)bytes.Length)); plain.Write(bytes); }
        var data = plain.ToArray();
        OfmXform.XorInPlace(data, key, 0);
        File.WriteAllBytes(path, [.. OfmContainer.Magic, OfmContainer.Version, (byte)keyId.Length, .. Encoding.ASCII.GetBytes(keyId), .. data]);
    }
}
