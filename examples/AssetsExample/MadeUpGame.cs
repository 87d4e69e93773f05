/*
 * A made-up game for the asset library's example and tests: a tiny EBX type SDK (this assembly's
 * own metadata, in an "Sdk" namespace, which EbxTypeSdk.Load reads like a game's Sdk.dll), EBX
 * files in the RIFF layout EbxReader documents, a texture RES header, and a game folder holding
 * them: Data/layout.toc (TocFileWriter over a DbObject tree), one super-bundle toc with one
 * memory-resident bundle (its entry table from CasBundleWriter) and a cas file holding the stored
 * payloads and the bundle meta (BundleMetaWriter).
 */
#pragma warning disable CS9113 // the attribute arguments are read back from metadata, not from the instances
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using OpenFM.Core.Frostbite;

namespace SdkMadeUpGame
{
    [AttributeUsage(AttributeTargets.All)] public sealed class EbxClassMetaAttribute(ushort flags, byte alignment, ushort size, string ns) : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class EbxFieldMetaAttribute(ushort flags, uint offset, string? refType) : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class FieldIndexAttribute(uint index) : Attribute { }

    // Type flags carry the base type in bits 4..8: Int32 = 15, 4-byte float = 19, CString = 7,
    // Array = 4, Struct = 2, Pointer = 3.
    [EbxClassMeta(3 << 4, 4, 32, "Game"), Guid("11111111-2222-3333-4444-555555555555")]
    public class StadiumAsset
    {
        [EbxFieldMeta(15 << 4, 8, null), FieldIndex(0)] public int Capacity { get; set; }
        [EbxFieldMeta(19 << 4, 12, null), FieldIndex(1)] public float Scale { get; set; }
        [EbxFieldMeta(7 << 4, 16, null), FieldIndex(2)] public string Name { get; set; } = "";
    }

    [EbxClassMeta(3 << 4, 4, 16, "Game"), Guid("66666666-2222-3333-4444-555555555555")]
    public class SubLevelDef
    {
        [EbxFieldMeta(4 << 4, 8, "SubLevelDefItem"), FieldIndex(0)] public object? SublevelItems { get; set; }
    }

    [EbxClassMeta(2 << 4, 4, 12, "Game"), Guid("77777777-2222-3333-4444-555555555555")]
    public class SubLevelDefItem
    {
        [EbxFieldMeta(7 << 4, 0, null), FieldIndex(0)] public string SubWorldName { get; set; } = "";
        [EbxFieldMeta(15 << 4, 4, null), FieldIndex(1)] public int SubWorldData { get; set; }
        [EbxFieldMeta(15 << 4, 8, null), FieldIndex(2)] public int KeyId { get; set; }
    }
}

namespace OpenFM.Examples.Assets
{
    public static class MadeUpGame
    {
        public static readonly Guid StadiumType = new("11111111-2222-3333-4444-555555555555");
        public static readonly Guid RegistryType = new("66666666-2222-3333-4444-555555555555");
        public static readonly Guid PartitionGuid = new("abcdefab-0000-0000-0000-000000000001");
        public static readonly Guid InstanceGuid = new("abcdefab-0000-0000-0000-000000000002");
        public const uint TextureResType = 0x6BDE20BA;

        /// <summary>Path of the assembly that holds the made-up type SDK.</summary>
        public static string SdkPath => typeof(SdkMadeUpGame.StadiumAsset).Assembly.Location;

        /// <summary>One exported StadiumAsset {Capacity, Scale, Name} instance at arena offset 16.</summary>
        public static byte[] StadiumEbx(int capacity, float scale, string name)
        {
            var arena = new byte[48 + Encoding.UTF8.GetByteCount(name) + 1];
            InstanceGuid.TryWriteBytes(arena);
            BinaryPrimitives.WriteInt32LittleEndian(arena.AsSpan(16 + 8), capacity);
            BinaryPrimitives.WriteSingleLittleEndian(arena.AsSpan(16 + 12), scale);
            BinaryPrimitives.WriteInt32LittleEndian(arena.AsSpan(16 + 16), 48 - 32);
            Encoding.UTF8.GetBytes(name).CopyTo(arena, 48);
            return Riff(arena, StadiumType, instances: [16], pointers: [32], regions: (0, 48, 48), ebxx: null);
        }

