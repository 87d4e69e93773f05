/*
 * Whole-table TOC flags, each in its own low bit of a uint.
 */
using System;

namespace Sdk.SuperBundles.Toc;

[Flags]
public enum SuperBundleTocFlags : uint
{
    HasBaseBundles = 1 << 0,
    HasBaseChunks = 1 << 1,
    CompressedStrings = 1 << 2,
}
