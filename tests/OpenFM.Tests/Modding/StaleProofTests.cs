using Modding;
using OpenFM.OverlayLaunchPlugin;
using Sdk;
using Sdk.SuperBundles.Toc;
using static OpenFM.Stubs.ModdingGame.ModdingGameBuilder;

namespace OpenFM.Tests.Modding;

public sealed class StaleProofTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("stale-proof-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task A_prepared_registry_pointed_back_at_the_game_one_makes_the_proof_stale()
    {
        var gameDir = Path.Combine(_dir, "game");
        Build(gameDir);
        var path = Path.Combine(_dir, "a.fifamod");
        WriteMod(path, "A", Scoreboard());
        var mods = new List<Mod> { ModReader.Read(path, Game, "FC27") };
        using var executor = new ModExecutor(new FileSystem(gameDir), Game) { OfflineQaSkipBaseFileLinks = true };
        Entry.RegisterMods(executor, mods);
        Assert.Equal(0, await Entry.WrapPrepared(executor.ExecuteAsync(mods), executor, mods));

        // The prepared bundle's registry entry is pointed back at the game's empty registry.
        var preparedData = Path.Combine(gameDir, "ModData", "Data", "Win32");
        MutableSuperBundleToc game, prepared;
        using (var stream = File.OpenRead(Path.Combine(gameDir, "Data", "Win32", SuperBundleName + ".toc")))
            game = MutableSuperBundleTocReader.Read(stream, Game);
        using (var stream = File.OpenRead(Path.Combine(preparedData, SuperBundleName + ".toc")))
            prepared = MutableSuperBundleTocReader.Read(stream, Game);
        prepared.InlineReadBundles[BundleName].Entries[2] = game.InlineReadBundles[BundleName].Entries[2];
        using (var stream = File.Create(Path.Combine(preparedData, SuperBundleName + ".toc")))
            SuperBundleTocWriter.Write(stream, prepared, Game, false);
        Directory.CreateDirectory(Path.Combine(preparedData, "basegame"));
        File.Copy(Path.Combine(gameDir, "Data", "Win32", "basegame", "cas_01.cas"), Path.Combine(preparedData, "basegame", "cas_01.cas"), true);

        Assert.Throws<InvalidDataException>(() => Entry.Launch(executor, Path.Combine(gameDir, "FC27.exe"), ""));
        Assert.False(File.Exists(Path.Combine(gameDir, "FC27.started")));
    }
}