        /// <summary>A SubLevelDef registry with the given (name, keyId) items; strings follow the array.</summary>
        public static byte[] RegistryEbx(params (string Name, int KeyId)[] items)
        {
            const int stride = 12, dataAt = 36;
            int strings = dataAt + items.Length * stride;
            var names = items.Select(i => Encoding.UTF8.GetBytes(i.Name + "\0")).ToArray();
            var arena = new byte[strings + names.Sum(n => n.Length)];
            InstanceGuid.TryWriteBytes(arena);
            BinaryPrimitives.WriteInt32LittleEndian(arena.AsSpan(16 + 8), dataAt - 24);
            BinaryPrimitives.WriteInt32LittleEndian(arena.AsSpan(dataAt - 4), items.Length);
            int at = strings;
            for (int i = 0; i < items.Length; i++)
            {
                int e = dataAt + i * stride;
                BinaryPrimitives.WriteInt32LittleEndian(arena.AsSpan(e), at - e);
                BinaryPrimitives.WriteInt32LittleEndian(arena.AsSpan(e + 8), items[i].KeyId);
                names[i].CopyTo(arena, at);
                at += names[i].Length;
            }
            var ebxx = new byte[8 + 16];
            BinaryPrimitives.WriteUInt32LittleEndian(ebxx, 1);
            BinaryPrimitives.WriteUInt32LittleEndian(ebxx.AsSpan(8), dataAt);
            BinaryPrimitives.WriteUInt32LittleEndian(ebxx.AsSpan(12), (uint)items.Length);
            var pointers = Enumerable.Range(0, items.Length).Select(i => (uint)(dataAt + i * stride)).ToArray();
            return Riff(arena, RegistryType, instances: [16], pointers, regions: (0, (uint)strings, (uint)strings), ebxx);
        }

