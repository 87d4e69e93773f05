/*
 * Maps a resource-type hash to a display name, a category and a flag saying whether that type was
 * found in real assets. Friendly, CategoryOf and IsKnown all read the single dictionary All and
 * fall back when a hash is missing. The flag defaults to true, so only the second group of entries
 * passes false. The table is built with indexer assignments, so a repeated hash would keep its
 * last entry instead of throwing. Friendly's fallback writes eight zero-padded uppercase hex
 * digits: a hash of 255 that isn't listed gives "Res_0x000000FF".
 */
namespace OpenFM.Core.Assets
{
    /// <summary>
    /// Friendly names and categories for res-type hashes.
    ///
    /// <para>Entries marked verified occur in real assets of the FC 26 Catalog; the rest are known
    /// from the engine but have no records in this build.</para>
    /// </summary>
    public static class ResTypeMap
    {
        /// <param name="VerifiedInFc26">False for the ones recovered from the SDK alone — names present
        /// in the engine but never instantiated in this build's Catalog.</param>
        public readonly record struct Info(string Name, ResCategory Category, bool VerifiedInFc26 = true);

        // Keyed by the compiled type hash.
        public static readonly IReadOnlyDictionary<uint, Info> All = new Dictionary<uint, Info>
        {
            [1809719482] = new("Texture",                              ResCategory.Texture),
            [2999215606] = new("NewWaveResource",                      ResCategory.Sound),
            [1082703742] = new("Fc26_AnimCine",                        ResCategory.Animation),
            [1236358868] = new("MeshSet",                              ResCategory.Mesh),
            [  237699831] = new("CompiledBytecode",                      ResCategory.Shader),
            [2111097993] = new("SerializedExpressionNodeGraph",        ResCategory.Script),
            [4051557053] = new("Fc26_MeshComputeWrap",                 ResCategory.Mesh),
            [3978812378] = new("Fc26_GpuBaseMesh",                     ResCategory.Mesh),
            [1767853325] = new("Fc26_WarpClothMeshExt",                ResCategory.Cloth),
            [1164764390] = new("Fc26_GpuAdjacency",                    ResCategory.Mesh),
            [ 532851035] = new("Fc26_GpuPsdLayers",                    ResCategory.Mesh),
            [2242672701] = new("EAClothAssetData",                     ResCategory.Cloth),
            [2246739542] = new("EAClothEntityData",                    ResCategory.Cloth),
            [1098224484] = new("PhysicsResource",                      ResCategory.Physics),
            [4012064892] = new("FifaPhysicsResourceData",              ResCategory.Physics),
            [2308456208] = new("SvgImage",                             ResCategory.Ui),
            [2021203061] = new("EmitterGraphResource",                 ResCategory.Data),
            [1116654036] = new("BundleRefTableResource",               ResCategory.Data),
            [ 568263367] = new("Fc26_WarpClothResource",               ResCategory.Cloth),
            [2462001475] = new("Fc26_WarpClothWrap",                   ResCategory.Cloth),
            [1892010814] = new("EnlightenDatabase",                    ResCategory.Enlighten),
            [1385670799] = new("Fc26_SoundGraph",                      ResCategory.Sound),
            [2951524386] = new("CompiledLuaResource",                  ResCategory.Script),
            [2358053410] = new("Fc26_StrandHairBind",                  ResCategory.Hair),
            [3296991843] = new("Fc26_StrandHair",                      ResCategory.Hair),
            [ 807553387] = new("Fc26_StrandHairSet",                   ResCategory.Hair),
            [ 896066231] = new("RawFileData",                          ResCategory.Data),
            [1761358476] = new("Fc26_SoundResource",                   ResCategory.Sound),
            [1104510480] = new("RenderTexture",                        ResCategory.Texture),
            [3335336582] = new("EnlightenStaticDatabase",              ResCategory.Enlighten),
            [2507944625] = new("AtlasTexture",                         ResCategory.Texture),
            [ 233504272] = new("IesResource",                          ResCategory.Data),
            [3323065162] = new("MeshEmitterResource",                  ResCategory.Data),
            [1734320561] = new("Fc26_CrowdMorph",                      ResCategory.Morph),
            [3963108231] = new("Fc26_HighResSlc",                      ResCategory.Script),
            [ 921957056] = new("IShaderDatabase",                      ResCategory.Shader),
            [2861328053] = new("Fc26_SoundSnapshot",                   ResCategory.Sound),
            [1000150664] = new("PSDResource",                          ResCategory.Texture),
            [2975519741] = new("EnlightenShaderDatabaseResource",      ResCategory.Enlighten),
            [4031712385] = new("Dx11ShaderProgramDatabase",            ResCategory.Shader),

            // Verified in the engine but never instantiated in the FC 26 Catalog.
            [2375970561] = new("PcaComponentWeightsResource",          ResCategory.Mesh,      false),
            [3120758496] = new("MeshAdjancencyResource",               ResCategory.Mesh,      false),
            [ 277989573] = new("MorphTargetsResource",                 ResCategory.Morph,     false),
            [1506253200] = new("FaceFxResource",                       ResCategory.Animation, false),
            [2432974693] = new("HavokPhysicsData",                     ResCategory.Physics,   false),
            [ 817145171] = new("OccluderMesh",                         ResCategory.Mesh,      false),
            [2904212733] = new("LargeParticleCloud",                   ResCategory.Data,      false),
            [2634061418] = new("UITtfFontFile",                        ResCategory.Ui,        false),
            [1369688147] = new("AssetBank",                            ResCategory.Sound,     false),
            [3944908039] = new("MorphResource",                        ResCategory.Morph,     false),
            [1391332665] = new("PlayerPresetResource",                 ResCategory.Data,      false),
            [ 367129390] = new("TerrainDecals",                        ResCategory.Data,      false),
            [2722002395] = new("TerrainLayerCombinations",             ResCategory.Data,      false),
            [ 480480774] = new("VisualTerrain",                        ResCategory.Mesh,      false),
            [ 587107016] = new("TerrainStreamingTree",                 ResCategory.Data,      false),
            [4022798120] = new("ZoneStreamerGrid",                     ResCategory.Data,      false),
            [2253528428] = new("LinearMediaAsset",                     ResCategory.Ui,        false),
            [1506732887] = new("EnlightenShaderDatabase",              ResCategory.Enlighten, false),
            [3497062097] = new("AnimTrackData",                        ResCategory.Animation, false),
            [1585851909] = new("LocalizedStringResource",              ResCategory.Ui,        false),
            [3414936839] = new("GtsoLut",                              ResCategory.Data,      false),
            [ 947691693] = new("EAClothData",                          ResCategory.Cloth,     false),
            [3328484960] = new("PamReplayResource",                    ResCategory.Animation, false),
            [3815705945] = new("HavokClothPhysicsData",                ResCategory.Cloth,     false),
            [2622466583] = new("HeightfieldDecal",                     ResCategory.Data,      false),
            [1548309670] = new("DxTexture",                            ResCategory.Texture,   false),
            [1987325384] = new("DelayLoadBundleResource",              ResCategory.Data,      false),
            [ 614472140] = new("MorphMaterialResource",                ResCategory.Morph,     false),
            [ 832408784] = new("RagdollResource",                      ResCategory.Physics,   false),
            [ 759670271] = new("SwfMovie",                             ResCategory.Ui,        false),
            [ 284222881] = new("DxShaderProgramDatabase",              ResCategory.Shader,    false),
            [ 250107011] = new("PersistenceDefRuntimeResource",        ResCategory.Data,      false),
            [ 787225978] = new("ScenarioDefRuntimeResource",           ResCategory.Data,      false),
            [ 249460116] = new("MeshComputeFaceAdjacencyResource",     ResCategory.Mesh,      false),
            [ 742268471] = new("MeshComputeIndexBufferResource",       ResCategory.Mesh,      false),
            [2180047695] = new("MeshComputeMeshDefinitionResource",    ResCategory.Mesh,      false),
            [3961224180] = new("AntResource",                          ResCategory.Animation, false),
            [1800105605] = new("Dx12PcRvmDatabase",                    ResCategory.Shader,    false),
            [1357441006] = new("Dx12NvRvmDatabase",                    ResCategory.Shader,    false),
            [4157374797] = new("Dx11NvRvmDatabase",                    ResCategory.Shader,    false),
            [2376165525] = new("Dx11RvmDatabase",                      ResCategory.Shader,    false),
            [1266695483] = new("PathfindingRuntimeResource",           ResCategory.Data,      false),
            [ 340128475] = new("AtlasGroupResource",                   ResCategory.Texture,   false),
            [  13901152] = new("RaceGroundTextureResource",            ResCategory.Texture,   false),
            [ 957823672] = new("MetaMorphTargetMeshResourceAsset",     ResCategory.Morph,     false),
            [1505489384] = new("FootballMetaMorphVertexRegionWeightsResource", ResCategory.Morph, false),
            [1280139850] = new("FootballMetaMorphMeshDeltaPositionsResource",  ResCategory.Morph, false),
            [2236909188] = new("CompressedClipData",                   ResCategory.Animation, false),
            [3719553407] = new("ShaderBlockDepotAsset",                ResCategory.Shader,    false),
            [3639990959] = new("ShaderBlockDepot",                     ResCategory.Shader,    false),
        };

        /// <summary>The friendly name, or the hash in hex when the type isn't known.</summary>
        public static string Friendly(uint resType) =>
            All.TryGetValue(resType, out var info) ? info.Name : $"Res_0x{resType:X8}";

        /// <summary>
        /// Unlisted hashes all land in ResCategory.Unknown, so anything that groups by category
        /// puts every unmapped type into one bucket.
        /// </summary>
        public static ResCategory CategoryOf(uint resType) =>
            All.TryGetValue(resType, out var info) ? info.Category : ResCategory.Unknown;

        /// <summary>
        /// True for verified and unverified entries alike; to tell them apart, read VerifiedInFc26
        /// from the entry in All.
        /// </summary>
        public static bool IsKnown(uint resType) => All.ContainsKey(resType);
    }
}
