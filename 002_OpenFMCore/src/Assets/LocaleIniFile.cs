/*
 * Reads and edits a locale INI held as raw bytes, keeping every untouched line byte-for-byte.
 * Parse cuts the bytes at each '\n' and stores, per line, its original bytes, its UTF-8 text
 * without terminator and its line ending. It classifies each line as a section header, a key/value
 * pair or other, carrying the current section forward. Get and Set look keys up case-insensitively
 * by section; Set rewrites a value in place or inserts a new line, clearing raw bytes and marking
 * the file modified. Serialize writes raw bytes for untouched lines and re-encodes only edited
 * ones.
 */
using System.Text;

namespace OpenFM.Core.Assets;

public sealed class LocaleIniFile
{
    /// <summary>
    /// Path of the file inside the initfs_win32 container that LoadFromGame searches.
    /// </summary>
    public const string InitFsPath = "Scripts/ini/data/locale.ini";

    private readonly List<Line> _lines;
    private readonly string _defaultEol;
    /// <summary>
    /// Stays false until Set actually changes something, which lets Serialize return the original
    /// bytes unchanged.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Built lazily by Entries and dropped by MarkDirty whenever a line changes.
    /// </summary>
    private List<(string Section, string Key, string Value)>? _entriesCache;

    private LocaleIniFile(byte[] originalBytes, string sourceName, string sourcePath, List<Line> lines, string defaultEol)
    {
        OriginalBytes = originalBytes;
        SourceName = sourceName;
        SourcePath = sourcePath;
        _lines = lines;
        _defaultEol = defaultEol;
    }

    public byte[] OriginalBytes { get; }
    public string SourceName { get; }
    public string SourcePath { get; }
    public bool IsModified => _dirty;

    public static LocaleIniFile? LoadFromGame(string gameDir)
    {
        // Patch is tried before Data, so a patched copy wins. A missing container, or one that
        // fails to load, moves on to the next root, and null means neither root held the file.
        foreach (string root in new[] { "Patch", "Data" })
        {
            string p = Path.Combine(gameDir, root, "initfs_win32");
            if (!File.Exists(p))
                continue;
            Frostbite.InitFs fs;
            try { fs = Frostbite.InitFs.Load(p); }
            catch { continue; }
            Frostbite.InitFsFile? f = fs.Find(InitFsPath);
            if (f != null)
                return Parse(f.Payload, f.Name, p);
        }
        return null;
    }

    public static LocaleIniFile Parse(byte[] bytes, string sourceName = "", string sourcePath = "")
    {
        var lines = new List<Line>();
        string section = "";
        string? defaultEol = null;

        int pos = 0;
        while (pos < bytes.Length)
        {
            // Each pass takes one line ending in '\n' and splits off a preceding '\r' as part of a
            // CRLF ending. The nl > pos check keeps the '\r' test inside the current line and
            // avoids reading index -1. For "a=1\r\nb=2", the lines are "a=1" with "\r\n" and "b=2"
            // with no ending.
            int nl = Array.IndexOf(bytes, (byte)'\n', pos);
            int contentEnd, next;
            string eol;
            if (nl < 0)
            {
                contentEnd = next = bytes.Length;
                eol = "";
            }
            else if (nl > pos && bytes[nl - 1] == '\r')
            {
                contentEnd = nl - 1;
                next = nl + 1;
                eol = "\r\n";
            }
            else
            {
                contentEnd = nl;
                next = nl + 1;
                eol = "\n";
            }
            // Only the final line can lack an ending, so this records the first line's ending,
            // which new lines reuse. A file with no '\n' at all falls back to "\r\n".
            defaultEol ??= eol.Length > 0 ? eol : null;

            // Raw is a copy that includes the line ending, while Text excludes it.
            var line = new Line
            {
                Raw = bytes[pos..next],
                Text = Encoding.UTF8.GetString(bytes, pos, contentEnd - pos),
                Eol = eol,
            };
            Classify(line, ref section);
            lines.Add(line);

            pos = next;
        }

        // ToArray copies the input, so later changes to the caller's array cannot alter
        // OriginalBytes.
        return new LocaleIniFile(bytes.ToArray(), sourceName, sourcePath, lines, defaultEol ?? "\r\n");
    }

    /// <summary>
    /// Blank lines and lines starting with //, ; or # are Other, and a header needs [ and ] at both
    /// trimmed ends. Otherwise, a line with '=' after its first character is key/value, and
    /// anything else is Other. Every line records the section in force.
    /// </summary>
    private static void Classify(Line line, ref string currentSection)
    {
        string trimmed = line.Text.Trim();
        if (trimmed.Length == 0 || trimmed.StartsWith("//", StringComparison.Ordinal) ||
            trimmed[0] == ';' || trimmed[0] == '#')
        {
            line.Kind = LineKind.Other;
            line.Section = currentSection;
            return;
        }
        if (trimmed[0] == '[' && trimmed[^1] == ']')
        {
            currentSection = trimmed[1..^1].Trim();
            line.Kind = LineKind.Section;
            line.Section = currentSection;
            return;
        }
        // eq is found in the untrimmed text so that ValueStart indexes Text directly, skipping
        // spaces and tabs after '='. For "Lang =  eng_us  ", eq is 5, ValueStart is 8, Key is
        // "Lang" and Value is "eng_us".
        int eq = line.Text.IndexOf('=');
        if (eq > 0)
        {
            int valueStart = eq + 1;
            while (valueStart < line.Text.Length && (line.Text[valueStart] == ' ' || line.Text[valueStart] == '\t'))
                valueStart++;
            line.Kind = LineKind.KeyValue;
            line.Section = currentSection;
            line.Key = line.Text[..eq].Trim();
            line.Value = line.Text[valueStart..].TrimEnd();
            line.ValueStart = valueStart;
            return;
        }
        line.Kind = LineKind.Other;
        line.Section = currentSection;
    }

