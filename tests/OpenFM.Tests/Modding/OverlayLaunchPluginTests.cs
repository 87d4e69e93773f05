using System.Security.Cryptography;
using System.Text.Json;
using Modding;
using OpenFM.OverlayLaunchPlugin;
using Sdk;
using Sdk.Games;
using static OpenFM.Stubs.ModdingGame.ModdingGameBuilder;

namespace OpenFM.Tests.Modding;

public sealed class OverlayLaunchPluginTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("overlay-").FullName;
    private string GameDir => Path.Combine(_dir, "game");
    private string PreparedPatch => Path.Combine(GameDir, "ModData", "Patch");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Applies one mod through the plug-in's hooks, as a host prepares a launch.</summary>
    private async Task<ModExecutor> PrepareAsync(GameInfo game)
    {
        Build(GameDir);
        var path = Path.Combine(_dir, "a.fifamod");
        WriteMod(path, "A", new ModAsset("ebx", EbxName, "A"u8.ToArray()));
        var mods = new List<Mod> { ModReader.Read(path, Game, "FC27") };
        var executor = new ModExecutor(new FileSystem(GameDir), game) { OfflineQaSkipBaseFileLinks = true };
        Entry.RegisterMods(executor, mods);
        Assert.Equal(0, await Entry.WrapPrepared(executor.ExecuteAsync(mods), executor, mods));
        return executor;
    }

    /// <summary>The overlay proof a preparation leaves for range 31.</summary>
    private void WriteProof(string modsJsonSha256) => File.WriteAllBytes(Path.Combine(PreparedPatch, "fet27-overlay-slot31-proof.json"),
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            Version = 1, Identity = "overlay-slot31-v1", GameHead = (uint)Head, ExeChangelist = 27001u, ModsJsonSha256 = modsJsonSha256,
            RegistrySha256 = "", ProbeSha256 = "", MaxSet = "31",
            Routes = new[] { new { Key = "tournament_cup", Partition = Guid.NewGuid(), Instance = Guid.NewGuid(), Slot = 31 } },
        }));

    private string ModsJsonSha256() => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(PreparedPatch, "mods.json"))));

    [Fact]
    public async Task A_prepared_FC27_folder_verifies_and_launches_with_its_range()
    {
        using var executor = await PrepareAsync(Game);
        WriteProof(ModsJsonSha256());

        Assert.True(Entry.Launch(executor, Path.Combine(GameDir, "FC27.exe"), "-test"));

        var started = Path.Combine(GameDir, "FC27.started");
        for (var i = 0; i < 100 && !File.Exists(started); i++)
            await Task.Delay(50);
        Assert.Contains("FET27_OVERLAY_MAXSET=31", File.ReadAllText(started));
        var ticket = File.ReadAllBytes(Path.Combine(PreparedPatch, "fet27-overlay-launch-ticket-v1.bin"));
        Assert.Equal("FET27-TICKET-001"u8.ToArray(), ticket[..16]);
        Assert.Equal(31, BitConverter.ToInt32(ticket, 16));
    }

    [Fact]
    public async Task A_stale_proof_stops_the_launch()
    {
        using var executor = await PrepareAsync(Game);
        WriteProof(new string('0', 64));

        Assert.Throws<InvalidDataException>(() => Entry.Launch(executor, Path.Combine(GameDir, "FC27.exe"), ""));
        Assert.False(File.Exists(Path.Combine(GameDir, "FC27.started")));
    }

    [Fact]
    public async Task Another_game_profile_is_left_to_the_host()
    {
        using var executor = await PrepareAsync(new FC26GameInfo());

        Assert.False(Entry.Launch(executor, Path.Combine(GameDir, "FC27.exe"), ""));
        Assert.False(File.Exists(Path.Combine(GameDir, "FC27.started")));
    }
}
