namespace Sdk.Managers;

/// <summary>Raised after an asset or bundle entry changes; transient changes are not saved.</summary>
public sealed class AssetModifiedEventArgs(object asset, bool transient) : EventArgs
{
    public object Asset { get; } = asset;

    public bool Transient { get; } = transient;
}

/// <summary>
/// What AssetManager.InitializeAsync found: the game head it loaded, and after a patch the EBX and
/// legacy assets the patch added, changed or removed since the cached head.
/// </summary>
public sealed class InitializationResult
{
    public InitializationResult(uint head)
    {
        Head = head;
    }

    public InitializationResult(uint previousHead, uint head, List<string> addedEbx, List<string> modifiedEbx, List<string> removedEbx,
        List<string> addedLegacy, List<string> modifiedLegacy, List<string> removedLegacy)
    {
        PreviousHead = previousHead;
        Head = head;
        IsPatchUpdate = true;
        AddedEbxAssets = addedEbx;
        ModifiedEbxAssets = modifiedEbx;
        RemovedEbxAssets = removedEbx;
        AddedLegacyAssets = addedLegacy;
        ModifiedLegacyAssets = modifiedLegacy;
        RemovedLegacyAssets = removedLegacy;
    }

    public uint Head { get; }
    public uint PreviousHead { get; }
    public bool IsPatchUpdate { get; }
    public IReadOnlyList<string> AddedEbxAssets { get; } = [];
    public IReadOnlyList<string> ModifiedEbxAssets { get; } = [];
    public IReadOnlyList<string> RemovedEbxAssets { get; } = [];
    public IReadOnlyList<string> AddedLegacyAssets { get; } = [];
    public IReadOnlyList<string> ModifiedLegacyAssets { get; } = [];
    public IReadOnlyList<string> RemovedLegacyAssets { get; } = [];
}
