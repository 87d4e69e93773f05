/*
 * The installer's step for mods carrying player or kit Lua targets. Merging Lua targets into the
 * game's legacy scripts is not written yet, so such a mod set is refused with a clear message
 * rather than installed without its Lua changes.
 */
using OpenFM.Core.Format;

namespace OpenFM.Core.Frostbite;

public static class LuaMerge
{
    /// <summary>Returns (scripts merged, calls merged).</summary>
    public static (int Scripts, int Calls) Apply(List<(string stem, FifaMod mod)> luaMods,
        Dictionary<ulong, (string modPath, ChunkEntry c)> legacyMods, Dictionary<Guid, byte[]> generatedPayloads, ModSource source)
        => throw new NotSupportedException(
            $"Lua targets in {string.Join(", ", luaMods.Select(m => m.stem))} cannot be merged yet.");
}
