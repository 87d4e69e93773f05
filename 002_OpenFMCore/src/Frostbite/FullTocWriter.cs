/*
 * Rewrites a superbundle TOC for the installer: the bundle sub-headers go through
 * SuperBundleTocWriter. Appending mod-added bundles to a TOC is not written yet, so a mod set that
 * adds bundles is refused with a clear message rather than installed without them.
 */
namespace OpenFM.Core.Frostbite;

public static class FullTocWriter
{
    /// <summary>A mod-added bundle: its TOC name ("win32/...") and its assembled CAS bundle.</summary>
    public sealed record NewBundle(string Name, CasBundleInfo Bundle);

    public static byte[] Rewrite(byte[] original, SuperBundleToc toc, bool zeroXorKey, IReadOnlyList<NewBundle>? added)
    {
        if (added is { Count: > 0 })
            throw new NotSupportedException($"Adding {added.Count} bundle(s) to a superbundle TOC is not supported yet.");
        return SuperBundleTocWriter.Rewrite(original, toc, zeroXorKey).Bytes;
    }
}