    public IReadOnlyList<(string Section, string Key, string Value)> Entries =>
        _entriesCache ??= _lines
            .Where(l => l.Kind == LineKind.KeyValue)
            .Select(l => (l.Section, l.Key, l.Value))
            .ToList();

    /// <summary>
    /// Returns the first matching line's value, so a later duplicate key is never read; returns
    /// null when the key is absent.
    /// </summary>
    public string? Get(string section, string key)
    {
        Line? line = FindKeyLine(section, key);
        return line?.Value;
    }

    public void Set(string section, string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        Line? existing = FindKeyLine(section, key);
        if (existing != null)
        {
            // Setting the same value leaves the file unmodified, so Serialize still returns the
            // original bytes.
            if (string.Equals(existing.Value, value, StringComparison.Ordinal))
                return;
            // Keeps everything up to ValueStart, so the key, '=' and its spacing survive, while
            // the old value's trailing spaces are dropped. Clearing Raw makes Serialize re-encode
            // this line.
            existing.Text = existing.Text[..existing.ValueStart] + value;
            existing.Value = value;
            existing.Raw = null;
            MarkDirty();
            return;
        }

        // New pairs are written as "key = value", so ValueStart is the key length plus the three
        // characters " = ".
        var newLine = new Line
        {
            Text = key + " = " + value,
            Eol = _defaultEol,
            Kind = LineKind.KeyValue,
            Section = section,
            Key = key,
            Value = value,
            ValueStart = key.Length + 3,
        };

        // A new key goes after the section's last key/value line, or after its header if it has
        // none. When no such section exists, a header and the key are appended at the end.
        int anchor = FindSectionInsertIndex(section);
        if (anchor >= 0)
        {
            EnsureEolBefore(anchor);
            _lines.Insert(anchor, newLine);
        }
        else
        {
            EnsureEolBefore(_lines.Count);
            _lines.Add(new Line { Text = "[" + section + "]", Eol = _defaultEol, Kind = LineKind.Section, Section = section });
            _lines.Add(newLine);
        }
        MarkDirty();
    }

    /// <summary>
    /// An unmodified file returns a copy of OriginalBytes, so callers cannot alter the stored
    /// array.
    /// </summary>
    public byte[] Serialize()
    {
        if (!_dirty)
            return (byte[])OriginalBytes.Clone();

        using var ms = new MemoryStream(OriginalBytes.Length + 256);
        foreach (Line line in _lines)
        {
            if (line.Raw != null)
                ms.Write(line.Raw);
            else
            {
                byte[] b = Encoding.UTF8.GetBytes(line.Text + line.Eol);
                ms.Write(b);
            }
        }
        return ms.ToArray();
    }

    public string GetText() => Encoding.UTF8.GetString(Serialize());

    private Line? FindKeyLine(string section, string key) =>
        _lines.FirstOrDefault(l => l.Kind == LineKind.KeyValue
            && string.Equals(l.Section, section, StringComparison.OrdinalIgnoreCase)
            && string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the index just past the section's last key/value line, else just past its first
    /// header, else -1. Section names match case-insensitively, as in FindKeyLine.
    /// </summary>
    private int FindSectionInsertIndex(string section)
    {
        int sectionHeader = -1;
        for (int i = 0; i < _lines.Count; i++)
        {
            Line line = _lines[i];
            if (string.Equals(line.Section, section, StringComparison.OrdinalIgnoreCase))
            {
                if (line.Kind == LineKind.Section && sectionHeader < 0)
                    sectionHeader = i + 1;
                if (line.Kind == LineKind.KeyValue)
                    sectionHeader = i + 1;
            }
        }
        return sectionHeader;
    }

    /// <summary>
    /// If the line before the insertion point has no ending, as a final line without '\n' does, it
    /// gets the default ending and loses its Raw bytes. Without this, the inserted line would be
    /// glued onto it. Index 0 has nothing before it, so it is skipped.
    /// </summary>
    private void EnsureEolBefore(int index)
    {
        if (index == 0 || _lines.Count == 0)
            return;
        Line prev = _lines[Math.Min(index, _lines.Count) - 1];
        if (prev.Eol.Length > 0)
            return;
        prev.Eol = _defaultEol;
        prev.Raw = null;
    }

    private void MarkDirty()
    {
        _dirty = true;
        _entriesCache = null;
    }

    /// <summary>
    /// Raw holds the original bytes including the ending. When it is null, Serialize encodes Text
    /// plus Eol as UTF-8 instead.
    /// </summary>
    private sealed class Line
    {
        public byte[]? Raw;
        public string Text = "";
        public string Eol = "";
        public LineKind Kind;
        public string Section = "";
        public string Key = "";
        public string Value = "";
        public int ValueStart;
    }

    private enum LineKind : byte
    {
        Other,
        Section,
        KeyValue,
    }
}
