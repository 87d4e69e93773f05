// Two more made-up SDK types (this assembly is also the made-up game's SDK): a root whose array
// holds one-byte elements.
using System.Runtime.InteropServices;
using SdkMadeUpGame;

namespace SdkByteList;

[EbxClassMeta(12 << 4, 1, 1, "Core")] public struct Uint8 { }

[EbxClassMeta(3 << 4, 4, 16, "Game"), Guid("88888888-2222-3333-4444-555555555555")]
public class ByteList
{
    [EbxFieldMeta(4 << 4, 8, "Uint8"), FieldIndex(0)] public object? Bytes { get; set; }
}