        private static byte[] Riff(byte[] arena, Guid type, uint[] instances, uint[] pointers, (uint, uint, uint) regions, byte[]? ebxx)
        {
            var efix = new MemoryStream();
            void U(uint v) => U32(efix, v);
            void Arr(uint[] a) { U((uint)a.Length); foreach (var v in a) U(v); }
            efix.Write(PartitionGuid.ToByteArray());
            U(1); efix.Write(type.ToByteArray());
            Arr([0x1234]);                  // type signatures
            U(1);                           // exported count
            Arr(instances);
            Arr(pointers);
            Arr([]);                        // resource refs
            U(0);                           // imports
            Arr([]);                        // import refs
            Arr([]);                        // array offsets
            U(regions.Item1); U(regions.Item2); U(regions.Item3);
            Arr([]);                        // boxed values

            var file = new MemoryStream();
            file.Write("RIFF"u8); U32(file, 0); file.Write("EBX\0"u8);
            Chunk(file, "EBXD", [.. new byte[12], .. arena]);
            Chunk(file, "EFIX", efix.ToArray());
            if (ebxx is not null) Chunk(file, "EBXX", ebxx);
            var bytes = file.ToArray();
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)(bytes.Length - 8));
            return bytes;
        }

        private static void U32(Stream s, uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); s.Write(b); }

        private static void Chunk(Stream s, string id, byte[] payload)
        {
            s.Write(Encoding.ASCII.GetBytes(id)); U32(s, (uint)payload.Length); s.Write(payload);
            if ((payload.Length & 1) == 1) s.WriteByte(0);
        }

        /// <summary>A 2D texture RES header payload for a w x h, one-mip chunk of the given render format
        /// (54 = BC1_UNORM, 8 bytes a block).</summary>
        public static byte[] TextureHeader(int w, int h, Guid chunkId, uint renderFormat = 54)
        {
            var p = new byte[160];
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(12), renderFormat);
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(22), (ushort)w);
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(24), (ushort)h);
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(26), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(28), 1);
            p[30] = 1;
            chunkId.TryWriteBytes(p.AsSpan(40));
            uint size = (uint)(Math.Max(1, w / 4) * Math.Max(1, h / 4) * 8);
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(56), size);
            BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(116), size);
            "kits"u8.CopyTo(p.AsSpan(132));
            return p;
        }

        public sealed record Res(string Name, ulong Rid, uint ResType, byte[] Meta, byte[] Data);

        /// <summary>
        /// Writes the game folder: Data/layout.toc naming super-bundle Win32/globals and install chunk
        /// "win32/globals" (persistent index 1), Data/Win32/globals.toc with one bundle and the toc-listed
        /// chunks, and Data/Win32/win32/globals/cas_01.cas with every payload as a stored block, then the
        /// bundle meta.
        /// </summary>
        public static void Build(string gameDir, string bundleName, IReadOnlyList<(string Name, byte[] Data)> ebx,
            IReadOnlyList<Res> res, IReadOnlyList<(Guid Id, byte[] Data)> chunks, IReadOnlyList<(Guid Id, byte[] Data)>? tocChunks = null)
        {
            const uint catalog = 1;
            const string install = "win32/globals";
            string casDir = Path.Combine(gameDir, "Data", "Win32", "win32", "globals");
            Directory.CreateDirectory(casDir);

            var root = Obj(("superBundles", Arr(Obj(("name", Str("Win32/globals"))))),
                ("installManifest", Obj(("installChunks", Arr(Obj(("name", Str(install)),
                    ("persistentIndex", new DbObject { Type = DbObjectType.Integer, Value = (int)catalog }),
                    ("superBundles", Arr(Str("Win32/globals")))))))));
            File.WriteAllBytes(Path.Combine(gameDir, "Data", "layout.toc"), TocFileWriter.Write(root));

            // CAS: the payloads as stored blocks, each listed as one entry, then the meta region.
            var cas = new MemoryStream();
            var entries = new List<CasEntry>();
            void Put(byte[] data)
            {
                uint at = (uint)cas.Position;
                Span<byte> h = stackalloc byte[8];
                BinaryPrimitives.WriteUInt32BigEndian(h, (uint)data.Length);
                BinaryPrimitives.WriteUInt32BigEndian(h[4..], ((uint)CodecMethod.None << 24) | (7u << 20) | (uint)data.Length);
                cas.Write(h); cas.Write(data);
                entries.Add(new CasEntry(catalog, 1, false, at, (uint)(data.Length + 8)));
            }
            var meta = new BundleMeta();
            foreach (var (name, data) in ebx)
            {
                meta.Ebx.Add(new BundleEbxEntry { Name = name, Sha1 = System.Security.Cryptography.SHA1.HashData(data), OriginalSize = (uint)data.Length });
                Put(data);
            }
            foreach (var r in res)
            {
                meta.Res.Add(new BundleResEntry { Name = r.Name, Sha1 = System.Security.Cryptography.SHA1.HashData(r.Data), OriginalSize = (uint)r.Data.Length,
                    ResType = r.ResType, ResMeta = r.Meta, ResRid = r.Rid });
                Put(r.Data);
            }
            foreach (var (id, data) in chunks.OrderBy(c => c.Id.ToByteArray(), BundleMetaWriter.ByteArrayComparer.Instance))
            {
                meta.Chunks.Add(new BundleChunkEntry { Id = id, Sha1 = System.Security.Cryptography.SHA1.HashData(data), LogicalSize = (uint)data.Length });
                Put(data);
            }
            var listed = new List<(Guid, CasEntry)>();
            foreach (var (id, data) in tocChunks ?? [])
            {
                Put(data);
                listed.Add((id, entries[^1]));
                entries.RemoveAt(entries.Count - 1);
            }
            byte[] metaBytes = BundleMetaWriter.Write(meta);
            uint selfAt = (uint)cas.Position;
            Span<byte> len = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(len, (uint)metaBytes.Length);
            cas.Write(len); cas.Write(metaBytes);
            File.WriteAllBytes(Path.Combine(casDir, "cas_01.cas"), cas.ToArray());

            var bundle = new CasBundleInfo { Name = bundleName, Self = new CasEntry(catalog, 1, false, selfAt, (uint)metaBytes.Length + 4) };
            bundle.Entries.AddRange(entries);
            File.WriteAllBytes(Path.Combine(gameDir, "Data", "Win32", "globals.toc"), SuperBundleToc(bundleName, CasBundleWriter.WriteSubHeader(bundle), listed));
        }

        /// <summary>
        /// A super-bundle toc (big-endian, offsets counted from the end of the 556-byte header) with one
        /// memory-resident bundle, its name and entry table, then the chunk records (byte-reversed GUID,
        /// detail index times 4) and their 16-byte detail records.
        /// </summary>
        private static byte[] SuperBundleToc(string bundleName, byte[] subHeader, List<(Guid Id, CasEntry At)> chunks)
        {
            const int fields = 48, records = fields, names = records + 16;
            byte[] name = Encoding.UTF8.GetBytes(bundleName + "\0");
            int table = (names + name.Length + 3) & ~3;
            int guids = table + ((subHeader.Length + 3) & ~3), details = guids + 20 * chunks.Count;
            var body = new byte[details + 16 * chunks.Count];
            void W(int at, uint v) => BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(at), v);
            W(0, records); W(4, records); W(8, 1);                     // bundle slots, records, count
            W(12, (uint)guids); W(16, (uint)guids); W(20, (uint)chunks.Count);
            W(24, (uint)body.Length); W(28, (uint)body.Length);
            W(32, names); W(36, (uint)details); W(40, (uint)chunks.Count); W(44, 0);   // names, details, flags
            for (int i = 0; i < chunks.Count; i++)
            {
                byte[] g = chunks[i].Id.ToByteArray();
                Array.Reverse(g);
                g.CopyTo(body, guids + 20 * i);
                W(guids + 20 * i + 16, (uint)(i * 4));
                int d = details + 16 * i;
                W(d + 2, chunks[i].At.CasCatalog);
                body[d + 7] = chunks[i].At.CasIndex;
                W(d + 8, chunks[i].At.Offset); W(d + 12, chunks[i].At.Size);
            }
            W(records, 0);
            W(records + 4, TocBundle.MemoryResident | (uint)subHeader.Length);
            BinaryPrimitives.WriteUInt64BigEndian(body.AsSpan(records + 8), (ulong)table);
            name.CopyTo(body, names);
            subHeader.CopyTo(body, table);
            var file = new byte[TocHeader.Size + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(file, TocHeader.MagicV1);
            body.CopyTo(file, TocHeader.Size);
            return file;
        }

        private static DbObject Str(string s) => new() { Type = DbObjectType.String, Value = s };

        private static DbObject Arr(params DbObject[] items)
        {
            var a = new DbObject { Type = DbObjectType.Array };
            a.Items.AddRange(items);
            return a;
        }

        private static DbObject Obj(params (string Name, DbObject Value)[] fields)
        {
            var o = new DbObject { Type = DbObjectType.Object };
            foreach (var (n, v) in fields) o.Set(n, v);
            return o;
        }
    }
}
