/*
 * Holds the editor's user options and persists them as indented JSON in a per-user local
 * application data folder. Current loads the file on first access and keeps that instance. Apply
 * replaces the instance and writes it out, and Save writes whatever Current holds. Reading and
 * writing both swallow errors: a missing or broken file yields default settings, and a failed
 * write is ignored.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenFM.Core.Assets;

/// <summary>The editor's user settings.</summary>
/// <remarks>Process-wide singleton loaded from (and persisted to) <c>%LocalAppData%\OpenEditor\settings.json</c>
/// through System.Text.Json.</remarks>
public sealed class OpenEditorSettings
{
    // ── Texture settings ────────────────────────────────────────────────
    [JsonInclude] public TextureExportFormat DefaultTextureAssetExportFormat { get; set; }
    [JsonInclude] public TextureExportFormat DefaultLegacyTextureExportFormat { get; set; }
    [JsonInclude] public DbTableExportFormat DefaultLegacyDbTableExportFormat { get; set; }
    /// <summary>For batch exports: only export files whose names match the editor's current filter.</summary>
    [JsonInclude] public bool OnlyBatchExportFilesMatchingActiveFilter { get; set; }
    /// <summary>For batch imports: only import files whose names match the editor's current filter.</summary>
    [JsonInclude] public bool OnlyBatchImportFilesMatchingActiveFilter { get; set; }
    /// <summary>DDS compression level, clamped to 0–12.</summary>
    private int _globalCompressionLevel = 1;
    /// <summary>
    /// Values read from the settings file also pass through this setter, so a stored 20 loads as 12
    /// and -3 as 0.
    /// </summary>
    [JsonInclude]
    public int GlobalCompressionLevel
    {
        get => _globalCompressionLevel;
        set => _globalCompressionLevel = Math.Clamp(value, 0, 12);
    }
    /// <summary>
    /// Properties missing from the file keep these initializer defaults, because deserialization
    /// fills a newly constructed instance.
    /// </summary>
    [JsonInclude] public bool GenerateChecksums { get; set; } = true;
    [JsonInclude] public bool AllowAddingLegacyFilesInBatchImport { get; set; } = true;
    [JsonInclude] public bool AllowAddingEbxAssetsInBatchImport { get; set; } = true;
    [JsonInclude] public bool AcceptOtherTextureFormatsForDDSBatchImport { get; set; }
    [JsonInclude] public bool ResizeBasedOnOriginalTexture { get; set; } = true;
    [JsonInclude] public bool TexturesFitToWindow { get; set; } = true;
    [JsonInclude] public bool OverrideGuidsOfImportedAddedEbxAssets { get; set; }
    [JsonInclude] public TextureResizeMode FaceImportTextureResizeMode { get; set; }
    [JsonInclude] public TextureResizeMode LegacyTextureResizeMode { get; set; }
    [JsonInclude] public TextureResizeMode EbxTextureBatchResizeMode { get; set; }

    // ── Tweaks ──────────────────────────────────────────────────────────
    [JsonInclude] public bool AddMouthbagForNewlyCreatedFaces { get; set; }
    [JsonInclude] public bool AutomaticallyConvertOldFaceMeshes { get; set; } = true;
    [JsonInclude] public bool CopyFolderPathAfterFaceImport { get; set; }

    // ── User interface ──────────────────────────────────────────────────
    /// <summary>Whole-UI scale factor, clamped to 0.75–2.0 (1.0 = default).</summary>
    private double _uiScale = 1d;
    /// <summary>
    /// The same clamping applies on load, e.g. a stored 3.0 becomes 2.0.
    /// </summary>
    [JsonInclude]
    public double UiScale
    {
        get => _uiScale;
        set => _uiScale = Math.Clamp(value, 0.75, 2.0);
    }
    [JsonInclude] public bool HidePropertyGridOnTextureView { get; set; }
    [JsonInclude] public bool HidePropertyGridOnMeshView { get; set; }
    [JsonInclude] public bool HidePropertyGridOnAudioView { get; set; }
    [JsonInclude] public bool HideReferencesPane { get; set; }

    // ── Performance ─────────────────────────────────────────────────────
    [JsonInclude] public bool LowMemoryMode { get; set; }

    // ── Advanced ────────────────────────────────────────────────────────
    [JsonInclude] public bool FullyLoadEbxAssets { get; set; }
    [JsonInclude] public bool AutoDecompressIbxFilesWhenExporting { get; set; }
    [JsonInclude] public bool AutoCompressIbxFilesWhenImporting { get; set; }

    // ── Persistence ─────────────────────────────────────────────────────
    public static string SettingsPath
    {
        get
        {
            // Each access creates the folder if needed, so SaveTo can write without checking that
            // the directory exists.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenEditor");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "settings.json");
        }
    }

    private static OpenEditorSettings? _current;
    /// <summary>Process-wide singleton, loaded on first use.</summary>
    public static OpenEditorSettings Current => _current ??= Load();

    /// <summary>Writes <see cref="Current"/> to <see cref="SettingsPath"/>.</summary>
    public static void Save() => Current.SaveTo(SettingsPath);

    /// <summary>Swaps <paramref name="edited"/> in as the process-wide settings and persists it.</summary>
    public static void Apply(OpenEditorSettings edited)
    {
        // A null argument throws before the current settings are touched, so nothing is replaced
        // or saved.
        _current = edited ?? throw new ArgumentNullException(nameof(edited));
        Save();
    }

    public static OpenEditorSettings Load() => LoadFrom(SettingsPath);

    public static OpenEditorSettings LoadFrom(string path)
    {
        // A missing file, or any error while reading or parsing, returns a new default instance
        // instead of throwing.
        try { if (File.Exists(path)) return FromJson(File.ReadAllText(path)); }
        catch { /* unreadable/corrupt — fall back to defaults */ }
        return new OpenEditorSettings();
    }

    public void SaveTo(string path)
    {
        try { File.WriteAllText(path, ToJson()); }
        catch { /* settings persistence is best-effort */ }
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
    /// <summary>
    /// JSON that is just the literal null deserializes to null, which is replaced by defaults here.
    /// </summary>
    public static OpenEditorSettings FromJson(string json) => JsonSerializer.Deserialize<OpenEditorSettings>(json, JsonOptions) ?? new OpenEditorSettings();

    /// <summary>Shallow copy of these settings.</summary>
    public OpenEditorSettings Clone() => (OpenEditorSettings)MemberwiseClone();

    /// <summary>
    /// Enums are written and read by name, and property names match without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
