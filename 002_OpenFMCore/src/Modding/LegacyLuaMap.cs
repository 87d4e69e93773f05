/*
 * Provides two fixed lookup tables that turn older setting keys into the names of script
 * functions, plus two script paths. One table covers player settings and the other covers kit and
 * appearance settings. Both compare keys ordinally, so case must match exactly. The tables are
 * plain data: nothing in this class ties a table to a path or checks that the named functions
 * exist.
 */
namespace OpenFM.Core.Modding;

public static class LegacyLuaMap
{
    /// <summary>
    /// Lowercase path with forward slashes, the form InitFs.Find compares stored names against
    /// after turning their backslashes into slashes.
    /// </summary>
    public const string PlayerLuaPath = "data/fifarna/lua/assets/player.lua";
    /// <summary>
    /// Kit script path, in the same lowercase, forward-slash form.
    /// </summary>
    public const string PlayerKitLuaPath = "data/fifarna/lua/assets/player_kit.lua";

    /// <summary>
    /// Some keys map to a function with a verb added, often in singular form, such as "Faces" to
    /// "AssignFace" and "Kits" to "AssignKit". Others map to a function of the same name, such as
    /// "TattooFront". Entries use indexer syntax, so a repeated key would silently replace the
    /// earlier one instead of throwing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PlayerKeyToFunction =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Faces"] = "AssignFace",
            ["AlternateFaces"] = "AssignAlternateFace",
            ["GenericFaces"] = "MakeFaceGeneric",
            ["BodyType"] = "ChangeBodyType",
            ["SkinTone"] = "ChangeSkinTone",
            ["Boots"] = "ChangeBoots",
            ["TattooLeftArm"] = "TattooLeftArm",
            ["TattooRightArm"] = "TattooRightArm",
            ["TattooFront"] = "TattooFront",
            ["TattooBack"] = "TattooBack",
            ["ManagerSelection"] = "ManagerSelection",
            ["ManagerFaces"] = "AssignManagerFace",
            ["ManagerTattoos"] = "AssignManagerTattoo",
            ["RefereeFaces"] = "AssignRefereeFace",
            ["Kits"] = "AssignKit",
            ["AlternateKits"] = "AssignAlternateKit",
            ["TeamKits"] = "AssignTeamKit",
            ["ManagerDetails"] = "AssignManagerDetails",
            ["RefereeDetails"] = "AssignRefereeDetails",
            ["PlayerDetails"] = "AssignPlayerDetails",
            ["TattooLeftLeg"] = "TattooLeftLeg",
            ["TattooRightLeg"] = "TattooRightLeg",
            ["ManagerAccessories"] = "AssignManagerAccessories",
            ["ManagerSelectionAccessories"] = "AssignManagerSelectionAccessories",
            ["DynamicYouthSystemEnable"] = "DynamicYouthSystemEnable",
            ["DynamicAppearanceSystemEnable"] = "DynamicAppearanceSystemEnable",
            ["DynamicBootsSystemEnable"] = "DynamicBootsSystemEnable",
            ["AlternateBoots"] = "AssignAlternateBoots",
            ["PlayerCareerTattoos"] = "AssignPlayerCareerTattoos",
            ["PlayerDetailsPerAge"] = "AssignPlayerDetailsPerAge",
            ["Sleeves"] = "AssignSleeves",
            ["GkGloves"] = "AssignGKGloves",
            ["KitFonts"] = "AssignKitFonts",
            ["TeamKitsDisable"] = "TeamKitsDisable",
            ["KitFontsDisable"] = "KitFontsDisable",
            ["NewManagerFacesSystemEnable"] = "NewManagerFacesSystemEnable",
            ["AssignFaceVariation"] = "AssignFaceVariation",
            ["AddSimpleShoeRemap"] = "AddSimpleShoeRemap",
            ["AddComplexShoeRemap"] = "AddComplexShoeRemap"
        };

    /// <summary>
    /// Same lookup rules as the player table. Some function names appear in both tables under
    /// different keys: "AssignManagerAccessories" is reached here by the key of that same name, and
    /// in the player table by "ManagerAccessories". Keys keep their own casing, such as
    /// "GKGloveAssets" here against "GkGloves" in the player table, and must be passed exactly so.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PlayerKitKeyToFunction =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["WarmupKits"] = "AssignWarmupKit",
            ["WarmupPants"] = "AssignWarmupPants",
            ["WarmupKitsPerVariation"] = "WarmupKitsPerVariation",
            ["ArmTattoos"] = "AssignArmTattoo",
            ["LegTattoos"] = "AssignLegTattoo",
            ["WarmAccessoriesPlayer"] = "AssignWarmAccessoriesPlayer",
            ["WarmAccessoriesManager"] = "AssignWarmAccessoriesManager",
            ["ColdAccessoriesPlayer"] = "AssignColdAccessoriesPlayer",
            ["ColdAccessoriesManager"] = "AssignColdAccessoriesManager",
            ["Top0"] = "AssignTop0",
            ["Top1"] = "AssignTop1",
            ["Bottom1"] = "AssignBottom1",
            ["TattooId"] = "AssignTattooId",
            ["WarmOutfits"] = "AssignWarmOutfit",
            ["ColdOutfits"] = "AssignColdOutfit",
            ["ManagerSelectionWarmOutfits"] = "AssignManagerSelectionWarmOutfit",
            ["ManagerSelectionColdOutfits"] = "AssignManagerSelectionColdOutfit",
            ["AccessoryAssets"] = "AssignAccessoryAssets",
            ["Socks"] = "AssignSocks",
            ["SockLengths"] = "AssignSockLengths",
            ["Shoes"] = "AssignShoes",
            ["SleeveAssets"] = "AssignSleeveAssets",
            ["GKGloveAssets"] = "AssignGKGloveAssets",
            ["Armbands"] = "AssignArmbands",
            ["DisableStrandHair"] = "DisableStrandHair",
            ["AssignCompetitionHotspots"] = "AssignCompetitionHotspots",
            ["NoFaceExpression"] = "NoFaceExpression",
            ["GloveRemaps"] = "GloveRemaps",
            ["Badges"] = "AssignBadges",
            ["AddedBootsDisable"] = "AddedBootsDisable",
            ["AnthemJacketsDisable"] = "AnthemJacketsDisable",
            ["AlwaysOnStrandHair"] = "AlwaysOnStrandHair",
            ["DisableMouthBag"] = "DisableMouthBag",
            ["RealFaceCustomizerEnable"] = "RealFaceCustomizerEnable",
            ["RightAlignedShortsNumbers"] = "RightAlignedShortsNumbers",
            ["DynamicNameSpacing"] = "DynamicNameSpacing",
            ["AssignWardrobe"] = "AssignWardrobe",
            ["AssignComplexWardrobe"] = "AssignComplexWardrobe",
            ["AssignWinterGloves"] = "AssignWinterGloves",
            ["AssignManagerAccessories"] = "AssignManagerAccessories",
            ["RemapDefaultTShirtMesh"] = "RemapDefaultTShirtMesh",
            ["DynamicKitElementsDisable"] = "DynamicKitElementsDisable",
            ["CompetitionHotspotsDisable"] = "CompetitionHotspotsDisable",
            ["AssignShortVariations"] = "AssignShortVariations"
        };
}
