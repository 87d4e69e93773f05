/*
 * The 64-bit key the modding tools file an Ebx or Res asset under: the FNV-1a hash of its
 * lower-case name, so names that differ only in case share a key.
 */
using Sdk.Hash;

namespace Sdk.Utils;

public static class AssetNameHash
{
    public static ulong Compute(string name) => FnvHash.HashString64Lower(name);
}
