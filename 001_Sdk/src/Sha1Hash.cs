/*
 * A 20-byte SHA1 value as stored in the engine's files, comparable and hashable.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Sdk;

[InlineArray(20)]
internal struct Sha1Bytes
{
    private byte _first;
}

public readonly struct Sha1Hash : IEquatable<Sha1Hash>
{
    private readonly Sha1Bytes _bytes;

    public static readonly Sha1Hash Zero = default;

    public Sha1Hash(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != 20)
            throw new ArgumentException("A SHA1 hash is 20 bytes long.", nameof(bytes));
        bytes.CopyTo(_bytes);
    }

    public static Sha1Hash Create(ReadOnlySpan<byte> data) => new Sha1Hash(SHA1.HashData(data));

    public ReadOnlySpan<byte> AsSpan() => ((ReadOnlySpan<byte>)_bytes).ToArray();

    public byte[] ToArray() => ((ReadOnlySpan<byte>)_bytes).ToArray();

    public bool Equals(Sha1Hash other) => ((ReadOnlySpan<byte>)_bytes).SequenceEqual(other._bytes);

    public override bool Equals(object? obj) => obj is Sha1Hash other && Equals(other);

    public override int GetHashCode() => BitConverter.ToInt32(_bytes);

    public override string ToString() => Convert.ToHexString(_bytes);

    public static bool operator ==(Sha1Hash left, Sha1Hash right) => left.Equals(right);

    public static bool operator !=(Sha1Hash left, Sha1Hash right) => !left.Equals(right);
}
