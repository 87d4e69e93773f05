// Builds the made-up game folder that the ModHost example opens: ModdingGame <game dir> [mod dir]
// With a mod folder, also writes two sample mods that both change the scoreboard layout Ebx, and
// c.fifamod, which changes a legacy file, adds a player Lua target, an overlay and its registry row.
// Run from the repository root, it copies the compression library stand-in from stubs/out.
using OpenFM.Stubs.ModdingGame;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: ModdingGame <game dir> [mod dir]");
    return 1;
}
ModdingGameBuilder.Build(args[0], Path.GetFullPath(Path.Combine("stubs", "out", "oo2core_9_win64.dll")));
if (args.Length > 1)
{
    ModdingGameBuilder.WriteSampleMods(args[1]);
}
Console.WriteLine($"game folder written to {args[0]}");
return 0;
