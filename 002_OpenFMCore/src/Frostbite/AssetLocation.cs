namespace OpenFM.Core.Frostbite;

/// <summary>
/// Where an asset lives: the superbundle + bundle (for naming) and the
/// catalog + CAS + offset + size (for reading the payload).
/// </summary>
public sealed record AssetLocation(
    string SuperBundle,
    string? Bundle,
    uint   CatalogIndex,
    byte   CasIndex,
    bool   InPatch,
    uint   Offset,
    uint   Size);
