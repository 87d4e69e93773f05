/*
 * Reads both buffers with EbxReader and compares instances pairwise by index, then each instance's
 * properties pairwise by position, recursing through nested instances and lists and rendering
 * leaves as text. Only differing renderings are recorded, in walk order, under a dotted path. Each
 * document's top-level instances are first gathered into a set, so a reference to one is compared
 * by its rendered type name instead of being walked again under every field that points at it.
 */
using System.Collections;

namespace OpenFM.Core.Assets;

/// <summary>One changed leaf value, addressed by a "."-joined path.</summary>
/// <param name="Path">Field-path from the root, e.g. "WeaponData.Ammo.MagazineSize".</param>
/// <param name="Original">Original value rendered as text (byte arrays as hex, refs as type name).</param>
/// <param name="Modified">Modified value rendered the same way.</param>
public sealed record EbxFieldDiff(string Path, string Original, string Modified);

/// <summary>
/// Leaf-value differ for debug visibility. Walks both documents' property trees
/// in parallel by position and reports what actually changed —
/// e.g. "WeaponData.Ammo.MagazineSize: 1 → 99" instead of "Modified Data".
/// </summary>
public static class EbxDiff
{
    private const int MaxDepth = 64;

    /// <returns>
    /// One entry per changed leaf value, in document order.
    /// Returns an empty list if either buffer fails to read; an instance whose
    /// diff walk raises gets a single error entry.
    /// </returns>
    public static IReadOnlyList<EbxFieldDiff> Diff(byte[] baseline, byte[] edited, EbxTypeSdk sdk)
    {
        var diffs = new List<EbxFieldDiff>();
        EbxDocument origDoc, modDoc;
        try
        {
            origDoc = EbxReader.Read(baseline, sdk);
            modDoc  = EbxReader.Read(edited, sdk);
        }
        catch
        {
            return diffs; // unreadable docs
        }

        var topA = new HashSet<EbxInstance>(origDoc.Instances);
        var topB = new HashSet<EbxInstance>(modDoc.Instances);

        // An instance-count mismatch is recorded once and only the shared prefix is compared; the
        // extra instances on either side are not listed.
        if (origDoc.Instances.Count != modDoc.Instances.Count)
            diffs.Add(new EbxFieldDiff("(document)",
                $"{origDoc.Instances.Count} instance(s)",
                $"{modDoc.Instances.Count} instance(s)"));
        int shared = Math.Min(origDoc.Instances.Count, modDoc.Instances.Count);
        for (int i = 0; i < shared; i++)
        {
            var a = origDoc.Instances[i];
            var b = modDoc.Instances[i];
            try
            {
                DiffInstance(a, b, $"Instance{i}({a.Type.Name})", topA, topB, diffs, 0);
            }
            catch (Exception ex)
            {
                diffs.Add(new EbxFieldDiff(
                    $"Instance{i}({a.Type.Name})", "<diff error>", "<" + ex.GetType().Name + ">"));
            }
        }
        return diffs;
    }

    private static void DiffInstance(
        EbxInstance a, EbxInstance b,
        string path,
        HashSet<EbxInstance> topA, HashSet<EbxInstance> topB,
        List<EbxFieldDiff> diffs, int depth)
    {
        // Depth rises by one entering a value and one more entering a nested instance, so MaxDepth
        // 64 allows about 32 levels of nested instances before the walk silently stops.
        if (depth > MaxDepth) return;

        int n = Math.Min(a.Properties.Count, b.Properties.Count);
        if (a.Properties.Count != b.Properties.Count)
            diffs.Add(new EbxFieldDiff(path,
                $"{a.Properties.Count} field(s)", $"{b.Properties.Count} field(s)"));
        for (int i = 0; i < n; i++)
        {
            var pa = a.Properties[i];
            var pb = b.Properties[i];
            // Unnamed fields are addressed by position, e.g. Instance0(T).#3.
            string name = pa.Field.Name.Length > 0 ? pa.Field.Name : $"#{i}";
            DiffValue(pa.Value, pb.Value, path + "." + name, topA, topB, diffs, depth + 1);
        }
    }

    private static void DiffValue(
        object? va, object? vb,
        string path,
        HashSet<EbxInstance> topA, HashSet<EbxInstance> topB,
        List<EbxFieldDiff> diffs, int depth)
    {
        if (depth > MaxDepth) return;

        if (va is EbxInstance ia && vb is EbxInstance ib)
        {
            // These flags are true when the referenced instance is not in its document's top-level
            // list, and only then are both sides walked. Otherwise both render as an arrow plus
            // type name, so a change is reported only when the type names differ.
            bool foundInstanceA = !topA.Contains(ia);
            bool foundInstanceB = !topB.Contains(ib);
            if (foundInstanceA && foundInstanceB)
            {
                DiffInstance(ia, ib, path, topA, topB, diffs, depth + 1);
                return;
            }
            string ra = Render(va);
            string rb = Render(vb);
            if (!string.Equals(ra, rb, StringComparison.Ordinal))
                diffs.Add(new EbxFieldDiff(path, ra, rb));
            return;
        }

        // Lists report a count change, then compare the shared prefix by index, giving paths like
        // Items[2]; a list paired with a non-list falls through to the rendered comparison.
        if (va is IList la && vb is IList lb)
        {
            if (la.Count != lb.Count)
                diffs.Add(new EbxFieldDiff(path, $"[{la.Count} items]", $"[{lb.Count} items]"));
            int m = Math.Min(la.Count, lb.Count);
            for (int i = 0; i < m; i++)
            {
                DiffValue(la[i], lb[i], $"{path}[{i}]", topA, topB, diffs, depth + 1);
            }
            return;
        }

        string sa = Render(va);
        string sb = Render(vb);
        if (!string.Equals(sa, sb, StringComparison.Ordinal))
            diffs.Add(new EbxFieldDiff(path, sa, sb));
    }

    /// <summary>
    /// Byte arrays show at most their first 16 bytes in hex, with an ellipsis when longer.
    /// </summary>
    private static string Render(object? v) => v switch
    {
        null => "null",
        byte[] bytes => "0x" + Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, 16))) +
                        (bytes.Length > 16 ? "…" : ""),
        EbxInstance inst => "→ " + inst.Type.Name,
        IList list => $"[{list.Count} items]",
        _ => v.ToString() ?? "",
    };
}
