using System.IO.Compression;
using ZstdSharp;

namespace Sdk.IO;

/// <summary>A Zstandard stream over the ZstdSharp.Port package: compresses what is written, or decompresses what is read.</summary>
public sealed class ZstandardStream : Stream
{
    private readonly Stream _inner;

    public ZstandardStream(Stream stream, CompressionMode mode, bool leaveOpen = false, int level = 3)
    {
        _inner = mode == CompressionMode.Decompress
            ? new DecompressionStream(stream, leaveOpen: leaveOpen)
            : new CompressionStream(stream, level, leaveOpen: leaveOpen);
    }

    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => _inner.Read(buffer);
    public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
    public override void Write(ReadOnlySpan<byte> buffer) => _inner.Write(buffer);
    public override void Flush() => _inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _inner.Dispose();
        base.Dispose(disposing);
    }
}
