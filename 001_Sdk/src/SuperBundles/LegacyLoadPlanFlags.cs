/*
 * Five single-bit byte flags; Delta uses the same 0x4 as LoadPlanFlags.
 */
using System;

namespace Sdk.SuperBundles;

[Flags]
public enum LegacyLoadPlanFlags : byte
{
    None = 0x0,
    File = 0x1,
    Crypto = 0x2,
    Delta = 0x4,
    DeltaFile = 0x8,
    DeltaCrypto = 0x10,
}
