/*
 * The descriptive part of a mod (title, authors, categories, links, icon, screenshots) and the
 * settings it carries besides assets: locale.ini texts, initfs files, autorun scripts and Lua
 * changes. Each settings holder tracks whether it changed since ClearDirtyFlag.
 */
using Modding.Categories;

namespace Modding;

public sealed partial class ModDetails(string buildNumber, string authors, ModMainCategory mainCategory, Enum subCategory, string title,
    string customCategory, string secondCustomCategory, string version, LocaleIniSettings localeSettings,
    InitFsSettings initFsSettings, LuaModifications luaModifications)
{
    private readonly List<byte[]> _screenshots = [];
    private ScreenshotFileSegment[] _screenshotSegments = [];

    public string BuildNumber { get; } = buildNumber;
    public string Authors { get; } = authors;
    public ModMainCategory MainCategory { get; } = mainCategory;
    public Enum SubCategory { get; } = subCategory;
    public string Title { get; } = title;
    public string CustomCategory { get; } = customCategory;
    public string SecondCustomCategory { get; } = secondCustomCategory;
    public string Version { get; } = version;
    public LocaleIniSettings LocaleSettings { get; } = localeSettings;
    public InitFsSettings InitFsSettings { get; } = initFsSettings;
    public LuaModifications LuaModifications { get; } = luaModifications;
    public AutorunScriptSettings AutorunScriptSettings { get; init; } = new();
    public string OutOfDateModWebsiteLink { get; init; } = "";
    public string DiscordServerLink { get; init; } = "";
    public string PatreonLink { get; init; } = "";
    public string TwitterLink { get; init; } = "";
    public string YouTubeLink { get; init; } = "";
    public string InstagramLink { get; init; } = "";
    public string FacebookLink { get; init; } = "";
    public string CustomLink { get; init; } = "";
    public byte[] Icon { get; private set; } = [];
    public ulong IconHash { get; private set; }
    public string? ScreenshotFilePath { get; private set; }
    public IReadOnlyList<byte[]> Screenshots => _screenshots;

#if !WINDOWS
    /// <summary>
    /// With a cache, mods that share an icon hash share one buffer.
    /// </summary>
    internal void SetIcon(byte[] icon, ulong hash, ModIconCache? cache)
    {
        Icon = cache is not null && hash != 0 && icon.Length > 0 ? cache.GetOrAddBuffer(hash, icon) : icon;
        IconHash = hash;
    }
#endif

    public void AddScreenshot(byte[] screenshot) => _screenshots.Add(screenshot);

    internal void SetScreenshotFileSegments(string filePath, ScreenshotFileSegment[] segments)
    {
        ScreenshotFilePath = filePath;
        _screenshotSegments = segments;
    }

    /// <summary>
    /// Reads the screenshots that were left in the file when the mod was read.
    /// </summary>
    public IReadOnlyList<byte[]> LoadScreenshots()
    {
        if (_screenshots.Count > 0 || ScreenshotFilePath is null)
            return _screenshots;
        using var stream = File.OpenRead(ScreenshotFilePath);
        foreach (var segment in _screenshotSegments)
        {
            var buffer = new byte[segment.Length];
            stream.Position = segment.Offset;
            stream.ReadExactly(buffer);
            _screenshots.Add(buffer);
        }
        return _screenshots;
    }
}

public sealed class LocaleIniFile
{
    public string Description { get; init; } = "";
    public string Contents { get; init; } = "";
}

public sealed class LocaleIniSettings
{
    private readonly List<LocaleIniFile> _files = [];
    public IReadOnlyList<LocaleIniFile> Files => _files;
    public bool IsDirty { get; private set; }
    public void AddLocaleIniFile(LocaleIniFile file) { _files.Add(file); IsDirty = true; }
    public void ClearDirtyFlag() => IsDirty = false;
}

public sealed class InitFsSettings
{
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, byte[]> Files => _files;
    public bool IsDirty { get; private set; }
    public void EnsureCapacity(int capacity) => _files.EnsureCapacity(capacity);
    public void ModifyFile(string fileName, byte[] contents) { _files[fileName] = contents; IsDirty = true; }
    public void ClearDirtyFlag() => IsDirty = false;
}

public sealed class AutorunScript
{
    public string FileName { get; init; } = "";
    public byte[] Contents { get; init; } = [];
}

public sealed class AutorunScriptSettings
{
    private readonly List<AutorunScript> _scripts = [];
    public IReadOnlyList<AutorunScript> Scripts => _scripts;
    public bool IsDirty { get; private set; }
    public void AddScript(AutorunScript script) { _scripts.Add(script); IsDirty = true; }
    public void ClearDirtyFlag() => IsDirty = false;
}

/// <summary>
/// Version 1 player Lua list: file name to the texts added to it.
/// </summary>
public sealed class PlayerLuaModification
{
    private readonly Dictionary<string, List<string>> _content = [];
    public IReadOnlyDictionary<string, List<string>> AllModifications => _content;
    public bool IsDirty { get; private set; }

    public void AddModification(string key, string content)
    {
        if (!_content.TryGetValue(key, out var list))
            _content[key] = list = [];
        list.Add(content);
        IsDirty = true;
    }

    public void ClearDirtyFlag() => IsDirty = false;
}

/// <summary>
/// Lua changes per file, each file mapping a caller to the texts it adds. Version 1 lists have no
/// caller; they are kept under the list they came from.
/// </summary>
public sealed class LuaModifications
{
    public const string LegacyPlayerCaller = "PlayerLua";
    public const string LegacyPlayerKitCaller = "PlayerKitLua";

    private readonly Dictionary<string, Dictionary<string, List<string>>> _files = new(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, Dictionary<string, List<string>>> Files => _files;
    public bool IsDirty { get; private set; }

    public void EnsureFileCapacity(int capacity) => _files.EnsureCapacity(capacity);

    /// <summary>The callers dictionary is kept as given, not copied.</summary>
    public void SetFileOwned(string fileName, Dictionary<string, List<string>> callers)
    {
        _files[fileName] = callers;
        IsDirty = true;
    }

    public void AddFromLegacy(IReadOnlyDictionary<string, List<string>> player, IReadOnlyDictionary<string, List<string>> playerKit)
    {
        Add(player, LegacyPlayerCaller);
        Add(playerKit, LegacyPlayerKitCaller);

        void Add(IReadOnlyDictionary<string, List<string>> lists, string caller)
        {
            foreach (var (fileName, texts) in lists)
            {
                if (!_files.TryGetValue(fileName, out var callers))
                    _files[fileName] = callers = new(StringComparer.Ordinal);
                callers[caller] = [.. texts];
                IsDirty = true;
            }
        }
    }

    public void ClearDirtyFlag() => IsDirty = false;
}
