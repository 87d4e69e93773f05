/*
 * Game data-format versions in release order, so later formats compare greater. FIFA 24 was
 * released as FC 24, so both names stand for the same value.
 */
namespace OpenFM.Core;

public enum DataVersion
{
    Unknown = 0,
    Fifa21,
    Fifa22,
    Fifa23,
    Fc24,
    Fifa24 = Fc24,
    Fc25,
    Fc26,
    Fc27,
}
