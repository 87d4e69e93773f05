/*
 * Byte-sized load flags that name only bits 0x4 and 0x80.
 */
using System;

namespace Sdk.SuperBundles.Toc;

[Flags]
public enum LoadPlanFlags : byte
{
    None = 0x0,
    Delta = 0x4,
    HasCasIdentifier = 0x80,
    CAS = 0x1,
    FNV1Catalog = HasCasIdentifier,
}
