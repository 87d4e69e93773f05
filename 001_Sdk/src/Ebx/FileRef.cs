/*
 * Wraps a file name string with value equality and implicit conversions to and from string.
 */
using System;

namespace Sdk.Ebx;

public readonly struct FileRef : IEquatable<FileRef>
{
    private readonly string? _fileName;

    public FileRef(string value)
    {
        _fileName = value;
    }

    /// <summary>
    /// A null name converts to an empty string, so default(FileRef) yields "".
    /// </summary>
    public static implicit operator string(FileRef value) => value._fileName ?? string.Empty;
    public static implicit operator FileRef(string value) => new(value);

    public override string ToString() => $"FileRef '{_fileName ?? "null"}'";

    public override bool Equals(object? obj)
    {
        return obj is FileRef other && Equals(other);
    }

    public bool Equals(FileRef b) => _fileName == b._fileName;

    public static bool operator ==(FileRef a, FileRef b) => a.Equals(b);
    public static bool operator !=(FileRef a, FileRef b) => !a.Equals(b);

    /// <summary>
    /// A null name hashes to 0. Equality uses ordinal string ==, which agrees with the ordinal
    /// hash.
    /// </summary>
    public override int GetHashCode() => _fileName?.GetHashCode(StringComparison.Ordinal) ?? 0;
}
