using System.Buffers.Binary;
using System.Text;
using OpenFM.Core.Assets;

namespace OpenFM.Tests.Assets;

public class LocaleAndSettingsTests
{
    [Fact]
    public void LocaleIniEditKeepsUntouchedLinesByteForByte()
    {
        byte[] original = Encoding.UTF8.GetBytes("; locale\r\n[LOCALE]\r\nLang =  eng_us  \r\n[OTHER]\r\nx=1");
        var ini = LocaleIniFile.Parse(original);
        Assert.Equal("eng_us", ini.Get("locale", "LANG"));
        ini.Set("LOCALE", "Lang", "eng_us");
        Assert.False(ini.IsModified);
        Assert.Equal(original, ini.Serialize());

        ini.Set("LOCALE", "Lang", "fre_fr");
        ini.Set("OTHER", "y", "2");
        ini.Set("NEW", "z", "3");
        Assert.Equal("; locale\r\n[LOCALE]\r\nLang =  fre_fr\r\n[OTHER]\r\nx=1\r\ny = 2\r\n[NEW]\r\nz = 3\r\n", ini.GetText());
        Assert.Equal(4, ini.Entries.Count);
    }

    /// <summary>A plaintext t3db with one loc table "gFXC": u32 key "jhKj", 16-byte string "ZbYb".</summary>
    static byte[] LocDb(params (uint Key, string Text)[] rows)
    {
        const int width = 20;
        var block = new byte[40 + 2 * 16 + rows.Length * width];
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(8), width);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(12), width * 8);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(20), (ushort)rows.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(block.AsSpan(22), (ushort)rows.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(28), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(40), 3);            // integer
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(40 + 12), 32);
        "jhKj"u8.CopyTo(block.AsSpan(40 + 8));
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(56 + 4), 32);      // string at bit 32
        "ZbYb"u8.CopyTo(block.AsSpan(56 + 8));
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(56 + 12), 16 * 8);
        for (int i = 0; i < rows.Length; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(72 + i * width), rows[i].Key);
            Encoding.UTF8.GetBytes(rows[i].Text).CopyTo(block, 72 + i * width + 4);
        }
        var file = new byte[32 + block.Length];
        "DB"u8.CopyTo(file);
        BinaryPrimitives.WriteUInt64LittleEndian(file.AsSpan(8), (ulong)file.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), 1);
        "gFXC"u8.CopyTo(file.AsSpan(24));
        block.CopyTo(file, 32);
        return file;
    }

    [Fact]
    public void LocStringTableEditsSerializeAndTsvRoundTrip()
    {
        var db = LocStringDb.Load(LocDb((1, "Hello"), (2, "Bye"), (1, "Again")));
        Assert.Equal(("Hello", 3), (db.Get(1), db.Count));
        Assert.Equal(2, db.Set(1, "Hi"));
        Assert.Throws<ArgumentException>(() => db.Set(2, "far more than sixteen bytes"));

        var reloaded = LocStringDb.Load(db.Serialize());
        Assert.Equal(["Hi", "Bye", "Hi"], reloaded.Entries.Select(e => e.Value));
        string tsv = LocStringDb.ToTsv(reloaded).Replace("Bye", "Ciao");
        Assert.Equal(1, LocStringDb.ApplyTsv(reloaded, tsv));
        Assert.Equal("Ciao", reloaded.Get(2));

        Assert.Throws<LocStringDbEncryptedException>(() => LocStringDb.Load(new byte[64]));
        byte[] broken = LocDb((1, "x"));
        broken[8]++;   // totalSize no longer matches
        Assert.Throws<LocStringDbFormatException>(() => LocStringDb.Load(broken));
    }

    [Fact]
    public void SettingsRoundTripClampAndFallBack()
    {
        var s = OpenEditorSettings.FromJson("{\"globalCompressionLevel\": 20, \"UiScale\": 3.0, \"LegacyTextureResizeMode\": \"Resize\"}");
        Assert.Equal((12, 2.0, TextureResizeMode.Resize, true), (s.GlobalCompressionLevel, s.UiScale, s.LegacyTextureResizeMode, s.GenerateChecksums));

        string path = Path.Combine(Path.GetTempPath(), "openfm-settings-" + Guid.NewGuid() + ".json");
        s.DefaultTextureAssetExportFormat = TextureExportFormat.Png;
        s.SaveTo(path);
        Assert.Contains("\"Png\"", File.ReadAllText(path));
        Assert.Equal(TextureExportFormat.Png, OpenEditorSettings.LoadFrom(path).DefaultTextureAssetExportFormat);

        File.WriteAllText(path, "{ not json");
        Assert.Equal(1, OpenEditorSettings.LoadFrom(path).GlobalCompressionLevel);
        File.Delete(path);
    }
}
