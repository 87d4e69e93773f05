using System.Buffers.Binary;
using System.Text;
using System.Xml.Linq;
using OpenFM.Core.Format;
using OpenFM.Core.Frostbite;
using OpenFM.Core.LegacyDb;

namespace OpenFM.Tests.Core;

public class LegacyDbTests
{
    /// <summary>Schema: teams (Tm01) keyed by id, with a name string and a rating stored from 1.</summary>
    internal const string MetaXml = """
        <database name="fifa_ng_db">
          <table name="teams" shortname="Tm01">
            <fields>
              <field name="teamid" shortname="tmId" type="DBOFIELDTYPE_INTEGER" depth="16" rangelow="0" rangehigh="65535" key="True" update="True" />
              <field name="teamname" shortname="tmNm" type="DBOFIELDTYPE_STRING" depth="64" update="True" />
              <field name="rating" shortname="tmRt" type="DBOFIELDTYPE_INTEGER" depth="7" rangelow="1" rangehigh="99" update="True" />
            </fields>
          </table>
        </database>
        """;
    internal static readonly DbMeta Meta = DbMeta.Parse(XDocument.Parse(MetaXml));

    /// <summary>A table block: the 40-byte header, the column descriptors, then room for <paramref name="capacity"/> records.</summary>
    static T3DbTable Block(string name, int count, int capacity, params (uint Type, int Bit, string Short, int Depth)[] fields)
    {
        int bits = fields.Max(f => f.Bit + f.Depth), width = (bits + 7) / 8, records = 40 + 16 * fields.Length;
        var block = new byte[records + capacity * width];
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(8), (uint)width);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(12), (uint)bits);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(20), (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(22), (ushort)capacity);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(28), (uint)fields.Length);
        for (int i = 0; i < fields.Length; i++)
        {
            var at = block.AsSpan(40 + 16 * i);
            BinaryPrimitives.WriteUInt32LittleEndian(at, fields[i].Type);
            BinaryPrimitives.WriteUInt32LittleEndian(at[4..], (uint)fields[i].Bit);
            Encoding.ASCII.GetBytes(fields[i].Short).CopyTo(at[8..]);
            BinaryPrimitives.WriteUInt32LittleEndian(at[12..], (uint)fields[i].Depth);
        }
        DbHeaderHash.FinalizeTableTail(block);
        return T3DbFile.Read(new T3DbFile { Version = 3, Tables = [new T3DbTable { ShortName = name, Fields = [], RawBlock = block }] }.ToBytes()).Tables[0];
    }

    /// <summary>The vanilla database: teams 1 Alpha (80) and 2 Beta (70), one spare slot; and a table the schema lacks.</summary>
    internal static byte[] Vanilla(int capacity = 3)
    {
        var teams = Block("Tm01", 2, capacity, (0, 0, "tmNm", 64), (1, 64, "tmId", 16), (1, 80, "tmRt", 7));
        var extra = Block("Xtra", 0, 0, (1, 0, "xxId", 8));
        var doc = DbDocument.Join(new T3DbFile { Version = 3, Tables = [teams, extra] }, Meta);
        var view = doc.RequireTable("teams");
        view.SetText(0, view.RequireColumn("teamid"), "1"); view.SetText(0, view.RequireColumn("teamname"), "Alpha"); view.SetText(0, view.RequireColumn("rating"), "80");
        view.SetText(1, view.RequireColumn("teamid"), "2"); view.SetText(1, view.RequireColumn("teamname"), "Beta"); view.SetText(1, view.RequireColumn("rating"), "70");
        var bytes = doc.Save();
        DbHeaderHash.Finalize(bytes);
        return bytes;
    }

    internal static DbDocument Open(byte[] bytes) => DbDocument.Join(T3DbFile.Read(bytes), Meta);

    [Fact]
    public void TableExportsAsText()
    {
        var doc = Open(Vanilla());
        Assert.Equal("teamid\tteamname\trating\n1\tAlpha\t80\n2\tBeta\t70\n", DbTextInterop.ExportTableToString(doc.RequireTable("Tm01")));
        // The rating is stored less its range low.
        Assert.Equal(79ul, doc.Db.Table("Tm01")!.GetRaw(0, doc.Db.Table("Tm01")!.Field("tmRt")!));
    }

    [Fact]
    public void TextImportUpdatesCellsThatSurviveASave()
    {
        var doc = Open(Vanilla());
        var result = DbTextInterop.ImportTable(doc.RequireTable("teams"), new StringReader("teamid\trating\tunknown\n1\t85\tx\n2\t70\ty\n"));
        Assert.Equal((1, 1, 2, 1), (result.RowsUpdated, result.CellsChanged, result.ColumnsMatched, result.ColumnsIgnored));
        var back = Open(doc.Save()).RequireTable("teams");
        Assert.Equal("85", back.GetText(0, back.RequireColumn("rating")));

        // A quoted CSV cell with a line break stays in its own record.
        var teams = doc.RequireTable("teams");
        DbTextInterop.ImportTable(teams, new StringReader("teamid,teamname\n1,\"Al\npha\"\n2,Bravo\n"), ',');
        Assert.Equal(("Al\npha", "Bravo"), (teams.GetText(0, teams.RequireColumn("teamname")), teams.GetText(1, teams.RequireColumn("teamname"))));
    }

    [Fact]
    public void RowInsertFillsASpareSlotThenGrowsTheBlock()
    {
        var doc = Open(Vanilla());
        Assert.True(DbRowInsert.TryAppendRow(doc, "teams", new Dictionary<string, object> { ["teamid"] = 3, ["teamname"] = "Gamma", ["rating"] = 60 }, out _));
        Assert.True(DbHeaderHash.VerifyTableTail(doc.Db.Table("Tm01")!.RawBlock));
        Assert.False(DbRowInsert.TryAppendRow(doc, "teams", new Dictionary<string, object> { ["teamid"] = 4 }, out var full));
        Assert.Contains("FULL", full);

        var grown = Open(DbRowInsert.AppendRowResized(doc, "teams", new Dictionary<string, object> { ["teamid"] = 4, ["teamname"] = "Delta", ["rating"] = 50 }, out _).Save());
        var teams = grown.RequireTable("teams");
        Assert.Equal(4, teams.RowCount);
        Assert.Equal(("Gamma", "Delta", "50"), (teams.GetText(2, teams.RequireColumn("teamname")), teams.GetText(3, teams.RequireColumn("teamname")), teams.GetText(3, teams.RequireColumn("rating"))));
    }

    internal static byte[] Edit(byte[] db, Action<DbTableView> edit)
    {
        var doc = Open(db);
        edit(doc.RequireTable("teams"));
        return doc.Save();
    }

    [Fact]
    public void MergeAppliesEachProvidersChangesAgainstVanilla()
    {
        var vanilla = Vanilla();
        var keys = DbKeyMap.FromMeta(Meta, "meta");
        var a = Edit(vanilla, t => t.SetText(0, t.RequireColumn("rating"), "90"));
        var b = Edit(vanilla, t => t.SetText(1, t.RequireColumn("teamname"), "Bravo"));
        var bDoc = Open(b);
        DbRowInsert.TryAppendRow(bDoc, "teams", new Dictionary<string, object> { ["teamid"] = 7, ["teamname"] = "New", ["rating"] = 40 }, out _);
        b = bDoc.Save();

        var delta = DbDelta.Compute(VanillaIndex.Build(T3DbFile.Read(vanilla), keys), T3DbFile.Read(b), "b");
        Assert.Equal((1, 1, 0), (delta.TotalAdded, delta.TotalModified, delta.TotalDeleted));

        var merged = DbMerge.Merge(vanilla, [("a", a), ("b", b)], keys);
        Assert.Equal("b", merged.BaseName);
        Assert.True(merged.Changed);
        Assert.True(DbHeaderHash.Verify(merged.Bytes));
        Assert.Equal("teamid\tteamname\trating\n1\tAlpha\t90\n2\tBravo\t70\n7\tNew\t40\n",
            DbTextInterop.ExportTableToString(Open(merged.Bytes).RequireTable("teams")));
    }

    [Fact]
    public void DbModCarriesTheDatabaseAsALegacyChunk()
    {
        FrostbiteFileTests.LoadCompressionFromGameFolder();
        var db = Vanilla();
        var target = new DbCollectorTarget("legacy/collector", Guid.NewGuid(), 0xABCD, true);
        var doc = DbModExporter.BuildDocument(db, target, new DbModExportOptions { GameVersion = 5, H32 = 0x1_2345_6789 });
        var bytes = FifaModWriter.ToBytes(doc);
        var mod = FifaModReader.Read(new MemoryStream(bytes), 0);
        var chunk = Assert.Single(mod.Chunks);
        Assert.Equal(("data/db/fifa_ng_db.db", 0x1_2345_6789ul, (uint)db.Length), (chunk.LegacyFileName, chunk.H32, chunk.LogicalSize));
        Assert.True(mod.Collectors["legacy/collector"].InPatch);
        Assert.Equal(db, Decompression.DecompressResource(FifaModReader.ReadPayload(new MemoryStream(bytes), 0, chunk.Data)));
    }

    [Fact]
    public void DatabaseChecksRefuseBadMagicAMismatchedCrcAndTablesTheSchemaLacks()
    {
        var db = Vanilla();
        Assert.True(DbHeaderHash.Verify(db));
        var tampered = (byte[])db.Clone();
        tampered[2] ^= 1;   // the version byte, inside the hashed prefix
        Assert.False(DbHeaderHash.Verify(tampered));
        tampered[0] = (byte)'X';
        Assert.Contains("magic", Assert.Throws<InvalidDataException>(() => T3DbFile.Read(tampered)).Message);

        var doc = Open(db);
        Assert.NotNull(doc.Db.Table("Xtra"));
        Assert.Null(doc.Table("Xtra"));
        Assert.False(DbRowInsert.TryAppendRow(doc, "Xtra", new Dictionary<string, object>(), out var note));
        Assert.Contains("no table", note);
        Assert.Throws<ArgumentException>(() => DbRowInsert.AppendRowResized(doc, "Xtra", new Dictionary<string, object>(), out _));
    }
}
