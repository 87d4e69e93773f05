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
    private async Task<ModExecutor> PrepareAsync(GameInfo game, params ModAsset[] assets)
    {
        Build(GameDir);
        var path = Path.Combine(_dir, "a.fifamod");
        WriteMod(path, "A", [new ModAsset("ebx", EbxName, "A"u8.ToArray()), .. assets]);
        var mods = new List<Mod> { ModReader.Read(path, Game, "FC27") };
        var executor = new ModExecutor(new FileSystem(GameDir), game) { OfflineQaSkipBaseFileLinks = true };
        Entry.RegisterMods(executor, mods);
        Assert.Equal(0, await Entry.WrapPrepared(executor.ExecuteAsync(mods), executor, mods));
        return executor;
    }

    [Fact]
    public async Task A_prepared_FC27_folder_verifies_and_launches_with_its_range()
    {
        using var executor = await PrepareAsync(Game, Scoreboard());
        Assert.True(File.Exists(Path.Combine(PreparedPatch, "fet27-overlay-slot31-proof.json")));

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
        using var executor = await PrepareAsync(Game, Scoreboard());
        // mods.json changed after the proof was written.
        File.AppendAllText(Path.Combine(PreparedPatch, "mods.json"), " ");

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
