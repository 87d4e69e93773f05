using System.Buffers.Binary;
using OpenFM.Core.Assets;

namespace OpenFM.Tests.Assets;

public class AudioTests
{
    /// <summary>An "SBle" wave payload: one DSet descriptor (2 chunks, total size) and the chunk GUID array.</summary>
    static byte[] WavePayload(long dataSize, params Guid[] chunks)
    {
        var p = new byte[200 + 16 * chunks.Length];
        "SBle"u8.CopyTo(p);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(10), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(24), 40);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(32), 200);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(40), 48);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(48 + 8), 0xA28D4A0D);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(48 + 56), (ushort)chunks.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(48 + 60), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(48 + 72), 0xDC19107B);
        BinaryPrimitives.WriteUInt64LittleEndian(p.AsSpan(48 + 72 + 8), (ulong)dataSize);
        for (int i = 0; i < chunks.Length; i++) chunks[i].TryWriteBytes(p.AsSpan(200 + 16 * i));
        return p;
    }

    [Fact]
    public void WaveInfoFindsTheStreamChunkAndExtractsIt()
    {
        Guid prefetch = Guid.NewGuid(), stream = Guid.NewGuid();
        Assert.True(AudioResource.TryReadInfo(AudioResource.NewWaveResType, new byte[16], WavePayload(100, prefetch, stream), out var info));
        Assert.Equal([prefetch, stream], info!.ChunkIds);

        // EA-SPS header: EAOpus, stereo, 48 kHz, looping, 96000 samples; then sample bytes.
        var sps = new byte[120];
        sps[0] = 0x48; sps[3] = 12;
        BinaryPrimitives.WriteUInt32BigEndian(sps.AsSpan(4), 0x0C04BB80);
        BinaryPrimitives.WriteUInt32BigEndian(sps.AsSpan(8), 0x20017700);
        var chunks = new Dictionary<Guid, byte[]> { [prefetch] = new byte[64], [stream] = sps };

        var found = AudioResource.FindStreamChunk(info, id => chunks.GetValueOrDefault(id))!.Value;
        Assert.Equal(1, found.Index);
        var full = AudioResource.Enrich(info, found.Bytes);
        Assert.Equal(("EAOpus", 48000, 2, 2.0, true), (full.Codec, full.SampleRate, full.Channels, full.DurationSeconds, full.Looping));
        Assert.Equal(100, AudioResource.ExtractRaw(full, found.Bytes).Length);
    }

    [Fact]
    public void NonAudioDataIsRefused()
    {
        Assert.False(AudioResource.TryReadInfo(0, [], new byte[64], out _));
        Assert.False(AudioResource.TryReadInfo(0, [], WavePayload(0, Guid.Empty), out _));
        Assert.Throws<InvalidDataException>(() => AudioResource.ExtractRaw(new AudioInfo(0, "?", 0, 0, Guid.Empty, 0), new byte[16]));
        Assert.False(AudioResource.TryReadSpsHeader([0x48, 0, 0, 40, 0, 0, 0, 0, 0, 0, 0, 0], out _, out _, out _, out _, out _));
    }
}
