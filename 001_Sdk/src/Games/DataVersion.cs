namespace Sdk.Games;

/// <summary>
/// Each edition's data version, a yyyymmdd date compared as an integer (LiveEditorLocator
/// switches at 20240920).
/// </summary>
public enum DataVersion
{
    None = 0,
    FIFA21 = 20201009,
    FIFA22 = 20211001,
    FIFA23 = 20220930,
    FC24 = 20230929,
    FC25 = 20240920,
    FC26 = 20250926,
    FC27 = 20260925,
}
