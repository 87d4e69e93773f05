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
