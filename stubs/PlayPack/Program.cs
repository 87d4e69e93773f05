// Writes the made-up FC27 game folder and two packs (a.ofm, b.ofm) for `openfm play`/`playset`,
// and prints the key line to pipe into openfm on stdin.
using OpenFM.Core.Format;
using OpenFM.Stubs;

if (args.Length < 2) { Console.Error.WriteLine("Usage: PlayPack <game dir> <pack dir>"); return 1; }
PlayPack.BuildGame(args[0], AppContext.BaseDirectory);
Directory.CreateDirectory(args[1]);
var key = new byte[32]; key[0] = 7;
PlayPack.WritePack(Path.Combine(args[1], "a.ofm"), "play", key, new OfmManifest { GameName = "FC27", Name = "A", Version = "1" },
    ("park.fifamod", PlayPack.Mod("Park", PlayPack.Park, 300)), ("lake.fifamod", PlayPack.Mod("Lake", PlayPack.Lake, 400)));
PlayPack.WritePack(Path.Combine(args[1], "b.ofm"), "play", key, new OfmManifest { GameName = "FC27", Name = "B", Version = "1" },
    ("park2.fifamod", PlayPack.Mod("Park 2", PlayPack.Park, 500)));
Console.WriteLine($"play={Convert.ToHexString(key)}");
return 0;
