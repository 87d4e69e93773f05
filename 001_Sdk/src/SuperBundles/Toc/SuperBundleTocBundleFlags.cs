/*
 * Both flags sit in the top two bits of the uint.
 */
using System;

namespace Sdk.SuperBundles.Toc;

/// <summary>Per-bundle flags within a SuperBundle TOC.</summary>
[Flags]
public enum SuperBundleTocBundleFlags : uint
{
    /// <summary>
    /// Needs 1u, since the int 1 &lt;&lt; 31 is negative.
    /// </summary>
    MemoryResident = 1u << 31,
    InlineRead = 1 << 30,
    All = MemoryResident | InlineRead,
    /// <summary>A bundle the modding tools add: read inline, its manifest in a CAS file.</summary>
    GEN_IS_ADDED = InlineRead,
}
