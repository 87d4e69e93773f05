// Builds the made-up game folder that the ModHost example opens: ModdingGame <game dir> [mod dir]
// With a mod folder, also writes two sample mods that both change the scoreboard layout Ebx, and
// c.fifamod, which changes a legacy file, adds a player Lua target and an overlay registry row.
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
    Directory.CreateDirectory(args[1]);
    ModdingGameBuilder.WriteMod(Path.Combine(args[1], "a.fifamod"), "Scoreboard A",
        new("ebx", ModdingGameBuilder.EbxName, "scoreboard from mod A"u8.ToArray()),
        new("res", ModdingGameBuilder.ResName, "scoreboard res from mod A"u8.ToArray()));
    ModdingGameBuilder.WriteMod(Path.Combine(args[1], "b.fifamod"), "Scoreboard B",
        new("ebx", ModdingGameBuilder.EbxName, "scoreboard from mod B"u8.ToArray()),
        new("chunk", "", "chunk from mod B"u8.ToArray(), ModdingGameBuilder.ChunkId));
    ModdingGameBuilder.WriteMod(Path.Combine(args[1], "c.fifamod"), ModdingGameBuilder.SampleMod());
}
Console.WriteLine($"game folder written to {args[0]}");
return 0;
