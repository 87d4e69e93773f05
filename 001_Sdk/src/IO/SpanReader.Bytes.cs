namespace Sdk.IO;

public ref partial struct SpanReader
{
    public byte ReadByte() => _buffer[_position++];

    /// <summary>The next count bytes; reading past the end throws.</summary>
    public ReadOnlySpan<byte> ReadBytesSpan(int count)
    {
        if (count < 0 || count > _buffer.Length - _position)
            throw new EndOfStreamException($"Cannot read {count} bytes at position {_position} of {_buffer.Length}.");
        ReadOnlySpan<byte> span = _buffer.Slice(_position, count);
        _position += count;
        return span;
    }
}
