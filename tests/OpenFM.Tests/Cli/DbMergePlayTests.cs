// `openfm play` on a pack whose two mods each ship the game database: the legacy database merge,
// through the steps behind the launch-token check, on the made-up FC27 game of stubs/PlayPack.
using System.Buffers.Binary;
using System.Text;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Core.LegacyDb;
using OpenFM.Stubs;
using OpenFM.Tests.Core;

namespace OpenFM.Tests.Cli;

[Collection("openfm console")]
public class DbMergePlayTests
{
    const string DbPath = "data/db/fifa_ng_db.db", Collector = "core/chunkfiles/launch/db";
    static readonly Guid Manifest = new("0c0c0c0c-0000-0000-0000-000000000001"), VanillaDb = new("0c0c0c0c-0000-0000-0000-000000000002"),
        MetaChunk = new("0c0c0c0c-0000-0000-0000-000000000003"), DbA = new("0c0c0c0c-0000-0000-0000-000000000004"), DbB = new("0c0c0c0c-0000-0000-0000-000000000005");
    static readonly byte[] Key = [7, .. new byte[31]];

    /// <summary>The game: its toc (in Data/ and Patch/) lists a chunk collector naming the vanilla database and its meta.</summary>
    static string Game(byte[] vanilla)
    {
        var empty = new byte[80 + 24];
        foreach (var at in new[] { 4, 16, 28, 40, 48, 56 }) BinaryPrimitives.WriteInt64LittleEndian(empty.AsSpan(at), 80);
        var collector = ChunkCollector.Parse(empty);
        byte[] meta = Encoding.UTF8.GetBytes(LegacyDbTests.MetaXml);
        collector.AddEntry(new ChunkCollector.Entry { NameHash = Hashing.Fnv1_64(DbPath), ChunkId = VanillaDb, Size = (uint)vanilla.Length });
        collector.AddEntry(new ChunkCollector.Entry { NameHash = Hashing.Fnv1_64("data/db/fifa_ng_db-meta.xml"), ChunkId = MetaChunk, Size = (uint)meta.Length });
        var game = Directory.CreateTempSubdirectory("openfm-dbmerge").FullName;
        PlayPack.BuildGame(game, AppContext.BaseDirectory, [(Manifest, collector.Write().Bytes), (VanillaDb, vanilla), (MetaChunk, meta)]);
        Directory.CreateDirectory(Path.Combine(game, "Patch", "Win32"));
        File.Copy(Path.Combine(game, "Data", "Win32", "globals.toc"), Path.Combine(game, "Patch", "Win32", "globals.toc"));
        return game;
    }

    /// <summary>The installed database: the chunk <paramref name="id"/> as the output's Patch/ toc places it.</summary>
    static DbTableView Installed(string game, Guid id)
    {
        string root = Path.Combine(game, "OpenFM27ModData");
        Assert.True(Oodle.TryLoadFromGame(game), "run bash stubs/build.sh");
        TocChunk row = SuperBundleToc.Load(Path.Combine(root, "Patch", "Win32", "globals.toc"), true, true).Chunks.Single(c => c.Id == id);
        byte[] cas = File.ReadAllBytes(Path.Combine(root, "Patch", "Win32", "win32", "globals", $"cas_{row.CasIndex:D2}.cas"));
        return LegacyDbTests.Open(Decompression.DecompressResource(cas.AsSpan((int)row.DataOffset, (int)row.Size).ToArray())).RequireTable("teams");
    }

    [Fact]
    public void PlayMergesTheDatabasesOfTwoModsUnlessNoDbMerge()
    {
        var vanilla = LegacyDbTests.Vanilla();
        var a = LegacyDbTests.Edit(vanilla, t => t.SetText(0, t.RequireColumn("rating"), "90"));
        var b = LegacyDbTests.Edit(vanilla, t => t.SetText(1, t.RequireColumn("teamname"), "Bravo"));
        var game = Game(vanilla);
        var pack = Path.Combine(game, "db.ofm");
        PlayPack.WritePack(pack, "play", Key, new OfmManifest { GameName = "FC27", Name = "db", Version = "1" },
            ("a.fifamod", PlayPack.LegacyMod("A", DbPath, a, DbA, Collector, Manifest)), ("b.fifamod", PlayPack.LegacyMod("B", DbPath, b, DbB, Collector, Manifest)));

        Assert.Equal(0, PlayTests.Play(game, pack).Code);
        // The pack's first mod wins, so it is installed last and its chunk carries the merged database.
        var teams = Installed(game, DbA);
        Assert.Equal(("90", "Bravo"), (teams.GetText(0, teams.RequireColumn("rating")), teams.GetText(1, teams.RequireColumn("teamname"))));

        // Without the merge the last installed mod's database (the first in the pack) stands as shipped.
        var last = PlayTests.Play(game, pack, noDbMerge: true);
        Assert.Contains("merge DISABLED", last.Out);
        teams = Installed(game, DbA);
        Assert.Equal(("90", "Beta"), (teams.GetText(0, teams.RequireColumn("rating")), teams.GetText(1, teams.RequireColumn("teamname"))));
    }
}
