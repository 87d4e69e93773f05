// The mod manager's part around 004_Modding and the 005 launch plug-in, and no more:
//   ModHost <game dir> <mod file>... [--revert]
// Picks the game profile named by the mods, opens the game folder, reads the mods, lets the
// plug-in see them, applies them into <game dir>/ModData, prints what was written, launches the
// game's FC27.exe through the plug-in and, with --revert, swaps the ModData folders in.
using Modding;
using OpenFM.OverlayLaunchPlugin;
using Sdk;
using Sdk.Games;

var revert = args.Contains("--revert");
var paths = args.Where(a => a != "--revert").ToArray();
if (paths.Length < 2)
{
    Console.Error.WriteLine("usage: ModHost <game dir> <mod file>... [--revert]");
    return 1;
}
var gameDir = Path.GetFullPath(paths[0]);
var modFiles = paths[1..];

if (!ModReader.TryReadGameName(modFiles[0], out var gameName))
{
    Console.Error.WriteLine($"{modFiles[0]} is not a mod file.");
    return 1;
}
var game = GameInfo.FindGameInfos().FirstOrDefault(g => g.Name.Equals(gameName, StringComparison.OrdinalIgnoreCase));
if (game is null)
{
    Console.Error.WriteLine($"No game profile for {gameName}.");
    return 1;
}

var fileSystem = new FileSystem(gameDir);
var mods = modFiles.Select(path => ModReader.Read(path, game, game.Name)).ToList();
// Hard links need Windows; elsewhere the unchanged game files stay where they are.
using var executor = new ModExecutor(fileSystem, game) { OfflineQaSkipBaseFileLinks = !OperatingSystem.IsWindows() };

Entry.RegisterMods(executor, mods);
var result = await Entry.WrapPrepared(executor.ExecuteAsync(mods), executor, mods);
Console.WriteLine($"prepared {mods.Count} mod(s) for {game.DisplayName}: result {result}");
var modData = Path.Combine(fileSystem.BasePath, "ModData");
foreach (var file in Directory.EnumerateFiles(modData, "*", SearchOption.AllDirectories).Order())
    Console.WriteLine($"  wrote {Path.GetRelativePath(modData, file)} ({new FileInfo(file).Length} bytes)");
if (result != 0)
    return result;

var launched = Entry.Launch(executor, Path.Combine(gameDir, "FC27.exe"), "-dataPath ModData");
Console.WriteLine(launched ? "launched FC27.exe through the plug-in" : "the plug-in left the launch to the host");

if (revert)
{
    await executor.RevertInstallation("ModData");
    Console.WriteLine("game folders swapped: the originals are now original_Data and original_Patch");
}
return 0;
