namespace OpenFM.Core.Format;

/// <summary>Pairs a locale .ini's description with its text contents.</summary>
public sealed record LocaleIniFile(string Description, string Contents);

/// <summary>
/// ModInitFsFiles — one <c>init.fs</c> file name + its raw bytes, read after the locale files.
/// </summary>
public sealed record InitFsFile(string Name, byte[] Bytes);

/// <summary>
/// ModAutorunScriptFiles (ModVersion >= 2 only) — raw script bytes by filename.
/// </summary>
public sealed record AutorunScriptFile(string FileName, byte[] Bytes);

/// <summary>One PlayerLuaData/PlayerKitLuaData entry — a Target with its Lua scripts.</summary>
public sealed class LuaTarget
{
    public string Key { get; set; } = "";                                                 // Target name
    public List<string> Scripts { get; } = [];                                             // one entry per overload block
    /// <summary>
    /// ModVersion >= 2 per-overload arg lists — each overload's count-prefixed string list, 1:1 with
    /// <see cref="Scripts"/>.
    /// </summary>
    public List<List<string>> Args { get; } = [];
}

/// <summary>One ModAddedBundlesData entry — a bundle the mod adds.</summary>
public sealed class DocAddedBundle
{
    public string Name { get; set; } = "";
    public ulong NameHash { get; set; }
    public uint SuperBundleHash { get; set; }
}
