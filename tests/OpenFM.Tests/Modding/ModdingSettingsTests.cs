using Modding.Categories;
using Modding.Utilities;

namespace OpenFM.Tests.Modding;

public sealed class ModdingSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("modding-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_sub_category_byte_maps_to_its_main_category_enum()
    {
        Assert.Equal(ModLegacySubCategory.Database, ModCategories.MapSubCategory(ModMainCategory.Legacy, 3));
        Assert.Equal(ModKitsSubCategory.Custom, ModCategories.MapSubCategory(ModMainCategory.Kits, 255));
    }

    [Fact]
    public async Task Settings_round_trip_and_a_corrupt_file_is_kept_as_backup_and_replaced()
    {
        var path = Path.Combine(_dir, "liveeditor.json");
        await JsonConfigStore.SaveAsync(new LiveEditorConfig { AutoLaunchLiveEditor = true, LauncherPath = "le.exe" }, path);
        Assert.Equal(new LiveEditorConfig { AutoLaunchLiveEditor = true, LauncherPath = "le.exe" },
            await JsonConfigStore.LoadAsync(path, () => new LiveEditorConfig()));

        File.WriteAllText(path, "{ not json");
        var loaded = await JsonConfigStore.LoadAsync(path, () => new LiveEditorConfig { LauncherPath = "default" });

        Assert.Equal("default", loaded.LauncherPath);
        Assert.Equal("{ not json", File.ReadAllText(path + ".bak"));
        Assert.Contains("default", File.ReadAllText(path));
    }
}
