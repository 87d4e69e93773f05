/*
 * Reads the uncompressed bytes of a block-compressed stream one block at a time. Seek starts at a
 * block boundary in the compressed data and skips a count of uncompressed bytes from there, which
 * is how a loose file is found inside a shared chunk.
 */
using Sdk.Games;

namespace Sdk.Compression;

public sealed class DecompressionStream : Stream
{
    private readonly Stream _compressed;
    private readonly MemoryStream _block = new();
    private long _position;

    public DecompressionStream(Stream compressed, GameInfo gameInfo)
    {
        ArgumentNullException.ThrowIfNull(compressed);
        _compressed = compressed;
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => _position;
        set => throw new NotSupportedException();
    }

    /// <summary>Moves to the block at compressedOffset, then skips offset uncompressed bytes.</summary>
    public void Seek(long offset, long compressedOffset)
    {
        _compressed.Position = compressedOffset;
        _block.SetLength(0);
        _position = 0;
        Span<byte> skip = stackalloc byte[4096];
        while (offset > 0)
        {
            int read = Read(skip[..(int)Math.Min(offset, skip.Length)]);
            if (read == 0)
                throw new EndOfStreamException("The chunk ends before the file's offset.");
            offset -= read;
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        if (_block.Position == _block.Length)
        {
            if (_compressed.Position >= _compressed.Length)
                return 0;
            _block.SetLength(0);
            var (uncompressedSize, codec, compressedSize, useDictionary) = Decompression.ReadCodecHeader(_compressed);
            Decompression.DecompressBlock(_compressed, _block, codec, compressedSize, uncompressedSize, useDictionary);
            _block.Position = 0;
        }

        int read = _block.Read(buffer);
        _position += read;
        return read;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _block.Dispose();
        base.Dispose(disposing);
    }
}
