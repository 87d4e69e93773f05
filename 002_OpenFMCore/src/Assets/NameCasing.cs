/*
 * Turns lower-cased catalog paths back into their cased spelling. DisplayCase uses only two fixed
 * tables: one for the first path segment and one for every later segment. A CaseIndex learns cased
 * paths prefix by prefix and, when applied, prefers what it learned over the tables; ActiveIndex
 * holds one such index for the whole process. TryRecoverCase works from a file's raw bytes
 * instead, finding the name stored there with its original case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace OpenFM.Core.Assets;

/// <summary>
/// Recovers the exact casing of lower-cased catalog names: from static tables of well-known root and
/// path segments, from cased names learned per file, or from printable-ASCII runs in a file's raw bytes.
/// </summary>
public static class NameCasing
{
    /// <summary>
    /// Consulted only for the first path segment, which is why some names appear in both tables.
    /// </summary>
    private static readonly Dictionary<string, string> Roots = new(StringComparer.OrdinalIgnoreCase)
    {
        ["broadcasting"]         = "Broadcasting",
        ["careermode"]           = "CareerMode",
        ["core"]                 = "CORE",
        ["effects"]              = "Effects",
        ["fc"]                   = "FC",
        ["fcgameplay"]           = "FCGameplay",
        ["fe"]                   = "FE",
        ["fifa"]                 = "Fifa",
        ["fonts"]                = "Fonts",
        ["globals"]              = "Globals",
        ["levels"]               = "Levels",
        ["marketing"]            = "Marketing",
        ["nucleusidentitylogin"] = "NucleusIdentityLogin",
        ["online"]               = "Online",
        ["sandbox"]              = "Sandbox",
        ["sound"]                = "Sound",
        ["storymode"]            = "StoryMode",
        ["systemexamples"]       = "SystemExamples",
        ["systemlibrary"]        = "SystemLibrary",
        ["systems"]              = "Systems",
        ["ui"]                   = "UI",
        ["webbrowser"]           = "WebBrowser",
        ["_examples"]            = "_Examples",
    };

    // Secondary path segments with stable, well-known casing in this game.
    // Anything else falls back to as-stored.
    private static readonly Dictionary<string, string> Segments = new(StringComparer.OrdinalIgnoreCase)
    {
        ["careermode"]      = "CareerMode",
        ["storymode"]       = "StoryMode",
        ["cameras"]         = "Cameras",
        ["lighting"]        = "Lighting",
        ["textures"]        = "Textures",
        ["cinematics"]      = "Cinematics",
        ["livinghubs"]      = "LivingHubs",
        ["dynamicmoments"]  = "DynamicMoments",
        ["rimetoolkit"]     = "RimeToolkit",
        ["widgets"]         = "Widgets",
        ["screens"]         = "Screens",
        ["assets"]          = "Assets",
        ["configs"]         = "Configs",
        ["render"]          = "Render",
        ["movies"]          = "Movies",
        ["themes"]          = "Themes",
        ["fut"]             = "FUT",
        ["logic"]           = "Logic",
        ["effects"]         = "Effects",
        ["chunkfiles"]      = "ChunkFiles",
        ["workflowpackage"] = "WorkflowPackage",
        ["configurations"]  = "Configurations",
        ["telemetry"]       = "Telemetry",
        ["craniumui"]       = "CraniumUI",
        ["aipositioning"]   = "AiPositioning",
    };

    /// <summary>Formats a lower-cased catalog name into its canonical casing using the static tables.</summary>
    public static string DisplayCase(string lowerName)
    {
        // Segments are matched one at a time, e.g. "fc/careermode/foo" becomes
        // "FC/CareerMode/foo"; unknown segments, and the empty ones left by doubled slashes, pass
        // through unchanged.
        if (string.IsNullOrEmpty(lowerName)) return lowerName;
        var parts = lowerName.Split('/');
        bool changed = false;
        if (Roots.TryGetValue(parts[0], out var root) && !string.Equals(parts[0], root, StringComparison.Ordinal))
        { parts[0] = root; changed = true; }
        for (int i = 1; i < parts.Length; i++)
            if (Segments.TryGetValue(parts[i], out var seg) && !string.Equals(parts[i], seg, StringComparison.Ordinal))
            { parts[i] = seg; changed = true; }
        // When nothing changed, the input string itself is returned instead of a rejoined copy.
        return changed ? string.Join('/', parts) : lowerName;
    }

    /// <summary>
    /// Learned casing knowledge: every cased path prefix seen, keyed by its lower-cased form.
    /// </summary>
    public sealed class CaseIndex
    {
        /// <summary>
        /// Keys are whole lower-cased prefixes, not single segments, so "assets" under one root can
        /// keep a different casing from "assets" under another.
        /// </summary>
        private readonly Dictionary<string, string> _byPrefix = new(StringComparer.Ordinal); // lower prefix → cased segment

        public int Count => _byPrefix.Count;

        /// <summary>Learns the casing of every path element in <paramref name="casedFullName"/>, keyed by
        /// its lower-cased root→element prefix. First observation per prefix wins.</summary>
        public void Learn(string casedFullName)
        {
            if (string.IsNullOrEmpty(casedFullName)) return;
            // For "Fifa/Assets/Foo" this stores fifa → Fifa, fifa/assets → Assets and
            // fifa/assets/foo → Foo; TryAdd keeps the first casing seen for each prefix.
            var parts = casedFullName.Split('/');
            var prefix = new StringBuilder(casedFullName.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) prefix.Append('/');
                var lower = parts[i].ToLowerInvariant();
                prefix.Append(lower);
                _byPrefix.TryAdd(prefix.ToString(), parts[i]); // keyed by lower-cased container path
            }
        }

        /// <summary>Formats a lower-cased catalog name: learned cased prefix where one was seen,
        /// else the static root/segment tables. No-op cases return the same string.</summary>
        public string Apply(string lowerName)
        {
            if (string.IsNullOrEmpty(lowerName)) return lowerName;
            var parts = lowerName.Split('/');
            var prefix = new StringBuilder(lowerName.Length);
            bool changed = false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) prefix.Append('/');
                // The prefix is built from the input segment before any replacement, so lookups
                // keep using lower-cased keys; an input that is not already lower-case will not
                // match learned prefixes.
                prefix.Append(parts[i]);
                // A learned prefix wins outright; the static tables are used only for segments
                // whose prefix was never learned.
                if (_byPrefix.TryGetValue(prefix.ToString(), out var cased))
                {
                    if (!string.Equals(parts[i], cased, StringComparison.Ordinal))
                    { parts[i] = cased; changed = true; }
                }
                else if (i == 0 && Roots.TryGetValue(parts[0], out var root))
                {
                    if (!string.Equals(parts[0], root, StringComparison.Ordinal)) { parts[0] = root; changed = true; }
                }
                else if (i > 0 && Segments.TryGetValue(parts[i], out var seg) && !string.Equals(parts[i], seg, StringComparison.Ordinal))
                { parts[i] = seg; changed = true; }
            }
            return changed ? string.Join('/', parts) : lowerName;
        }
    }

    /// <summary>Process-wide learned index, or null when none is set.</summary>
    public static CaseIndex? ActiveIndex { get; set; }

    /// <summary>
    /// Scans <paramref name="ebxBytes"/> for maximal printable-ASCII runs (0x20–0x7E) and returns
    /// the first one equal, case-insensitively, to <paramref name="lowerName"/> — i.e. the original
    /// spelling of that asset name as stored in the file. Null when the name isn't present cased.
    /// </summary>
    public static string? TryRecoverCase(ReadOnlySpan<byte> ebxBytes, string lowerName)
    {
        // An empty name returns null instead of matching an empty run.
        if (string.IsNullOrEmpty(lowerName)) return null;
        int len = lowerName.Length;

        // Collect printable runs one at a time as we walk the bytes, keeping only the answer.
        var run = new StringBuilder(len + 8);
        for (int i = 0; i <= ebxBytes.Length; i++)
        {
            // A zero byte one past the end closes the last run, so a name at the very end of the
            // buffer is still compared.
            byte b = i < ebxBytes.Length ? ebxBytes[i] : (byte)0; // sentinel terminates the final run
            if (b >= 0x20 && b < 0x7F)
            {
                // Runs are capped at len + 1 characters: a longer run can never equal the name, so
                // it is held one character too long instead of growing.
                if (run.Length <= len) run.Append((char)b);
                else run.Length = len + 1; // already longer than any possible match
            }
            else
            {
                // Only a whole run of exactly the name's length is compared, so a name inside a
                // longer printable run is not found; for "ui/foo", the bytes "UI/Foo" followed by
                // a zero byte return "UI/Foo".
                if (run.Length == len)
                {
                    var candidate = run.ToString();
                    if (string.Equals(candidate, lowerName, StringComparison.OrdinalIgnoreCase)) return candidate;
                }
                run.Clear();
            }
        }
        return null;
    }
}
