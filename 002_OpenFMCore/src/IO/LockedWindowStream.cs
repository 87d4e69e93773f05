/*
 * A read-only window [offset, offset + length) over a stream that several windows share. Each read
 * locks the shared stream, seeks it and reads, so windows opened at the same time do not disturb
 * each other's position. Disposing a window leaves the shared stream open.
 */
namespace OpenFM.Core.IO;

public sealed class LockedWindowStream(Stream shared, long offset, long length) : Stream
{
    private long _position;

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => length;
    public override long Position { get => _position; set => _position = value; }

    public override int Read(byte[] buffer, int off, int count) => Read(buffer.AsSpan(off, count));

    public override int Read(Span<byte> buffer)
    {
        if (_position >= length) return 0;
        var want = buffer[..(int)Math.Min(buffer.Length, length - _position)];
        int n;
        lock (shared)
        {
            shared.Position = offset + _position;
            n = shared.Read(want);
        }
        _position += n;
        return n;
    }

    public override long Seek(long off, SeekOrigin origin) => _position = origin switch
    {
        SeekOrigin.Begin => off,
        SeekOrigin.Current => _position + off,
        _ => length + off,
    };

    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int off, int count) => throw new NotSupportedException();
}
