/*
 * Read-only, seekable view of an encrypted pack's plaintext: every read takes the ciphertext at
 * the same offset and removes the keystream layer with OfmXform.XorInPlace, so any range can be
 * read on its own. The key copy is zeroed when the stream is disposed.
 */
using System.Security.Cryptography;
using OpenFM.Core.Format;

namespace OpenFM.Core.Crypto;

public sealed class OfmDecryptingStream : Stream
{
    private readonly Stream _inner;
    private readonly long _start;
    private readonly byte[] _key;
    private long _position;

    public OfmDecryptingStream(Stream inner, long dataStart, byte[] key)
    {
        _inner = inner;
        _start = dataStart;
        _key = (byte[])key.Clone();
    }

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => _inner.Length - _start;
    public override long Position { get => _position; set => _position = value; }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (_position >= Length) return 0;
        _inner.Position = _start + _position;
        int n = _inner.Read(buffer[..(int)Math.Min(buffer.Length, Length - _position)]);
        OfmXform.XorInPlace(buffer[..n], _key, _position);
        _position += n;
        return n;
    }

    public override long Seek(long offset, SeekOrigin origin) => _position = origin switch
    {
        SeekOrigin.Begin => offset,
        SeekOrigin.Current => _position + offset,
        _ => Length + offset,
    };

    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) { CryptographicOperations.ZeroMemory(_key); _inner.Dispose(); }
        base.Dispose(disposing);
    }
}
