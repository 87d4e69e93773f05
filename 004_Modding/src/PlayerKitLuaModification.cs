/*
 * Gathers text snippets grouped under string keys, keeps them in the order they were added, and
 * uses a dirty flag to record whether the collection changed since the flag was last cleared. Keys
 * offers constant key names, but AddModification takes any string. Callers read AllModifications
 * and call ClearDirtyFlag once they have used the changes; RemoveAllModifications empties
 * everything.
 */
using System.Collections.Generic;

namespace Modding;

public sealed class PlayerKitLuaModification
{
    /// <summary>
    /// Each constant's value is its own identifier text through nameof, so renaming a constant also
    /// changes the key string it stands for.
    /// </summary>
    public static class Keys
    {
        public const string WarmupKits = nameof(WarmupKits);
        public const string WarmupPants = nameof(WarmupPants);
        public const string WarmupKitsPerVariation = nameof(WarmupKitsPerVariation);
        public const string ArmTattoos = nameof(ArmTattoos);
        public const string LegTattoos = nameof(LegTattoos);
        public const string WarmAccessoriesPlayer = nameof(WarmAccessoriesPlayer);
        public const string WarmAccessoriesManager = nameof(WarmAccessoriesManager);
        public const string ColdAccessoriesPlayer = nameof(ColdAccessoriesPlayer);
        public const string ColdAccessoriesManager = nameof(ColdAccessoriesManager);
        public const string Top0 = nameof(Top0);
        public const string Top1 = nameof(Top1);
        public const string Bottom1 = nameof(Bottom1);
        public const string TattooId = nameof(TattooId);
        public const string WarmOutfits = nameof(WarmOutfits);
        public const string ColdOutfits = nameof(ColdOutfits);
        public const string ManagerSelectionWarmOutfits = nameof(ManagerSelectionWarmOutfits);
        public const string ManagerSelectionColdOutfits = nameof(ManagerSelectionColdOutfits);
        public const string AccessoryAssets = nameof(AccessoryAssets);
        public const string Socks = nameof(Socks);
        public const string SockLengths = nameof(SockLengths);
        public const string Shoes = nameof(Shoes);
        public const string SleeveAssets = nameof(SleeveAssets);
        public const string GKGloveAssets = nameof(GKGloveAssets);
        public const string Armbands = nameof(Armbands);
        public const string DisableStrandHair = nameof(DisableStrandHair);
        public const string AssignCompetitionHotspots = nameof(AssignCompetitionHotspots);
        public const string NoFaceExpression = nameof(NoFaceExpression);
        public const string GloveRemaps = nameof(GloveRemaps);
        public const string Badges = nameof(Badges);
        public const string AddedBootsDisable = nameof(AddedBootsDisable);
        public const string AnthemJacketsDisable = nameof(AnthemJacketsDisable);
        public const string AlwaysOnStrandHair = nameof(AlwaysOnStrandHair);
        public const string DisableMouthBag = nameof(DisableMouthBag);
        public const string RealFaceCustomizerEnable = nameof(RealFaceCustomizerEnable);
        public const string RightAlignedShortsNumbers = nameof(RightAlignedShortsNumbers);
        public const string DynamicNameSpacing = nameof(DynamicNameSpacing);
        public const string AssignWardrobe = nameof(AssignWardrobe);
        public const string AssignComplexWardrobe = nameof(AssignComplexWardrobe);
        public const string AssignWinterGloves = nameof(AssignWinterGloves);
        public const string AssignManagerAccessories = nameof(AssignManagerAccessories);
        public const string RemapDefaultTShirtMesh = nameof(RemapDefaultTShirtMesh);
        public const string DynamicKitElementsDisable = nameof(DynamicKitElementsDisable);
        public const string CompetitionHotspotsDisable = nameof(CompetitionHotspotsDisable);
        public const string AssignShortVariations = nameof(AssignShortVariations);
    }

    /// <summary>
    /// Each key maps to a list that grows with every AddModification call; adding the same text
    /// twice keeps both copies.
    /// </summary>
    private readonly Dictionary<string, List<string>> _content = [];

    /// <summary>
    /// Hands out the live dictionary and its lists, not copies, so what callers see reflects later
    /// adds and removals.
    /// </summary>
    public IReadOnlyDictionary<string, List<string>> AllModifications => _content;
    /// <summary>
    /// Becomes true on any add and on clearing a non-empty collection; only ClearDirtyFlag sets it
    /// back to false.
    /// </summary>
    public bool IsDirty { get; private set; } = false;
    public bool ContainsMods => _content.Count > 0;

    public void AddModification(string key, string content)
    {
        // A null key or null content throws before anything is stored, so the flag stays as it
        // was.
        System.ArgumentNullException.ThrowIfNull(key);
        System.ArgumentNullException.ThrowIfNull(content);

        // The first content for a key creates its list, and later content is appended to it.
        if (!_content.TryGetValue(key, out var list))
        {
            list = [];
            _content[key] = list;
        }

        list.Add(content);
        IsDirty = true;
    }

    public void ClearDirtyFlag()
    {
        IsDirty = false;
    }

    public void RemoveAllModifications()
    {
        // The check runs before Clear so that ContainsMods still sees the old count; clearing an
        // already empty collection leaves IsDirty unchanged.
        if (ContainsMods)
            IsDirty = true;

        _content.Clear();
    }
}
