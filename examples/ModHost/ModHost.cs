// The mod manager's part around 004_Modding and the 005 launch plug-in, and no more:
//   ModHost <game dir> <mod file>... [--revert]
// Picks the game profile whose executable the game folder holds, registers the game's types,
// opens the game folder, reads the mods, lets the plug-in see them, applies them into
// <game dir>/ModData, prints what was written, launches the game's executable through the plug-in
// and, with --revert, swaps the ModData folders in. A refused input ends in one line on the error
// output and 1.
using Modding;
using OpenFM.OverlayLaunchPlugin;
using OpenFM.Stubs.ModdingGame;
using Sdk;
using Sdk.Games;

namespace ModHost;

public static class Host
{
    public static async Task<int> RunAsync(string[] args, TextWriter output, TextWriter error)
    {
        var revert = args.Contains("--revert");
        var paths = args.Where(a => a != "--revert").ToArray();
        if (paths.Length < 2)
        {
            error.WriteLine("usage: ModHost <game dir> <mod file>... [--revert]");
            return 1;
        }
        var gameDir = Path.GetFullPath(paths[0]);
        var modFiles = paths[1..];

        var game = GameInfo.FindGameInfos().FirstOrDefault(g => File.Exists(Path.Combine(gameDir, g.Name + ".exe")));
        if (game is null)
        {
            error.WriteLine($"No game profile for {gameDir}: it holds no game executable.");
            return 1;
        }
        // The game's generated types, here those of the made-up game.
        ModdingGameBuilder.RegisterTypes();

        try
        {
            var fileSystem = new FileSystem(gameDir);
            var mods = modFiles.Select(path => ModReader.Read(path, game, game.Name)).ToList();
            // Hard links need Windows; elsewhere the unchanged game files stay where they are.
            using var executor = new ModExecutor(fileSystem, game) { OfflineQaSkipBaseFileLinks = !OperatingSystem.IsWindows() };

            Entry.RegisterMods(executor, mods);
            var result = await Entry.WrapPrepared(executor.ExecuteAsync(mods), executor, mods);
            output.WriteLine($"prepared {mods.Count} mod(s) for {game.DisplayName}: result {result}");
            var modData = Path.Combine(fileSystem.BasePath, "ModData");
            foreach (var file in Directory.EnumerateFiles(modData, "*", SearchOption.AllDirectories).Order())
                output.WriteLine($"  wrote {Path.GetRelativePath(modData, file)} ({new FileInfo(file).Length} bytes)");
            if (result != 0)
                return result;

            var exe = game.Name + ".exe";
            var launched = Entry.Launch(executor, Path.Combine(gameDir, exe), "-dataPath ModData");
            output.WriteLine(launched ? $"launched {exe} through the plug-in" : "the plug-in left the launch to the host");

            if (revert)
            {
                await executor.RevertInstallation("ModData");
                output.WriteLine("game folders swapped: the originals are now original_Data and original_Patch");
            }
            return 0;
        }
        catch (Exception e) when (e is InvalidDataException or FileNotFoundException or DirectoryNotFoundException)
        {
            error.WriteLine(e.Message);
            return 1;
        }
    }
}
