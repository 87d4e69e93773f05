using System.Text;
using Microsoft.IO;
using Modding;
using Sdk;
using Sdk.Games;
using Sdk.Managers;
using static OpenFM.Stubs.ModdingGame.ModdingGameBuilder;

namespace OpenFM.Tests.Modding;

/// <summary>The ModHost example's own steps, from the game folder and mod files to the launch.</summary>
public sealed class ModHostTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("modhost-").FullName;
    private string GameDir => Path.Combine(_dir, "game");

    public void Dispose() => Directory.Delete(_dir, true);

    private static async Task<(int Result, string Output, string Error)> RunAsync(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var result = await global::ModHost.Host.RunAsync(args, output, error);
        return (result, output.ToString(), error.ToString());
    }

    /// <summary>FC27's formats, with a cache file of its own for reading the mod data back.</summary>
    private sealed class ReadBackFc27 : FIFAGameInfo
    {
        public override string Name => "FC27";
        public override Version FrostbiteVersion => FrostbiteVersions.V2025_1_2;
        public override string CacheName => "modhost-readback.cache";
    }

    [Fact]
    public async Task The_sample_mod_changes_its_legacy_file_lua_and_overlay_registry_and_launches_with_its_range()
    {
        var library = Path.Combine(AppContext.BaseDirectory, "oo2core_9_win64.dll");
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null && !File.Exists(library); dir = dir.Parent)
            library = Path.Combine(dir.FullName, "stubs", "out", "oo2core_9_win64.dll");
        Build(GameDir, library);
        WriteSampleMods(_dir);

        var (result, output, _) = await RunAsync(GameDir, Path.Combine(_dir, "a.fifamod"), Path.Combine(_dir, "b.fifamod"), Path.Combine(_dir, "c.fifamod"));

        Assert.Equal(0, result);
        Assert.Contains("wrote Patch/mods.json", output);
        Assert.Contains("launched FC27.exe through the plug-in", output);
        var started = Path.Combine(GameDir, "FC27.started");
        for (var i = 0; i < 100 && !File.Exists(started); i++)
            await Task.Delay(50);
        Assert.Contains("FET27_OVERLAY_MAXSET=45", File.ReadAllText(started));

        // The unchanged game files the host links in on Windows.
        var modData = Path.Combine(GameDir, "ModData");
        foreach (var folder in new[] { "Data", "Patch" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(GameDir, folder), "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(modData, Path.GetRelativePath(GameDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (!File.Exists(target))
                    File.Copy(file, target);
            }
        var game = new ReadBackFc27();
        var fs = new FileSystem(modData);
        var manager = new AssetManager(game, new ResourceManager(), fs, new RecyclableMemoryStreamManager());
        await manager.InitializeAsync(true, new Dictionary<ulong, string>
        {
            [global::Sdk.Hash.FnvHash.HashString64Lower(LegacyName)] = LegacyName,
            [ModExecutorHelperData.PlayerLuaHash] = PlayerScriptName,
        });
        File.Delete(Path.Combine(AppContext.BaseDirectory, game.CacheName));
        string Legacy(string name) => Encoding.UTF8.GetString(manager.LegacyFileManager.GetAsset(manager.LegacyFileManager.GetAssetEntry(name)).ToArray());
        Assert.Equal("settings from the sample mod", Legacy(LegacyName));
        Assert.Equal("Base()\n-- c.fifamod\nAssignFace(1, 2)\n", Legacy(PlayerScriptName));
        var registry = manager.GetEbxPartition(manager.GetEbxEntry(OverlayRegistryMerger.RegistryName));
        var row = Assert.Single(((global::Sdk.NativeObjects.Default.AttribsysDataAssetsCollection)registry.PrimaryInstance).AttribsysDataAssets);
        Assert.Equal("tournament_sample", row.AccessKey);
        var overlay = manager.GetEbxPartition(manager.GetEbxEntry(row.DataAsset.External.PartitionGuid));
        Assert.Equal(45, Assert.IsType<OpenFM.Stubs.ModdingGame.ScoreboardOverlay>(overlay.PrimaryInstance).overlay_basic_set);
    }

    [Fact]
    public async Task Refused_inputs_end_in_one_line_and_1()
    {
        Build(GameDir);
        var other = NewMod("FC26 mod");
        other.GameName = "FC26";
        var fc26 = Path.Combine(_dir, "fc26.fifamod");
        WriteMod(fc26, other);
        var truncated = Path.Combine(_dir, "truncated.fifamod");
        WriteMod(truncated, "truncated", new ModAsset("ebx", EbxName, "x"u8.ToArray()));
        File.WriteAllBytes(truncated, File.ReadAllBytes(truncated)[..^1]);
        var noLayout = Path.Combine(_dir, "nolayout");
        Directory.CreateDirectory(noLayout);
        File.Copy(Path.Combine(GameDir, "FC27.exe"), Path.Combine(noLayout, "FC27.exe"));

        foreach (var (args, message) in new[] { ([GameDir, fc26], "game mismatch"), ([GameDir, truncated], "invalid length"), (new[] { noLayout, truncated }, "layout.toc") })
        {
            var (result, _, error) = await RunAsync(args);
            Assert.Equal(1, result);
            Assert.Contains(message, Assert.Single(error.Split('\n', StringSplitOptions.RemoveEmptyEntries)));
        }
        Assert.False(Directory.Exists(Path.Combine(GameDir, "ModData")));
    }
}
