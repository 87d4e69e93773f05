// Test data for the asset library: a tiny type SDK (this assembly's own metadata, in an "Sdk"
// namespace, read back by EbxTypeSdk.Load) and small EBX RIFF files built to the layout EbxReader
// and EbxFixup document.
#pragma warning disable CS9113 // the attribute arguments are read back from metadata, not from the instances
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using OpenFM.Core.Assets;

namespace SdkAssetsTestTypes
{
    [AttributeUsage(AttributeTargets.All)] public sealed class EbxClassMetaAttribute(ushort flags, byte alignment, ushort size, string ns) : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class EbxFieldMetaAttribute(ushort flags, uint offset, string? refType) : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public sealed class FieldIndexAttribute(uint index) : Attribute { }

    // Type flags carry the base type in bits 4..8: Int32 = 15, 4-byte float = 19, CString = 7,
    // Array = 4, Struct = 2, Pointer = 3.
    [EbxClassMeta(3 << 4, 4, 32, "Test"), Guid("11111111-2222-3333-4444-555555555555")]
    public class TestRoot
    {
        [EbxFieldMeta(15 << 4, 8, null), FieldIndex(0)] public int Speed { get; set; }
        [EbxFieldMeta(19 << 4, 12, null), FieldIndex(1)] public float Scale { get; set; }
        [EbxFieldMeta(7 << 4, 16, null), FieldIndex(2)] public string Name { get; set; } = "";
    }

    [EbxClassMeta(3 << 4, 4, 16, "Test"), Guid("66666666-2222-3333-4444-555555555555")]
    public class SubLevelDef
    {
        [EbxFieldMeta(4 << 4, 8, "SubLevelDefItem"), FieldIndex(0)] public object? SublevelItems { get; set; }
    }

    [EbxClassMeta(2 << 4, 4, 12, "Test"), Guid("77777777-2222-3333-4444-555555555555")]
    public class SubLevelDefItem
    {
        [EbxFieldMeta(7 << 4, 0, null), FieldIndex(0)] public string SubWorldName { get; set; } = "";
        [EbxFieldMeta(15 << 4, 4, null), FieldIndex(1)] public int SubWorldData { get; set; }
        [EbxFieldMeta(15 << 4, 8, null), FieldIndex(2)] public int KeyId { get; set; }
    }
}

namespace OpenFM.Tests.Assets
{
    internal static class AssetsTestData
    {
        public static readonly Guid RootType = new("11111111-2222-3333-4444-555555555555");
        public static readonly Guid RegistryType = new("66666666-2222-3333-4444-555555555555");
        public static readonly Guid PartitionGuid = new("abcdefab-0000-0000-0000-000000000001");
        public static readonly Guid InstanceGuid = new("abcdefab-0000-0000-0000-000000000002");

        private static EbxTypeSdk? _sdk;
        public static EbxTypeSdk Sdk => _sdk ??= EbxTypeSdk.Load(typeof(SdkAssetsTestTypes.TestRoot).Assembly.Location);

        /// <summary>One exported TestRoot {Speed, Scale, Name} instance at arena offset 16.</summary>
        public static byte[] RootEbx(int speed, float scale, string name)
        {
            var arena = new byte[48 + name.Length + 1];
            InstanceGuid.TryWriteBytes(arena);
            // instance at 16: type index 0, fields at +8, +12, +16; the string follows at 48.
            BinaryPrimitives.WriteInt32LittleEndian(arena.AsSpan(16 + 8), speed);
            BinaryPrimitives.WriteSingleLittleEndian(arena.AsSpan(16 + 12), scale);
            BinaryPrimitives.WriteInt32LittleEndian(arena.AsSpan(16 + 16), 48 - 32);
            Encoding.UTF8.GetBytes(name).CopyTo(arena, 48);
            return Riff(arena, RootType, instances: [16], pointers: [32], regions: (0, 48, 48), ebxx: null);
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
            void U(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); efix.Write(b); }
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
    }
}
