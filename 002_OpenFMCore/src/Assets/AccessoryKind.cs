/*
 * Plain enum of accessory asset kinds, numbered from zero in declaration order.
 */
namespace OpenFM.Core.Assets;

/// <summary>Kind of accessory asset.</summary>
public enum AccessoryKind
{
    Boots,
    GkGloves,
    Ball,
    Armband,
    Adboard,
    Banner,
    Flag,
    Scarf,
    Trophy,
}
